using System.Net;

namespace midaLio;

/// <summary>
/// A control processor found on the network, with the kind of processor it is taken to be.
/// </summary>
public sealed class DiscoveredProcessor
{
	private readonly NetworkDeviceInfo processor;

	public DiscoveredProcessor(NetworkDeviceInfo processor)
	{
		this.processor = processor;
	}

	public ControllerType Details { get; set; }

	public IPAddress IpAddress => this.processor.GetIpAddress();

	/// <summary>
	/// Gets the processor's hardware address as twelve hex digits.
	/// </summary>
	public string GetMacAddress()
	{
		return System.Convert.ToHexString(this.processor.GetMacAddress()).ToLower();
	}

	/// <summary>
	/// Gets the processor's host name, which tells one processor from another.
	/// </summary>
	public string GetIdentifier()
	{
		return this.processor.GetHostName();
	}

	public override string ToString()
	{
		return this.GetIdentifier() + " (" + this.processor.Model + ", " + this.IpAddress + ")";
	}
}
