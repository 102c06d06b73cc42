using System.Text.Json;

namespace FENVINIX.Foundation;

/// <summary>
/// Reads the discovery record of a device, whose keys all start with an underscore, and merges it
/// into an existing DiscoveryInfo so callers learn which fields changed.
/// </summary>
public static class DiscoveryInfoJson
{
	public const string PropertyId = "_id";
	public const string PropertyMode = "_mode";
	public const string PropertyState = "_state";
	public const string PropertyIp = "_ip";
	public const string PropertyPort = "_port";
	public const string PropertySubnetMask = "_subnetMask";
	public const string PropertyDhcp = "_dhcp";
	public const string PropertyGateway = "_gateway";
	public const string PropertyMac = "_mac";
	public const string PropertyName = "_name";
	public const string PropertyClassName = "_className";
	public const string PropertyModel = "_model";
	public const string PropertyFamily = "_family";
	public const string PropertyManufacturer = "_manufacturer";
	public const string PropertySerialNumber = "_serialNumber";
	public const string PropertyLocation = "_location";
	public const string PropertyLabel = "_label";
	public const string PropertyContainer = "_container";
	public const string PropertyFingerprint = "_fingerprint";
	public const string PropertyLastDeployedTimestamp = "_lastDeployedTimestamp";
	public const string PropertyInclusions = "_inclusions";
	public const string PropertyExclusions = "_exclusions";
	public const string PropertyIsRedundant = "_isRedundant";
	public const string PropertyRedundant = "_redundant";
	public const string PropertyPrimaryControl = "_primaryControl";
	public const string PropertySecondaryControl = "_secondaryControl";
	public const string PropertyParentReported = "_parentReported";
	public const string PropertyParent = "_parent";
	public const string PropertyParentDerived = "_parentDerived";
	public const string PropertyVersion = "_version";
	public const string PropertyDescriptorVersion = "_descriptorVersion";
	public const string PropertyProtocolVersion = "_protocolVersion";
	public const string PropertyLocating = "_locating";
	public const string PropertyReplyPort = "_replyPort";
	public const string PropertyDeviceListTime = "_deviceListTime";

	public static string? Id(this JsonElement json) => json.GetOptionalPropertyString(PropertyId);

	public static string? Mode(JsonElement json) => json.GetOptionalPropertyString(PropertyMode);

	public static string? State(JsonElement json) => json.GetOptionalPropertyString(PropertyState);

	public static string? Ip(JsonElement json) => json.GetOptionalPropertyString(PropertyIp);

	public static ushort? Port(JsonElement json) => json.GetOptionalPropertyNumber<ushort>(PropertyPort);

	public static string? SubnetMask(JsonElement json) => json.GetOptionalPropertyString(PropertySubnetMask);

	public static bool? Dhcp(JsonElement json) => json.GetOptionalPropertyBool(PropertyDhcp);

	public static string? Gateway(JsonElement json) => json.GetOptionalPropertyString(PropertyGateway);

	public static string? Mac(JsonElement json) => json.GetOptionalPropertyString(PropertyMac);

	public static string? Name(JsonElement json) => json.GetOptionalPropertyString(PropertyName);

	public static string? ClassName(JsonElement json) => json.GetOptionalPropertyString(PropertyClassName);

	public static string? Model(JsonElement json) => json.GetOptionalPropertyString(PropertyModel);

	public static string? Family(JsonElement json) => json.GetOptionalPropertyString(PropertyFamily);

	public static string? Manufacturer(JsonElement json) => json.GetOptionalPropertyString(PropertyManufacturer);

	public static string? SerialNumber(JsonElement json) => json.GetOptionalPropertyString(PropertySerialNumber);

	public static string? Location(JsonElement json) => json.GetOptionalPropertyString(PropertyLocation);

	public static string? Label(JsonElement json) => json.GetOptionalPropertyString(PropertyLabel);

	public static string? Container(JsonElement json) => json.GetOptionalPropertyString(PropertyContainer);

	public static string? Fingerprint(JsonElement json) => json.GetOptionalPropertyString(PropertyFingerprint);

	public static string? LastDeployedTimestamp(JsonElement json) => json.GetOptionalPropertyString(PropertyLastDeployedTimestamp);

	public static string? Inclusions(JsonElement json) => json.GetOptionalPropertyString(PropertyInclusions);

	public static string? Exclusions(JsonElement json) => json.GetOptionalPropertyString(PropertyExclusions);

	public static bool? IsRedundant(JsonElement json) => json.GetOptionalPropertyBool(PropertyIsRedundant);

