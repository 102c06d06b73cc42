// Managed stand-in for the native device engine (the HControl native library), which is not here.
// Logger, version, local state and device handle functions.

using System.Text.Json.Nodes;
using LogLevel = FENVINIX.Foundation.LogLevel;

namespace FENVINIX.HControl.Wrappers
{
    public unsafe partial class Interop
    {
        /// <summary>The version this stand-in reports through utils_version_info.</summary>
        internal const string StandInVersionString = "1.0.0.0-standin";

        private static volatile uint _logLevel = (uint)LogLevel.Silent;
        private static volatile StringInDelegate _writeExternal;

        /// <summary>The Foundation LogLevel number: Silent (0) is off, higher is more detail.</summary>
        public static int logger_set_level(uint level)
        {
            _logLevel = level;
            return Ok;
        }

        /// <summary>The external line sink; null switches it off.</summary>
        public static int logger_set_write_external(StringInDelegate sink)
        {
            _writeExternal = sink;
            return Ok;
        }

        /// <summary>Calls back once, before returning, with the version JSON.</summary>
        public static int utils_version_info(StringInDelegate callback, StringInDelegate logger)
        {
            if (callback == null) return ErrorArgument;
            var version = new JsonObject
            {
                ["_versionString"] = StandInVersionString,
                ["_gitBranch"] = "stand-in",
                ["_gitRevision"] = "",
                ["_buildUser"] = "",
                ["_buildDate"] = "",
                ["_buildTime"] = "",
                ["_major"] = 1,
                ["_minor"] = 0,
                ["_patch"] = 0,
                ["_build"] = 0
            };
            Send(callback, version.ToJsonString());
            return Ok;
        }

        /// <summary>Writes a new local state handle through state.</summary>
        public static int local_state_create(ref nint state, StringInDelegate logger)
        {
            state = NewHandle(new LocalStateEngine());
            Log(logger, LogLevel.Debug, $"local_state_create state = {state:x}");
            return Ok;
        }

        public static int utils_delete_local_state(nint state, StringInDelegate logger)
        {
            Log(logger, LogLevel.Debug, $"utils_delete_local_state state = {state:x}");
            return FreeHandle(state) ? Ok : ErrorHandle;
        }

        /// <summary>
        /// A device handle from a change event is copied into a new handle of the same device,
        /// released with utils_delete_device.
        /// </summary>
        public static int utils_alloc_device(nint device, out nint newDevice, StringInDelegate logger)
        {
            newDevice = 0;
            var state = StateOf<DeviceEngine>(device);
            if (state == null) return ErrorHandle;
            newDevice = NewHandle(state);
            return Ok;
        }

        /// <summary>Releases a device handle; an unknown handle is no error (finalizers call this).</summary>
        public static int utils_delete_device(nint device, StringInDelegate logger)
        {
            FreeHandle(device);
            return Ok;
        }

        /// <summary>The callback the engine asks to run commands addressed to this device.</summary>
        public static int local_command_execute_callback(nint driver, StringInBoolOutStringOutDelegate callback, StringInDelegate logger)
        {
            var engine = StateOf<DriverEngine>(driver);
            if (engine == null) return ErrorHandle;
            engine.ExecuteCommand = callback;
            return Ok;
        }
    }
}
