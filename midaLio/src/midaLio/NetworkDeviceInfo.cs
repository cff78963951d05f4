using System.Net;

namespace midaLio;

/// <summary>
/// Represents the network details of a device: IP address, host name, hardware address, model, vendor,
/// description and channel.
/// </summary>
public sealed class NetworkDeviceInfo
{
	private IPAddress ipAddress;

	private string hostName;

	private byte[] macAddress;

	private string model;

	private string vendor;

	private string description;

	private int channel;

	/// <summary>
	/// Initializes a new instance of the <see cref="NetworkDeviceInfo"/> class, setting the hardware address to a new
	/// 6-byte array filled with zeros.
	/// </summary>
	public NetworkDeviceInfo()
	{
		this.SetMacAddress(new byte[6]);
	}

	/// <summary>
	/// Gets the IP address of the device.
	/// </summary>
	public IPAddress GetIpAddress()
	{
		return ipAddress;
	}

	public void SetIpAddress(IPAddress value)
	{
		ipAddress = value;
	}

	/// <summary>
	/// Gets the host name of the device.
	/// </summary>
	public string GetHostName()
	{
		return hostName;
	}

	public void SetHostName(string value)
	{
		hostName = value;
	}

	/// <summary>
	/// Gets the byte array holding the device's hardware address.
	/// </summary>
	public byte[] GetMacAddress()
	{
		return macAddress;
	}

	public void SetMacAddress(byte[] value)
	{
		macAddress = value;
	}

	/// <summary>
	/// The model identifier for this device.
	/// </summary>
	public string Model
	{
		get
		{
			return this.model;
		}
		set
		{
			this.model = value;
		}
	}

	/// <summary>
	/// Returns the vendor of the device.
	/// </summary>
	/// <returns>A string naming the device's vendor.</returns>
	public string GetVendor()
	{
		return this.vendor;
	}

	public void SetVendor(string value)
	{
		this.vendor = value;
	}

	/// <summary>
	/// Gets the description of the device.
	/// </summary>
	public string GetDescription()
	{
		return this.description;
	}

	public void SetDescription(string value)
	{
		this.description = value;
	}

	/// <summary>
	/// Gets the channel of the device.
	/// </summary>
	public int GetChannel()
	{
		return this.channel;
	}

	public void SetChannel(int value)
	{
		this.channel = value;
	}

	/// <summary>
	/// Determines whether the current <see cref="NetworkDeviceInfo"/> instance has the same IP address as the specified
	/// <paramref name="other"/> instance by comparing the first four address bytes.
	/// </summary>
	/// <param name="other">The <see cref="NetworkDeviceInfo"/> instance to compare against.</param>
	/// <returns>
	/// <c>true</c> if the IP addresses match; otherwise, <c>false</c>. Also returns <c>false</c> if either
	/// <paramref name="other"/> or either IP address is null.
	/// </returns>
	public bool IsSameAddressAs(NetworkDeviceInfo other)
	{
		if (other != null && other.GetIpAddress() != null && this.GetIpAddress() != null)
		{
			for (int index = 0; index < 4; index++)
			{
				if (this.GetIpAddress().GetAddressBytes()[index] != other.GetIpAddress().GetAddressBytes()[index])
				{
					return false;
				}
			}
			return true;
		}
		return false;
	}
}
