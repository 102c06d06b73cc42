/*
 * Holds the fields that describe one discovered device: identity and mode, network settings,
 * hardware description, deployment, redundancy and parent links, and version details.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FENVINIX.Foundation;

/// <summary>
/// Setters are internal, so only code inside this assembly can fill an instance; other callers see
/// read-only values, each null until set.
/// </summary>
public class DiscoveryInfo
{
    #region ICP_PROPERTIES

    public string? Id { get; internal set; }

    public DeviceDefinitions.Mode? Mode { get; internal set; }

    public string? State { get; internal set; }

    public string? Ip { get; internal set; }

    /// <summary>
    /// Stored as ushort, so only values in the 0 to 65535 port range can be held.
    /// </summary>
    public ushort? Port { get; internal set; }

    public string? SubnetMask { get; internal set; }

    /// <summary>
    /// The nullable bool has three states: true, false, or null when no value was set.
    /// </summary>
    public bool? Dhcp { get; internal set; }

    public string? Gateway { get; internal set; }

    public string? Mac { get; internal set; }

    public string? Name { get; internal set; }

    public string? ClassName { get; internal set; }

    public string? Model { get; internal set; }

    public string? Family { get; internal set; }

    public string? Manufacturer { get; internal set; }

    public string? SerialNumber { get; internal set; }

    public string? Location { get; internal set; }

    public string? Label { get; internal set; }

    public string? Container { get; internal set; }

    public string? Fingerprint { get; internal set; }

    public string? LastDeployedTimestamp { get; internal set; }

    public string? Inclusions { get; internal set; }

    public string? Exclusions { get; internal set; }

    public bool? IsRedundant { get; internal set; }

    public string? Redundant { get; internal set; }

    public string? PrimaryControl { get; internal set; }

    public string? SecondaryControl { get; internal set; }

    public bool? ParentReported { get; internal set; }

    public string? Parent { get; internal set; }

    public string? ParentDerived { get; internal set; }

    public string? Version { get; internal set; }

    public string? DescriptorVersion { get; internal set; }

    public string? ProtocolVersion { get; internal set; }

    public bool? Locating { get; internal set; }

    /// <summary>
    /// Shares the ushort range of Port.
    /// </summary>
    public ushort? ReplyPort { get; internal set; }

    public long? DeviceListTime { get; internal set; }

    #endregion ICP_PROPERTIES
}
