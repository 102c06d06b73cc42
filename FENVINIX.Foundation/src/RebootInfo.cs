/*
 * Carries a reboot message's identifier, MAC address, error text and reply flag, and maps them to
 * and from JSON. RebootInfoJson's accessors each read one key from a JsonElement. FromJson
 * combines all four values into a RebootInfo, and ToJson writes back only the properties that are
 * not null, so an unset field produces no key at all.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FENVINIX.Foundation;

public class RebootInfo
{
    public bool? IsReply { get; set; }
    /// <summary>
    /// Guid is held as text, so this class does not check its format.
    /// </summary>
    public string? Guid { get; set; }
    public string? Mac { get; set; }
    public string? Error { get; set; }

    public override string ToString()
    {
        return $"Guid = {Guid} Mac = {Mac} Error = {Error} IsReply = {IsReply}";
    }
}

public static class RebootInfoJson
{
    public const string PropertyIsReply = "_isReply";
    public const string PropertyGuid = "_guid";
    public const string PropertyMac = "_mac";
    public const string PropertyError = "_error";

    public static bool? IsReply(JsonElement json) => json.GetOptionalPropertyBool(PropertyIsReply);
    public static string? Guid(JsonElement json) => json.GetOptionalPropertyString(PropertyGuid);
    public static string? Mac(JsonElement json) => json.GetOptionalPropertyString(PropertyMac);
    public static string? Error(JsonElement json) => json.GetOptionalPropertyString(PropertyError);

    /// <summary>
    /// A RebootInfo with only Guid set serializes to a single _guid entry; the other three keys are
    /// left out rather than written as null.
    /// </summary>
    public static JsonObject ToJson(RebootInfo info)
    {
        JsonObject json = [];

        if (info.IsReply != null)
            json[PropertyIsReply] = info.IsReply;
        if (info.Guid != null)
            json[PropertyGuid] = info.Guid;
        if (info.Mac != null)
            json[PropertyMac] = info.Mac;
        if (info.Error != null)
            json[PropertyError] = info.Error;

        return json;
    }

    public static RebootInfo FromJson(JsonElement json)
    {
        return new()
        {
            IsReply = IsReply(json),
            Guid = Guid(json),
            Mac = Mac(json),
            Error = Error(json)
        };
    }
}
