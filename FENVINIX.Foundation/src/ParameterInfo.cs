/*
 * Represents one parameter, addressed by a path and a format, that carries either a JSON value or
 * an error text, and converts it to and from JSON. One constructor fills Value and clears Error;
 * the other fills Error and leaves Value at its default. ParameterInfoJson builds request objects
 * that hold only a path and a format, full objects from a ParameterInfo, and arrays of either.
 * FromJson reads them back and picks the constructor from the error key.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FENVINIX.Foundation;

public class ParameterInfo
{
    public ParameterInfo(string path, string format, JsonElement value)
    {
        Path = path;
        Format = format;
        Value = value;
        Error = null;
    }

    public ParameterInfo(string path, string format, string error)
    {
        Path = path;
        Format = format;
        // default(JsonElement) has ValueKind Undefined, which ToJson uses to leave _value out of
        // error entries.
        Value = default;
        Error = error;
    }

    public string Path { get; init; }
    public string Format { get; init; }
    public JsonElement Value { get; init; }
    public string? Error { get; init; }
    public bool IsError => Error != null;

    /// <summary>
    /// The E= or V= form is chosen from IsError, so a parameter built with an error never prints
    /// its Value.
    /// </summary>
    public override string ToString() => IsError ?
        $"{Path} | {Format} | E={Error}" : $"{Path} | {Format} | V={Value}";
}

public static class ParameterInfoJson
{
    public const string PropertyPath = "_path";
    public const string PropertyFormat = "_format";
    public const string PropertyValue = "_value";
    public const string PropertyError = "_error";

    public static string? Path(JsonElement json) => json.GetOptionalPropertyString(PropertyPath);
    public static string? Format(JsonElement json) => json.GetOptionalPropertyString(PropertyFormat);
    public static JsonElement Value(JsonElement json) => json.GetOptionalProperty(PropertyValue);
    public static string? Error(JsonElement json) => json.GetOptionalPropertyString(PropertyError);

    /// <summary>
    /// Writes the request form, which holds the path and, when given, the format. For path "x" and
    /// a null format the result is {"_path":"x"}.
    /// </summary>
    public static JsonObject ToJson(string path, string? format)
    {
        JsonObject json = [];

        json[PropertyPath] = path;
        if (format != null)
            json[PropertyFormat] = format;

        return json;
    }

    public static JsonArray ToJsonArray(string path, string? format)
    {
        return [ToJson(path, format)];
    }

    public static JsonObject ToJson(ParameterInfo parameter)
    {
        JsonObject json = [];

        json[PropertyPath] = parameter.Path;
        if (parameter.Format != null)
            json[PropertyFormat] = parameter.Format;
        if (parameter.Value.ValueKind != JsonValueKind.Undefined)
            json[PropertyValue] = JsonSerializer.SerializeToNode(parameter.Value);
        if (parameter.Error != null)
            json[PropertyError] = parameter.Error;

        return json;
    }

    /// <summary>
    /// Wraps the single object in an array of length one.
    /// </summary>
    public static JsonArray ToJsonArray(ParameterInfo parameter)
    {
        return [ToJson(parameter)];
    }

    public static JsonArray ToJsonArray(IEnumerable<ParameterInfo> parameters)
    {
        JsonArray array = [];
        foreach (ParameterInfo p in parameters)
            array.Add(ToJson(p));
        return array;
    }

    public static ParameterInfo FromJson(JsonElement json)
    {
        // An empty error string counts as no error. {"_error":""} takes the value constructor and
        // reads _value instead of keeping the empty text.
        string? err = json.GetOptionalPropertyString(PropertyError);
        return string.IsNullOrEmpty(err) ?
            new(Path(json)!, Format(json)!, Value(json)) :
            new(Path(json)!, Format(json)!, err);
    }

    public static IEnumerable<ParameterInfo> FromJsonArray(JsonElement json)
    {
        // Select is lazy, so the elements are read only when the result is enumerated, and read
        // again on each enumeration. The source JsonElement must still be usable at that time.
        return json.EnumerateArray().Select(elem => FromJson(elem));
    }
}
