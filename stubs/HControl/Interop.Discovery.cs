// Managed stand-in for the native device engine (the HControl native library), which is not here.
// Discovery service, discovered device and file transfer functions. These keep the settings and
// callbacks as state; the stand-in devices are announced by driver_run (StandInDevices.cs).

using FENVINIX.Foundation;

namespace FENVINIX.HControl.Wrappers
{
    public unsafe partial class Interop
    {
        public static int discovery_service_set_change_callback(nint driver, DeviceListChangeDelegate callback, StringInDelegate logger) =>
            With(driver, engine => engine.ChangeCallback = callback);

        public static int discovery_service_remove_change_callback(nint driver, StringInDelegate logger) =>
            With(driver, engine => engine.ChangeCallback = null);

        public static int discovery_service_set_verification_code_reply_callback(nint driver, StringInBoolOutDelegate callback, StringInDelegate logger) =>
            SetMessageCallback(driver, "verification_code_reply", callback);

        public static int discovery_service_set_verification_code_request_callback(nint driver, StringInBoolOutDelegate callback, StringInDelegate logger) =>
            SetMessageCallback(driver, "verification_code_request", callback);

        public static int discovery_service_set_authenticate_reply_callback(nint driver, StringInBoolOutDelegate callback, StringInDelegate logger) =>
            SetMessageCallback(driver, "authenticate_reply", callback);

        public static int discovery_service_set_authenticate_request_callback(nint driver, StringInBoolOutDelegate callback, StringInDelegate logger) =>
            SetMessageCallback(driver, "authenticate_request", callback);

        public static int discovery_service_set_start_tls_reply_callback(nint driver, StringInBoolOutDelegate callback, StringInDelegate logger) =>
            SetMessageCallback(driver, "start_tls_reply", callback);

        public static int discovery_service_set_start_tls_request_callback(nint driver, StringInBoolOutDelegate callback, StringInDelegate logger) =>
            SetMessageCallback(driver, "start_tls_request", callback);

        public static int discovery_service_reboot_reply_callback(nint driver, StringInBoolOutDelegate callback, StringInDelegate logger) =>
            SetMessageCallback(driver, "reboot_reply", callback);

        public static int discovery_service_reboot_request_callback(nint driver, StringInBoolOutDelegate callback, StringInDelegate logger) =>
            SetMessageCallback(driver, "reboot_request", callback);

        public static int discovery_service_locate_reply_callback(nint driver, StringInBoolOutDelegate callback, StringInDelegate logger) =>
            SetMessageCallback(driver, "locate_reply", callback);

        public static int discovery_service_locate_request_callback(nint driver, StringInBoolOutDelegate callback, StringInDelegate logger) =>
            SetMessageCallback(driver, "locate_request", callback);

        public static int discovery_service_identify_reply_callback(nint driver, StringInBoolOutDelegate callback, StringInDelegate logger) =>
            SetMessageCallback(driver, "identify_reply", callback);

        public static int discovery_service_identify_request_callback(nint driver, StringInBoolOutDelegate callback, StringInDelegate logger) =>
            SetMessageCallback(driver, "identify_request", callback);

        private static int SetMessageCallback(nint driver, string name, StringInBoolOutDelegate callback) =>
            WithLock(driver, engine =>
            {
                if (callback == null) engine.MessageCallbacks.Remove(name);
                else engine.MessageCallbacks[name] = callback;
            });

        public static int discovery_service_set_disco_reply_port(nint driver, ushort port, StringInDelegate logger) =>
            With(driver, engine => engine.ReplyPort = port);

        /// <summary>"device", "controller" or "router".</summary>
        public static int discovery_service_set_mode(nint driver, string mode, StringInDelegate logger) =>
            mode is "device" or "controller" or "router" ? With(driver, engine => engine.Mode = mode) : ErrorArgument;

