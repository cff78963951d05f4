using System;
using Zenvatix.Matter.Core.Utilities.Clusters;

namespace Zenvatix.Matter.Core.Commissioning.NetworkCommissioning;

/// <summary>
/// The device has no network interface of the kind the credentials are for.
/// </summary>
public class UnsupportedNetworkTypeException : Exception
{
 public UnsupportedNetworkTypeException(NetworkCommissioningFeature expected, NetworkCommissioningFeature supported)
  : base($"The device does not support {expected} (it supports: {supported}).")
 {
  Expected = expected;
  Supported = supported;
 }

 public NetworkCommissioningFeature Expected { get; }
 public NetworkCommissioningFeature Supported { get; }
 public bool SupportsThread => (Supported & NetworkCommissioningFeature.ThreadNetworkInterface) != 0;
}
