/*
 * Carries a command aimed at a path, with optional JSON arguments, status, result text and request
 * id, and converts it to and from JSON; CommandInfoJson keeps the key names so ToJson and FromJson
 * agree, and each reader pulls one field from a JsonElement.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FENVINIX.Foundation

{
    public class CommandInfo
    {
        public string? Path
        {
            get;
            set;
        }

        public string? Command { get; set; }

        /// <summary>
        /// Command arguments, a JSON expression IF non-null
        /// </summary>
        public JsonNode? Arguments { get; set; }

        public bool? Status { get; set; }

        public string? Result { get; set; }

        public string? RequestId { get; set; }

        /// <summary>
        /// Arguments appear as compact JSON text and null members as empty text, e.g. only Path "p"
        /// and Command "run" set prints "p | run | A= | S= | R= | Id = ".
        /// </summary>
        public override string ToString() => $"{Path} | {Command} | A={Arguments?.ToJsonString()} | S={Status} | R={Result} | Id = {RequestId}";
    }

    public static class CommandInfoJson
    {
        public const string PropertyPath = "_path";

        public const string PropertyCommand = "_command";

        public const string PropertyArguments = "_arguments";

        public const string PropertyStatus = "_status";

        public const string PropertyResult = "_result";

        public const string PropertyRequestId = "_requestId";

        public static string? Path(JsonElement json) => json.GetOptionalPropertyString(PropertyPath);

        public static string? Command(JsonElement json) => json.GetOptionalPropertyString(PropertyCommand);

        /// <summary>
        /// Returns a JsonElement rather than a typed value because Arguments may hold any JSON
        /// shape; FromJson turns it into a node.
        /// </summary>
        public static JsonElement Arguments(JsonElement json) => json.GetOptionalProperty(PropertyArguments);

        public static bool? Status(JsonElement json) => json.GetOptionalPropertyBool(PropertyStatus);

        public static string? Result(JsonElement json) => json.GetOptionalPropertyString(PropertyResult);

        public static string? RequestId(JsonElement json) => json.GetOptionalPropertyString(PropertyRequestId);

        /// <summary>
        /// Only non-null members become keys, so a command with just Command "run" yields
        /// {"_command":"run"}.
        /// </summary>
        public static JsonObject ToJson(CommandInfo command)
        {
            var json = new JsonObject();
            if (command.Path != null) { json[PropertyPath] = command.Path; }
            if (command.Command != null) { json[PropertyCommand] = command.Command; }
            // The node is cloned because a JsonNode can have only one parent; attaching the
            // original would fail if it already sits in another tree, and would tie the caller's
            // Arguments to this output object.
            if (command.Arguments != null) { json[PropertyArguments] = command.Arguments?.DeepClone(); }
            if (command.Status.HasValue) { json[PropertyStatus] = command.Status; }
            if (command.Result != null) { json[PropertyResult] = command.Result; }
            if (command.RequestId != null) { json[PropertyRequestId] = command.RequestId; }
            return json;
        }

        public static CommandInfo FromJson(JsonElement json) => new()
        {
            Path = Path(json),
            Command = Command(json),
            Arguments = Arguments(json).AsNode(),
            Status = Status(json),
            Result = Result(json),
            RequestId = RequestId(json)
        };
    }
}
