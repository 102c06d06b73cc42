/*
 * Holds the fields of a locate or identify message as nullable properties and converts them to and
 * from JSON. LocateIdentifyInfoJson reads each key from a JsonElement through its own accessor.
 * FromJson gathers all seven values into a new LocateIdentifyInfo, and ToJson writes back only the
 * properties that are set.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FENVINIX.Foundation;

public class LocateIdentifyInfo
{
    public bool? IsReply { get; set; }
    public string? Id { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// Timeout is kept as a string, not a number, so this class checks no unit or range.
    /// </summary>
    public string? Timeout { get; set; }
    public string? Mac { get; set; }
    public string? Ip { get; set; }
    /// <summary>
    /// The port fits a ushort, from 0 to 65535, and the reader uses the ushort form of the numeric
    /// accessor.
    /// </summary>
    public ushort? Port { get; set; }
    /// <summary>
    /// Null properties appear as empty text after their equals sign, because string interpolation
    /// renders null as an empty string.
    /// </summary>
    public override string ToString()
    {
        return $"IsReply = {IsReply} Id = {Id} Name = {Name} Timeout = {Timeout} Mac = {Mac} Ip = {Ip} Port = {Port}";
    }
}

public static class LocateIdentifyInfoJson
{
    public const string PropertyIsReply = "_isReply";
    public const string PropertyId = "_id";
    public const string PropertyName = "_name";
    public const string PropertyTimeout = "_timeout";
    public const string PropertyMac = "_mac";
    public const string PropertyIp = "_ip";
    public const string PropertyPort = "_port";

    public static bool? IsReply(JsonElement json) => json.GetOptionalPropertyBool(PropertyIsReply);
    public static string? Id(JsonElement json) => json.GetOptionalPropertyString(PropertyId);
    public static string? Name(JsonElement json) => json.GetOptionalPropertyString(PropertyName);
    public static string? Timeout(JsonElement json) => json.GetOptionalPropertyString(PropertyTimeout);
    public static string? Mac(JsonElement json) => json.GetOptionalPropertyString(PropertyMac);
    public static string? Ip(JsonElement json) => json.GetOptionalPropertyString(PropertyIp);
    public static ushort? Port(JsonElement json) => json.GetOptionalPropertyNumber<ushort>(PropertyPort);

    /// <summary>
    /// Null properties are skipped instead of being written as JSON null, so the output holds only
    /// the keys that were set. Port is stored as a JSON number.
    /// </summary>
    public static JsonObject ToJson(LocateIdentifyInfo info)
    {
        JsonObject json = [];

        if (info.IsReply != null)
            json[PropertyIsReply] = info.IsReply;
        if (info.Id != null)
            json[PropertyId] = info.Id;
        if (info.Name != null)
            json[PropertyName] = info.Name;
        if (info.Timeout != null)
            json[PropertyTimeout] = info.Timeout;
        if (info.Mac != null)
            json[PropertyMac] = info.Mac;
        if (info.Ip != null)
            json[PropertyIp] = info.Ip;
        if (info.Port != null)
            json[PropertyPort] = info.Port;
        return json;
    }

    public static LocateIdentifyInfo FromJson(JsonElement json)
    {
        return new()
        {
            IsReply = IsReply(json),
            Id = Id(json),
            Name = Name(json),
            Timeout = Timeout(json),
            Mac = Mac(json),
            Ip = Ip(json),
            Port = Port(json)
        };
    }
}
