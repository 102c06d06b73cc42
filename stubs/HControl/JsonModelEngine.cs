// Part of the managed stand-in for the native device engine (the "HControl" native library): the JSON model
// behind JsonModel (the local storage tree). Written only from the callers in this repo. It loads the storage
// file, keeps the tree, writes every change back to the file at once (atomic replace), reads and writes
// parameters in the formats variant/string/number/norm with the StorageDefinitions rules, raises the change
// callbacks outside its lock, and keeps the event store "event.log" beside the storage file.

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using FENVINIX.Foundation;
using Result = FENVINIX.Foundation.StorageDefinitions.Result;

namespace FENVINIX.HControl;

internal sealed class JsonModelEngine
{
    static readonly string[] ArrayOperations = [".elemClear", ".elemInsert", ".elemRemove", ".elemMoveUp", ".elemMoveDown", ".elemNotify"];

    readonly object _lock = new();
    readonly string _file;
    readonly string _eventFile;
    readonly JsonObject _root;
    readonly List<(ulong seqno, uint priority, string json)> _events = [];
    ulong _seqno;

    internal volatile Interop.StringInStringInDelegate ParameterChanged;
    internal volatile Interop.StringInStringInDelegate Removed;
    internal volatile Interop.StringInStringInDelegate JsonSet;

    JsonModelEngine(string file)
    {
        _file = Path.GetFullPath(file);
        _eventFile = Path.Combine(Path.GetDirectoryName(_file)!, "event.log");
        _root = File.Exists(_file) ? JsonNode.Parse(File.ReadAllText(_file)).AsObject() : new JsonObject();
        if (!File.Exists(_file))
            Save();
        if (File.Exists(_eventFile))
        {
            foreach (string line in File.ReadAllLines(_eventFile).Where(line => line.Length > 0))
                AddEvent(JsonNode.Parse(line).AsObject());
        }
    }

    /// <summary>
    /// A model over a tree held in memory only, written to no file (a stand-in device's storage).
    /// </summary>
    internal JsonModelEngine(JsonObject root) => _root = root;

    /// <summary>
    /// The model behind a handle from Create, or null for an unknown or deleted handle.
    /// </summary>
    internal static JsonModelEngine FromHandle(IntPtr handle) => Interop.StateOf<JsonModelEngine>(handle);

    internal static IntPtr Create(string file) => Interop.NewHandle(new JsonModelEngine(file));

    // Tree

    static string[] Segments(string path) => (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);

    static string FullPath(string path) => "/" + string.Join('/', Segments(path));

    JsonNode Find(string path)
    {
        JsonNode node = _root;
        foreach (string segment in Segments(path))
            node = (node as JsonObject)?[segment];
        return node;
    }

    void Save()
    {
        if (_file == null)
            return;
        string temporary = _file + ".tmp";
        File.WriteAllText(temporary, _root.ToJsonString());
        File.Move(temporary, _file, true);
    }

    internal bool Exists(string path)
    {
        lock (_lock)
            return Find(path) != null;
    }

    internal string GetJson(string path)
    {
        lock (_lock)
            return Find(path)?.ToJsonString();
    }

    internal void SetJson(string path, string name, string json)
    {
        lock (_lock)
        {
            JsonObject parent = _root;
            foreach (string segment in Segments(path))
            {
                if (parent[segment] == null)
                    parent[segment] = new JsonObject { [StorageDefinitions.Attribute.Kind] = StorageDefinitions.Kind.Object };
                if (parent[segment] is not JsonObject child)
                    return;
                parent = child;
            }
            parent[name] = json == null ? null : JsonNode.Parse(json);
            Save();
        }
        Interop.Send(JsonSet, FullPath(path), name);
    }

    internal void Remove(string path, string name)
    {
        lock (_lock)
        {
            if (Find(path) is not JsonObject parent || !parent.Remove(name))
                return;
            Save();
        }
        Interop.Send(Removed, FullPath(path), name);
    }

