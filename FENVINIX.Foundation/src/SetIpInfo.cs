/*
 * Describes a change to address settings, keyed by MAC, together with its outcome, and converts it
 * to and from JSON. Unlike the mappers built on JsonElement, SetIpInfoJson reads from a JsonObject
 * through extension methods, so a parsed JsonNode tree is used directly. FromJson(string) parses
 * text into that tree and passes it to FromJson(JsonObject), which fills every property from its
 * accessor. ToJson writes only the properties that are not null.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FENVINIX.Foundation;

public class SetIpInfo
{
    public string? Mac { get; set; }
    public bool? Dhcp { get; set; }
    public string? Ip { get; set; }
    public string? SubnetMask { get; set; }
    public string? Gateway { get; set; }
    public bool? Success { get; set; }
    public string? Error { get; set; }

    public override string ToString()
    {
        return $"Mac = {Mac} Dhcp = {Dhcp} Ip = {Ip} SubnetMask = {SubnetMask} Gateway = {Gateway} Success = {Success} Error = {Error}";
    }
}

public static class SetIpInfoJson
{
    public const string PropertyMac = "_mac";
    public const string PropertyIp = "_ip";
    public const string PropertyDhcp = "_dhcp";
    public const string PropertyGateway = "_gateway";
    public const string PropertySubnetMask = "_subnetMask";
    public const string PropertySuccess = "_success";
    public const string PropertyError = "_error";

    /// <summary>
    /// These are declared with this, so they can be called as json.Mac() as well as Mac(json).
    /// </summary>
    public static string? Mac(this JsonObject json) => json.GetOptionalPropertyString(PropertyMac);
    public static string? Ip(this JsonObject json) => json.GetOptionalPropertyString(PropertyIp);
    public static bool? Dhcp(this JsonObject json) => json.GetOptionalPropertyBool(PropertyDhcp);
    public static string? Gateway(this JsonObject json) => json.GetOptionalPropertyString(PropertyGateway);
    public static string? SubnetMask(this JsonObject json) => json.GetOptionalPropertyString(PropertySubnetMask);
    public static bool? Success(this JsonObject json) => json.GetOptionalPropertyBool(PropertySuccess);
    public static string? Error(this JsonObject json) => json.GetOptionalPropertyString(PropertyError);

    /// <summary>
    /// The null checks keep unset fields out of the output. A request with only Mac and Dhcp = true
    /// becomes an object with two keys, _mac and _dhcp.
    /// </summary>
    public static JsonObject ToJson(SetIpInfo info)
    {
        JsonObject json = [];

        if (info.Mac != null)
            json[PropertyMac] = info.Mac;
        if (info.Ip != null)
            json[PropertyIp] = info.Ip;
        if (info.Dhcp != null)
            json[PropertyDhcp] = info.Dhcp;
        if (info.Gateway != null)
            json[PropertyGateway] = info.Gateway;
        if (info.SubnetMask != null)
            json[PropertySubnetMask] = info.SubnetMask;
        if (info.Success != null)
            json[PropertySuccess] = info.Success;
        if (info.Error != null)
            json[PropertyError] = info.Error;

        return json;
    }

    /// <summary>
    /// Success and Error are read as well, so a parsed reply shows whether the change failed; a
    /// request without them leaves both null.
    /// </summary>
    public static SetIpInfo FromJson(JsonObject json)
    {
        return new()
        {
            Ip = Ip(json),
            Mac = Mac(json),
            Dhcp = Dhcp(json),
            Gateway = Gateway(json),
            SubnetMask = SubnetMask(json),
            Success = Success(json),
            Error = Error(json)
        };
    }

    /// <summary>
    /// The trimming and AOT attributes pass their warnings on to callers of this overload.
    /// JsonNode.Parse throws on malformed text, and AsObject throws when the root is not a JSON
    /// object, for example an array.
    /// </summary>
    [RequiresUnreferencedCode("Calls System.Text.Json.JsonDocument.Parse(String, JsonDocumentOptions)")]
    [RequiresDynamicCode("Calls System.Text.Json.JsonDocument.Parse(String, JsonDocumentOptions)")]
    public static SetIpInfo FromJson(string json) => FromJson(JsonNode.Parse(json)!.AsObject());
}
