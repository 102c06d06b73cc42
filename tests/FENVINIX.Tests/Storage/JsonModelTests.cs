/*
 * Runs xUnit tests against JsonModel, opened on a small JSON storage file that the constructor
 * writes into a new temporary folder. Open tracks every model so that Dispose can release them all
 * before deleting the folder. The tests write and read parameters in several formats and check the
 * result codes and the file contents. They also drive the StorageExtensions helpers, LocalEventLog
 * (which finds the storage through a service provider) and PresetCache through that same storage.
 */
using FENVINIX.HControl;
using Microsoft.Extensions.DependencyInjection;
using Result = FENVINIX.Foundation.StorageDefinitions.Result;

namespace FENVINIX.Tests.Storage;

/// <summary>
/// The local storage (JsonModel over the stand-in engine) and the Foundation code that uses it,
/// on a small storage file written into a temporary folder.
/// </summary>
public class JsonModelTests : IDisposable
{
    /// <summary>
    /// Paths of the three parameters declared under Control/Settings in the file below; the space
    /// in "Lock Panel" stays part of the path segment.
    /// </summary>
    const string Zoom = "/Control/Settings/Zoom";
    const string Mode = "/Control/Settings/Mode";
    const string LockPanel = "/Control/Settings/Lock Panel";

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder and its own
    /// copy of the storage file.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("fenvinix-storage-").FullName;
    /// <summary>
    /// Each model opened here is disposed in Dispose before the folder is removed.
    /// </summary>
    readonly List<JsonModel> _models = [];

    public JsonModelTests()
    {
        // Zoom is the only parameter with a ".value", which the first test relies on. Zoom's
        // ".min" and ".max" bound its number, the name's bound its length, and "network" is an
        // empty object that the route tests fill.
        File.WriteAllText(Path.Combine(_folder, "MyStorage.json"), """
        {
          "version": { ".kind": "param", ".type": "string", ".access": "ro", ".default": "v1" },
          "configuration": { ".kind": "obj",
            "device": { ".kind": "obj",
              "name": { ".kind": "param", ".type": "string", ".access": "rw", ".min": 1, ".max": 8, ".default": "device" },
              "devicestate": { ".kind": "param", ".type": "string", ".access": "ro", ".default": "" } },
            "network": { ".kind": "obj" } },
          "Control": { ".kind": "obj",
            "Settings": { ".kind": "obj",
              "Zoom": { ".kind": "param", ".type": "integer", ".access": "rw", ".min": 0, ".max": 200, ".default": 100, ".value": 100 },
              "Mode": { ".kind": "param", ".type": "enum", ".access": "rw", ".enums": [ "Off", "On", "Auto" ], ".default": 0 },
              "Lock Panel": { ".kind": "param", ".type": "boolean", ".access": "rw", ".default": false } } }
        }
        """);
    }

    public void Dispose()
    {
        _models.ForEach(model => model.Dispose());
        Directory.Delete(_folder, true);
    }

    JsonModel Open()
    {
        // Each call opens a new model on the same file, so a reopened model sees what an earlier
        // one wrote.
        var model = new JsonModel(Path.Combine(_folder, "MyStorage.json"), null);
        _models.Add(model);
        return model;
    }

