/*
 * Writes a devices file and points an environment variable at it, starts a LocalDevice on a small
 * storage, wires the discovery and parameter services into their queues, and then starts device
 * IO. Two devices are listed: an amplifier and a desk in controller mode. Each has Gain with
 * default 3 and Mute with default false. Subscriptions go through SubscribeParametersNotify and
 * sets through the ISupportSetParameters queue. Tests use WaitFor until the discovery cache lists
 * a device and values arrive in per-subscription queues. Dispose tears down Notify, the discovery
 * cache, the device and the storage, then clears the variable and deletes the folder.
 */
using System.Collections.Concurrent;
using FENVINIX.HControl;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace FENVINIX.Tests.Devices;

/// <summary>
/// The stand-in devices variable is process-wide, so these tests run alone, after the others.
/// </summary>
[CollectionDefinition(nameof(StandInDevicesCollection), DisableParallelization = true)]
public class StandInDevicesCollection { }

/// <summary>
/// Other devices through the local device, DiscoveryService and DiscoveryCache, with the services
/// joined as ControlApp.InitializeServices joins them, over a stand-in devices file written here.
/// </summary>
[Collection(nameof(StandInDevicesCollection))]
public class DiscoveryCacheDevicesTests : IDisposable
{
    /// <summary>
    /// A device is addressed either as "$." followed by its id or by its name, for example
    /// $.standin-1 or Amp.
    /// </summary>
    const string Id = "standin-1";
    const string Name = "Amp";
    /// <summary>
    /// The second device is listed with _mode controller, and one test renames it.
    /// </summary>
    const string ControllerId = "standin-2";
    const string ControllerName = "Desk";

    readonly string _folder = Directory.CreateTempSubdirectory("fenvinix-devices-").FullName;
    /// <summary>
    /// The local device's storage, also registered as IStorage and handed to the Host.
    /// </summary>
    readonly JsonModel _storage;
    readonly LocalDevice _device = new(null);
    readonly ServiceProvider _services;

