/*
 * Maps a two-field message, a request flag and an error text, between StartTlsInfo and JSON. It
 * writes only the fields that are set and reads each key through its own accessor.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FENVINIX.Foundation;

public class StartTlsInfo
{
    public bool? IsRequest { get; set; }
    public string? Error { get; set; }

    public override string ToString()
    {
        return $"IsRequest = {IsRequest} Error = {Error}";
    }
}

public static class StartTlsInfoJson
{
    public const string PropertyError = "_error";
    public const string PropertyIsRequest = "_isRequest";

    public static bool? IsRequest(JsonElement json) => json.GetOptionalPropertyBool(PropertyIsRequest);
    public static string? Error(JsonElement json) => json.GetOptionalPropertyString(PropertyError);

    /// <summary>
    /// An empty StartTlsInfo yields {}, because both fields are skipped when null.
    /// </summary>
    public static JsonObject ToJson(StartTlsInfo info)
    {
        JsonObject json = [];

        if (info.IsRequest != null)
            json[PropertyIsRequest] = info.IsRequest;
        if (info.Error != null)
            json[PropertyError] = info.Error;

        return json;
    }

    public static StartTlsInfo FromJson(JsonElement json)
    {
        return new()
        {
            IsRequest = IsRequest(json),
            Error = Error(json)
        };
    }
}