	public static string? Redundant(JsonElement json) => json.GetOptionalPropertyString(PropertyRedundant);

	public static string? PrimaryControl(JsonElement json) => json.GetOptionalPropertyString(PropertyPrimaryControl);

	public static string? SecondaryControl(JsonElement json) => json.GetOptionalPropertyString(PropertySecondaryControl);

	public static bool? ParentReported(JsonElement json) => json.GetOptionalPropertyBool(PropertyParentReported);

	public static string? Parent(JsonElement json) => json.GetOptionalPropertyString(PropertyParent);

	public static string? ParentDerived(JsonElement json) => json.GetOptionalPropertyString(PropertyParentDerived);

	public static string? Version(JsonElement json) => json.GetOptionalPropertyString(PropertyVersion);

	public static string? DescriptorVersion(JsonElement json) => json.GetOptionalPropertyString(PropertyDescriptorVersion);

	public static string? ProtocolVersion(JsonElement json) => json.GetOptionalPropertyString(PropertyProtocolVersion);

	public static bool? Locating(JsonElement json) => json.GetOptionalPropertyBool(PropertyLocating);

	public static ushort? ReplyPort(JsonElement json) => json.GetOptionalPropertyNumber<ushort>(PropertyReplyPort);

	public static long? DeviceListTime(JsonElement json) => json.GetOptionalPropertyNumber<long>(PropertyDeviceListTime);