    /// <summary>
    /// A JSON array of the full paths of the parameters below path: its children only when
    /// immediate, else the whole subtree through objects and arrays.
    /// </summary>
    internal string ListParameters(string path, bool immediate)
    {
        JsonArray paths = [];
        void Walk(string prefix, JsonObject node)
        {
            foreach (var (key, value) in node)
            {
                if (value is not JsonObject child)
                    continue;
                string kind = Text(child, StorageDefinitions.Attribute.Kind);
                if (kind == StorageDefinitions.Kind.Parameter)
                    paths.Add($"{prefix}/{key}");
                else if (!immediate && (kind == StorageDefinitions.Kind.Object || kind == StorageDefinitions.Kind.Array))
                    Walk($"{prefix}/{key}", child);
            }
        }
        lock (_lock)
        {
            if (Find(path) is JsonObject node)
                Walk(FullPath(path).TrimEnd('/'), node);
            return paths.ToJsonString();
        }
    }

    // Parameters

    static string Text(JsonObject node, string attribute) => node[attribute] is JsonValue value && value.TryGetValue(out string text) ? text : null;

    /// <summary>
    /// Any JSON number as a double, whichever CLR type the node was made from.
    /// </summary>
    static double? AsNumber(JsonNode node) => node?.GetValueKind() == JsonValueKind.Number ? double.Parse(node.ToJsonString(), CultureInfo.InvariantCulture) : null;

    static double? Number(JsonObject node, string attribute) => AsNumber(node[attribute]);

    static bool HasFlag(JsonObject node, string flag) => node[StorageDefinitions.Attribute.Flags] is JsonArray flags && flags.Any(elem => (string)elem == flag);

    static JsonArray Enums(JsonObject node) => node[StorageDefinitions.Attribute.Enums] as JsonArray ?? [];

    /// <summary>
    /// The numeric range of a parameter: .min/.max, for an enum its indexes, for a boolean 0..1.
    /// </summary>
    static (double min, double max)? Range(JsonObject node, string type)
    {
        if (type == StorageDefinitions.ParameterType.Boolean)
            return (0, 1);
        double? min = Number(node, StorageDefinitions.Attribute.Min), max = Number(node, StorageDefinitions.Attribute.Max);
        if (type == StorageDefinitions.ParameterType.Enum)
            return (min ?? 0, max ?? Enums(node).Count - 1);
        return min != null && max != null ? (min.Value, max.Value) : null;
    }

    static bool IsText(string type) => type is StorageDefinitions.ParameterType.String or StorageDefinitions.ParameterType.DString or StorageDefinitions.ParameterType.Block or StorageDefinitions.ParameterType.ByteArray;

    static bool IsNumeric(string type) => type is StorageDefinitions.ParameterType.Integer or StorageDefinitions.ParameterType.Float or StorageDefinitions.ParameterType.Enum;

    /// <summary>
    /// Reads a parameter (.value, else .default) or a raw attribute in the given format. A missing
    /// path is PathInvalidPath, except the virtual array operations below an array.
    /// </summary>
    internal Result GetParameter(string path, string format, out string valueJson)
    {
        valueJson = null;
        lock (_lock)
        {
            JsonNode node = Find(path);
            if (node == null)
            {
                string[] segments = Segments(path);
                bool operation = segments.Length > 0 && ArrayOperations.Contains(segments[^1]) &&
                    Find(string.Join('/', segments[..^1])) is JsonObject array && Text(array, StorageDefinitions.Attribute.Kind) == StorageDefinitions.Kind.Array;
                valueJson = operation ? "\"\"" : null;
                return operation ? Result.PathOk : Result.PathInvalidPath;
            }
            if (node is not JsonObject parameter)
            {
                // A raw attribute such as "<array>/.size" reads as stored, if the format fits its kind.
                JsonValueKind kind = node.GetValueKind();
                bool fits = format == StorageDefinitions.ParameterFormat.Variant ||
                    (format == StorageDefinitions.ParameterFormat.Number && kind == JsonValueKind.Number) ||
                    (format == StorageDefinitions.ParameterFormat.String && kind == JsonValueKind.String);
                valueJson = fits ? node.ToJsonString() : null;
                return fits ? Result.PathOk : Result.InvalidFormat;
            }
            if (Text(parameter, StorageDefinitions.Attribute.Kind) != StorageDefinitions.Kind.Parameter)
                return Result.PathInvalidPath;
            if (Text(parameter, StorageDefinitions.Attribute.Access) == StorageDefinitions.ParameterAccess.WriteOnly)
                return Result.PathWriteOnly;

            JsonValue value = StorageExtensions.GetOptionalValue(parameter);
            string type = Text(parameter, StorageDefinitions.Attribute.Type);
            JsonNode result = Convert(value, type, format, parameter);
            if (result == null && format != StorageDefinitions.ParameterFormat.Variant)
                return Result.InvalidFormat;
            valueJson = result?.ToJsonString() ?? "null";
            return Result.PathOk;
        }
    }

