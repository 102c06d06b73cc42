// Managed stand-in for the native device engine (the HControl native library), which is not here.
// Driver functions: create/run/delete, settings, listeners, interfaces and networks.

using System.Net;
using LogLevel = FENVINIX.Foundation.LogLevel;

namespace FENVINIX.HControl.Wrappers
{
    public unsafe partial class Interop
    {
        /// <summary>Creates a driver over the model (local storage) handle and the local state.</summary>
        public static int driver_create(nint model, nint state, out nint driver, StringInDelegate logger)
        {
            driver = 0;
            var localState = StateOf<LocalStateEngine>(state);
            if (JsonModelEngine.FromHandle(model) == null || localState == null) return ErrorHandle;
            driver = NewHandle(new DriverEngine(model, localState));
            Log(logger, LogLevel.Debug, $"driver_create model = {model:x} state = {state:x} driver = {driver:x}");
            return Ok;
        }

        /// <summary>Ends the run loop, waits for it, closes the listeners and frees the handle.</summary>
        public static int driver_delete(nint driver, StringInDelegate logger)
        {
            var engine = StateOf<DriverEngine>(driver);
            if (engine == null) return ErrorHandle;
            engine.Delete();
            engine.ReleaseStandInDevices();
            FreeHandle(driver);
            Log(logger, LogLevel.Debug, $"driver_delete driver = {driver:x}");
            return Ok;
        }

        /// <summary>Announces the stand-in devices, then blocks until driver_delete.</summary>
        public static int driver_run(nint driver, StringInDelegate logger)
        {
            var engine = StateOf<DriverEngine>(driver);
            if (engine == null) return ErrorHandle;
            Log(logger, LogLevel.Debug, $"driver_run start driver = {driver:x}");
            engine.AnnounceStandInDevices(logger);
            engine.Run(logger);
            Log(logger, LogLevel.Debug, $"driver_run finish driver = {driver:x}");
            return Ok;
        }

        public static int driver_use_ip6(nint driver, bool on, StringInDelegate logger) =>
            With(driver, engine => engine.UseIp6 = on);

        public static int driver_dump_traffic(nint driver, bool on, StringInDelegate logger) =>
            With(driver, engine => engine.DumpTraffic = on);

        public static int driver_listener_added_callback(nint driver, StringInIntInDelegate callback, StringInDelegate logger) =>
            With(driver, engine => engine.ListenerAdded = callback);

        public static int driver_listener_removed_callback(nint driver, StringInIntInDelegate callback, StringInDelegate logger) =>
            With(driver, engine => engine.ListenerRemoved = callback);

        public static int driver_get_working_directory(nint driver, StringInDelegate callback, StringInDelegate logger) =>
            With(driver, engine => Send(callback, engine.WorkingDirectory));

        public static int driver_set_working_directory(nint driver, string directory, StringInDelegate logger) =>
            With(driver, engine => engine.WorkingDirectory = directory);

        public static int crypto_info_get_tls_level(nint driver, out uint level, StringInDelegate logger)
        {
            var engine = StateOf<DriverEngine>(driver);
            level = engine?.TlsLevel ?? 0;
            return engine == null ? ErrorHandle : Ok;
        }

        public static int crypto_info_set_tls_level(nint driver, uint level, StringInDelegate logger) =>
            With(driver, engine => engine.TlsLevel = level);

        public static int driver_add_listener(nint driver, string ip, ushort port, StringInDelegate logger)
        {
            if (!IPAddress.TryParse(ip, out var address)) return ErrorArgument;
            return With(driver, engine => engine.AddListener(address, port, logger));
        }

        /// <summary>Listens on every address of this machine that may be used here: loopback.</summary>
        public static int driver_add_all_listeners(nint driver, ushort port, StringInDelegate logger) =>
            With(driver, engine =>
            {
                engine.AddListener(IPAddress.Loopback, port, logger);
                if (engine.UseIp6) engine.AddListener(IPAddress.IPv6Loopback, port, logger);
                // Then this machine's own addresses on every interface that is up.
                foreach (var address in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                    .Where(a => !IPAddress.IsLoopback(a) && (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork || (engine.UseIp6 && !a.IsIPv6LinkLocal))))
                    engine.AddListener(address, port, logger);
            });

        public static int driver_remove_listener1(nint driver, string ip, ushort port, StringInDelegate logger)
        {
            if (!IPAddress.TryParse(ip, out var address)) return ErrorArgument;
            return With(driver, engine => engine.RemoveListeners(e => e.Address.Equals(address) && e.Port == port, logger));
        }

        public static int driver_remove_listener2(nint driver, string ip, StringInDelegate logger)
        {
            if (!IPAddress.TryParse(ip, out var address)) return ErrorArgument;
            return With(driver, engine => engine.RemoveListeners(e => e.Address.Equals(address), logger));
        }

        public static int driver_remove_all_listeners1(nint driver, StringInDelegate logger) =>
            With(driver, engine => engine.RemoveListeners(_ => true, logger));

        public static int driver_remove_all_listeners2(nint driver, ushort port, StringInDelegate logger) =>
            With(driver, engine => engine.RemoveListeners(e => e.Port == port, logger));

        public static int driver_add_interface(nint driver, string mac, ushort port, StringInDelegate logger) =>
            WithLock(driver, engine => engine.Interfaces.Add((mac, port)));

        public static int driver_remove_interface1(nint driver, string mac, StringInDelegate logger) =>
            WithLock(driver, engine => engine.Interfaces.RemoveWhere(i => i.mac == mac));

        public static int driver_remove_interface2(nint driver, string mac, ushort port, StringInDelegate logger) =>
            WithLock(driver, engine => engine.Interfaces.Remove((mac, port)));

        /// <summary>Calls back once, before returning, with the host name and the interfaces JSON array.</summary>
        public static int driver_list_interfaces(nint driver, StringInStringInDelegate callback, StringInDelegate logger)
        {
            if (StateOf<DriverEngine>(driver) == null) return ErrorHandle;
            var (hostName, interfaces) = DriverEngine.ListInterfaces();
            Send(callback, hostName, interfaces);
            return Ok;
        }

        public static int driver_add_network(nint driver, string network, ushort port, StringInDelegate logger) =>
            WithLock(driver, engine => engine.Networks.Add((network, port)));

        public static int driver_remove_network1(nint driver, string network, ushort port, StringInDelegate logger) =>
            WithLock(driver, engine => engine.Networks.Remove((network, port)));

        public static int driver_remove_network2(nint driver, string network, StringInDelegate logger) =>
            WithLock(driver, engine => engine.Networks.RemoveWhere(n => n.network == network));

        /// <summary>An empty network with port 0 leaves that side unused.</summary>
        public static int driver_use_networks(nint driver, string networkPrimary, ushort portPrimary, string networkSecondary, ushort portSecondary, StringInDelegate logger) =>
            With(driver, engine =>
            {
                engine.NetworkPrimary = (networkPrimary ?? string.Empty, portPrimary);
                engine.NetworkSecondary = (networkSecondary ?? string.Empty, portSecondary);
            });

        /// <summary>Runs action on the driver's state; an unknown handle is an error.</summary>
        private static int With(nint driver, Action<DriverEngine> action)
        {
            var engine = StateOf<DriverEngine>(driver);
            if (engine == null) return ErrorHandle;
            action(engine);
            return Ok;
        }

        /// <summary>As With, under the driver's lock (for its collections); calls nobody back.</summary>
        private static int WithLock(nint driver, Action<DriverEngine> action) =>
            With(driver, engine => { lock (engine.Sync) action(engine); });
    }
}
