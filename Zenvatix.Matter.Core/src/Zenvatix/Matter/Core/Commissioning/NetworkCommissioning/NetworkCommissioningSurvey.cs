using System.Collections.Generic;
using Zenvatix.Matter.Core.Commissioning.DeviceInformation;

namespace Zenvatix.Matter.Core.Commissioning.NetworkCommissioning;

/// <summary>
/// What a device tells about its network interfaces before it is given credentials.
/// </summary>
public class NetworkCommissioningSurvey
{
 public CommunicationType InferredCommunicationType { get; set; }
 public bool SupportsConcurrentConnection { get; set; }
 public List<int> PartsList { get; set; }
 public byte? WiFiEndpoint { get; set; }
 public uint WiFiFeatureMap { get; set; }
 public byte? ThreadEndpoint { get; set; }
 public uint ThreadFeatureMap { get; set; }
 public uint MaxNetworks { get; set; }
 public List<string> ConfiguredNetworks { get; set; }
 public List<WiFiScanResult> ScanResults { get; set; }
 public string ScanError { get; set; }
}
