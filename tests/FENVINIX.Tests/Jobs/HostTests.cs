/*
 * Checks the host-facing topics of the running program through the API client, and what they leave
 * behind: log files, settings JSON files, storage values and lines the host process writes.
 * Effects that reach disk later are polled with WaitFor, which treats a half-written file as a
 * false condition, while pushes are awaited with Push after the matching Subscribe command. Most
 * tests use the shared program; the reset test starts its own host in a temporary folder on a free
 * port and removes both when done.
 */
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using FENVINIX.Tests.App;

namespace FENVINIX.Tests.Jobs;

/// <summary>
/// LOGGER, LOCAL_DEVICE_HOST, LOCAL_DEVICE_HOST_SUPPORT, CONFIGURATION_MANAGER, WINDOWS_MANAGER and STATIC_ROUTES
/// on the started program. The resets that wipe the program run on a program of their own.
/// </summary>
[Collection("Program")]
public sealed class HostTests(ProgramFixture fixture)
{
    /// <summary>
    /// Every reply and push carries its payload under data.
    /// </summary>
    private static JsonElement Data(JsonElement message) => message.GetProperty("data");

    /// <summary>
    /// Returns data.value as a string; a JSON null value reads as null, which the static routes
    /// test relies on after Clear.
    /// </summary>
    private static async Task<string> Get(ApiClient client, string topic, object request) =>
        Data(await client.Request(topic, request)).GetProperty("value").GetString();

    /// <summary>The value of a local storage parameter, from its first push.</summary>
    private static async Task<string> Value(ApiClient client, string path)
    {
        // Format string makes the value arrive as text whatever its type; each call sends a new
        // subscription and returns the first matching push.
        await client.Send("PARAMETER", new { command = "SUBSCRIBE_PARAMETER", idInfo = new { assetId = "$", path }, format = "string" });
        // TryGetProperty lets pushes without idInfo or value pass by instead of throwing inside
        // the predicate.
        return Data(await client.Push("PARAM_PUBLISH", d => d.TryGetProperty("idInfo", out var id) && id.GetProperty("path").GetString() == path &&
            d.TryGetProperty("value", out _))).GetProperty("value").GetString();
    }

