/*
 * Holds current and new code values, an error text, a connection flag and a request counter, and
 * maps them to and from JSON. The accessors read single keys from a JsonElement, FromJson combines
 * all five values into a VerificationCodeInfo, and ToJson writes only the properties that are not
 * null.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FENVINIX.Foundation;

public class VerificationCodeInfo
{
    public string? Current { get; set; }
    public string? New { get; set; }
    public string? Error { get; set; }
    public bool? IsConnected { get; set; }
    /// <summary>
    /// The counter is an unsigned 64-bit value, from 0 to 18446744073709551615, and it is read with
    /// the ulong form of the numeric accessor.
    /// </summary>
    public ulong? RequestCount { get; set; }

    public override string ToString()
    {
        return $"Current = {Current} New = {New} Error = {Error} IsConnected = {IsConnected} RequestCount = {RequestCount}";
    }
}

public static class VerificationCodeInfoJson
{
    public const string PropertyCurrent = "_current";
    public const string PropertyNew = "_new";
    public const string PropertyError = "_error";
    public const string PropertyIsConnected = "_isConnected";
    public const string PropertyRequestCount = "_requestCount";

    public static string? Current(JsonElement json) => json.GetOptionalPropertyString(PropertyCurrent);
    public static string? New(JsonElement json) => json.GetOptionalPropertyString(PropertyNew);
    public static string? Error(JsonElement json) => json.GetOptionalPropertyString(PropertyError);
    public static bool? IsConnected(JsonElement json) => json.GetOptionalPropertyBool(PropertyIsConnected);
    public static ulong? RequestCount(JsonElement json) => json.GetOptionalPropertyNumber<ulong>(PropertyRequestCount);

    /// <summary>
    /// Because null properties are skipped, an object with only Error set becomes a single _error
    /// entry, and IsConnected and RequestCount stay absent. RequestCount is written as a JSON
    /// number.
    /// </summary>
    public static JsonObject ToJson(VerificationCodeInfo info)
    {
        JsonObject json = [];

        if (info.Current != null)
            json[PropertyCurrent] = info.Current;
        if (info.New != null)
            json[PropertyNew] = info.New;
        if (info.Error != null)
            json[PropertyError] = info.Error;
        if (info.IsConnected != null)
            json[PropertyIsConnected] = info.IsConnected;
        if (info.RequestCount != null)
            json[PropertyRequestCount] = info.RequestCount;

        return json;
    }

    /// <summary>
    /// Each property is read on its own, so one key's value or absence never affects another.
    /// </summary>
    public static VerificationCodeInfo FromJson(JsonElement json)
    {
        return new()
        {
            Current = Current(json),
            New = New(json),
            Error = Error(json),
            IsConnected = IsConnected(json),
            RequestCount = RequestCount(json)
        };
    }
}
