using System;
using Zenvatix.Matter.Core.Utilities.Clusters;

namespace Zenvatix.Matter.Core.Commissioning.NetworkCommissioning;

/// <summary>
/// The Thread network a device joins: its active operational dataset, whose extended PAN ID names it.
/// </summary>
public class ThreadCredentials : ANetworkCredentials
{
 public ThreadCredentials(byte[] operationalDataset)
 {
  OperationalDataset = operationalDataset ?? Array.Empty<byte>();
 }

 public byte[] OperationalDataset { get; }

 public override NetworkCommissioningFeature RequiredFeature => NetworkCommissioningFeature.ThreadNetworkInterface;
 public override string Description => $"Thread {Convert.ToHexString(NetworkId ?? Array.Empty<byte>())}";
 public override byte[] NetworkId => Find(ThreadDatasetTlv.ExtendedPanId);

 public override void Validate()
 {
  if (OperationalDataset.Length is < 1 or > 254 || NetworkId?.Length != 8)
   throw new ArgumentException("The Thread dataset must be at most 254 bytes and hold an 8-byte extended PAN ID.", nameof(OperationalDataset));
 }

 // The dataset is a run of type, length, value entries.
 private byte[] Find(ThreadDatasetTlv type)
 {
  for (int i = 0; i + 1 < OperationalDataset.Length; i += 2 + OperationalDataset[i + 1])
  {
   if (OperationalDataset[i] == (byte)type && i + 2 + OperationalDataset[i + 1] <= OperationalDataset.Length)
    return OperationalDataset.AsSpan(i + 2, OperationalDataset[i + 1]).ToArray();
  }
  return null;
 }
}