	/// <summary>
	/// Overwrites info in place and returns one flag per field whose value differs; None means the
	/// record matched info exactly. A key missing from the record sets the field to null or to its
	/// default, so a partial record clears fields rather than leaving them as they were.
	/// </summary>
	public static DiscoveryInfoMask FromJson(JsonElement json, DiscoveryInfo info)
	{
		var mask = DiscoveryInfoMask.None;

		SetIfChanged<string?>(info.Id, Id(json), value => { info.Id = value; mask |= DiscoveryInfoMask.Id; });

		// Any mode other than "controller" or "router", including a missing one or a different
		// case such as "Router", counts as Device, so the mode is never null.
		var mode = Mode(json) switch
		{
			"controller" => DeviceDefinitions.Mode.Controller,
			"router" => DeviceDefinitions.Mode.Router,
			_ => DeviceDefinitions.Mode.Device
		};
		// Mode is compared directly instead of through SetIfChanged because it is a non-nullable
		// enum while SetIfChanged is called here with nullable types.
		if (info.Mode != mode)
		{
			info.Mode = mode;
			mask |= DiscoveryInfoMask.Mode;
		}
		// A missing state is stored as "Running", so a record without the key never flags State
		// for a device already marked Running.
		SetIfChanged<string?>(info.State, State(json) ?? "Running", value => { info.State = value; mask |= DiscoveryInfoMask.State; });
		SetIfChanged<string?>(info.Ip, Ip(json), value => { info.Ip = value; mask |= DiscoveryInfoMask.Ip; });
		// A missing port falls back to 4197; the cast keeps both sides of ?? as ushort. ReplyPort
		// has no such default and stays null.
		SetIfChanged<ushort?>(info.Port, Port(json) ?? (ushort)DeviceDefinitions.HControlPort, value => { info.Port = value; mask |= DiscoveryInfoMask.Port; });
		SetIfChanged<string?>(info.SubnetMask, SubnetMask(json), value => { info.SubnetMask = value; mask |= DiscoveryInfoMask.SubnetMask; });
		// Missing booleans get fixed defaults: Dhcp true, and IsRedundant, ParentReported and
		// Locating false, so these fields are never null after a merge.
		SetIfChanged<bool?>(info.Dhcp, Dhcp(json) ?? true, value => { info.Dhcp = value; mask |= DiscoveryInfoMask.Dhcp; });
		SetIfChanged<string?>(info.Gateway, Gateway(json), value => { info.Gateway = value; mask |= DiscoveryInfoMask.Gateway; });
		SetIfChanged<string?>(info.Mac, Mac(json), value => { info.Mac = value; mask |= DiscoveryInfoMask.Mac; });
		SetIfChanged<string?>(info.Name, Name(json), value => { info.Name = value; mask |= DiscoveryInfoMask.Name; });
		SetIfChanged<string?>(info.ClassName, ClassName(json), value => { info.ClassName = value; mask |= DiscoveryInfoMask.ClassName; });
		SetIfChanged<string?>(info.Model, Model(json), value => { info.Model = value; mask |= DiscoveryInfoMask.Model; });
		SetIfChanged<string?>(info.Family, Family(json), value => { info.Family = value; mask |= DiscoveryInfoMask.Family; });
		SetIfChanged<string?>(info.Manufacturer, Manufacturer(json), value => { info.Manufacturer = value; mask |= DiscoveryInfoMask.Manufacturer; });
		SetIfChanged<string?>(info.SerialNumber, SerialNumber(json), value => { info.SerialNumber = value; mask |= DiscoveryInfoMask.SerialNumber; });
		SetIfChanged<string?>(info.Location, Location(json), value => { info.Location = value; mask |= DiscoveryInfoMask.Location; });
		SetIfChanged<string?>(info.Label, Label(json), value => { info.Label = value; mask |= DiscoveryInfoMask.Label; });
		SetIfChanged<string?>(info.Container, Container(json), value => { info.Container = value; mask |= DiscoveryInfoMask.Container; });
		SetIfChanged<string?>(info.Fingerprint, Fingerprint(json), value => { info.Fingerprint = value; mask |= DiscoveryInfoMask.Fingerprint; });
		// LastDeployedTimestamp is kept as the raw string and is not parsed, unlike
		// DeviceListTime, which is read as a number.
		SetIfChanged<string?>(info.LastDeployedTimestamp, LastDeployedTimestamp(json), value => { info.LastDeployedTimestamp = value; mask |= DiscoveryInfoMask.LastDeployedTimestamp; });
		SetIfChanged<string?>(info.Inclusions, Inclusions(json), value => { info.Inclusions = value; mask |= DiscoveryInfoMask.Inclusions; });
		SetIfChanged<string?>(info.Exclusions, Exclusions(json), value => { info.Exclusions = value; mask |= DiscoveryInfoMask.Exclusions; });
		SetIfChanged<bool?>(info.IsRedundant, IsRedundant(json) ?? false, value => { info.IsRedundant = value; mask |= DiscoveryInfoMask.IsRedundant; });
		SetIfChanged<string?>(info.Redundant, Redundant(json), value => { info.Redundant = value; mask |= DiscoveryInfoMask.Redundant; });
		SetIfChanged<string?>(info.PrimaryControl, PrimaryControl(json), value => { info.PrimaryControl = value; mask |= DiscoveryInfoMask.PrimaryControl; });
		SetIfChanged<string?>(info.SecondaryControl, SecondaryControl(json), value => { info.SecondaryControl = value; mask |= DiscoveryInfoMask.SecondaryControl; });
		SetIfChanged<bool?>(info.ParentReported, ParentReported(json) ?? false, value => { info.ParentReported = value; mask |= DiscoveryInfoMask.ParentReported; });
		SetIfChanged<string?>(info.Parent, Parent(json), value => { info.Parent = value; mask |= DiscoveryInfoMask.Parent; });
		SetIfChanged<string?>(info.ParentDerived, ParentDerived(json), value => { info.ParentDerived = value; mask |= DiscoveryInfoMask.ParentDerived; });
		SetIfChanged<string?>(info.Version, Version(json), value => { info.Version = value; mask |= DiscoveryInfoMask.Version; });
		SetIfChanged<string?>(info.DescriptorVersion, DescriptorVersion(json), value => { info.DescriptorVersion = value; mask |= DiscoveryInfoMask.DescriptorVersion; });
		SetIfChanged<string?>(info.ProtocolVersion, ProtocolVersion(json), value => { info.ProtocolVersion = value; mask |= DiscoveryInfoMask.ProtocolVersion; });
		SetIfChanged<bool?>(info.Locating, Locating(json) ?? false, value => { info.Locating = value; mask |= DiscoveryInfoMask.Locating; });
		SetIfChanged<ushort?>(info.ReplyPort, ReplyPort(json), value => { info.ReplyPort = value; mask |= DiscoveryInfoMask.ReplyPort; });
		SetIfChanged<long?>(info.DeviceListTime, DeviceListTime(json), value => { info.DeviceListTime = value; mask |= DiscoveryInfoMask.DeviceListTime; });

		return mask;
	}

	/// <summary>
	/// Calls set only when the values differ under the default equality for T: ordinal for strings
	/// and by value for nullable structs, with null equal to null. The setter both stores the value
	/// and raises the mask flag, so a field is never flagged unless it was written.
	/// </summary>
	internal static void SetIfChanged<T>(T current, T value, Action<T> set)
	{
		if (!EqualityComparer<T>.Default.Equals(current, value))
			set(value);
	}
}