    /// <summary>
    /// SetParameter takes its value as a JsonElement, so plain values are serialized into one here.
    /// </summary>
    static JsonElement J<T>(T value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public void Parameters_read_and_write_in_each_format_and_go_to_the_file()
    {
        var storage = Open();

        // A normalized write maps onto the 0 to 200 range: 0 + 0.25 × 200 = 50.
        Assert.Equal(Result.PathOk, storage.SetParameter(Zoom, "norm", J(0.25), true));
        Assert.Equal(50, storage.GetNumber(Zoom, 0));
        Assert.Equal("50", storage.GetString(Zoom));
        Assert.Equal(Result.PathOk, storage.SetParameter(Mode, "string", J("Auto"), true));
        Assert.Equal(2, storage.GetNumber(Mode, 0));
        Assert.Equal("Auto", storage.GetString(Mode));
        // Mode's "Auto" is index 2 of three values, so its normalized value is 2 / (3 − 1) = 1.0.
        Assert.Equal(1.0, storage.GetNormalized(Mode, 0.0));
        storage.SetVariant(LockPanel, true);
        Assert.True(storage.GetBoolean(LockPanel));

        // Number and normalized formats do not apply to a string parameter, so both directions are
        // refused with InvalidFormat.
        Assert.Equal(Result.InvalidFormat, storage.SetParameter("/configuration/device/name", "number", J(1), false));
        Assert.Equal(Result.InvalidFormat, storage.GetParameter("/configuration/device/name", "norm", out _));
        Assert.Equal(Result.PathInvalidPath, storage.GetParameter("/Control/Nothing", "variant", out _));

        // .value is written where the node has one, else .default; the file is current at once.
        var file = JsonNode.Parse(File.ReadAllText(Path.Combine(_folder, "MyStorage.json")));
        // Zoom kept its default of 100 and got the new value in ".value"; Mode has no ".value", so
        // its default became 2.
        Assert.Equal(50, (int)file["Control"]["Settings"]["Zoom"][".value"]);
        Assert.Equal(100, (int)file["Control"]["Settings"]["Zoom"][".default"]);
        Assert.Equal(2, (int)file["Control"]["Settings"]["Mode"][".default"]);
    }

    [Fact]
    public void Check_refuses_range_length_and_access_but_an_unchecked_write_goes_through()
    {
        var storage = Open();

        // 300 exceeds the maximum of 200, and "far too long" has 12 characters against a limit of
        // 8.
        Assert.Equal(Result.InvalidValue, storage.SetParameter(Zoom, "number", J(300), true));
        Assert.Equal(Result.InvalidValue, storage.SetParameter("/configuration/device/name", "string", J("far too long"), true));
        Assert.Equal(Result.PathReadOnly, storage.SetParameter(StorageExtensions.PathConfigurationDeviceState, "string", J("Running"), true));
        // The refused writes leave the earlier value of 100 untouched.
        Assert.Equal(100, storage.GetNumber(Zoom, 0));

        // The extension setter stores the value even though the node is read-only and the checked
        // write above was refused.
        storage.SetConfigurationDeviceState("Running");
        Assert.Equal("Running", storage.GetConfigurationDeviceState());
    }

    [Fact]
    public void A_change_calls_back_once_with_full_path_and_the_event_log_audits_the_device_name()
    {
        var storage = Open();
        var calls = new List<string>();
        storage.ParameterChangedCallback += (path, format) => calls.Add($"{path}|{format}");
        // LocalEventLog takes the storage from the provider, so IStorage is registered as this
        // same model.
        var eventLog = new LocalEventLog(null);
        eventLog.InitializeDependencies(new ServiceCollection().AddSingleton<IStorage>(storage).BuildServiceProvider());

        storage.SetConfigurationDeviceName("panel");
        // The second call sets the same value again, and it triggers neither a second callback nor
        // a second audit event.
        storage.SetConfigurationDeviceName("panel");

        Assert.Equal(["/configuration/device/name|string"], calls);
        Assert.Equal("panel", storage.GetConfigurationDeviceName());
        Assert.Equal(["HControl device name changed : name = \"panel\""], eventLog.RetrieveEvents(0, EventLogPriority.Audit).Select(info => info.Event));
    }

    [Fact]
    public void Events_are_numbered_kept_in_event_log_and_retrieved_after_a_mark_at_a_priority()
    {
        var storage = Open();
        var eventLog = new LocalEventLog(null);
        eventLog.InitializeDependencies(new ServiceCollection().AddSingleton<IStorage>(storage).BuildServiceProvider());
        eventLog.LogEvent(EventLogPriority.Information, LocalEventLog.CategoryApplication, "one");
        eventLog.LogEvent(EventLogPriority.Error, LocalEventLog.CategoryApplication, "two");
        eventLog.LogEvent(EventLogPriority.Debug, LocalEventLog.CategoryApplication, "three");

        // Mark 0 with Debug priority returns all three events, numbered from 1 in the order they
        // were logged.
        var all = storage.RetrieveEvents(0, EventLogPriority.Debug);
        Assert.Equal(["one", "two", "three"], all.Select(info => info.Event));
        Assert.Equal([1ul, 2ul, 3ul], all.Select(info => info.SeqNumber.Value));
        Assert.All(all, info => Assert.NotNull(info.Time));
        // After mark 1, "one" is excluded; at Warning, "three" (Debug) is excluded as well,
        // leaving only the Error event.
        Assert.Equal(["two"], storage.RetrieveEvents(1, EventLogPriority.Warning).Select(info => info.Event));

        storage.Dispose();
        // A reopened model continues numbering from event.log, so the next event is 4, and the log
        // holds one line per event.
        var reopened = Open();
        Assert.True(reopened.StoreEvent(new EventLogInfo { Priority = EventLogPriority.Audit, Event = "four" }));
        Assert.Equal([4ul], reopened.RetrieveEvents(3, EventLogPriority.Debug).Select(info => info.SeqNumber.Value));
        Assert.Equal(4, File.ReadAllLines(Path.Combine(_folder, "event.log")).Length);
    }

    [Fact]
    public void SetJson_stores_a_copy_under_created_parents_and_GetJson_returns_a_copy()
    {
        var storage = Open();
        var node = new JsonObject { [".kind"] = "param", [".type"] = "string", [".default"] = "a" };

        // SetJson creates the missing parents /Auxiliary and /Auxiliary/Extra as objects.
        storage.SetJson("/Auxiliary/Extra", "p", node);
        // The stored node is a copy, so changing the caller's node or the node returned by GetJson
        // leaves the stored default "a".
        node[".default"] = "changed";
        var copy = storage.GetJson("/Auxiliary/Extra/p");
        copy[".default"] = "other";

        Assert.Equal("a", storage.GetString("/Auxiliary/Extra/p"));
        Assert.Equal("obj", (string)storage.GetJson(StorageExtensions.PathAuxiliary)[".kind"]);
        Assert.True(storage.Exists(StorageExtensions.PathAuxiliary));
        // A missing path yields null rather than an error.
        Assert.Null(storage.GetJson("/Auxiliary/None"));
        storage.Dispose();
        // The write reached the file, so a new model reads the same default.
        Assert.Equal("a", Open().GetString("/Auxiliary/Extra/p"));
    }

    [Fact]
    public void Static_routes_set_get_and_clear_as_an_array()
    {
        var storage = Open();

        // Routes are given as one space-separated string, stored as an array and returned in
        // sorted order.
        storage.SetStaticRoutes("127.0.0.2:5000 127.0.0.1");
        Assert.Equal("127.0.0.1 127.0.0.2:5000", storage.GetStaticRoutes());
        Assert.Equal(Result.PathOk, storage.GetParameter(StorageExtensions.PathConfigurationNetworkRoutes + "/.elemRemove", "string", out _));
        var (size, positions) = StorageExtensions.ArrayRemove(storage, StorageExtensions.PathConfigurationNetworkRoutes, 1);
        Assert.Equal(1, size);
        Assert.Equal([1, 2], positions);
        Assert.Equal("127.0.0.1", storage.GetStaticRoutes());
        Assert.Equal(1, storage.GetNumber(StorageExtensions.PathConfigurationNetworkRoutes + "/.size", 0));

        // Clearing removes the routes node itself, not just its elements.
        storage.ClearStaticRoutes();
        Assert.Null(storage.GetStaticRoutes());
        Assert.False(storage.Exists(StorageExtensions.PathConfigurationNetworkRoutes));
    }

    [Fact]
    public void Presets_recall_and_update_through_PresetCache()
    {
        var storage = Open();
        var presetsFile = Path.Combine(_folder, "Presets.json");
        // One preset sets Zoom and Lock Panel, and it also names a path that the storage does not
        // have.
        File.WriteAllText(presetsFile, """
        { "version": "1", "presets": [
          { "type": "Scene", "group": "Main", "name": "Bright", "text": { "devices": [ "$" ],
            "parameters": [ { "path": "/Control/Settings/Zoom", "value": 150 }, { "path": "/Control/Settings/Lock Panel", "value": true },
              { "path": "/Control/Nothing", "value": 1 } ] } } ] }
        """);
        // The preset definitions go under /Auxiliary/presets, and the state derived from them goes
        // under /Presets; the cache is given both paths.
        var auxiliary = StorageExtensions.CreateAuxiliaryPresetsStorage(presetsFile);
        storage.EnsureAuxiliary();
        storage.SetJson(StorageExtensions.PathAuxiliary, StorageExtensions.PropertyPresets, auxiliary);
        storage.SetJson("/", StorageExtensions.PropertyPresets, StorageExtensions.CreatePresetsStorage(auxiliary));
        var cache = new PresetCache(null);
        cache.InitializeData(storage, StorageExtensions.PathAuxiliaryPresets, StorageExtensions.PathPresets);

        // The recall still succeeds although /Control/Nothing does not exist.
        Assert.Equal(PresetExecuteResult.Success, cache.ExecuteRecall("Scene", "Main", "Bright"));
        Assert.Equal(150, storage.GetNumber(Zoom, 0));
        Assert.True(storage.GetBoolean(LockPanel));
        // A recall records the preset's name as last recalled and clears the group's Dirty flag.
        Assert.Equal("Bright", storage.GetString("/Presets/Scene/Main/Last recalled"));
        Assert.False(storage.GetBoolean("/Presets/Scene/Main/Dirty", true));

        // Changing a recalled parameter marks the group dirty until the preset is updated from the
        // current values.
        storage.SetNumber(Zoom, 120);
        Assert.True(storage.GetBoolean("/Presets/Scene/Main/Dirty"));
        Assert.Equal(PresetExecuteResult.Success, cache.ExecuteUpdate("Scene", "Main", "Bright"));
        Assert.False(storage.GetBoolean("/Presets/Scene/Main/Dirty", true));

        // The updated parameters are stored back as the JSON text they are read as.
        cache.UninitializeData();
        // Zoom is set to 0 before a new cache recalls the preset, so reading 120 shows that the
        // update was stored in the storage.
        storage.SetNumber(Zoom, 0);
        var reloaded = new PresetCache(null);
        reloaded.InitializeData(storage, StorageExtensions.PathAuxiliaryPresets, StorageExtensions.PathPresets);
        Assert.Equal(PresetExecuteResult.Success, reloaded.ExecuteRecall("Scene", "Main", "Bright"));
        Assert.Equal(120, storage.GetNumber(Zoom, 0));

        // The export (presets "get") imports again with its parameters.
        File.WriteAllText(presetsFile, storage.GetPresetsSynchronization()!.ToJsonString());
        var imported = StorageExtensions.CreateAuxiliaryPresetsStorage(presetsFile);
        // The "?? "null"" makes a missing property fail the comparison instead of passing null to
        // Parse.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""{"/Control/Settings/Zoom":120,"/Control/Settings/Lock Panel":true,"/Control/Nothing":1}"""),
            JsonNode.Parse(StorageExtensions.GetOptionalPathValue<string>(imported, "Scene/Main/Bright/.$.presets.aux.parameters") ?? "null")));
    }
}
