// Managed stand-in for the native device engine (the HControl native library), which is not here.
// The other devices on the network, as plain stand-ins (none of the device protocol, no traffic):
// the JSON file named by the environment variable FENVINIX_STANDIN_DEVICES lists them, as
//   [ { "discovery": { "_id": "...", "_name": "...", "_ip": "127.0.0.1", "_port": 4197, ... },
//       "storage": { <a storage tree in the format of the local storage> } }, ... ]
// driver_run announces each through the discovery change callback; connect and disconnect move
// their state; reads, writes (checked, with the storage rules), subscriptions and polls are
// answered from their trees, kept in memory by the JSON model engine.

using System.Text.Json.Nodes;
using FENVINIX.Foundation;
using static FENVINIX.HControl.Wrappers.Interop;
using NetworkState = FENVINIX.Foundation.DeviceDefinitions.NetworkState;
using Result = FENVINIX.Foundation.StorageDefinitions.Result;

namespace FENVINIX.HControl.Wrappers
{
    /// <summary>One stand-in device: its discovery record, its tree, subscriptions and polls.</summary>
    internal sealed unsafe partial class DeviceEngine
    {
        public readonly DriverEngine Driver;
        public readonly JsonObject Info;
        public readonly JsonModelEngine Model;
        public readonly nint Handle;
        public NetworkState State = NetworkState.Undefined;
        public readonly object Sync = new();
        public readonly HashSet<(string path, string format)> Subscriptions = [];
        public readonly Dictionary<string, (string format, string[] paths)> Polls = [];

        public DeviceEngine(DriverEngine driver, JsonObject info, JsonObject storage)
        {
            Driver = driver;
            Info = info;
            Model = new JsonModelEngine(storage);
            Model.ParameterChanged = ParameterChanged;
            Handle = NewHandle(this);
        }

        public static string FullPath(string path) => "/" + string.Join('/', (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries));

        /// <summary>Tells the discovery change callback the new state, if it differs.</summary>
        public void Announce(NetworkState state)
        {
            NetworkState old;
            string info;
            lock (Sync)
            {
                old = State;
                if (old == state) return;
                State = state;
                info = Info.ToJsonString();
            }
            var callback = Driver.ChangeCallback;
            if (callback == null) return;
            var bytes = System.Text.Encoding.UTF8.GetBytes(info);
            fixed (byte* data = bytes) callback(Handle, Handle, data, (nuint)bytes.Length, (byte)state, (byte)old);
        }

        public void SetConnected(bool on)
        {
            lock (Sync)
            {
                IsConnected = on;
                if (!on)
                {
                    Subscriptions.Clear();
                    Polls.Clear();
                }
            }
            Announce(on ? NetworkState.Connected : NetworkState.Disconnected);
        }

        /// <summary>A parameter as {_path,_format,_value}, or with _error (the storage Result) when it does not read.</summary>
        public JsonObject Read(string path, string format)
        {
            var result = Model.GetParameter(path, format, out var value);
            return result == Result.PathOk ? Value(path, format, JsonNode.Parse(value)) : Error(path, format, result.ToString());
        }

        public static JsonObject Value(string path, string format, JsonNode value) =>
            new() { [ParameterInfoJson.PropertyPath] = path, [ParameterInfoJson.PropertyFormat] = format, [ParameterInfoJson.PropertyValue] = value };

        public static JsonObject Error(string path, string format, string error) =>
            new() { [ParameterInfoJson.PropertyPath] = path, [ParameterInfoJson.PropertyFormat] = format, [ParameterInfoJson.PropertyError] = error };

        /// <summary>
        /// Runs request on each {_path,_format} of the container JSON array and answers with the
        /// array of results; a device that is not connected answers each with an error.
        /// </summary>
        public string Each(string containerJson, Func<string, string, JsonObject, JsonObject> request)
        {
            JsonArray results = [];
            foreach (var elem in JsonNode.Parse(containerJson).AsArray().OfType<JsonObject>())
            {
                var path = (string)elem[ParameterInfoJson.PropertyPath];
                var format = (string)elem[ParameterInfoJson.PropertyFormat] ?? StorageDefinitions.ParameterFormat.Variant;
                results.Add(IsConnected ? request(path, format, elem) : Error(path, format, "NotConnected"));
            }
            return results.ToJsonString();
        }

        /// <summary>
        /// A change of the tree: the subscriptions on that path get its value through the publish
        /// callback, as [{_path,_format,_value}].
        /// </summary>
        void ParameterChanged(byte* pathData, nuint pathLength, byte* formatData, nuint formatLength)
        {
            var path = FullPath(System.Text.Encoding.UTF8.GetString(pathData, (int)pathLength));
            JsonArray values;
            lock (Sync)
                values = new(Subscriptions.Where(elem => FullPath(elem.path) == path).Select(elem => (JsonNode)Read(elem.path, elem.format)).ToArray());
            if (values.Count > 0)
                Send(PublishParameters, values.ToJsonString());
        }
    }

    internal sealed partial class DriverEngine
    {
        /// <summary>The environment variable that names the stand-in devices file.</summary>
        public const string StandInDevicesVariable = "FENVINIX_STANDIN_DEVICES";

        private readonly List<DeviceEngine> _devices = [];

        /// <summary>
        /// Loads the stand-in devices file (once per driver) and announces each device as New. A
        /// file that does not load is logged and announces nothing.
        /// </summary>
        public void AnnounceStandInDevices(StringInDelegate logger)
        {
            var file = Environment.GetEnvironmentVariable(StandInDevicesVariable);
            if (string.IsNullOrEmpty(file)) return;
            List<DeviceEngine> devices = [];
            try
            {
                lock (Sync)
                {
                    if (_devices.Count != 0) return;
                    foreach (var elem in JsonNode.Parse(File.ReadAllText(file)).AsArray())
                        _devices.Add(new DeviceEngine(this, elem["discovery"].AsObject().DeepClone().AsObject(), (elem["storage"]?.DeepClone() as JsonObject) ?? []));
                    devices.AddRange(_devices);
                }
            }
            catch (Exception ex)
            {
                Log(logger, FENVINIX.Foundation.LogLevel.Error, $"stand-in devices file {file} not loaded : {ex.Message}");
                return;
            }
            foreach (var device in devices)
            {
                Log(logger, FENVINIX.Foundation.LogLevel.Info, $"stand-in device {device.Info.ToJsonString()}");
                device.Announce(NetworkState.New);
            }
        }

        /// <summary>Frees the handles of the stand-in devices (the wrapper's copies are freed by the wrapper).</summary>
        public void ReleaseStandInDevices()
        {
            lock (Sync)
            {
                foreach (var device in _devices) FreeHandle(device.Handle);
                _devices.Clear();
            }
        }
    }
}