    /// <summary>The text of the gzip log files; a file being written or removed meanwhile reads as empty.</summary>
    private static string Logs(string folder) => string.Concat(Directory.GetFiles(Path.Combine(folder, "Logs"), "*.gz").Select(file =>
    {
        // A file still being compressed can fail as InvalidDataException and one being removed as
        // IOException; both read as empty text, so a polling caller tries again.
        try
        {
            using var reader = new StreamReader(new GZipStream(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), CompressionMode.Decompress));
            return reader.ReadToEnd();
        }
        catch (Exception e) when (e is IOException or InvalidDataException) { return ""; }
    }));

    /// <summary>Waits up to 10 s; a settings file caught mid-write counts as not yet.</summary>
    private static async Task WaitFor(Func<bool> condition)
    {
        // JsonException covers a settings file parsed mid-write, IOException one that is locked or
        // gone.
        bool Holds() { try { return condition(); } catch (Exception e) when (e is IOException or JsonException) { return false; } }
        // 100 tries 100 ms apart make about 10 s; the final Assert runs the condition once more,
        // so a late success still passes.
        for (var i = 0; i < 100 && !Holds(); i++) await Task.Delay(100);
        Assert.True(Holds());
    }

    /// <summary>
    /// Parses a settings file in the fixture's folder by name; a missing key indexes to null.
    /// </summary>
    private JsonNode Settings(string file) => JsonNode.Parse(File.ReadAllText(Path.Combine(fixture.Folder, file)));

    [Fact]
    public async Task Logger_AnswersFrontEndLevel_AndLogWritesIntoTheLogFiles()
    {
        await using var client = await ApiClient.Connect(fixture.Port);
        Assert.Equal("Debug", await Get(client, "LOGGER", new { command = "GetLogLevel" }));

        // A fresh GUID makes the marker unique among all earlier log text.
        var marker = Guid.NewGuid().ToString();
        await client.Send("LOGGER", new { command = "Log", value = marker });
        await WaitFor(() => Logs(fixture.Folder).Contains(marker));
    }

    [Fact]
    public async Task LocalDeviceHost_AnswersAndPushesStates_AndStartDeviceIoWritesHostIntoStorage()
    {
        await using var client = await ApiClient.Connect(fixture.Port);
        Assert.Equal("FENVINIX Control", await Get(client, "LOCAL_DEVICE_HOST", new { command = "GetDisplayName" }));
        await client.Send("LOCAL_DEVICE_HOST", new { command = "SubscribeServicesLifecycleStateChanged" });
        // The first push after subscribing carries the current services state.
        Assert.Equal("Initialized", Data(await client.Push("AT_SubscribeServicesLifecycleStateChanged")).GetProperty("value").GetString());

        // Subscription first, then StartDeviceIo, then the wait for Running; GetDeviceIoState must
        // agree afterwards.
        await client.Send("LOCAL_DEVICE_HOST", new { command = "SubscribeDeviceIoStateChanged" });
        await client.Send("LOCAL_DEVICE_HOST", new { command = "StartDeviceIo" });
        await client.Push("AT_SubscribeDeviceIoStateChanged", d => d.GetProperty("value").GetString() == "Running");
        Assert.Equal("Running", await Get(client, "LOCAL_DEVICE_HOST", new { command = "GetDeviceIoState" }));

        // Host name, device state and IPv4 address are read back from the "$" storage after
        // StartDeviceIo.
        Assert.Equal(Dns.GetHostName(), await Value(client, "/configuration/network/hostname"));
        Assert.Contains(await Value(client, "/configuration/device/devicestate"), new[] { "Running", "Idle" });
        // The machine's own non-loopback IPv4 addresses; the stored interface address is checked
        // only when there is at least one.
        var own = NetworkInterface.GetAllNetworkInterfaces().SelectMany(i => i.GetIPProperties().UnicastAddresses).Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)).Select(a => a.ToString()).ToArray();
        if (own.Length > 0) Assert.Contains(await Value(client, "/configuration/network/interface/1/ipv4/ipaddress"), own);
    }

    [Fact]
    public async Task SetNetworkMode_PersistsTheModeInTheSettingsFile()
    {
        await using var client = await ApiClient.Connect(fixture.Port);
        await client.Send("LOCAL_DEVICE_HOST", new { command = "SetNetworkModeRedundant", primary = "127.0.0.1", secondary = "127.0.0.2" });
        // Secondary is read with ?. because the Network or Redundant section may not be written
        // yet.
        await WaitFor(() => (string)Settings(ConfigurationExtensions.FileConfigApplication)["Network"]?["Redundant"]?["Secondary"] == "127.0.0.2");
        Assert.Equal("Redundant", (string)Settings(ConfigurationExtensions.FileConfigApplication)["Network"]["Mode"]);

        await client.Send("LOCAL_DEVICE_HOST", new { command = "SetNetworkModeNonRedundant" });
        await WaitFor(() => (string)Settings(ConfigurationExtensions.FileConfigApplication)["Network"]["Mode"] == "NonRedundant");
        // Without ?. this indexing needs the Redundant section to still exist, while its Primary
        // entry is gone.
        Assert.Null(Settings(ConfigurationExtensions.FileConfigApplication)["Network"]["Redundant"]["Primary"]);
    }

    [Fact]
    public async Task Support_BuildLogLevelsEulaShareAndSettingsReachTheHost()
    {
        // The slash-separated path names the key HControl.Wrapper under Logging and LogLevel in
        // the logging settings file.
        const string path = "Logging/LogLevel/HControl.Wrapper";
        await using var client = await ApiClient.Connect(fixture.Port);
        Assert.Equal("Control", await Get(client, "LOCAL_DEVICE_HOST_SUPPORT", new { command = "GetBuildConfiguration" }));
        Assert.Equal("Debug", await Get(client, "LOCAL_DEVICE_HOST_SUPPORT", new { command = "GetLogLevel", path }));

        // A new level is written to config.log.json and the device engine restarts.
        await client.Send("LOCAL_DEVICE_HOST", new { command = "SubscribeResetChanged" });
        // Information first, then Debug, so the level ends where it started; each change is
        // awaited through the Device reset's Complete push before the file is read.
        foreach (var level in new[] { "Information", "Debug" })
        {
            await client.Send("LOCAL_DEVICE_HOST_SUPPORT", new { command = "SetLogLevel", level = new Dictionary<string, string> { [path] = level } });
            await client.Push("AT_SubscribeResetChanged", d => d.GetProperty("level").GetString() == "Device" && d.GetProperty("phase").GetString() == "Complete");
            Assert.Equal(level, (string)Settings(LoggingExtensions.FileConfigLogging)["Logging"]["LogLevel"]["HControl.Wrapper"]);
        }

        await client.Send("LOCAL_DEVICE_HOST_SUPPORT", new { command = "SetEula", accepted = true });
        await WaitFor(() => (bool?)Settings(ConfigurationExtensions.FileConfigApplication)["Application"]?["Eula"]?["Accepted"] == true);

        await client.Send("LOCAL_DEVICE_HOST_SUPPORT", new { command = "ShowSystemSettings" });
        // The settings request is seen only as a host output line with this text.
        Assert.NotNull(await ProgramFixture.ReadLine(fixture.Host, "MauiHost: settings UI requested"));

        await client.Send("LOCAL_DEVICE_HOST_SUPPORT", new { command = "ShareInternalsForSupport" });
        // The host line carries the zip path after " = ", taken as the second part of the split.
        var shared = (await ProgramFixture.ReadLine(fixture.Host, "MauiHost: share")).Split(" = ")[1];
        using var zip = ZipFile.OpenRead(shared);
        // The zip holds the three config files and the storage file under their bare names, plus
        // at least one gzip log under Logs.
        Assert.All(new[] { LoggingExtensions.FileConfigNLog, LoggingExtensions.FileConfigLogging, ConfigurationExtensions.FileConfigApplication, "MyStorage.json" },
            name => Assert.Contains(zip.Entries, e => e.FullName == name));
        Assert.Contains(zip.Entries, e => e.FullName.StartsWith("Logs") && e.FullName.EndsWith(".log.gz"));
    }

    [Fact]
    public async Task ConfigurationManager_GetsSetsAndPushesClientAndPersistentStates_UntilUnsubscribed()
    {
        await using var client = await ApiClient.Connect(fixture.Port);
        await client.Send("CONFIGURATION_MANAGER", new { command = "SubscribeClient" });
        await client.Send("CONFIGURATION_MANAGER", new { command = "SubscribePersistent" });

        // persistent = true stores the client state as persistent too, so both subscriptions push
        // id 3.
        await client.Send("CONFIGURATION_MANAGER", new { command = "SetClient", client = "host-tests", state = "View/Page", value = new { id = 3 }, persistent = true });
        Assert.Equal(3, Data(await client.Push("AT_SubscribeClient", d => d.GetProperty("state").GetString() == "View/Page")).GetProperty("value").GetProperty("id").GetInt32());
        Assert.Equal(3, Data(await client.Push("AT_SubscribePersistent", d => d.GetProperty("state").GetString() == "View/Page")).GetProperty("value").GetProperty("id").GetInt32());
        // Another client falls back to the persistent state only when asked to.
        Assert.Equal(3, Data(await client.Request("CONFIGURATION_MANAGER", new { command = "GetClient", client = "other", state = "View/Page", persistent = true })).GetProperty("value").GetProperty("id").GetInt32());
        // With persistent = false the other client, having no state of its own, gets JSON null.
        Assert.Equal(JsonValueKind.Null, Data(await client.Request("CONFIGURATION_MANAGER", new { command = "GetClient", client = "other", state = "View/Page", persistent = false })).GetProperty("value").ValueKind);

        await client.Send("CONFIGURATION_MANAGER", new { command = "SetPersistent", state = "Host/Theme", value = "dark" });
        Assert.Equal("dark", Data(await client.Push("AT_SubscribePersistent", d => d.GetProperty("state").GetString() == "Host/Theme")).GetProperty("value").GetString());
        Assert.Equal("dark", await Get(client, "CONFIGURATION_MANAGER", new { command = "GetPersistent", state = "Host/Theme" }));

        // An empty client name fails with status 500.
        var error = await client.Request("CONFIGURATION_MANAGER", new { command = "GetClient", client = "", state = "View", persistent = false });
        Assert.Equal(500, error.GetProperty("status").GetInt32());

        // After UnsubscribePersistent the value still changes, as GetPersistent shows, but no
        // AT_SubscribePersistent push arrives within one second.
        await client.Send("CONFIGURATION_MANAGER", new { command = "UnsubscribePersistent" });
        await client.Send("CONFIGURATION_MANAGER", new { command = "SetPersistent", state = "Host/Theme", value = "light" });
        Assert.Equal("light", await Get(client, "CONFIGURATION_MANAGER", new { command = "GetPersistent", state = "Host/Theme" }));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.Push("AT_SubscribePersistent", seconds: 1));
    }

    [Fact]
    public async Task WindowsManager_ListsCurrentWindows_AndCreatesActivatesAndClosesThroughTheHost()
    {
        await using var client = await ApiClient.Connect(fixture.Port);
        await client.Send("WINDOWS_MANAGER", new { command = "Subscribe" });
        // The first push after subscribing, of type current, lists the open windows and is
        // consumed before any create.
        await client.Push("AT_Subscribe", d => d.GetProperty("type").GetString() == "current");

        bool Is(JsonElement d, string view, string type) => d.GetProperty("view").GetString() == view && d.GetProperty("type").GetString() == type;
        foreach (var view in new[] { "host-tests-a", "host-tests-b" })
        {
            await client.Send("WINDOWS_MANAGER", new { command = "Create", view });
            await client.Push("AT_Subscribe", d => Is(d, view, "created"));
            await client.Push("AT_Subscribe", d => Is(d, view, "activated"));
        }
        // host-tests-b was activated last, so activating host-tests-a pushes b's deactivation
        // before a's activation.
        await client.Send("WINDOWS_MANAGER", new { command = "Activate", view = "host-tests-a" });
        await client.Push("AT_Subscribe", d => Is(d, "host-tests-b", "deactivated"));
        await client.Push("AT_Subscribe", d => Is(d, "host-tests-a", "activated"));
        foreach (var view in new[] { "host-tests-a", "host-tests-b" })
        {
            await client.Send("WINDOWS_MANAGER", new { command = "Close", view });
            await client.Push("AT_Subscribe", d => Is(d, view, "closed"));
        }
        // An empty view name fails with status 500.
        Assert.Equal(500, (await client.Request("WINDOWS_MANAGER", new { command = "Create", view = "" })).GetProperty("status").GetInt32());
    }

    [Fact]
    public async Task StaticRoutes_SetGetClear_OnTheStorage()
    {
        await using var client = await ApiClient.Connect(fixture.Port);
        // Tokens that are no address are skipped; the default port 4197 is not written out.
        await client.Send("STATIC_ROUTES", new { command = "Set", value = "127.0.0.1:5000 no-address 127.0.0.2:4197" });
        Assert.Equal("127.0.0.1:5000 127.0.0.2", await Get(client, "STATIC_ROUTES", new { command = "Get" }));
        await client.Send("STATIC_ROUTES", new { command = "Clear" });
        // After Clear the stored value is JSON null, read as null by Get.
        Assert.Null(await Get(client, "STATIC_ROUTES", new { command = "Get" }));
    }

    /// <summary>
    /// Each reset level the host handles pushes begin and finish, on a program of its own: the full reset puts back
    /// the release settings, the storage and the assets, also on a first launch whose licence acceptance is withdrawn.
    /// </summary>
    [Fact]
    public async Task Reset_EachLevelDoesItsWork_AndPushesBeginAndFinish()
    {
        // A temporary folder and free port of its own, so these resets leave the shared program
        // untouched.
        var folder = Directory.CreateTempSubdirectory("fenvinix-reset-").FullName;
        var port = ProgramFixture.FreePort();
        // An empty device list and a settings file holding only the API port.
        File.WriteAllText(Path.Combine(folder, "devices.json"), "[]");
        File.WriteAllText(Path.Combine(folder, ConfigurationExtensions.FileConfigApplication), "{\"ControlApi\":{\"Port\":" + port + "}}");
        var host = ProgramFixture.StartHost(folder);
        try
        {
            // The host's first state line must report Initialized before the client connects.
            Assert.StartsWith("MauiHost: state = Initialized", await ProgramFixture.ReadLine(host, "MauiHost: state"));
            await using var client = await ApiClient.Connect(port);
            await client.Send("LOCAL_DEVICE_HOST", new { command = "SubscribeResetChanged" });
            async Task Reset(string level)
            {
                await client.Send("LOCAL_DEVICE_HOST", new { command = "Reset", level });
                // Each level pushes Started and then Complete, awaited in that order.
                await client.Push("AT_SubscribeResetChanged", d => d.GetProperty("level").GetString() == level && d.GetProperty("phase").GetString() == "Started");
                await client.Push("AT_SubscribeResetChanged", d => d.GetProperty("level").GetString() == level && d.GetProperty("phase").GetString() == "Complete");
            }

            // A marker written and seen in the logs before the Logs reset, and absent after it.
            var marker = Guid.NewGuid().ToString();
            await client.Send("LOGGER", new { command = "Log", value = marker });
            await WaitFor(() => Logs(folder).Contains(marker));
            await Reset("Logs");
            Assert.DoesNotContain(marker, Logs(folder));

            // A panel folder with one file, which the Panel reset removes entirely.
            Directory.CreateDirectory(Path.Combine(folder, "ActivePanel"));
            File.WriteAllText(Path.Combine(folder, "ActivePanel", "CPVData.json"), "{}");
            await Reset("Panel");
            Assert.False(Directory.Exists(Path.Combine(folder, "ActivePanel")));

            await client.Send("LOCAL_DEVICE_HOST", new { command = "SubscribeDeviceLifecycleStateChanged" });
            // The first push after subscribing is consumed, so the waits below see only the
            // reset's Uninitialized and then Initialized.
            await client.Push("AT_SubscribeDeviceLifecycleStateChanged");
            await Reset("Device");
            await client.Push("AT_SubscribeDeviceLifecycleStateChanged", d => d.GetProperty("value").GetString() == "Uninitialized");
            await client.Push("AT_SubscribeDeviceLifecycleStateChanged", d => d.GetProperty("value").GetString() == "Initialized");

            // An asset deleted before the factory reset, which puts it back and rewrites the
            // application settings without the ControlApi section written above.
            File.Delete(Path.Combine(folder, "Assets", "control.json"));
            await Reset("Factory");
            Assert.Null(JsonNode.Parse(File.ReadAllText(Path.Combine(folder, ConfigurationExtensions.FileConfigApplication)))["ControlApi"]);
            Assert.True(File.Exists(Path.Combine(folder, "Assets", "control.json")));
            // After the factory reset the storage, device and services lifecycle states are all
            // Initialized again, answered on the same client.
            foreach (var command in new[] { "GetStorageLifecycleState", "GetDeviceLifecycleState", "GetServicesLifecycleState" })
                Assert.Equal("Initialized", await Get(client, "LOCAL_DEVICE_HOST", new { command }));
        }
        finally
        {
            // Stops the host and removes its folder even when an assertion failed.
            await ProgramFixture.Stop(host);
            Directory.Delete(folder, true);
        }
    }
}