    public DiscoveryCacheDevicesTests()
    {
        var storageFile = Path.Combine(_folder, "MyStorage.json");
        File.WriteAllText(storageFile, """
        { "configuration": { ".kind": "obj", "device": { ".kind": "obj",
            "devicestate": { ".kind": "param", ".type": "string", ".access": "ro", ".default": "" } } } }
        """);
        var devicesFile = Path.Combine(_folder, "devices.json");
        // A $$ raw string, so single braces stay literal JSON and {{Id}}, {{Name}} and the other
        // doubled names insert the constants.
        File.WriteAllText(devicesFile, $$"""
        [ { "discovery": { "_id": "{{Id}}", "_name": "{{Name}}", "_ip": "127.0.0.1", "_port": 4197, "_className": "Amplifier", "_model": "A1" },
            "storage": {
              "version": { ".kind": "param", ".type": "string", ".access": "ro", ".default": "1.0" },
              "configuration": { ".kind": "obj", "device": { ".kind": "obj",
                "name": { ".kind": "param", ".type": "string", ".access": "rw", ".default": "{{Name}}" } } },
              "Gain": { ".kind": "param", ".type": "integer", ".access": "rw", ".min": 0, ".max": 10, ".default": 3 },
              "Mute": { ".kind": "param", ".type": "boolean", ".access": "rw", ".default": false } } },
          { "discovery": { "_id": "{{ControllerId}}", "_name": "{{ControllerName}}", "_ip": "127.0.0.1", "_port": 4198, "_className": "Desk", "_model": "D1", "_mode": "controller" },
            "storage": {
              "version": { ".kind": "param", ".type": "string", ".access": "ro", ".default": "1.0" },
              "configuration": { ".kind": "obj", "device": { ".kind": "obj",
                "name": { ".kind": "param", ".type": "string", ".access": "rw", ".default": "{{ControllerName}}" } } },
              "Gain": { ".kind": "param", ".type": "integer", ".access": "rw", ".min": 0, ".max": 10, ".default": 3 },
              "Mute": { ".kind": "param", ".type": "boolean", ".access": "rw", ".default": false } } } ]
        """);
        // Set before the LocalDevice is initialized or started; Dispose clears it again.
        Environment.SetEnvironmentVariable("FENVINIX_STANDIN_DEVICES", devicesFile);

        _storage = new JsonModel(storageFile, null);
        // The device is initialized on the storage before the services are built, since the Host
        // registered below hands out this device.
        _device.Initialize(_storage);

        var services = new ServiceCollection();
        services.AddSingleton<ILoggerFactory>(NullLoggerFactory.Instance);
        // The Host is registered as an instance, so the same object is the one that gets Services
        // assigned after the build.
        services.AddSingleton<ILocalDeviceHost>(new Host(_device, _storage));
        services.AddSingleton<IStorage>(_storage);
        services.AddSingleton<ILocalDevice>(_device);
        services.AddSingleton<LocalEventLog>();
        services.AddSingleton<ParameterInformationCache>();
        services.AddSingleton<ParameterInformationDiscovery>();
        services.AddSingleton<SubscriptionCache>();
        services.AddSingleton<SubscriptionCachePoll>();
        services.AddSingleton<ActionGroupCache>();
        services.AddSingleton<AssetStorage>();
        services.AddSingleton<SupportSubscribeParametersOnSubscriptionCache>();
        services.AddSingleton<DiscoveryCache>();
        services.AddSingleton<SupportParameterInformationQueue>();
        // Each queue interface resolves to its concrete queue singleton, so SetHandlers on the
        // concrete service decides what callers of the interface reach.
        services.AddSingleton<ISupportParameterInformation>(provider => provider.GetService<SupportParameterInformationQueue>());
        services.AddSingleton<SupportSubscribeParametersQueue>();
        services.AddSingleton<ISupportSubscribeParameters>(provider => provider.GetService<SupportSubscribeParametersQueue>());
        services.AddSingleton<SubscribeParametersNotify>();
        services.AddSingleton<SupportSetParametersQueue>();
        services.AddSingleton<ISupportSetParameters>(provider => provider.GetService<SupportSetParametersQueue>());
        // The Host needs the finished provider, so its Services property is assigned right after
        // the build.
        _services = services.BuildServiceProvider();
        ((Host)_services.GetService<ILocalDeviceHost>()).Services = _services;

        // Every service that takes dependencies gets the built provider here, before any
        // SetHandlers or InitializeData call.
        _services.GetService<AssetStorage>().InitializeDependencies(_services);
        _services.GetService<LocalEventLog>().InitializeDependencies(_services);
        _services.GetService<ActionGroupCache>().InitializeDependencies(_services);
        _services.GetService<SupportSubscribeParametersOnSubscriptionCache>().InitializeDependencies(_services);
        _services.GetService<DiscoveryCache>().InitializeDependencies(_services);
        _services.GetService<SubscribeParametersNotify>().InitializeDependencies(_services);

        // The three queues get their handler lists here. The same AssetStorage instance sits in
        // all three, and ActionGroupCache sits in the subscribe and set queues.
        _services.GetService<SupportParameterInformationQueue>().SetHandlers([
            _services.GetService<ParameterInformationCache>(), _services.GetService<AssetStorage>(), _services.GetService<ParameterInformationDiscovery>()]);
        _services.GetService<SupportSubscribeParametersQueue>().SetHandlers([
            _services.GetService<ActionGroupCache>(), _services.GetService<AssetStorage>(), _services.GetService<SupportSubscribeParametersOnSubscriptionCache>()]);
        _services.GetService<SupportSetParametersQueue>().SetHandlers([
            _services.GetService<ActionGroupCache>(), _services.GetService<AssetStorage>(), _services.GetService<DiscoveryCache>()]);
        // AssetStorage is bound to asset $ over the local storage before the discovery cache takes
        // its data.
        _services.GetService<AssetStorage>().InitializeData("$", _storage);
        _services.GetService<DiscoveryCache>().InitializeData();

        // IO starts last, once every handler and data binding is in place.
        _device.StartIo();
    }

    public void Dispose()
    {
        // Notify's data goes first, then the discovery cache, then the device and its storage.
        _services.GetService<SubscribeParametersNotify>().UninitializeData();
        _services.GetService<DiscoveryCache>().UninitializeData();
        _device.Uninitialize();
        _storage.Dispose();
        // Clearing the variable leaves no devices file path behind for later tests in the process.
        Environment.SetEnvironmentVariable("FENVINIX_STANDIN_DEVICES", null);
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Resolved from the provider on each use; every call returns the same singleton.
    /// </summary>
    DiscoveryCache Cache => _services.GetService<DiscoveryCache>();

    SubscribeParametersNotify Notify => _services.GetService<SubscribeParametersNotify>();

    /// <summary>
    /// Serializes any value to a JsonElement, so J(7) gives the number 7 and J(true) the literal
    /// true.
    /// </summary>
    internal static JsonElement J<T>(T value) => JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// Checks the condition every 20 ms for up to 10 seconds, then fails with "timed out". Other
    /// test classes use it too.
    /// </summary>
    internal static void WaitFor(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Thread.Sleep(20);
        }
    }

