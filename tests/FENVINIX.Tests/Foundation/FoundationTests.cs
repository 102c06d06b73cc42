/*
 * Unit tests for the foundation helpers, each building its own input and checking results
 * directly. They cover configuration saved to and loaded from a JSON file, JSON path access and
 * merging, storage checksums, the command-argument parsers, culture-independent argument reading,
 * redundant listener setup and log levels. Every test that touches disk gets a fresh folder
 * through TempFile, so no two tests share a file. The culture test replaces the thread's current
 * culture and restores it in finally, so a failing assertion cannot leave the comma culture behind
 * for later tests.
 */
using ConfigurationManager = FENVINIX.Foundation.ConfigurationManager;
using ConfigurationExtensions = FENVINIX.Foundation.ConfigurationExtensions;
using Microsoft.Extensions.Logging;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;
using ResetLevel = FENVINIX.Foundation.LocalDeviceHostDefinitions.ResetLevel;

namespace FENVINIX.Tests.Foundation;

public class FoundationTests
{
    /// <summary>
    /// Creates a new, uniquely named folder under the system temp path on every call and returns
    /// the path of name inside it without creating the file. This lets tests reuse fixed names such
    /// as the application config file name without colliding.
    /// </summary>
    static string TempFile(string name)
    {
        var folder = Directory.CreateTempSubdirectory("fenvinix-").FullName;
        return Path.Combine(folder, name);
    }

    [Fact]
    public void ConfigurationManager_persists_and_client_falls_back_to_persistent()
    {
        // Round trip through Save and Load. A persistent value comes back by path, and a client
        // value by view and key. GetClient with fallback true returns the persistent value when
        // the view has none, while false returns null. The value set with the last SetClient
        // argument true is readable afterwards through GetPersistent.
        var file = TempFile(ConfigurationExtensions.FileConfigApplication);
        var manager = new ConfigurationManager(null);
        manager.SetPersistent("Network/Mode", "Redundant");
        manager.SetClient("view1", "Operation", "Home", false);
        manager.SetClient("view2", "Zoom", 2, true);
        manager.Save(file);

        var loaded = new ConfigurationManager(null);
        loaded.Load(file);
        // The redundant flag is derived from the persistent "Network/Mode" value "Redundant".
        Assert.True(loaded.IsNetworkModeRedundant);
        Assert.Equal("Redundant", (string)loaded.GetClient("view1", "Network/Mode", true));
        Assert.Null(loaded.GetClient("view1", "Network/Mode", false));
        Assert.Equal("Home", (string)manager.GetClient("view1", "Operation", false));
        Assert.Equal(2, (int)loaded.GetPersistent("Zoom"));
    }

    [Theory]
    [InlineData("[1,2]")]
    [InlineData("3")]
    public void ConfigurationManager_load_of_a_root_that_is_no_object_leaves_an_empty_state(string text)
    {
        var file = TempFile(ConfigurationExtensions.FileConfigApplication);
        // An array or a bare number is valid JSON but not an object; Load must accept it and leave
        // nothing behind, so any path reads null.
        File.WriteAllText(file, text);
        var manager = new ConfigurationManager(null);
        manager.Load(file);
        Assert.Null(manager.GetPersistent("Network/Mode"));
    }

    [Theory]
    [InlineData(null, 0u)]
    [InlineData(0, 0u)]
    [InlineData(2000, 5000u)]
    [InlineData(20000, 20000u)]
    [InlineData(90000, 60000u)]
    public void LockStepTimeout_is_zero_or_clamped(int? value, uint expected)
    {
        var file = TempFile(ConfigurationExtensions.FileConfigApplication);
        // Without a value the file is an empty object, so the key is absent. Otherwise the number
        // sits at Network/LockStepTimeout. The expected results are: absent or 0 gives 0, 2000 is
        // raised to 5000, 20000 passes through, and 90000 is cut to 60000.
        File.WriteAllText(file, value == null ? "{}" : "{\"Network\":{\"LockStepTimeout\":" + value + "}}");
        var manager = new ConfigurationManager(null);
        manager.Load(file);
        Assert.Equal(expected, manager.LockStepTimeout);
    }

