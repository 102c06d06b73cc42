// Managed stand-in for the native device engine (the HControl native library), which is not here.
// The parameter, poll and command functions of a discovered device, answered by the stand-in
// devices (StandInDevices.cs) from their trees. Parameter containers are JSON arrays of
// {_path,_format[,_value]}; replies are arrays of {_path,_format,_value|_error}.

using System.Text.Json.Nodes;
using FENVINIX.Foundation;
using Result = FENVINIX.Foundation.StorageDefinitions.Result;

namespace FENVINIX.HControl.Wrappers
{
    public unsafe partial class Interop
    {
        public static int discovered_device_get_parameters(nint device, string containerJson, StringInDelegate reply, StringInDelegate logger) =>
            Answer(device, reply, state => state.Each(containerJson, (path, format, _) => state.Read(path, format)));

        /// <summary>Writes with check (access, flags, type, range); each answer is the value read back or the Result.</summary>
        public static int discovered_device_set_parameters(nint device, string containerJson, StringInDelegate reply, StringInDelegate logger) =>
            Answer(device, reply, state => state.Each(containerJson, (path, format, elem) =>
            {
                var result = state.Model.SetParameter(path, format, elem[ParameterInfoJson.PropertyValue]?.ToJsonString() ?? "null", true);
                return result == Result.PathOk ? state.Read(path, format) : DeviceEngine.Error(path, format, result.ToString());
            }));

        /// <summary>Answers the current values; later changes of those paths go through the publish callback.</summary>
        public static int discovered_device_subscribe_parameters(nint device, string containerJson, StringInDelegate reply, StringInDelegate logger) =>
            Answer(device, reply, state => state.Each(containerJson, (path, format, _) =>
            {
                lock (state.Sync) state.Subscriptions.Add((path, format));
                return state.Read(path, format);
            }));

        public static int discovered_device_unsubscribe_parameters(nint device, string containerJson, StringInDelegate reply, StringInDelegate logger) =>
            Answer(device, reply, state => state.Each(containerJson, (path, format, _) =>
            {
                lock (state.Sync) state.Subscriptions.Remove((path, format));
                return new JsonObject { [ParameterInfoJson.PropertyPath] = path, [ParameterInfoJson.PropertyFormat] = format };
            }));

        /// <summary>
        /// Answers (error, acceptedPathsJson): the paths that read in the format, in their order, or
        /// an error when the device is not connected or none of them reads.
        /// </summary>
        public static int discovered_device_subscribe_poll(nint device, string poll, string format, string pathsJson, StringInStringInDelegate reply, StringInDelegate logger)
        {
            var state = StateOf<DeviceEngine>(device);
            if (state == null) return ErrorHandle;
            var paths = JsonNode.Parse(pathsJson).AsArray().Select(elem => (string)elem).Where(path => state.Model.GetParameter(path, format, out _) == Result.PathOk).ToArray();
            var error = !state.IsConnected ? "NotConnected" : paths.Length == 0 ? "NoParameters" : string.Empty;
            if (error.Length == 0)
                lock (state.Sync) state.Polls[poll] = (format, paths);
            Send(reply, error, error.Length == 0 ? new JsonArray(paths.Select(path => (JsonNode)path).ToArray()).ToJsonString() : "[]");
            return Ok;
        }

        /// <summary>Answers with the error text, empty when the poll was known.</summary>
        public static int discovered_device_unsubscribe_poll(nint device, string poll, StringInDelegate reply, StringInDelegate logger)
        {
            var state = StateOf<DeviceEngine>(device);
            if (state == null) return ErrorHandle;
            bool removed;
            lock (state.Sync) removed = state.Polls.Remove(poll);
            Send(reply, removed ? string.Empty : "UnknownPoll");
            return Ok;
        }

        /// <summary>Sends (poll, values) through the poll callback, the values in the order of the accepted paths.</summary>
        public static int discovered_device_poll(nint device, string poll, StringInDelegate logger)
        {
            var state = StateOf<DeviceEngine>(device);
            if (state == null) return ErrorHandle;
            (string format, string[] paths) entry;
            lock (state.Sync)
                if (!state.Polls.TryGetValue(poll, out entry)) return ErrorArgument;
            var values = entry.paths.Select(path => state.Model.GetParameter(path, entry.format, out var value) == Result.PathOk ? JsonNode.Parse(value) : null);
            Send(state.Poll, poll, new JsonArray(values.ToArray()).ToJsonString());
            return Ok;
        }

        /// <summary>The stand-in carries out no command: the answer is the command with status false and the reason.</summary>
        public static int discovered_device_execute_command(nint device, string commandJson, StringInDelegate reply, StringInDelegate logger) =>
            Answer(device, reply, state =>
            {
                var command = JsonNode.Parse(commandJson).AsObject();
                command[CommandInfoJson.PropertyStatus] = false;
                command[CommandInfoJson.PropertyResult] = "command not carried out by the stand-in device";
                return command.ToJsonString();
            });

        public static int discovered_device_execute_raw_command(nint device, string command, StringInDelegate reply, StringInDelegate logger) =>
            Answer(device, reply, state => new JsonObject { [ParameterInfoJson.PropertyError] = "raw command not carried out by the stand-in device" }.ToJsonString());

        private static int Answer(nint device, StringInDelegate reply, Func<DeviceEngine, string> answer)
        {
            var state = StateOf<DeviceEngine>(device);
            if (state == null) return ErrorHandle;
            string text;
            try
            {
                text = answer(state);
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException)
            {
                return ErrorArgument;
            }
            Send(reply, text);
            return Ok;
        }
    }
}
