/*
 * Drives the running program over its API client to check device discovery, the local event log
 * and parameter access on the local storage asset "$" and on the devices amp-1 and mixer-1. The
 * helpers send commands with Send or Request and wait on Push for the matching publish, so a
 * subscription is sent before the action whose push it has to catch. Resets are awaited through
 * the AT_SubscribeResetChanged push, which needs SubscribeResetChanged first. Tests share one
 * started program, so values they change, such as Fit Vertically or the amp gain, are set back
 * before they end.
 */
using System.IO.Compression;
using FENVINIX.Tests.App;

namespace FENVINIX.Tests.Jobs;

/// <summary>
/// DEVICE_DISCOVERY, LOCAL_EVENT_LOG and PARAMETER on the started program: the local storage (asset "$"), the
/// stand-in devices amp-1 and mixer-1, and the commands the local device carries out.
/// </summary>
[Collection("Program")]
public sealed class DevicesParametersTests(ProgramFixture fixture)
{
    /// <summary>
    /// Paths of two boolean settings on asset "$"; the local storage test expects both to start
    /// false and sets them back to false.
    /// </summary>
    private const string FitH = "/Control/Settings/Fit Horizontally";
    private const string FitV = "/Control/Settings/Fit Vertically";

    /// <summary>
    /// Shape of idInfo in every PARAMETER command: the asset ("$", a "$."-prefixed id or a name
    /// such as "Amp") and the parameter path.
    /// </summary>
    private static object Id(string assetId, string path) => new { assetId, path };

    /// <summary>
    /// SET_PARAMETER goes out through Send, not Request; its effect is read back only from a later
    /// VALUE_CHANGE push, e.g. true on FitH pushes "true".
    /// </summary>
    private static Task Set(ApiClient client, string asset, string path, object value) =>
        client.Send("PARAMETER", new { command = "SET_PARAMETER", idInfo = Id(asset, path), format = "variant", value });

    /// <summary>
    /// The asset is always "$"; each (Key, Value) tuple becomes a key/value object, so ("level",
    /// "Logs") is sent as { key = "level", value = "Logs" }.
    /// </summary>
    private static Task Exec(ApiClient client, string path, string execCommand, params (string Key, string Value)[] args) =>
        client.Send("PARAMETER", new { command = "EXEC_PARAMETER", idInfo = Id("$", path), execCommand, args = args.Select(a => new { key = a.Key, value = a.Value }) });

    /// <summary>The next value push of the path; its value as text.</summary>
    private static async Task<string> Value(ApiClient client, string path, int seconds = 30) =>
        (await client.Push("PARAM_PUBLISH", d => d.GetProperty("publishType").GetString() == "VALUE_CHANGE" &&
            d.GetProperty("idInfo").GetProperty("path").GetString() == path, seconds)).GetProperty("data").GetProperty("value").GetRawText();

    /// <summary>
    /// Waits for the DISCOVERY publish of one device guid with the given change, "added" or
    /// "changed"; SUBSCRIBE_DISCOVERY must have been sent before.
    /// </summary>
    private static Task<JsonElement> Discovery(ApiClient client, string change, string guid) =>
        client.Push("publish", d => d.GetProperty("publishType").GetString() == "DISCOVERY" && d.GetProperty("change").GetString() == change &&
            d.GetProperty("guid").GetString() == guid);

    /// <summary>
    /// Matches only the Complete phase of the given level, passing over Started; without an earlier
    /// SubscribeResetChanged no push comes and Push gives up.
    /// </summary>
    private static Task Reset(ApiClient client, string level) =>
        client.Push("AT_SubscribeResetChanged", d => d.GetProperty("level").GetString() == level && d.GetProperty("phase").GetString() == "Complete");

    /// <summary>
    /// A Device reset: a new discovery cache, no device connected yet, the device IO stopped.
    /// </summary>
    private static async Task ResetDevice(ApiClient client)
    {
        // The subscription goes first so the Complete push of the reset below cannot be missed.
        await client.Send("LOCAL_DEVICE_HOST", new { command = "SubscribeResetChanged" });
        await client.Send("LOCAL_DEVICE_HOST", new { command = "Reset", level = "Device" });
        await Reset(client, "Device");
    }