    /// <summary>Subscribes asset/path/format for a client; the values published to it, in order.</summary>
    ConcurrentQueue<JsonElement> Subscribe(string asset, string path, string format, bool poll = false)
    {
        var values = new ConcurrentQueue<JsonElement>();
        // Every call uses the subscriber name "client" and no attribute callback; values are
        // enqueued in the order they are published.
        var info = new SubscribeInfo("client", asset, path, format, values.Enqueue, null);
        // poll selects the poll subscription path, and otherwise the non-poll one is used.
        if (poll) Notify.SubscribeParameterPoll(info);
        else Notify.SubscribeParameterNonPoll(info);
        return values;
    }

    [Fact]
    public void A_listed_device_reaches_the_discovery_cache()
    {
        WaitFor(() => Cache.Devices.ContainsKey(Id));

        var info = Cache.Devices[Id].DiscoveryInfo;
        Assert.Equal(Name, info.Name);
        Assert.Equal("127.0.0.1", info.Ip);
        // Being listed alone leaves the device in NetworkState.New, since no subscription has been
        // made yet.
        Assert.Equal(DeviceDefinitions.NetworkState.New, Cache.Devices[Id].NetworkState);
    }

    [Fact]
    public void Subscribing_a_parameter_connects_the_device_and_publishes_its_value()
    {
        WaitFor(() => Cache.Devices.ContainsKey(Id));

        // Addresses the device by id; its first value is Gain's default of 3.
        var gain = Subscribe("$." + Id, "/Gain", "number");

        WaitFor(() => gain.Any(value => value.GetDouble() == 3));
        // The subscription itself connects the physical device and puts its handler among the
        // processing devices.
        Assert.True(Cache.Devices[Id].PhysicalDevice.IsConnected);
        Assert.Contains(Cache.ProcessingDevices.Keys, handler => handler.DiscoveryInfo.Id == Id);
    }

    [Fact]
    public void A_set_through_the_set_queue_changes_the_device_and_publishes_only_checked_values()
    {
        WaitFor(() => Cache.Devices.ContainsKey(Id));
        var gain = Subscribe(Name, "/Gain", "number");
        WaitFor(() => gain.Any(value => value.GetDouble() == 3));
        var setQueue = _services.GetService<ISupportSetParameters>();

        // The queue accepts all three sets: 7 by name, 42 by name, and norm 0.5 by id. 42 lies
        // outside Gain's 0..10 range, and norm 0.5 over 0..10 gives 5.
        Assert.True(setQueue.SetParameter(Name, new ParameterInfo("/Gain", "number", J(7))));
        Assert.True(setQueue.SetParameter(Name, new ParameterInfo("/Gain", "number", J(42))));
        Assert.True(setQueue.SetParameter("$." + Id, new ParameterInfo("/Gain", "norm", J(0.5))));

        WaitFor(() => gain.Any(value => value.GetDouble() == 5) && gain.Any(value => value.GetDouble() == 7));
        // The distinct values seen must be exactly 3, 5 and 7, so 42 never reached the subscriber.
        Assert.Equal([3, 5, 7], gain.Select(value => value.GetDouble()).Distinct().Order());
    }

    [Fact]
    public void A_poll_subscription_delivers_the_values_by_position_and_follows_changes()
    {
        WaitFor(() => Cache.Devices.ContainsKey(Id));

        // Both poll subscriptions are on the same device. Mute is boolean and arrives as number 0
        // for false and 1 for true.
        var gain = Subscribe("$." + Id, "/Gain", "number", poll: true);
        var mute = Subscribe("$." + Id, "/Mute", "number", poll: true);

        WaitFor(() => gain.Any(value => value.GetDouble() == 3) && mute.Any(value => value.GetDouble() == 0));
        // Sets Mute by id with format variant and a JSON true.
        _services.GetService<ISupportSetParameters>().SetParameter("$." + Id, new ParameterInfo("/Mute", "variant", J(true)));
        WaitFor(() => mute.Any(value => value.GetDouble() == 1));
        // Gain must have shown nothing but 3 while Mute changed.
        Assert.All(gain, value => Assert.Equal(3, value.GetDouble()));
    }

