/*
 * Maps network interface details between InterfaceInfo objects and JSON whose keys all start with
 * an underscore. Each static accessor reads one key from a JsonElement. FromJson builds an
 * InterfaceInfo by calling all eleven accessors, and FromJsonArray applies FromJson to every
 * element of an array. In the other direction, ToJson writes only the properties that are not
 * null, and ToJsonArray collects one such object per input item. The methods keep no state between
 * calls.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FENVINIX.Foundation;

public static class InterfaceInfoJson
{
    /// <summary>
    /// These constants are shared by ToJson and the accessors, so renaming one changes both the
    /// JSON that is written and the JSON that is expected.
    /// </summary>
    public const string PropertyName = "_name";
    public const string PropertyIsUp = "_isUp";
    public const string PropertyMac = "_mac";
    public const string PropertyDhcp = "_dhcp";
    public const string PropertyIp4 = "_ipv4";
    public const string PropertyIp6 = "_ipv6";
    public const string PropertyGateway = "_gateway";
    public const string PropertySubnetMask = "_subnetMask";
    public const string PropertyDynamicDns = "_dynamicDns";
    public const string PropertyDns1 = "_dns1";
    public const string PropertyDns2 = "_dns2";

    public static string? Name(JsonElement json) => json.GetOptionalPropertyString(PropertyName);
    public static bool? IsUp(JsonElement json) => json.GetOptionalPropertyBool(PropertyIsUp);
    public static string? Mac(JsonElement json) => json.GetOptionalPropertyString(PropertyMac);
    public static bool? Dhcp(JsonElement json) => json.GetOptionalPropertyBool(PropertyDhcp);
    public static string? Ip4(JsonElement json) => json.GetOptionalPropertyString(PropertyIp4);
    public static string? Ip6(JsonElement json) => json.GetOptionalPropertyString(PropertyIp6);
    public static string? Gateway(JsonElement json) => json.GetOptionalPropertyString(PropertyGateway);
    public static string? SubnetMask(JsonElement json) => json.GetOptionalPropertyString(PropertySubnetMask);
    public static bool? DynamicDns(JsonElement json) => json.GetOptionalPropertyBool(PropertyDynamicDns);
    public static string? Dns1(JsonElement json) => json.GetOptionalPropertyString(PropertyDns1);
    public static string? Dns2(JsonElement json) => json.GetOptionalPropertyString(PropertyDns2);

    /// <summary>
    /// Each null check chooses between omitting a key and writing it. Without the check, the
    /// nullable value would be stored as a JSON null, so an InterfaceInfo with every property null
    /// yields {} rather than eleven null entries.
    /// </summary>
    public static JsonObject ToJson(InterfaceInfo info)
    {
        JsonObject json = new();

        if (info.Name != null)
            json[PropertyName] = info.Name;
        if (info.IsUp != null)
            json[PropertyIsUp] = info.IsUp;
        if (info.Mac != null)
            json[PropertyMac] = info.Mac;
        if (info.Dhcp != null)
            json[PropertyDhcp] = info.Dhcp;
        if (info.Ip4 != null)
            json[PropertyIp4] = info.Ip4;
        if (info.Ip6 != null)
            json[PropertyIp6] = info.Ip6;
        if (info.Gateway != null)
            json[PropertyGateway] = info.Gateway;
        if (info.SubnetMask != null)
            json[PropertySubnetMask] = info.SubnetMask;
        if (info.DynamicDns != null)
            json[PropertyDynamicDns] = info.DynamicDns;
        if (info.Dns1 != null)
            json[PropertyDns1] = info.Dns1;
        if (info.Dns2 != null)
            json[PropertyDns2] = info.Dns2;

        return json;
    }

    /// <summary>
    /// The output array follows the enumeration order of the input, and an empty sequence gives [].
    /// </summary>
    public static JsonArray ToJsonArray(IEnumerable<InterfaceInfo> info)
    {
        JsonArray array = [];
        foreach (InterfaceInfo i in info)
            array.Add(ToJson(i));
        return array;
    }

    /// <summary>
    /// Every property comes from its own accessor, so the keys read here are the same constants
    /// that ToJson writes.
    /// </summary>
    public static InterfaceInfo FromJson(JsonElement json)
    {
        return new()
        {
            Name = Name(json),
            IsUp = IsUp(json),
            Mac = Mac(json),
            Dhcp = Dhcp(json),
            Ip4 = Ip4(json),
            Ip6 = Ip6(json),
            Gateway = Gateway(json),
            SubnetMask = SubnetMask(json),
            DynamicDns = DynamicDns(json),
            Dns1 = Dns1(json),
            Dns2 = Dns2(json)
        };
    }

    /// <summary>
    /// The result array is sized up front from GetArrayLength, which throws if the element is not a
    /// JSON array. It is then filled by a running index: for three elements, i goes 0, 1, 2 and the
    /// result has length 3.
    /// </summary>
    public static InterfaceInfo[] FromJsonArray(JsonElement json)
    {
        InterfaceInfo[] arr = new InterfaceInfo[json.GetArrayLength()];
        int i = 0;
        foreach (JsonElement e in json.EnumerateArray())
            arr[i++] = FromJson(e);
        return arr;
    }
}
