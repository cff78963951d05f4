using System;
using System.Text;
using Zenvatix.Matter.Core.Utilities.Clusters;

namespace Zenvatix.Matter.Core.Commissioning.NetworkCommissioning;

/// <summary>
/// The Wi-Fi network a device joins: its SSID and passphrase.
/// </summary>
public class WiFiCredentials : ANetworkCredentials
{
 public WiFiCredentials(string ssid, string passphrase)
 {
  Ssid = ssid;
  Passphrase = passphrase ?? string.Empty;
 }

 public string Ssid { get; }
 public string Passphrase { get; }

 public override NetworkCommissioningFeature RequiredFeature => NetworkCommissioningFeature.WiFiNetworkInterface;
 public override string Description => $"Wi-Fi \"{Ssid}\"";
 public override byte[] NetworkId => Encoding.UTF8.GetBytes(Ssid ?? string.Empty);
 public byte[] PassphraseBytes => Encoding.UTF8.GetBytes(Passphrase);

 /// <summary>The SSID is 1 to 32 bytes and the credentials at most 64 bytes, as AddOrUpdateWiFiNetwork takes them.</summary>
 public override void Validate()
 {
  if (NetworkId.Length is < 1 or > 32)
   throw new ArgumentException("The Wi-Fi SSID must be 1 to 32 bytes long.", nameof(Ssid));
  if (PassphraseBytes.Length > 64)
   throw new ArgumentException("The Wi-Fi passphrase must be at most 64 bytes long.", nameof(Passphrase));
 }
}