    [Fact]
    public void A_subscription_by_name_after_one_by_id_on_the_same_device_gets_its_value()
    {
        WaitFor(() => Cache.Devices.ContainsKey(Id));
        var gain = Subscribe("$." + Id, "/Gain", "number");
        WaitFor(() => gain.Any(value => value.GetDouble() == 3));

        // A second subscription, this time by name, on the device already subscribed by id.
        var mute = Subscribe(Name, "/Mute", "number");

        WaitFor(() => mute.Any(value => value.GetDouble() == 0));
    }

    [Fact]
    public void A_controller_that_changes_its_name_keeps_serving_its_subscriptions_by_id()
    {
        WaitFor(() => Cache.Devices.ContainsKey(ControllerId));
        var mute = Subscribe(ControllerName, "/Mute", "number");
        var gain = Subscribe("$." + ControllerId, "/Gain", "number");
        WaitFor(() => mute.Any(value => value.GetDouble() == 0) && gain.Any(value => value.GetDouble() == 3));
        var setQueue = _services.GetService<ISupportSetParameters>();

        // Renames the controller to Console through its configuration/device/name parameter,
        // addressed by id.
        Assert.True(setQueue.SetParameter("$." + ControllerId, new ParameterInfo("/configuration/device/name", "string", J("Console"))));
        // Waits until the renamed controller has left name-based processing before Gain is set.
        WaitFor(() => !Cache.Devices[ControllerId].IsProcessingSubscriptionsByName);

        // The subscription by id must still receive the new Gain value of 7 after the rename.
        Assert.True(setQueue.SetParameter("$." + ControllerId, new ParameterInfo("/Gain", "number", J(7))));
        WaitFor(() => gain.Any(value => value.GetDouble() == 7));
    }

    /// <summary>The host parts DiscoveryCache and its handlers read: the device, the storage, the services.</summary>
    sealed class Host(ILocalDevice device, IStorage storage) : ILocalDeviceHost
    {
        /// <summary>
        /// Reuses the Name constant, Amp.
        /// </summary>
        public string DisplayName => Name;
        /// <summary>
        /// This event and the others accept and ignore handlers, so subscribers are never called.
        /// </summary>
        public event Action<string> DisplayNameChanged { add { } remove { } }
        /// <summary>
        /// This and every other lifecycle state reports Initialized, and the IO state reports
        /// Running; none of them ever changes.
        /// </summary>
        public LocalDeviceHostDefinitions.LifecycleState LifecycleState => LocalDeviceHostDefinitions.LifecycleState.Initialized;
        public event Action<LocalDeviceHostDefinitions.LifecycleState> LifecycleStateChanged { add { } remove { } }
        public IStorage Storage => storage;
        public LocalDeviceHostDefinitions.LifecycleState StorageLifecycleState => LocalDeviceHostDefinitions.LifecycleState.Initialized;
        public event Action<LocalDeviceHostDefinitions.LifecycleState> StorageLifecycleStateChanged { add { } remove { } }
        public ILocalDevice Device => device;
        public LocalDeviceHostDefinitions.LifecycleState DeviceLifecycleState => LocalDeviceHostDefinitions.LifecycleState.Initialized;
        public event Action<LocalDeviceHostDefinitions.LifecycleState> DeviceLifecycleStateChanged { add { } remove { } }
        public LocalDeviceHostDefinitions.DeviceIoState DeviceIoState => LocalDeviceHostDefinitions.DeviceIoState.Running;
        public event Action<LocalDeviceHostDefinitions.DeviceIoState> DeviceIoStateChanged { add { } remove { } }
        /// <summary>
        /// Assigned once in the test constructor, right after the provider is built.
        /// </summary>
        public IServiceProvider Services { get; set; }
        public LocalDeviceHostDefinitions.LifecycleState ServicesLifecycleState => LocalDeviceHostDefinitions.LifecycleState.Initialized;
        public event Action<LocalDeviceHostDefinitions.LifecycleState> ServicesLifecycleStateChanged { add { } remove { } }
        /// <summary>
        /// Reset and the network mode and IO commands throw NotSupportedException when called.
        /// </summary>
        public void Reset(LocalDeviceHostDefinitions.ResetLevel? level, bool? initiatedLocally = null) => throw new NotSupportedException();
        public event Action<LocalDeviceHostDefinitions.ResetLevel, LocalDeviceHostDefinitions.ResetPhase> ResetChanged { add { } remove { } }
        public void SetNetworkModeNonRedundant() => throw new NotSupportedException();
        public void SetNetworkModeRedundant(string primary, string secondary) => throw new NotSupportedException();
        public void StartDeviceIo() => throw new NotSupportedException();
    }
}
