/*
 * Wraps a native JSON model held by this SafeHandle: creation loads a file and takes the native
 * handle, and the other methods check, read, write, list and remove nodes and parameters by path
 * and store event records. Every call passes the handle, its arguments and the logger delegate,
 * and any nonzero return code becomes an Exception with the handle and code. Text sent back by
 * native code arrives through a callback invoked during the call and is captured in a local before
 * the method returns.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using FENVINIX.Foundation;

namespace FENVINIX.HControl;

public partial class JsonModel
{
    /// <summary>
    /// The native model loads the file; its handle becomes this SafeHandle's handle.
    /// </summary>
    private void json_model_create(string file)
    {
        // The model handle comes back through an out parameter and is adopted only after the code
        // is checked, so a failed create leaves this instance without a handle.
        int code = Interop.json_model_create(file, out IntPtr model, _loggerNativeCallback);
        if (code != 0) throw new Exception($"HControl interoperability error : handle = {handle:x} code = {code}");
        SetHandle(model);
    }

    public bool Exists(string path)
    {
        _logger.Debug()?.Invoke($"handle = {handle:x} path = {path}");

        int code = Interop.json_model_exists(handle, path, out bool exists, _loggerNativeCallback);
        if (code != 0) throw new Exception($"HControl interoperability error : handle = {handle:x} code = {code}");
        return exists;
    }

    public void Remove(string path, string name)
    {
        _logger.Debug()?.Invoke($"handle = {handle:x} path = {path} name = {name}");

        int code = Interop.json_model_remove(handle, path, name, _loggerNativeCallback);
        if (code != 0) throw new Exception($"HControl interoperability error : handle = {handle:x} code = {code}");
    }

    /// <summary>
    /// A copy of the node; null when the path is missing.
    /// </summary>
    public unsafe JsonNode GetJson(string path)
    {
        _logger.Debug()?.Invoke($"handle = {handle:x} path = {path}");

        // json stays null unless native code calls the lambda, which is how a missing path yields
        // null; the lambda runs during the native call, so json is set before the return reads it.
        JsonNode json = null;
        int code = Interop.json_model_get_json(handle, path,
            (byte* data, nuint length) => json = JsonNode.Parse(new ReadOnlySpan<byte>(data, (int)length)),
            _loggerNativeCallback);
        if (code != 0) throw new Exception($"HControl interoperability error : handle = {handle:x} code = {code}");
        return json;
    }

    /// <summary>
    /// The node is passed as JSON text, so the model keeps its own copy.
    /// </summary>
    public void SetJson(string path, string name, JsonNode json)
    {
        _logger.Debug()?.Invoke($"handle = {handle:x} path = {path} name = {name}");

        // A null node goes on as a null string, because json?.ToJsonString() short-circuits.
        int code = Interop.json_model_set_json(handle, path, name, json?.ToJsonString(), _loggerNativeCallback);
        if (code != 0) throw new Exception($"HControl interoperability error : handle = {handle:x} code = {code}");
    }

    public unsafe string ListParameters(string path, bool immediate)
    {
        _logger.Debug()?.Invoke($"handle = {handle:x} path = {path} immediate = {immediate}");

        // Starts empty, so a call that never invokes the callback returns an empty string instead
        // of null.
        string parameters = string.Empty;
        int code = Interop.json_model_list_parameters(handle, path, immediate,
            (byte* data, nuint length) => parameters = Encoding.UTF8.GetString(data, (int)length),
            _loggerNativeCallback);
        if (code != 0) throw new Exception($"HControl interoperability error : handle = {handle:x} code = {code}");
        return parameters;
    }

    /// <summary>
    /// The value is set only when the result is PathOk; otherwise it stays default.
    /// </summary>
    public unsafe StorageDefinitions.Result GetParameter(string path, string format, out JsonElement value)
    {
        _logger.Debug()?.Invoke($"handle = {handle:x} path = {path} format = {format}");

        // A default JsonElement has ValueKind Undefined; value keeps that when native code sends
        // no bytes.
        JsonElement element = default;
        int code = Interop.json_model_get_parameter(handle, path, format, out int result,
            (byte* data, nuint length) => element = JsonElement.Parse(new ReadOnlySpan<byte>(data, (int)length)),
            _loggerNativeCallback);
        if (code != 0) throw new Exception($"HControl interoperability error : handle = {handle:x} code = {code}");
        value = element;
        // The native int is cast straight to the enum, so a number with no named member still
        // comes through as that raw value.
        return (StorageDefinitions.Result)result;
    }

    public StorageDefinitions.Result SetParameter(string path, string format, JsonElement value, bool check = false)
    {
        _logger.Debug()?.Invoke($"handle = {handle:x} path = {path} format = {format} value = {value} check = {check}");

        // GetRawText sends the element's JSON text, so a string element on goes as "on" with its
        // quotes and the number 5 as 5; check is passed through unchanged.
        int code = Interop.json_model_set_parameter(handle, path, format, value.GetRawText(), check, out int result, _loggerNativeCallback);
        if (code != 0) throw new Exception($"HControl interoperability error : handle = {handle:x} code = {code}");
        return (StorageDefinitions.Result)result;
    }

    /// <summary>
    /// The native side assigns the sequence number, and the time when the event has none.
    /// </summary>
    public bool StoreEvent(EventLogInfo info)
    {
        _logger.Debug()?.Invoke($"handle = {handle:x} info = {info}");

        // EventLogInfoJson serializes the event; stored tells whether native code kept it.
        int code = Interop.json_model_store_event(handle, EventLogInfoJson.ToJson(info).ToJsonString(), out bool stored, _loggerNativeCallback);
        if (code != 0) throw new Exception($"HControl interoperability error : handle = {handle:x} code = {code}");
        return stored;
    }
}
