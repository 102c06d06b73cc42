/*
 * Wraps a native JSON-backed storage object as a SafeHandle and exposes its notifications as .NET
 * events. The constructor calls json_model_create with a file path, then registers three interop
 * delegates for parameter-changed, remove and set-json notifications. Each delegate decodes two
 * UTF-8 buffers into strings and raises the matching event. ReleaseHandle unregisters the three
 * callbacks and deletes the native storage. RetrieveEvents reads event-log entries for a mark and
 * priority, which arrive as a JSON array of strings.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using FENVINIX.Foundation;
using Microsoft.Extensions.Logging;

namespace FENVINIX.HControl;

public partial class JsonModel : SafeHandle, IStorage
{
    internal readonly ILogger _logger;
    internal readonly ILogger _loggerNative;
    /// <summary>
    /// Null when the "HControl.Wrapper.Storage" logger has Debug disabled; it is passed to every
    /// interop call, so native diagnostics reach .NET only at Debug.
    /// </summary>
    internal readonly Interop.StringInDelegate _loggerNativeCallback;

    /// <summary>
    /// Kept in fields so each delegate stays reachable for as long as native code holds it.
    /// </summary>
    readonly Interop.StringInStringInDelegate _parameterChangedCallback;
    readonly Interop.StringInStringInDelegate _removeCallback;
    readonly Interop.StringInStringInDelegate _setJsonCallback;

    /// <summary>
    /// The base starts with a zero handle and owns it, so ReleaseHandle runs on dispose or
    /// finalization only once the handle is non-zero.
    /// </summary>
    public unsafe JsonModel(string file, ILoggerFactory? loggerFactory) : base(default, true)
    {
        _logger = loggerFactory?.CreateLogger<JsonModel>()!;
        _loggerNative = loggerFactory?.CreateLogger("HControl.Wrapper.Storage")!;
        _logger.Debug()?.Invoke($"handle = {handle:x} file = {file}");
        _loggerNativeCallback = _loggerNative.Debug() == null ? null : (data, length) => _loggerNative.Debug()?.Invoke(Encoding.UTF8.GetString(data, (int)length));

        json_model_create(file);
        _logger.Debug()?.Invoke($"handle = {handle:x} file = {file}");

        // With the null-conditional call, argument evaluation is skipped when there is no
        // subscriber, so nothing is decoded. Handlers subscribed after construction still receive
        // later notifications.
        _parameterChangedCallback = (path, pathLength, format, formatLength) => ParameterChangedCallback?.Invoke(Encoding.UTF8.GetString(path, (int)pathLength), Encoding.UTF8.GetString(format, (int)formatLength));
        int code = Interop.json_model_parameter_changed_callback(handle, _parameterChangedCallback, _loggerNativeCallback);
        if (code != 0) throw new Exception($"HControl interoperability error : handle = {handle:x} code = {code}");

        _removeCallback = (path, pathLength, name, nameLength) => RemoveCallback?.Invoke(Encoding.UTF8.GetString(path, (int)pathLength), Encoding.UTF8.GetString(name, (int)nameLength));
        code = Interop.json_model_remove_callback(handle, _removeCallback, _loggerNativeCallback);
        if (code != 0) throw new Exception($"HControl interoperability error : handle = {handle:x} code = {code}");

        _setJsonCallback = (path, pathLength, name, nameLength) => SetJsonCallback?.Invoke(Encoding.UTF8.GetString(path, (int)pathLength), Encoding.UTF8.GetString(name, (int)nameLength));
        code = Interop.json_model_set_json_callback(handle, _setJsonCallback, _loggerNativeCallback);
        if (code != 0) throw new Exception($"HControl interoperability error : handle = {handle:x} code = {code}");
    }
    /// <summary>
    /// Zero means there is no native object to release; the state is logged on every check.
    /// </summary>
    public override bool IsInvalid
    {
        get
        {
            _logger.Debug()?.Invoke($"handle = {handle:x} IsClosed = {IsClosed}");
            return handle == IntPtr.Zero;
        }
    }
    /// <summary>
    /// Unregisters in the same order as the constructor registered, then deletes the storage. Any
    /// non-zero code throws before the handle is zeroed. Clearing the handle last makes IsInvalid
    /// report true afterwards.
    /// </summary>
    protected override bool ReleaseHandle()
    {
        _logger.Debug()?.Invoke($"handle = {handle:x} IsClosed = {IsClosed} IsInvalid = {IsInvalid}");

        int code = Interop.json_model_parameter_changed_callback(handle, null, _loggerNativeCallback);
        if (code != 0) throw new Exception($"HControl interoperability error : handle = {handle:x} code = {code}");
        code = Interop.json_model_remove_callback(handle, null, _loggerNativeCallback);
        if (code != 0) throw new Exception($"HControl interoperability error : handle = {handle:x} code = {code}");
        code = Interop.json_model_set_json_callback(handle, null, _loggerNativeCallback);
        if (code != 0) throw new Exception($"HControl interoperability error : handle = {handle:x} code = {code}");

        code = Interop.utils_delete_storage(handle, _loggerNativeCallback);
        if (code != 0) throw new Exception($"HControl interoperability error : handle = {handle:x} code = {code}");
        handle = IntPtr.Zero;
        return true;
    }
    public event Action<string, string>? RemoveCallback;
    public event Action<string, string>? SetJsonCallback;

    public string GetParameters(string containerJsonIn, bool recurse)
    {
        _logger.Debug()?.Invoke($"handle = {handle:x} containerJsonIn = {containerJsonIn} recurse = {recurse}");
        return string.Empty;
    }
    public string SetParameters(string containerJsonIn)
    {
        _logger.Debug()?.Invoke($"handle = {handle:x} containerJsonIn = {containerJsonIn}");
        return string.Empty;
    }

    public event Action<string, string>? ParameterChangedCallback;

    /// <summary>
    /// The callback runs during the native call and replaces events only when the buffer holds a
    /// JSON array; a null or empty buffer, JSON that is not an array, or a parse error leaves the
    /// empty array. Each element must be a JSON string, parsed again by EventLogInfoJson.FromJson;
    /// for example, an array of two such strings yields two entries.
    /// </summary>
    public unsafe EventLogInfo[] RetrieveEvents(long mark, EventLogPriority priority)
    {
        _logger.Debug()?.Invoke($"handle = {handle:x} mark = {mark} priority = {priority}");

        EventLogInfo[] events = [];
        int code = Interop.json_model_retrieve_events(handle, mark, (ulong)priority, out bool moreEvent,
            (byte* containerJson, nuint containerJsonLength) =>
            {
                try
                {
                    if (containerJson == null || containerJsonLength == 0) return;
                    JsonElement json = JsonElement.Parse(new ReadOnlySpan<byte>(containerJson, (int)containerJsonLength));
                    if (json.ValueKind != JsonValueKind.Array) return;
                    events = json.EnumerateArray().Select(elem => EventLogInfoJson.FromJson(elem.GetString()!)).ToArray();
                }
                catch (Exception ex)
                {
                    _logger.Error()?.Invoke($"exception = {ex.Message}");
                }
            },
            _loggerNativeCallback);
        // A non-zero code throws even when the callback already filled events, so those entries
        // are lost.
        if (code != 0) throw new Exception($"HControl interoperability error : handle = {handle:x} code = {code}");

        return events;
    }
}
