// Part of the managed stand-in for the native device engine (the "HControl" native library): the json_model_*
// functions behind JsonModel, over JsonModelEngine. Written only from the calls the 005 wrappers make.
// Every function but json_model_create on an unreadable file returns 0 (OK); the storage's own outcome
// comes back through out values and callbacks.

namespace FENVINIX.HControl.Wrappers
{
    public unsafe partial class Interop
    {
        public static int json_model_create(string file, out IntPtr model, StringInDelegate logger)
        {
            try
            {
                model = JsonModelEngine.Create(file);
                return Ok;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException)
            {
                Log(logger, Foundation.LogLevel.Error, $"json_model_create file = {file} exception = {exception.Message}");
                model = IntPtr.Zero;
                return ErrorArgument;
            }
        }

        /// <summary>
        /// Never fails, because the wrapper's ReleaseHandle throws on a nonzero code. Every change is
        /// already on disk.
        /// </summary>
        public static int utils_delete_storage(IntPtr model, StringInDelegate logger)
        {
            FreeHandle(model);
            return 0;
        }

        public static int json_model_parameter_changed_callback(IntPtr model, StringInStringInDelegate callback, StringInDelegate logger)
        {
            if (JsonModelEngine.FromHandle(model) is JsonModelEngine engine)
                engine.ParameterChanged = callback;
            return 0;
        }

        public static int json_model_remove_callback(IntPtr model, StringInStringInDelegate callback, StringInDelegate logger)
        {
            if (JsonModelEngine.FromHandle(model) is JsonModelEngine engine)
                engine.Removed = callback;
            return 0;
        }

        public static int json_model_set_json_callback(IntPtr model, StringInStringInDelegate callback, StringInDelegate logger)
        {
            if (JsonModelEngine.FromHandle(model) is JsonModelEngine engine)
                engine.JsonSet = callback;
            return 0;
        }

        public static int json_model_exists(IntPtr model, string path, out bool exists, StringInDelegate logger)
        {
            exists = JsonModelEngine.FromHandle(model)?.Exists(path) ?? false;
            return 0;
        }

        public static int json_model_remove(IntPtr model, string path, string name, StringInDelegate logger)
        {
            JsonModelEngine.FromHandle(model)?.Remove(path, name);
            return 0;
        }

        /// <summary>
        /// Calls back with the node's JSON, or not at all when the path is missing.
        /// </summary>
        public static int json_model_get_json(IntPtr model, string path, StringInDelegate callback, StringInDelegate logger)
        {
            SendFound(callback, JsonModelEngine.FromHandle(model)?.GetJson(path));
            return 0;
        }

        public static int json_model_set_json(IntPtr model, string path, string name, string json, StringInDelegate logger)
        {
            JsonModelEngine.FromHandle(model)?.SetJson(path, name, json);
            return 0;
        }

        public static int json_model_list_parameters(IntPtr model, string path, bool immediate, StringInDelegate callback, StringInDelegate logger)
        {
            SendFound(callback, JsonModelEngine.FromHandle(model)?.ListParameters(path, immediate));
            return 0;
        }

        /// <summary>
        /// result is a StorageDefinitions.Result; the value is called back only when it is PathOk.
        /// </summary>
        public static int json_model_get_parameter(IntPtr model, string path, string format, out int result, StringInDelegate callback, StringInDelegate logger)
        {
            string value = null;
            result = (int)(JsonModelEngine.FromHandle(model)?.GetParameter(path, format, out value) ?? Foundation.StorageDefinitions.Result.ModelNotObject);
            SendFound(callback, value);
            return 0;
        }

        public static int json_model_set_parameter(IntPtr model, string path, string format, string valueJson, bool check, out int result, StringInDelegate logger)
        {
            result = (int)(JsonModelEngine.FromHandle(model)?.SetParameter(path, format, valueJson, check) ?? Foundation.StorageDefinitions.Result.ModelNotObject);
            return 0;
        }

        public static int json_model_store_event(IntPtr model, string json, out bool stored, StringInDelegate logger)
        {
            stored = JsonModelEngine.FromHandle(model)?.StoreEvent(json) ?? false;
            return 0;
        }

        /// <summary>
        /// Calls back once with the JSON array of event strings; there is never more to fetch.
        /// </summary>
        public static int json_model_retrieve_events(IntPtr model, long mark, ulong priority, out bool more, StringInDelegate callback, StringInDelegate logger)
        {
            more = false;
            SendFound(callback, JsonModelEngine.FromHandle(model)?.RetrieveEvents(mark, priority));
            return 0;
        }

        /// <summary>
        /// Calls back only with a value; a missing one (null) gives no call.
        /// </summary>
        static void SendFound(StringInDelegate callback, string text)
        {
            if (text != null)
                Send(callback, text);
        }
    }
}
