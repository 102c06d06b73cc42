using System;

namespace FENVINIX.Foundation;

/// <summary>
/// Bits start at 1 &lt;&lt; 1, so bit 0 is never used and None means no field is valid.
/// </summary>
[Flags] public enum DiscoveryInfoMask : ulong
{
    /// <summary>
    /// The enum is a ulong because the flags run past bit 31, up to bit 35.
    /// </summary>
    None                  = 0,                              // none of the following flags are valid
    Id                    = 1UL << 1,                       // unique device id from device descriptor
    Mode                  = 1UL << 2,                       // device is controller, device or protocol router
    State                 = 1UL << 3,                       // defines state from device or matching field in descriptor
    Ip                    = 1UL << 4,                       // IP address assigned to device
    Port                  = 1UL << 5,                       // IP port number
    SubnetMask            = 1UL << 6,                       // subnet mask associated with IP address
    Dhcp                  = 1UL << 7,                       // device's DHCP setting
    Gateway               = 1UL << 8,                       // device's gateway address
    Mac                   = 1UL << 9,                       // device's mac address
    Name                  = 1UL << 10,                      // user defined name
    ClassName             = 1UL << 11,                      // device's class name from descriptor
    Model                 = 1UL << 12,                      // device's model name from descriptor
    Family                = 1UL << 13,                      // device's family name from descriptor
    Manufacturer          = 1UL << 14,                      // device's vendor name from descriptor
    SerialNumber          = 1UL << 15,                      // user and JIG assigned serial number
    Location              = 1UL << 16,                      // user description of device location
    Label                 = 1UL << 17,                      // user defined label
    Container             = 1UL << 18,                      // location of device's descriptor discovery container (usually a path)
    Fingerprint           = 1UL << 19,                      // descriptor hash and size
    LastDeployedTimestamp = 1UL << 20,                      // last deployed time stamp
    Inclusions            = 1UL << 21,                      // device inclusion filters (usually a bitmap)
    Exclusions            = 1UL << 22,                      // device exclusion filters (usually a bitmap)
    IsRedundant           = 1UL << 23,                      // device is configured for redundancy
    Redundant             = 1UL << 24,                      // device redundant
    PrimaryControl        = 1UL << 25,                      // device primary network interface
    SecondaryControl      = 1UL << 26,                      // device secondary network interface
    ParentReported        = 1UL << 27,                      // parent id to which the device has been manually assigned
    Parent                = 1UL << 28,                      // parent id to use for bus reporting
    ParentDerived         = 1UL << 29,                      // parent id derived from redundancy
    Version               = 1UL << 30,                      // firmware and/or application version of device
    DescriptorVersion     = 1UL << 31,                      // version of device's descriptor
    /// <summary>
    /// The first flag above 32 bits; narrowing this enum to uint would lose this flag and every one
    /// after it.
    /// </summary>
    ProtocolVersion       = 1UL << 32,                      // control protocol version used by device
    Locating              = 1UL << 33,                      // set when the device is asserting its LEDs to help locate it
    ReplyPort             = 1UL << 34,                      // device's reply port in the discovery packet (used for static route devices)
    DeviceListTime        = 1UL << 35                       // last seen time for the device on the bus device list
}
