// Managed stand-in for the native device engine (the HControl native library), which is not here.
// The engine state behind the local state, driver and device handles: listeners bound on this
// machine, the run loop, the machine's interfaces, and the settings the wrappers set and read.

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using FENVINIX.Foundation;
using static FENVINIX.HControl.Wrappers.Interop;

namespace FENVINIX.HControl.Wrappers
{
    /// <summary>State of one local_state_create handle.</summary>
    internal sealed class LocalStateEngine
    {
    }

    /// <summary>State of one discovered device handle (a stand-in device, StandInDevices.cs).</summary>
    internal sealed partial class DeviceEngine
    {
        public bool IsConnected;
        public StringInDelegate PublishParameters;
        public StringInStringInDelegate Poll;
    }

    /// <summary>State of one driver_create handle.</summary>
    internal sealed unsafe partial class DriverEngine
    {
        /// <summary>The model handle given to driver_create (the local storage), kept for the engine's use.</summary>
        public readonly nint ModelHandle;
        public readonly LocalStateEngine LocalState;
        public JsonModelEngine Model => JsonModelEngine.FromHandle(ModelHandle);

        public StringInIntInDelegate ListenerAdded;
        public StringInIntInDelegate ListenerRemoved;
        public StringInBoolOutStringOutDelegate ExecuteCommand;

        public bool UseIp6;
        public bool DumpTraffic;
        public uint TlsLevel;
        public string WorkingDirectory = Environment.CurrentDirectory;

        // Interfaces and networks as (name, port); the networks in use as primary and secondary.
        public readonly HashSet<(string mac, ushort port)> Interfaces = [];
        public readonly HashSet<(string network, ushort port)> Networks = [];
        public (string network, ushort port) NetworkPrimary = (string.Empty, 0);
        public (string network, ushort port) NetworkSecondary = (string.Empty, 0);

        // Discovery settings.
        public DeviceListChangeDelegate ChangeCallback;
        public readonly Dictionary<string, StringInBoolOutDelegate> MessageCallbacks = [];
        public string Mode = "device";
        public ushort ReplyPort = (ushort)DeviceDefinitions.HControlPort;
        public bool SendDiscos = true;
        public bool ReplyDiscos = true;
        public bool Paused;
        public bool KeepAliveAll = true;
        public readonly HashSet<string> KeepAliveDisabled = [];
        public uint IntervalUdp = DeviceDefinitions.Discovery.IntervalUdpDefault;
        public uint IntervalTcp = DeviceDefinitions.Discovery.IntervalTcpDefault;
        public uint ReplyTimeout = DeviceDefinitions.Discovery.ReplyTimeoutDefault;
        public uint LockStepTimeout = DeviceDefinitions.Discovery.LockStepTimeoutDefault;

        // File transfer callbacks.
        public StringInDelegate GetFileCallback;
        public StringInDelegate PutFileCallback;
        public StringInDelegate BlockCallback;

        public readonly object Sync = new();
        private readonly List<TcpListener> _listeners = [];
        private readonly ManualResetEventSlim _stop = new(false);
        private readonly ManualResetEventSlim _runEnded = new(false);
        private int _runStarted;

        public DriverEngine(nint modelHandle, LocalStateEngine localState)
        {
            ModelHandle = modelHandle;
            LocalState = localState;
        }

        /// <summary>
        /// Binds a listener on ip:port (port 0 takes a free port) and reports it through the
        /// listener-added callback before returning; an endpoint already bound is reported again.
        /// A bind that fails is logged and reported nowhere.
        /// </summary>
        public void AddListener(IPAddress ip, ushort port, StringInDelegate logger)
        {
            IPEndPoint endPoint;
            lock (Sync)
            {
                var listener = _listeners.FirstOrDefault(l => Equals(((IPEndPoint)l.LocalEndpoint).Address, ip) && ((IPEndPoint)l.LocalEndpoint).Port == port);
                if (listener == null)
                {
                    try
                    {
                        listener = new TcpListener(ip, port);
                        listener.Start();
                    }
                    catch (SocketException ex)
                    {
                        Log(logger, FENVINIX.Foundation.LogLevel.Error, $"listener {ip}:{port} not bound : {ex.Message}");
                        return;
                    }
                    _listeners.Add(listener);
                }
                endPoint = (IPEndPoint)listener.LocalEndpoint;
            }
            Log(logger, FENVINIX.Foundation.LogLevel.Info, $"listener added {endPoint}");
            Report(ListenerAdded, endPoint);
        }