    /// <summary>LOCAL_EVENT_LOG Get: the value is the event array as JSON text.</summary>
    private static async Task<JsonElement[]> Events(ApiClient client, long mark, string priority) =>
        JsonDocument.Parse((await client.Request("LOCAL_EVENT_LOG", new { command = "Get", mark, priority })).GetProperty("data").GetProperty("value").GetString())
            .RootElement.EnumerateArray().ToArray();

    private static string Text(JsonElement e) => e.GetProperty("event").GetString();

    /// <summary>
    /// Concatenates every decompressed full log in the fixture's Logs folder; the share flags let
    /// the program keep writing or deleting those files while they are open here.
    /// </summary>
    private string Logs()
    {
        var text = "";
        foreach (var file in Directory.GetFiles(Path.Combine(fixture.Folder, "Logs"), "*-full.log.gz"))
        {
            using var gzip = new GZipStream(File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), CompressionMode.Decompress);
            text += new StreamReader(gzip).ReadToEnd();
        }
        return text;
    }

    [Fact]
    public async Task Discovery_AfterDeviceReset_PushesListenersAndStandInDevices_AndTimingsReachTheEngine()
    {
        await using var client = await ApiClient.Connect(fixture.Port);
        await ResetDevice(client);
        // The highest sequence number logged so far, or 0 when the log is empty, so the later
        // Events call sees only entries written after this point.
        var mark = (await Events(client, 0, "Debug")).Select(e => e.GetProperty("seqno").GetInt64()).DefaultIfEmpty().Max();

        // Both subscriptions precede StartDeviceIo, whose listener and discovery pushes they have
        // to catch.
        await client.Send("DEVICE_DISCOVERY", new { command = "SUBSCRIBE_ADD_REMOVE_LISTENER" });
        await client.Send("DEVICE_DISCOVERY", new { command = "SUBSCRIBE_DISCOVERY" });
        await client.Send("LOCAL_DEVICE_HOST", new { command = "StartDeviceIo" });
        var listener = await client.Push("publish", d => d.GetProperty("publishType").GetString() == "LISTENER");
        Assert.True(listener.GetProperty("data").GetProperty("isAdded").GetBoolean());
        await Discovery(client, "added", "amp-1");
        await Discovery(client, "added", "mixer-1");
        Assert.Contains(await Events(client, mark, "Information"), e => Text(e) == "Discovery started");

        // A subscription connects the device: a change of its cache entry.
        await client.Send("PARAMETER", new { command = "SUBSCRIBE_PARAMETER", idInfo = Id("$.mixer-1", "/Mute"), format = "variant" });
        await Discovery(client, "changed", "mixer-1");

        // An unknown command comes back through Request with a message that repeats the command
        // text.
        var error = await client.Request("DEVICE_DISCOVERY", new { command = "SUBSCRIBE_DISCOVERYY" });
        Assert.Equal("unknown command = SUBSCRIBE_DISCOVERYY", error.GetProperty("data").GetProperty("message").GetString());

        // The engine holds each timing within its limits and answers the value it applied.
        await client.Send("DEVICE_DISCOVERY", new { command = "SET_DISCO_INTERVAL", interval = 900001 });
        await client.Send("DEVICE_DISCOVERY", new { command = "SET_KEEP_ALIVE_INTERVAL", interval = 900002 });
        await client.Send("DEVICE_DISCOVERY", new { command = "SET_REPLY_TIMEOUT", timeout = 900003 });
        // The engine's log lines reach the gzip files later, so the files are polled every 200 ms
        // for up to 20 s, keyed on the reply timeout because it is sent last.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!Logs().Contains("value = 900003 result = 60000") && DateTime.UtcNow < deadline) await Task.Delay(200);
        var logs = Logs();
        Assert.All(new[] { 900001, 900002, 900003 }, value => Assert.Contains($"value = {value} result = 60000", logs));
    }

    [Fact]
    public async Task EventLog_GetAfterMarkAtPriority_ReturnsLoggedEvents_AndTheProgramStart()
    {
        await using var client = await ApiClient.Connect(fixture.Port);
        var events = await Events(client, 0, "Information");
        Assert.Contains(events, e => Text(e).StartsWith("Application started"));
        // Max needs at least one event, which the assertion above proves.
        var mark = events.Max(e => e.GetProperty("seqno").GetInt64());

        // Two Test-category events at Warning and Information, plus a Warning with an empty
        // category that the category filter below drops.
        await client.Send("LOCAL_EVENT_LOG", new { command = "Log", priority = "Warning", category = "Test", @event = "first" });
        await client.Send("LOCAL_EVENT_LOG", new { command = "Log", priority = "Information", category = "Test", @event = "second" });
        await client.Send("LOCAL_EVENT_LOG", new { command = "Log", priority = "Warning", category = "", @event = "no category" });

        // Asking at Warning leaves out "second", logged at Information; asking at Information
        // returns both, in logged order.
        var after = (await Events(client, mark, "Warning")).Where(e => e.GetProperty("category").GetString() == "Test").ToArray();
        Assert.Equal(new[] { "first" }, after.Select(Text));
        // The priority comes back as the number of the EventLogPriority member, not its name.
        Assert.Equal((int)EventLogPriority.Warning, after[0].GetProperty("priority").GetInt32());
        Assert.Equal(new[] { "first", "second" }, (await Events(client, mark, "Information")).Where(e => e.GetProperty("category").GetString() == "Test").Select(Text));
    }

    [Fact]
    public async Task Parameters_OnLocalStorage_InfoSubscribeSetUnsubscribe()
    {
        await using var client = await ApiClient.Connect(fixture.Port);
        // hcontrolInfo carries the value type; an unknown path is answered with an error message
        // naming asset and path.
        var info = await client.Request("PARAMETER", new { command = "GET_PARAMETER_INFO", idInfo = Id("$", FitH) });
        Assert.Equal("boolean", info.GetProperty("data").GetProperty("hcontrolInfo").GetProperty("_type").GetString());
        var unknown = await client.Request("PARAMETER", new { command = "GET_PARAMETER_INFO", idInfo = Id("$", "/Control/Settings/Nope") });
        Assert.Equal("No parameter information for asset = $ path = /Control/Settings/Nope", unknown.GetProperty("data").GetProperty("message").GetString());

        // One SUBSCRIBE_PARAMETERS call pushes a VALUE_CHANGE with the current value of each path,
        // false for both at the start.
        await client.Send("PARAMETER", new { command = "SUBSCRIBE_PARAMETERS", parameters = new[] { FitH, FitV }.Select(path => new { idInfo = Id("$", path), format = "variant" }) });
        Assert.Equal("false", await Value(client, FitH));
        Assert.Equal("false", await Value(client, FitV));
        await Set(client, "$", FitH, true);
        await Set(client, "$", FitV, true);
        Assert.Equal("true", await Value(client, FitH));
        Assert.Equal("true", await Value(client, FitV));

        // After the unsubscribe FitH no longer pushes; FitV is set after it and still pushes, and
        // waiting for FitV first gives FitH's set time to land before the one-second wait that
        // must end in OperationCanceledException.
        await client.Send("PARAMETER", new { command = "UNSUBSCRIBE_PARAMETER", idInfo = Id("$", FitH), format = "variant" });
        await Set(client, "$", FitH, false);
        await Set(client, "$", FitV, false);
        Assert.Equal("false", await Value(client, FitV));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Value(client, FitH, 1));
    }

    [Fact]
    public async Task Parameters_OnStandInDevices_ByIdAndByName_SetWithinTheirRange()
    {
        await using var client = await ApiClient.Connect(fixture.Port);
        // A Device reset and a new StartDeviceIo, as in the discovery test, before subscribing to
        // amp-1 and mixer-1.
        await ResetDevice(client);
        await client.Send("LOCAL_DEVICE_HOST", new { command = "StartDeviceIo" });
        await client.Send("PARAMETER", new { command = "SUBSCRIBE_PARAMETERS", parameters = new[] {
            new { idInfo = Id("$.amp-1", "/Gain"), format = "variant" }, new { idInfo = Id("Mixer", "/Mute"), format = "variant" } } });
        // The starting gain as raw JSON text, kept to put it back at the end, where it has to
        // parse as an int.
        var gain = await Value(client, "/Gain");
        Assert.Equal("false", await Value(client, "/Mute"));

        // Gain is 0..10: the device refuses 70, and only 7 is published.
        await Set(client, "Amp", "/Gain", 70);
        // The same gain as the line above, addressed by the "$.amp-1" id instead of the name
        // "Amp".
        await Set(client, "$.amp-1", "/Gain", 7);
        await Set(client, "Mixer", "/Mute", true);
        Assert.Equal("7", await Value(client, "/Gain"));
        Assert.Equal("true", await Value(client, "/Mute"));

        // Puts back the starting gain and mute, leaving the shared program as it was found.
        await Set(client, "Amp", "/Gain", int.Parse(gain));
        await Set(client, "Mixer", "/Mute", false);
        Assert.Equal(gain, await Value(client, "/Gain"));
        Assert.Equal("false", await Value(client, "/Mute"));
    }

    [Fact]
    public async Task ExecParameter_OnLocalDevice_ResetsAndSetsUpdatesRecallsPresets()
    {
        await using var client = await ApiClient.Connect(fixture.Port);
        await client.Send("LOCAL_DEVICE_HOST", new { command = "SubscribeResetChanged" });
        // The mark is taken before the Logs reset, so the events checked at the end include that
        // reset's own entry.
        var mark = (await Events(client, 0, "Debug")).Select(e => e.GetProperty("seqno").GetInt64()).DefaultIfEmpty().Max();

        await Exec(client, "/configuration/commands", "reset", ("level", "Logs"));
        await Reset(client, "Logs");

        // One Scene preset, group Main, name Fit, setting Fit Vertically to true on "$"; it goes
        // out as base64 UTF-8 in the definition argument, and deploying it runs a Deployment
        // reset.
        var presets = """{ "version": "1", "presets": [ { "type": "Scene", "group": "Main", "name": "Fit", "text": { "devices": [ "$" ], "parameters": [ { "path": "/Control/Settings/Fit Vertically", "value": true } ] } } ] }""";
        await Exec(client, "/presets", "set", ("definition", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(presets))));
        await Reset(client, "Deployment");
        (string, string)[] fit = [("preset type", "Scene"), ("group name", "Main"), ("preset name", "Fit")];

        await client.Send("PARAMETER", new { command = "SUBSCRIBE_PARAMETER", idInfo = Id("$", FitV), format = "variant" });
        Assert.Equal("false", await Value(client, FitV));
        // Type, group and name pick the preset; recall applies its stored value.
        await Exec(client, "/presets", "recall", fit);
        Assert.Equal("true", await Value(client, FitV));

        // Update stores the current value in the preset: false, recalled over a later true.
        await Set(client, "$", FitV, false);
        Assert.Equal("false", await Value(client, FitV));
        await Exec(client, "/presets", "update", fit);
        await Set(client, "$", FitV, true);
        Assert.Equal("true", await Value(client, FitV));
        await Exec(client, "/presets", "recall", fit);
        Assert.Equal("false", await Value(client, FitV));

        // Events since the mark at Debug priority, searched for the log removal, the deployment
        // and the update result.
        var events = (await Events(client, mark, "Debug")).Select(Text).ToArray();
        Assert.Contains("Logs removed, command initiated remotely", events);
        Assert.Contains("Presets deployed", events);
        Assert.Contains("Preset execution result = \"Success\" for command = \"update\" type = \"Scene\" group = \"Main\" preset = \"Fit\"", events);

        // The last recall left FitV false; the Panel reset is awaited to Complete before the test
        // ends.
        await client.Send("LOCAL_DEVICE_HOST", new { command = "Reset", level = "Panel" });
        await Reset(client, "Panel");
    }
}