    /// <summary>
    /// The stored value in a format: variant as stored; string as text (an enum's label); number
    /// (an enum's index, a boolean's 0/1); norm as (v-min)/(max-min). Null when it does not fit.
    /// </summary>
    static JsonNode Convert(JsonValue value, string type, string format, JsonObject parameter)
    {
        if (value == null)
            return null;
        JsonValueKind kind = value.GetValueKind();
        double? number = kind switch
        {
            JsonValueKind.Number => AsNumber(value),
            JsonValueKind.True => 1,
            JsonValueKind.False => 0,
            _ => null
        };
        switch (format)
        {
            case StorageDefinitions.ParameterFormat.Variant:
                return value.DeepClone();
            case StorageDefinitions.ParameterFormat.String:
                if (kind == JsonValueKind.String)
                    return value.DeepClone();
                if (type == StorageDefinitions.ParameterType.Enum && number is double index)
                    return index >= 0 && index < Enums(parameter).Count ? Enums(parameter)[(int)index]?.DeepClone() : null;
                return JsonValue.Create(value.ToJsonString());
            case StorageDefinitions.ParameterFormat.Number:
                return number == null ? null : kind == JsonValueKind.Number ? value.DeepClone() : JsonValue.Create((int)number);
            case StorageDefinitions.ParameterFormat.Normalized:
                if (number == null || Range(parameter, type) is not (double min, double max))
                    return null;
                return JsonValue.Create(max == min ? 0 : (number.Value - min) / (max - min));
            default:
                return null;
        }
    }

    /// <summary>
    /// The inverse of Convert: the value to store for an input in a format, or an error code.
    /// </summary>
    static Result ConvertBack(JsonElement input, string type, string format, JsonObject parameter, out JsonNode value)
    {
        value = null;
        double number = 0;
        switch (format)
        {
            case StorageDefinitions.ParameterFormat.Variant:
                value = JsonSerializer.SerializeToNode(input);
                return Result.PathOk;
            case StorageDefinitions.ParameterFormat.String:
                if (input.ValueKind != JsonValueKind.String)
                    return Result.InvalidFormat;
                string text = input.GetString();
                if (IsText(type))
                {
                    value = JsonValue.Create(text);
                    return Result.PathOk;
                }
                if (type == StorageDefinitions.ParameterType.Enum)
                {
                    int index = Enums(parameter).Select(elem => (string)elem).ToList().IndexOf(text);
                    value = index >= 0 ? JsonValue.Create(index) : null;
                    return index >= 0 ? Result.PathOk : Result.InvalidValue;
                }
                if (type == StorageDefinitions.ParameterType.Boolean)
                {
                    value = bool.TryParse(text, out bool flag) ? JsonValue.Create(flag) : null;
                    return value != null ? Result.PathOk : Result.InvalidValue;
                }
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    return Result.InvalidValue;
                break;
            case StorageDefinitions.ParameterFormat.Number:
                if (input.ValueKind != JsonValueKind.Number || IsText(type))
                    return Result.InvalidFormat;
                number = input.GetDouble();
                break;
            case StorageDefinitions.ParameterFormat.Normalized:
                if (input.ValueKind != JsonValueKind.Number || Range(parameter, type) is not (double min, double max))
                    return Result.InvalidFormat;
                number = min + input.GetDouble() * (max - min);
                if (type != StorageDefinitions.ParameterType.Float)
                    number = Math.Round(number);
                break;
            default:
                return Result.InvalidFormat;
        }
        value = type switch
        {
            StorageDefinitions.ParameterType.Boolean => JsonValue.Create(number != 0),
            StorageDefinitions.ParameterType.Integer or StorageDefinitions.ParameterType.Enum when number == Math.Floor(number) => JsonValue.Create((long)number),
            _ => JsonValue.Create(number)
        };
        return Result.PathOk;
    }