        public static int discovery_service_get_send_discos(nint driver, out bool on, StringInDelegate logger)
        {
            var engine = StateOf<DriverEngine>(driver);
            on = engine?.SendDiscos ?? false;
            return engine == null ? ErrorHandle : Ok;
        }

        public static int discovery_service_set_send_discos(nint driver, bool on, StringInDelegate logger) =>
            With(driver, engine => engine.SendDiscos = on);

        public static int discovery_service_get_reply_discos(nint driver, out bool on, StringInDelegate logger)
        {
            var engine = StateOf<DriverEngine>(driver);
            on = engine?.ReplyDiscos ?? false;
            return engine == null ? ErrorHandle : Ok;
        }

        public static int discovery_service_set_reply_discos(nint driver, bool on, StringInDelegate logger) =>
            With(driver, engine => engine.ReplyDiscos = on);

        // The timing setters write back the value applied: 0 asks for the default, any other value
        // is held within DeviceDefinitions.Discovery's min and max.
        public static int discovery_service_set_interval(nint driver, uint requested, ref uint applied, StringInDelegate logger) =>
            SetTiming(driver, ref applied, (engine, value) => engine.IntervalUdp = value, requested,
                DeviceDefinitions.Discovery.IntervalUdpDefault, DeviceDefinitions.Discovery.IntervalUdpMin, DeviceDefinitions.Discovery.IntervalUdpMax);

        public static int discovery_service_set_keep_alive_interval(nint driver, uint requested, ref uint applied, StringInDelegate logger) =>
            SetTiming(driver, ref applied, (engine, value) => engine.IntervalTcp = value, requested,
                DeviceDefinitions.Discovery.IntervalTcpDefault, DeviceDefinitions.Discovery.IntervalTcpMin, DeviceDefinitions.Discovery.IntervalTcpMax);

        public static int discovery_service_set_reply_timeout(nint driver, uint requested, ref uint applied, StringInDelegate logger) =>
            SetTiming(driver, ref applied, (engine, value) => engine.ReplyTimeout = value, requested,
                DeviceDefinitions.Discovery.ReplyTimeoutDefault, DeviceDefinitions.Discovery.ReplyTimeoutMin, DeviceDefinitions.Discovery.ReplyTimeoutMax);

        public static int discovery_service_set_lock_step_timeout(nint driver, uint requested, ref uint applied, StringInDelegate logger) =>
            SetTiming(driver, ref applied, (engine, value) => engine.LockStepTimeout = value, requested,
                DeviceDefinitions.Discovery.LockStepTimeoutDefault, DeviceDefinitions.Discovery.LockStepTimeoutMin, DeviceDefinitions.Discovery.LockStepTimeoutMax);

        private static int SetTiming(nint driver, ref uint applied, Action<DriverEngine, uint> set, uint requested, uint defaultValue, uint min, uint max)
        {
            var engine = StateOf<DriverEngine>(driver);
            if (engine == null) return ErrorHandle;
            var value = requested == 0 ? defaultValue : Math.Clamp(requested, min, max);
            set(engine, value);
            applied = value;
            return Ok;
        }

        public static int discovery_service_pause(nint driver, StringInDelegate logger) =>
            With(driver, engine => engine.Paused = true);

        public static int discovery_service_resume(nint driver, StringInDelegate logger) =>
            With(driver, engine => engine.Paused = false);

        /// <summary>Back to the discovery settings a new driver starts with; callbacks stay.</summary>
        public static int discovery_service_reset(nint driver, StringInDelegate logger) =>
            WithLock(driver, engine =>
            {
                engine.Paused = false;
                engine.KeepAliveAll = true;
                engine.KeepAliveDisabled.Clear();
            });

        public static int discovery_service_keep_alive_all(nint driver, bool on, StringInDelegate logger) =>
            WithLock(driver, engine =>
            {
                engine.KeepAliveAll = on;
                engine.KeepAliveDisabled.Clear();
            });

