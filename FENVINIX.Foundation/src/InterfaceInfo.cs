namespace FENVINIX.Foundation;

/// <summary>
/// Settings of one network interface; every field is nullable, so an unset value stays null.
/// </summary>
public class InterfaceInfo
{
	public string? Name { get; set; }

	public bool? IsUp { get; set; }

	public string? Mac { get; set; }

	public bool? Dhcp { get; set; }

	public string? Ip4 { get; set; }

	public string? Ip6 { get; set; }

	public bool? DynamicDns { get; set; }

	public string? Dns1 { get; set; }

	public string? Dns2 { get; set; }

	public string? Gateway { get; set; }

	public string? SubnetMask { get; set; }
}