        /// <summary>Closes the listeners that match and reports each through the removed callback.</summary>
        public void RemoveListeners(Func<IPEndPoint, bool> match, StringInDelegate logger)
        {
            List<IPEndPoint> removed = [];
            lock (Sync)
            {
                foreach (var listener in _listeners.Where(l => match((IPEndPoint)l.LocalEndpoint)).ToArray())
                {
                    removed.Add((IPEndPoint)listener.LocalEndpoint);
                    listener.Stop();
                    _listeners.Remove(listener);
                }
            }
            foreach (var endPoint in removed)
            {
                Log(logger, FENVINIX.Foundation.LogLevel.Info, $"listener removed {endPoint}");
                Report(ListenerRemoved, endPoint);
            }
        }

        private static void Report(StringInIntInDelegate callback, IPEndPoint endPoint)
        {
            if (callback == null) return;
            var ip = System.Text.Encoding.UTF8.GetBytes(endPoint.Address.ToString());
            fixed (byte* data = ip) callback(data, (nuint)ip.Length, (uint)endPoint.Port);
        }

        /// <summary>
        /// Runs until Delete: accepts the connections that reach the listeners and closes them
        /// (logging each when traffic dumping is on). Returns at once after a Delete.
        /// </summary>
        public void Run(StringInDelegate logger)
        {
            Interlocked.Exchange(ref _runStarted, 1);
            try
            {
                while (!_stop.Wait(50))
                {
                    lock (Sync)
                    {
                        foreach (var listener in _listeners)
                        {
                            while (listener.Pending())
                            {
                                using var client = listener.AcceptTcpClient();
                                if (DumpTraffic) Log(logger, FENVINIX.Foundation.LogLevel.Debug, $"connection {client.Client.RemoteEndPoint} -> {listener.LocalEndpoint} closed");
                            }
                        }
                    }
                }
            }
            finally
            {
                _runEnded.Set();
            }
        }

        /// <summary>
        /// Ends the run loop and waits for it to return, then closes every listener without
        /// reporting (the wrapper has unregistered its callbacks by then).
        /// </summary>
        public void Delete()
        {
            _stop.Set();
            if (Volatile.Read(ref _runStarted) == 1 && _runEnded.Wait(TimeSpan.FromMilliseconds(800)))
            {
                // Lets the caller of driver_run return before driver_delete does.
                Thread.Sleep(20);
            }
            lock (Sync)
            {
                foreach (var listener in _listeners) listener.Stop();
                _listeners.Clear();
            }
        }

        /// <summary>The host name and this machine's interfaces, in the InterfaceInfo JSON.</summary>
        public static (string hostName, string interfacesJson) ListInterfaces()
        {
            JsonArray interfaces = [];
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                var json = new JsonObject
                {
                    ["_name"] = nic.Name,
                    ["_isUp"] = nic.OperationalStatus == OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback,
                    ["_mac"] = string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")))
                };
                // IsDhcpEnabled throws off Windows, so _dhcp is left out there.
                var properties = nic.GetIPProperties();
                var ip4 = properties.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                var ip6 = properties.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6);
                if (ip4 != null)
                {
                    json["_ipv4"] = ip4.Address.ToString();
                    json["_subnetMask"] = ip4.IPv4Mask.ToString();
                }
                if (ip6 != null) json["_ipv6"] = ip6.Address.ToString();
                var gateway = properties.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                if (gateway != null) json["_gateway"] = gateway.Address.ToString();
                var dns = properties.DnsAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray();
                if (dns.Length > 0) json["_dns1"] = dns[0].ToString();
                if (dns.Length > 1) json["_dns2"] = dns[1].ToString();
                if (OperatingSystem.IsWindows())
                {
                    json["_dhcp"] = properties.GetIPv4Properties()?.IsDhcpEnabled;
                    json["_dynamicDns"] = properties.IsDynamicDnsEnabled;
                }
                interfaces.Add(json);
            }
            return (Dns.GetHostName(), interfaces.ToJsonString());
        }
    }
}