        /// <summary>Keep-alive (TCP discovery) on or off for one device.</summary>
        public static int discovery_service_keep_alive(nint driver, string device, bool on, StringInDelegate logger) =>
            WithLock(driver, engine =>
            {
                if (on) engine.KeepAliveDisabled.Remove(device);
                else engine.KeepAliveDisabled.Add(device);
            });

        public static int discovery_service_keep_alive_disabled(nint driver, string device, out bool disabled, StringInDelegate logger)
        {
            var engine = StateOf<DriverEngine>(driver);
            disabled = false;
            if (engine == null) return ErrorHandle;
            lock (engine.Sync) disabled = !engine.KeepAliveAll || engine.KeepAliveDisabled.Contains(device);
            return Ok;
        }

        /// <summary>No device is reachable through this stand-in yet; the request is logged.</summary>
        public static int discovery_service_send_reboot_request(nint driver, string mac, StringInDelegate logger)
        {
            if (StateOf<DriverEngine>(driver) == null) return ErrorHandle;
            Log(logger, FENVINIX.Foundation.LogLevel.Info, $"reboot request mac = {mac} : no such device");
            return Ok;
        }

        public static int discovered_device_publish_parameters_callback(nint device, StringInDelegate callback, StringInDelegate logger) =>
            WithDevice(device, state => state.PublishParameters = callback);

        public static int discovered_device_poll_callback(nint device, StringInStringInDelegate callback, StringInDelegate logger) =>
            WithDevice(device, state => state.Poll = callback);

        /// <summary>Connects a stand-in device at once and announces the change (StandInDevices.cs).</summary>
        public static int discovered_device_connect(nint device, StringInDelegate logger) =>
            WithDevice(device, state => state.SetConnected(true));

        /// <summary>Disconnects, drops its subscriptions and polls, and announces the change.</summary>
        public static int discovered_device_disconnect(nint device, StringInDelegate logger) =>
            WithDevice(device, state => state.SetConnected(false));

        public static int discovered_device_is_static_route(nint device, out bool value, StringInDelegate logger) =>
            IsDevice(device, out value, _ => false);

        public static int discovered_device_is_connected(nint device, out bool value, StringInDelegate logger) =>
            IsDevice(device, out value, state => state.IsConnected);

        public static int discovered_device_is_directly_connected(nint device, out bool value, StringInDelegate logger) =>
            IsDevice(device, out value, state => state.IsConnected);

        public static int discovered_device_is_proxy_connected(nint device, out bool value, StringInDelegate logger) =>
            IsDevice(device, out value, _ => false);

        public static int discovered_device_is_redundantly_connected(nint device, out bool value, StringInDelegate logger) =>
            IsDevice(device, out value, _ => false);

        public static int discovered_device_is_fully_connected(nint device, out bool value, StringInDelegate logger) =>
            IsDevice(device, out value, state => state.IsConnected);

        private static int WithDevice(nint device, Action<DeviceEngine> action)
        {
            var state = StateOf<DeviceEngine>(device);
            if (state == null) return ErrorHandle;
            action(state);
            return Ok;
        }

        private static int IsDevice(nint device, out bool value, Func<DeviceEngine, bool> query)
        {
            var state = StateOf<DeviceEngine>(device);
            value = state != null && query(state);
            return state == null ? ErrorHandle : Ok;
        }

        public static int file_transfer_service_get_file_callback(nint driver, StringInDelegate callback, StringInDelegate logger) =>
            With(driver, engine => engine.GetFileCallback = callback);

        public static int file_transfer_service_put_file_callback(nint driver, StringInDelegate callback, StringInDelegate logger) =>
            With(driver, engine => engine.PutFileCallback = callback);

        public static int file_transfer_service_block_callback(nint driver, StringInDelegate callback, StringInDelegate logger) =>
            With(driver, engine => engine.BlockCallback = callback);
    }
}