    /// <summary>
    /// The rules a checked write must pass: access, flags, then the value's type and range.
    /// </summary>
    static Result Check(JsonObject parameter, string type, JsonNode value)
    {
        switch (Text(parameter, StorageDefinitions.Attribute.Access))
        {
            case StorageDefinitions.ParameterAccess.Constant: return Result.PathConstant;
            case StorageDefinitions.ParameterAccess.ReadOnly: return Result.PathReadOnly;
        }
        if (HasFlag(parameter, StorageDefinitions.ParameterFlags.Disabled))
            return Result.PathDisabled;
        if (HasFlag(parameter, StorageDefinitions.ParameterFlags.Locked))
            return Result.PathLocked;

        JsonValueKind kind = value?.GetValueKind() ?? JsonValueKind.Null;
        double? min = Number(parameter, StorageDefinitions.Attribute.Min), max = Number(parameter, StorageDefinitions.Attribute.Max);
        if (type is StorageDefinitions.ParameterType.String or StorageDefinitions.ParameterType.DString)
        {
            if (kind != JsonValueKind.String)
                return Result.InvalidValue;
            int length = value.GetValue<string>().Length;
            return length < (min ?? 0) || length > (max ?? int.MaxValue) ? Result.InvalidValue : Result.PathOk;
        }
        if (type == StorageDefinitions.ParameterType.Boolean)
            return kind is JsonValueKind.True or JsonValueKind.False ? Result.PathOk : Result.InvalidValue;
        if (IsNumeric(type))
        {
            if (kind != JsonValueKind.Number)
                return Result.InvalidValue;
            double number = AsNumber(value).Value;
            if (type != StorageDefinitions.ParameterType.Float && number != Math.Floor(number))
                return Result.InvalidValue;
            if (Range(parameter, type) is (double low, double high) && (number < low || number > high))
                return Result.InvalidValue;
        }
        return Result.PathOk;
    }

    /// <summary>
    /// Writes .value if the parameter has one, else .default. With check the rules above apply;
    /// without it the write goes through. An equal write changes nothing and raises no callback.
    /// </summary>
    internal Result SetParameter(string path, string format, string valueJson, bool check)
    {
        lock (_lock)
        {
            if (Find(path) is not JsonObject parameter || Text(parameter, StorageDefinitions.Attribute.Kind) != StorageDefinitions.Kind.Parameter)
                return Result.PathInvalidPath;
            JsonElement input;
            try
            {
                input = JsonElement.Parse(valueJson);
            }
            catch (JsonException)
            {
                return Result.InvalidFormatSyntax;
            }
            string type = Text(parameter, StorageDefinitions.Attribute.Type);
            Result result = ConvertBack(input, type, format, parameter, out JsonNode value);
            if (result == Result.PathOk && check)
                result = Check(parameter, type, value);
            if (result != Result.PathOk)
                return result;

            string target = parameter.ContainsKey(StorageDefinitions.Attribute.Value) ? StorageDefinitions.Attribute.Value : StorageDefinitions.Attribute.Default;
            if (JsonNode.DeepEquals(parameter[target], value))
                return Result.PathOk;
            parameter[target] = value;
            Save();
        }
        Interop.Send(ParameterChanged, FullPath(path), format);
        return Result.PathOk;
    }

    // Events

    void AddEvent(JsonObject json)
    {
        ulong seqno = json[EventLogInfoJson.PropertySeqNumber]?.GetValue<ulong>() ?? 0;
        uint priority = json[EventLogInfoJson.PropertyPriority]?.GetValue<uint>() ?? 0;
        _seqno = Math.Max(_seqno, seqno);
        _events.Add((seqno, priority, json.ToJsonString()));
    }

    /// <summary>
    /// Stamps the event with the next sequence number (and the time, if it has none) and appends
    /// it to the event store.
    /// </summary>
    internal bool StoreEvent(string json)
    {
        if (JsonNode.Parse(json) is not JsonObject info)
            return false;
        lock (_lock)
        {
            info[EventLogInfoJson.PropertySeqNumber] = _seqno + 1;
            info[EventLogInfoJson.PropertyTime] ??= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            AddEvent(info);
            File.AppendAllText(_eventFile, info.ToJsonString() + "\n");
        }
        return true;
    }

    /// <summary>
    /// The events after the mark at or above the priority, as a JSON array of strings that each
    /// hold one event object.
    /// </summary>
    internal string RetrieveEvents(long mark, ulong priority)
    {
        lock (_lock)
            return new JsonArray(_events.Where(elem => (long)elem.seqno > mark && elem.priority >= priority).Select(elem => (JsonNode)JsonValue.Create(elem.json)).ToArray()).ToJsonString();
    }
}
