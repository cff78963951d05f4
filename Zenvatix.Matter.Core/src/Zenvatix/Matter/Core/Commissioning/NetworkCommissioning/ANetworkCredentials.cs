/*
 * Base for network credential types; subclasses supply the required feature, a description, the
 * network identifier bytes and their own validation.
 */
using Zenvatix.Matter.Core.Utilities.Clusters;

namespace Zenvatix.Matter.Core.Commissioning.NetworkCommissioning;

public abstract class ANetworkCredentials
{
 public abstract NetworkCommissioningFeature RequiredFeature { get; }
 public abstract string Description { get; }
 public abstract byte[] NetworkId { get; }

 public abstract void Validate();
}