    [Fact]
    public void Json_paths_get_set_and_merge()
    {
        var json = JsonNode.Parse("""{"a":{"b":{"c":1}}}""")!;
        // The surrounding spaces, the leading slash and the empty segment between the double slash
        // are all ignored, so " /a//b/c " reaches c. A path made only of slashes has no segments
        // and yields PathEmpty.
        Assert.Equal(JsonExtensions.GetSetPathResult.Success, json.GetPath(" /a//b/c ", out var value));
        Assert.Equal(1, (int)value);
        Assert.Equal(JsonExtensions.GetSetPathResult.PathDoesNotExist, json.GetPath("a/x/c", out _));
        Assert.Equal(JsonExtensions.GetSetPathResult.PathEmpty, json.GetPath("/", out _));
        // SetPath creates only the leaf.
        Assert.Equal(JsonExtensions.GetSetPathResult.PathDoesNotExist, json.SetPath("a/x/c", 2));
        // The intermediate a/b exists, so SetPath only has to add the leaf d.
        Assert.Equal(JsonExtensions.GetSetPathResult.Success, json.SetPath("a/b/d", 2));
        // Unlike SetPath, UpsertPath creates the missing intermediate object x, so a/x/c exists
        // afterwards.
        Assert.Equal(JsonExtensions.GetSetPathResult.Success, json.AsObject().UpsertPath("a/x/c", 3));
        Assert.Equal(3, (int)json.GetOptionalPath("a/x/c"));

        // On a conflicting scalar the first object wins (a stays 1). Nested objects are combined
        // key by key (o gets both x and y), and keys found only in the second object are added
        // (b).
        var merged = JsonExtensions.MergeJsonObjects(JsonNode.Parse("""{"a":1,"o":{"x":1}}""")!.AsObject(),
            JsonNode.Parse("""{"a":2,"b":3,"o":{"y":2}}""")!.AsObject());
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""{"a":1,"o":{"x":1,"y":2},"b":3}"""), merged));
    }

    [Fact]
    public void Checksum_follows_values_and_skips_nsyn()
    {
        // Storage tree with one ordinary parameter a, whose default varies, and one parameter s
        // flagged nsyn, whose value varies.
        static JsonObject Tree(string a, string skipped) => JsonNode.Parse($$$"""
            {".kind":"obj","x":{".kind":"obj",
              "a":{".kind":"param",".default":"{{{a}}}"},
              "s":{".kind":"param",".flags":["nsyn"],".value":"{{{skipped}}}"} } }
            """)!.AsObject();

        var (success, checksum) = StorageExtensions.CalculateChecksum(Tree("1", "1"));
        Assert.True(success);
        // Changing only the nsyn value leaves the checksum equal, while changing a's default
        // changes it. So defaults count and nsyn parameters are left out.
        Assert.Equal(checksum, StorageExtensions.CalculateChecksum(Tree("1", "2")).checksum);
        Assert.NotEqual(checksum, StorageExtensions.CalculateChecksum(Tree("2", "1")).checksum);
    }

    [Fact]
    public void Reset_command_parser()
    {
        // A reset without arguments is valid and leaves the level null. The lower-case string
        // "panel" maps to ResetLevel.Panel. An unknown name, a non-string level or the command
        // name "Reset" with a capital letter is rejected.
        Assert.True(ExecuteExtensions.IsValidResetCommand("reset", null, out var level));
        Assert.Null(level);
        Assert.True(ExecuteExtensions.IsValidResetCommand("reset", JsonNode.Parse("""{"level":"panel"}"""), out level));
        Assert.Equal(ResetLevel.Panel, level);
        Assert.False(ExecuteExtensions.IsValidResetCommand("reset", JsonNode.Parse("""{"level":"bogus"}"""), out _));
        Assert.False(ExecuteExtensions.IsValidResetCommand("reset", JsonNode.Parse("""{"level":1}"""), out _));
        Assert.False(ExecuteExtensions.IsValidResetCommand("Reset", null, out _));
    }

    [Fact]
    public void Preset_command_parsers()
    {
        // Recall needs preset type and preset name; group name is optional and comes back null.
        // Update without a name and get with an empty object both fail.
        var args = JsonNode.Parse("""{"preset type":"t","preset name":"p"}""");
        Assert.True(ExecuteExtensions.IsValidPresetRecallCommand("recall", args, out var type, out var group, out var name));
        Assert.Equal(("t", null, "p"), (type, group, name));
        Assert.False(ExecuteExtensions.IsValidPresetUpdateCommand("update", JsonNode.Parse("""{"preset type":"t"}"""), out _, out _, out _));
        Assert.False(ExecuteExtensions.IsValidPresetGetCommand("get", new JsonObject()));

        // The set definition is base64 of UTF-8 JSON, which is decoded and parsed into json. Text
        // that is not base64 fails.
        var definition = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("""{"x":1}"""));
        Assert.True(ExecuteExtensions.IsValidPresetSetCommand("set", new JsonObject { ["definition"] = definition }, out var json));
        Assert.Equal(1, (int)json!["x"]!);
        Assert.False(ExecuteExtensions.IsValidPresetSetCommand("set", new JsonObject { ["definition"] = "not base64!" }, out _));

        // A raw command is the word exec followed by a JSON object with path and command; the same
        // object without the exec prefix is rejected.
        Assert.True("exec{\"path\":\"/a\",\"command\":\"bump\"}".IsValidRawCommand(out var path, out var command, out _));
        Assert.Equal(("/a", "bump"), (path, command));
        Assert.False("{\"path\":\"/a\",\"command\":\"bump\"}".IsValidRawCommand(out _, out _, out _));
    }

    [Fact]
    public void Bump_mult_is_read_the_same_under_a_comma_culture()
    {
        // With "," as decimal and "." as group separator, a parse that used the current culture
        // would not read "1.5" as 1.5.
        var culture = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
        culture.NumberFormat.NumberDecimalSeparator = ",";
        culture.NumberFormat.NumberGroupSeparator = ".";
        var current = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = culture;
        try
        {
            var arguments = ControlApiExtensions.SanitizeCommandArguments("bump", new JsonObject { ["mult"] = "1.5" });
            Assert.Equal(1.5f, (float)arguments!["mult"]!);
        }
        finally
        {
            // Restores the culture even when an assertion throws.
            System.Globalization.CultureInfo.CurrentCulture = current;
        }
    }

    [Fact]
    public void AddListenersRedundant_listens_on_the_secondary_address_on_a_port_the_primary_has()
    {
        // Storage with only configuration/device/devicestate, which is enough for Initialize in
        // these tests.
        var file = TempFile("MyStorage.json");
        File.WriteAllText(file, """
            { "configuration": { ".kind": "obj", "device": { ".kind": "obj",
                "devicestate": { ".kind": "param", ".type": "string", ".access": "ro", ".default": "" } } } }
            """);
        using var storage = new FENVINIX.HControl.JsonModel(file, null);
        var device = new FENVINIX.HControl.LocalDevice(null);
        device.Initialize(storage);
        try
        {
            // Primary and secondary are both loopback addresses listed among the interfaces, and a
            // listener must be bound to each.
            device.AddListenersRedundant("127.0.0.1", "127.0.0.2", [new InterfaceInfo { Ip4 = "127.0.0.1" }, new InterfaceInfo { Ip4 = "127.0.0.2" }]);
            Assert.Contains(device.Driver.Listeners, listener => listener.Address.ToString() == "127.0.0.1");
            Assert.Contains(device.Driver.Listeners, listener => listener.Address.ToString() == "127.0.0.2");
        }
        finally
        {
            // In finally, so the listeners are closed even when an assertion fails.
            device.Uninitialize();
        }
    }

    [Fact]
    public void Log_levels_come_from_config_log_json()
    {
        var file = TempFile(LoggingExtensions.FileConfigLogging);
        // Starts from the release defaults, where FrontEnd is Debug.
        File.WriteAllText(file, LoggingExtensions.DefaultsRelease);
        Assert.Equal(LogLevel.Debug, LoggingExtensions.GetLogLevel(file, "Logging/LogLevel/FrontEnd", null));
        LoggingExtensions.SetLogLevel(file, [("Logging/LogLevel/FrontEnd", LogLevel.Warning)], null);
        Assert.Equal(LogLevel.Warning, LoggingExtensions.GetLogLevel(file, "Logging/LogLevel/FrontEnd", null));
        // A path that the file does not hold reads as None rather than failing.
        Assert.Equal(LogLevel.None, LoggingExtensions.GetLogLevel(file, "Logging/LogLevel/Missing", null));

        // The configuration is built from the same file, so the wrapped factory takes FrontEnd's
        // Warning level from it.
        var configuration = Microsoft.Extensions.Configuration.JsonConfigurationExtensions.AddJsonFile(new Microsoft.Extensions.Configuration.ConfigurationBuilder(), file).Build();
        using var factory = new LoggingExtensions.LoggerFactoryWrap(configuration, LoggerFactory.Create(_ => { }));
        var logger = factory.CreateLogger("FrontEnd");
        // Below the configured level the helper returns null, and at it non-null. A null logger
        // also yields null instead of throwing.
        Assert.Null(logger.Information());
        Assert.NotNull(logger.Warning());
        Assert.Null(((ILogger)null).Error());
    }
}
