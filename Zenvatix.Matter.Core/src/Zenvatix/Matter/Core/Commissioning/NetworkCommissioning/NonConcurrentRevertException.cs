using System;

namespace Zenvatix.Matter.Core.Commissioning.NetworkCommissioning;

/// <summary>
/// A device without concurrent connections left the BLE link for the network and wasn't found there;
/// it goes back to commissioning mode when its fail-safe expires.
/// </summary>
public class NonConcurrentRevertException : Exception
{
 public NonConcurrentRevertException(int seconds, string message) : base(message)
 {
  Seconds = seconds;
 }

 /// <summary>The fail-safe time after which the device reverts.</summary>
 public int Seconds { get; }
}
