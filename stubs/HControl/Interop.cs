// Managed stand-in for the native device engine (the HControl native library), which is not here.
// Written only from the calls the 005 wrappers make. Every function is `public static int` and
// returns 0 (OK) or an error code; every *_callback registration stores its delegate, replaces an
// earlier one, and removes it when passed null. Handles are keys of the handle table below.
// This file holds the delegate types and the shared helpers; the functions are in the other files
// of this folder (Interop.*.cs), the engine state in DriverEngine.cs.

using System.Collections.Concurrent;
using System.Text;

namespace FENVINIX.HControl.Wrappers
{
    public unsafe partial class Interop
    {
        protected Interop() { }

        // UTF-8 payloads, valid only during the call.
        public delegate void StringInDelegate(byte* data, nuint length);
        public delegate void StringInStringInDelegate(byte* a, nuint aLength, byte* b, nuint bLength);
        public delegate void StringInIntInDelegate(byte* ip, nuint ipLength, uint port);
        public delegate bool StringInBoolOutDelegate(byte* json, nuint length);
        public delegate bool StringInBoolOutStringOutDelegate(byte* json, nuint length, out string dataOut);
        public delegate void DeviceListChangeDelegate(nint device, nint deviceActual, byte* infoJson, nuint infoLength, byte stateNew, byte stateOld);

        // Error codes.
        internal const int Ok = 0;
        internal const int ErrorHandle = 1;
        internal const int ErrorArgument = 2;

        /// <summary>
        /// Handle table: a handle is a non-zero key of a managed state object (local state, driver,
        /// model, device). An unknown or freed handle resolves to null, never to a stale object.
        /// </summary>
        private static readonly ConcurrentDictionary<nint, object> _handles = new();
        private static long _lastHandle = 0x1000;

        internal static nint NewHandle(object state)
        {
            nint handle = (nint)Interlocked.Increment(ref _lastHandle);
            _handles[handle] = state;
            return handle;
        }

        internal static T StateOf<T>(nint handle) where T : class =>
            _handles.TryGetValue(handle, out var state) ? state as T : null;

        internal static bool FreeHandle(nint handle) => _handles.TryRemove(handle, out _);

        /// <summary>Calls a string callback with the UTF-8 bytes of text.</summary>
        internal static void Send(StringInDelegate callback, string text)
        {
            if (callback == null) return;
            var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            fixed (byte* data = bytes) callback(data, (nuint)bytes.Length);
        }

        internal static void Send(StringInStringInDelegate callback, string a, string b)
        {
            if (callback == null) return;
            var bytesA = Encoding.UTF8.GetBytes(a ?? string.Empty);
            var bytesB = Encoding.UTF8.GetBytes(b ?? string.Empty);
            fixed (byte* dataA = bytesA)
            fixed (byte* dataB = bytesB)
                callback(dataA, (nuint)bytesA.Length, dataB, (nuint)bytesB.Length);
        }

        /// <summary>
        /// Writes an engine log line to the caller's log sink (the trailing logger argument, a debug
        /// sink) and to the external writer when the logger level lets it through.
        /// </summary>
        internal static void Log(StringInDelegate logger, FENVINIX.Foundation.LogLevel level, string message)
        {
            try
            {
                Send(logger, message);
                var external = _writeExternal;
                if (external != null && level != FENVINIX.Foundation.LogLevel.Silent && (uint)level <= _logLevel)
                    Send(external, message);
            }
            catch
            {
                // A log sink must not break the engine call.
            }
        }
    }
}

namespace FENVINIX.HControl
{
    internal sealed class Interop : Wrappers.Interop
    {
        private Interop() { }
    }
}
