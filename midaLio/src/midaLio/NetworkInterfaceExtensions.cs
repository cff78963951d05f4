using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;

namespace midaLio;

/// <summary>
/// Provides extension methods for network interface operations, including retrieval of the first IPv4 address
/// for a given network interface and filtering out link-local (169.254.x.x) addresses.
/// </summary>
public static class NetworkInterfaceExtensions
{
	public static IPAddress GetIPv4Address(this NetworkInterface networkInterface)
	{
		if (networkInterface == null)
		{
			return null;
		}
		return System.Linq.Enumerable.FirstOrDefault<IPAddress>(System.Linq.Enumerable.Select<UnicastIPAddressInformation, IPAddress>(networkInterface.GetIPProperties().UnicastAddresses, (UnicastIPAddressInformation pAddr) => pAddr.Address), (IPAddress pIp) => pIp.AddressFamily == AddressFamily.InterNetwork && !IsLinkLocal(pIp));
	}

	/// <summary>
	/// Determines if the IP address is a link-local address (169.254.x.x).
	/// </summary>
	/// <param name="address">The IP address to check.</param>
	/// <returns>True if the IP address is link-local (169.254.x.x), false otherwise.</returns>
	private static bool IsLinkLocal(IPAddress address)
	{
		byte[] bytes = address.GetAddressBytes();
		return bytes[0] == 169 && bytes[1] == 254;
	}
}
