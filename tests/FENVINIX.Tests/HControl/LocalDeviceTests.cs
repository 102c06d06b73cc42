/*
 * Tests the local device against a small storage file. The constructor gives each test a fresh
 * temporary folder, storage and initialized device, and Dispose tears them down again. Listener
 * setup and teardown are checked with real TCP connects. The tests also cover the I/O run loop's
 * completion task, initializing again with different storage, moving off a port already taken,
 * interface listing, limits on the discovery settings and the reported version.
 */
using System.Net;
using System.Net.Sockets;
using FENVINIX.HControl;

namespace FENVINIX.Tests.HControl;

/// <summary>
/// The local device over the stand-in engine, joined the way ControlApp's InitializeDevice,
/// StartDeviceIo and Uninitialize join it, on a small storage file in a temporary folder.
/// </summary>
public class LocalDeviceTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("fenvinix-hcontrol-").FullName;
    readonly JsonModel _storage;
    readonly LocalDevice _device = new(null);

    public LocalDeviceTests()
    {
        var file = Path.Combine(_folder, "MyStorage.json");
        File.WriteAllText(file, """
        { "configuration": { ".kind": "obj", "device": { ".kind": "obj",
            "devicestate": { ".kind": "param", ".type": "string", ".access": "ro", ".default": "" } } } }
        """);
        _storage = new JsonModel(file, null);
        _device.Initialize(_storage);
    }

    /// <summary>
    /// Tests that already called Uninitialize get a second call here. The folder is deleted last,
    /// after the device and then the storage have been released.
    /// </summary>
    public void Dispose()
    {
        _device.Uninitialize();
        _storage.Dispose();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void StartIo_listens_on_loopback_and_Uninitialize_reports_a_clean_stop()
    {
        _device.AddListenersNonRedundant();
        var loopback = _device.Driver.Listeners.First(listener => IPAddress.IsLoopback(listener.Address));
        // The connect succeeds before StartIo, so the listener is open as soon as it is added.
        using (var client = new TcpClient()) client.Connect(loopback);

        Task stopped = null;
        // Captures the task handed over when the run loop ends, so its final state can be checked
        // after Uninitialize.
        _device.DriverIoContinue = task => stopped = task;
        _device.StartIo();
        // The run loop is on a pool thread; a delete before it has begun leaves nothing to run.
        Assert.True(SpinWait.SpinUntil(() => _device.DriverIo.Status == TaskStatus.Running, 5000));
        // Set to Running so that the later check shows Uninitialize writes the device state back
        // to empty.
        _storage.SetConfigurationDeviceState("Running");
        _device.Uninitialize();

        // The run loop ended without fault, and connecting to the same endpoint now fails because
        // the listener is closed.
        Assert.True(stopped.IsCompletedSuccessfully);
        Assert.Equal("", _storage.GetConfigurationDeviceState());
        using var late = new TcpClient();
        Assert.Throws<SocketException>(() => late.Connect(loopback));
    }

    [Fact]
    public void Uninitialize_without_StartIo_releases_the_driver_so_a_new_Initialize_takes_the_new_storage()
    {
        _device.AddListenersNonRedundant();
        var loopback = _device.Driver.Listeners.First(listener => IPAddress.IsLoopback(listener.Address));
        _device.Uninitialize();

        // Without StartIo, Uninitialize alone must already have closed the listener.
        using (var late = new TcpClient()) Assert.Throws<SocketException>(() => late.Connect(loopback));
        var file = Path.Combine(_folder, "Other.json");
        File.Copy(Path.Combine(_folder, "MyStorage.json"), file);
        using var storage = new JsonModel(file, null);
        // Initialize with a second storage file; Assert.Same confirms the device holds the new
        // storage, not the first.
        _device.Initialize(storage);
        Assert.Same(storage, _device.Storage);
        _device.Uninitialize();
    }

    [Fact]
    public void AddListenersNonRedundant_moves_off_a_port_taken_on_this_machine()
    {
        var taken = new TcpListener(IPAddress.Loopback, DeviceDefinitions.HControlPort);
        // Occupies the default port on loopback if it is free. If something else already holds it,
        // the SocketException leaves taken null and the port is busy anyway.
        try { taken.Start(); } catch (SocketException) { taken = null; }
        try
        {
            _device.AddListenersNonRedundant();
            Assert.NotEmpty(_device.Driver.Listeners);
            // Listeners exist, but none of them is on the default port.
            Assert.DoesNotContain(_device.Driver.Listeners, listener => listener.Port == DeviceDefinitions.HControlPort);
        }
        finally
        {
            taken?.Stop();
        }
        // StartIo after the blocking listener is stopped; Dispose stops the device again.
        _device.StartIo();
    }

    [Fact]
    public void ListInterfaces_gives_the_host_name_and_the_loopback_interface()
    {
        var (hostname, interfaces) = _device.Driver.ListInterfaces();

        Assert.Equal(Dns.GetHostName(), hostname);
        Assert.Contains(interfaces, elem => elem.Ip4 == "127.0.0.1" && elem.IsUp == true);
    }

    [Fact]
    public void Discovery_settings_read_back_what_the_engine_applied()
    {
        var discovery = _device.DiscoveryService;

        // Out-of-range values are clamped: 100 rises to IntervalUdpMin and 120000 falls to
        // ReplyTimeoutMax, while 60000 is kept as given.
        discovery.UdpDiscoInterval = 100;
        discovery.ReplyTimeout = 120000;
        discovery.LockStepTimeout = 60000;
        Assert.Equal(DeviceDefinitions.Discovery.IntervalUdpMin, discovery.UdpDiscoInterval);
        Assert.Equal(DeviceDefinitions.Discovery.ReplyTimeoutMax, discovery.ReplyTimeout);
        Assert.Equal(60000u, discovery.LockStepTimeout);

        // TCP discovery is disabled per name: only a is affected, and enabling a again reverses
        // it.
        discovery.DisableTcpDisco(["a"]);
        Assert.True(discovery.IsTcpDiscoDisabled("a"));
        Assert.False(discovery.IsTcpDiscoDisabled("b"));
        discovery.EnableTcpDisco(["a"]);
        Assert.False(discovery.IsTcpDiscoDisabled("a"));
    }

    [Fact]
    public void Version_is_the_engine_version()
    {
        var version = HControlExtensions.Version();

        Assert.Equal("1.0.0.0-standin", version.VersionString);
        Assert.Equal(1, version.Major);
    }
}
