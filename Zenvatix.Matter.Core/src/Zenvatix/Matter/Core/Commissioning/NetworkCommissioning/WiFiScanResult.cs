namespace Zenvatix.Matter.Core.Commissioning.NetworkCommissioning;

/// <summary>
/// One network that the device saw in a Wi-Fi scan.
/// </summary>
public class WiFiScanResult
{
 public string Ssid { get; set; }
 public ushort Channel { get; set; }
 public byte Band { get; set; }
 public int Rssi { get; set; }
 public byte Security { get; set; }
}
