/*
 * End-to-end tests against the running program, shared through the Program collection fixture.
 * Each test connects its own API client to the fixture's port, subscribes to the push topics it
 * needs, triggers a deployment and then waits for pushed messages in the order the program emits
 * them. File deployments go through Pick: the command goes out first, then the file path is
 * written to the host's standard input. Helper methods wrap the repeated protocol steps:
 * subscribing to a parameter, waiting for one of its values, recalling a Scene preset in group
 * Main, reading a string value and removing the panel with a Panel reset.
 */
using System.IO.Compression;
using FENVINIX.Tests.App;

namespace FENVINIX.Tests.Jobs;

/// <summary>
/// APPLICATION on the started program: deployments from files chosen through the host's file picker (which
/// reads the path from the host's standard input) and from a package asset. Each test that leaves a panel or
/// presets removes them again with a Panel reset.
/// </summary>
[Collection("Program")]
public sealed class ApplicationTests(ProgramFixture fixture) : IDisposable
{
    /// <summary>
    /// The parameter that the presets, the action group and the synchronization file in these tests
    /// all set.
    /// </summary>
    private const string Zoom = "/Control/Settings/Zoom";

    /// <summary>
    /// A new folder for every test instance, since xUnit creates one instance per test; Dispose
    /// deletes it with everything inside.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("fenvinix-deployment-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string Write(string name, string text)
    {
        var file = Path.Combine(_folder, name);
        // Creates subfolders, so names such as full/CPVData.json can be written directly.
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, text);
        return file;
    }

    /// <summary>
    /// Reads the type field (begin, progress or end) that the transfer and deployment pushes are
    /// matched on.
    /// </summary>
    private static string Type(JsonElement data) => data.GetProperty("type").GetString();

    /// <summary>Sends a LoadDeployment… command and answers the host's file picker with the file.</summary>
    private async Task Pick(ApiClient client, string command, string file)
    {
        // The command is sent before the path is written, so the picker request comes first; Flush
        // makes the path line reach the host at once.
        await client.Send("APPLICATION", new { command });
        fixture.Host.StandardInput.WriteLine(file);
        fixture.Host.StandardInput.Flush();
    }

    private static async Task<JsonElement> Subscribe(ApiClient client, string path)
    {
        // Subscribes with assetId "$" and number format, then waits for the first VALUE_CHANGE
        // publish for that path, so the subscription is active before any later wait for a value.
        await client.Send("PARAMETER", new { command = "SUBSCRIBE_PARAMETER", idInfo = new { assetId = "$", path }, format = "number" });
        return await client.Push("PARAM_PUBLISH", d => d.GetProperty("idInfo").GetProperty("path").GetString() == path &&
            d.GetProperty("publishType").GetString() == "VALUE_CHANGE");
    }

    private static Task<JsonElement> Value(ApiClient client, string path, int value) =>
        client.Push("PARAM_PUBLISH", d => d.GetProperty("idInfo").GetProperty("path").GetString() == path &&
            d.TryGetProperty("value", out var v) && v.GetDouble() == value);

    private static Task Recall(ApiClient client, string preset) =>
        client.Send("PARAMETER", new { command = "EXEC_PARAMETER", idInfo = new { assetId = "$", path = "/presets" }, execCommand = "recall",
            args = new[] { new { key = "preset type", value = "Scene" }, new { key = "group name", value = "Main" }, new { key = "preset name", value = preset } } });

    private static async Task<string> Get(ApiClient client, string topic, string command) =>
        (await client.Request(topic, new { command })).GetProperty("data").GetProperty("value").GetString();

    private static async Task RemovePanel(ApiClient client)
    {
        // Subscribes before resetting, so the Complete phase of the Panel reset cannot be missed.
        await client.Send("LOCAL_DEVICE_HOST", new { command = "SubscribeResetChanged" });
        await client.Send("LOCAL_DEVICE_HOST", new { command = "Reset", level = "Panel" });
        await client.Push("AT_SubscribeResetChanged", d => d.GetProperty("level").GetString() == "Panel" && d.GetProperty("phase").GetString() == "Complete");
    }

    [Fact]
    public async Task LoadDeploymentFull_ThroughPicker_PushesProgress_AndMakesPanelPresetsAndActionGroupsLive()
    {
        // The four files zipped below make a full deployment. They hold a panel named Stage with
        // one control bound to /Gain on amp-1, that parameter's descriptor, the Scene presets
        // Bright (Zoom 150) and Dim (Zoom 50) in group Main, and one action group.
        Write("full/CPVData.json", """
            { "panelName": "Stage", "projectName": "Tour", "pages": [ { "properties": { "name": "Main" }, "sections": [],
                "controls": [ { "className": "Talvitra.Designer.Fader", "parameterBindings": [ { "assetId": "amp-1", "path": "/Gain" } ] } ] } ] }
            """);
        Write("full/ParameterDescriptor.json", """{ "parameters": [ { "data": { "idInfo": { "assetId": "amp-1", "path": "/Gain" }, "hcontrolInfo": { "_type": "integer" } } } ] }""");
        Write("full/Presets.json", """
            { "version": "1", "presets": [
              { "type": "Scene", "group": "Main", "name": "Bright", "text": { "devices": [ "$" ], "parameters": [ { "path": "/Control/Settings/Zoom", "value": 150 } ] } },
              { "type": "Scene", "group": "Main", "name": "Dim", "text": { "devices": [ "$" ], "parameters": [ { "path": "/Control/Settings/Zoom", "value": 50 } ] } } ] }
            """);
        // Setting /Control/Bright recalls the preset Bright on this device.
        Write("full/ActionGroups.json", """
            { "actionGroups": [ { "path": "/Control/Bright", "outputRule": "exec", "data1": "$",
                "data2": "exec {\"path\": \"/presets\", \"command\": \"recall\", \"arguments\": { \"preset type\": \"Scene\", \"group name\": \"Main\", \"preset name\": \"Bright\" } }" } ] }
            """);
        var zip = Path.Combine(_folder, "full.zip");
        ZipFile.CreateFromDirectory(Path.Combine(_folder, "full"), zip);

        await using var client = await ApiClient.Connect(fixture.Port);
        // Both subscriptions come before Pick, so the begin pushes cannot be missed.
        await client.Send("APPLICATION", new { command = "SubscribeFileTransfer" });
        await client.Send("APPLICATION", new { command = "SubscribeDeployment" });
        await Pick(client, "LoadDeploymentFull", zip);

        // The file transfer goes begin, progress reaching 100, end, and only then do the
        // deployment's begin and end follow.
        await client.Push("AT_SubscribeFileTransfer", d => Type(d) == "begin");
        await client.Push("AT_SubscribeFileTransfer", d => Type(d) == "progress" && d.GetProperty("progress").GetInt32() == 100);
        await client.Push("AT_SubscribeFileTransfer", d => Type(d) == "end");
        await client.Push("AT_SubscribeDeployment", d => Type(d) == "begin");
        await client.Push("AT_SubscribeDeployment", d => Type(d) == "end");

        // After the deployment the panel contains Stage, there is no load error, and the display
        // name carries the panel name.
        Assert.Contains("\"Stage\"", await Get(client, "APPLICATION", "LoadPanel"));
        Assert.Null(await Get(client, "APPLICATION", "LoadError"));
        Assert.Equal("FENVINIX Control - Stage", await Get(client, "LOCAL_DEVICE_HOST", "GetDisplayName"));

        await Subscribe(client, Zoom);
        // Recalling Dim first moves Zoom to 50, so the later 150 can only come from the action
        // group recalling Bright.
        await Recall(client, "Dim");
        await Value(client, Zoom, 50);
        await client.Send("PARAMETER", new { command = "SET_PARAMETER", idInfo = new { assetId = "$", path = "/Control/Bright" }, format = "number", value = 1 });
        await Value(client, Zoom, 150);

        // After the Panel reset the display name is back to the plain program name.
        await RemovePanel(client);
        Assert.Equal("FENVINIX Control", await Get(client, "LOCAL_DEVICE_HOST", "GetDisplayName"));
    }

    [Fact]
    public async Task LoadDeploymentPresets_AndParametersSynchronization_ThroughPicker()
    {
        // A presets-only file (version 2) with one Scene preset, Wide, that sets Zoom to 200.
        var presets = Write("presets.json", """
            { "version": "2", "presets": [ { "type": "Scene", "group": "Main", "name": "Wide",
                "text": { "devices": [ "$" ], "parameters": [ { "path": "/Control/Settings/Zoom", "value": 200 } ] } } ] }
            """);
        var synchronization = Write("sync.json", """{ "parameters": [ { "path": "/Control/Settings/Zoom", "value": 120 } ] }""");

        await using var client = await ApiClient.Connect(fixture.Port);
        await client.Send("APPLICATION", new { command = "SubscribeFileTransfer" });
        await client.Send("APPLICATION", new { command = "SubscribeDeployment" });
        await Pick(client, "LoadDeploymentPresets", presets);
        // Only the deployment's end is awaited, since that is when the new preset can be recalled.
        await client.Push("AT_SubscribeDeployment", d => Type(d) == "end");

        await Subscribe(client, Zoom);
        await Recall(client, "Wide");
        await Value(client, Zoom, 200);

        // A synchronization only sets the parameters: a file transfer, no deployment.
        await Pick(client, "LoadDeploymentParametersSynchronization", synchronization);
        await client.Push("AT_SubscribeFileTransfer", d => Type(d) == "end");
        // The synchronization file's value 120 reaches Zoom without any recall.
        await Value(client, Zoom, 120);

        await RemovePanel(client);
    }

    [Fact]
    public async Task LoadDeploymentFullPreloaded_DeploysThePackageAsset_AndFailedDeploymentsAnswerLoadError()
    {
        await using var client = await ApiClient.Connect(fixture.Port);
        await client.Send("APPLICATION", new { command = "SubscribeDeployment" });

        // The value names a package asset instead of a picked file; after deploying, no copy of it
        // remains in the fixture's folder.
        await client.Send("APPLICATION", new { command = "LoadDeploymentFullPreloaded", value = "preloaded.zip" });
        await client.Push("AT_SubscribeDeployment", d => Type(d) == "end");
        Assert.Contains("\"Preloaded\"", await Get(client, "APPLICATION", "LoadPanel"));
        Assert.Equal("FENVINIX Control - Preloaded", await Get(client, "LOCAL_DEVICE_HOST", "GetDisplayName"));
        Assert.False(File.Exists(Path.Combine(fixture.Folder, "preloaded.zip")));

        // A package asset that is no deployment archive: the deployment fails and the panel is gone.
        await client.Send("APPLICATION", new { command = "LoadDeploymentFullPreloaded", value = "blank.json" });
        await client.Push("AT_SubscribeDeployment", d => Type(d) == "end");
        Assert.Equal("Error processing deployment file", await Get(client, "APPLICATION", "LoadError"));
        Assert.Null(await Get(client, "APPLICATION", "LoadPanel"));
        Assert.Equal("FENVINIX Control", await Get(client, "LOCAL_DEVICE_HOST", "GetDisplayName"));

        // This command always ends the deployment with the fixed error text "Test Error".
        await client.Send("APPLICATION", new { command = "LoadDeploymentError" });
        await client.Push("AT_SubscribeDeployment", d => Type(d) == "end");
        Assert.Equal("Test Error", await Get(client, "APPLICATION", "LoadError"));
    }

    [Fact]
    public async Task RequestWithEmptyCommand_GetsAnError_AndTheProgramKeepsServing()
    {
        await using var client = await ApiClient.Connect(fixture.Port);
        // A request with an empty command string.
        await client.Send("APPLICATION", new { command = "" });

        // The error reply is matched by status 500 and the absence of commandId, and its message
        // must mention command. A later LoadError request still answering 200, and the host not
        // having exited, show that the program kept running.
        var error = await client.Next(m => m.TryGetProperty("status", out var status) && status.GetInt32() == 500 && !m.TryGetProperty("commandId", out _));
        Assert.Contains("command", error.GetProperty("data").GetProperty("message").GetString());
        Assert.Equal(200, (await client.Request("APPLICATION", new { command = "LoadError" })).GetProperty("status").GetInt32());
        Assert.False(fixture.Host.HasExited);
    }
}
