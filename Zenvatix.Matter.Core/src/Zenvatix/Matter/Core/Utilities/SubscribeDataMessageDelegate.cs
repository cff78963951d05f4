namespace Zenvatix.Matter.Core.Utilities;

/// <summary>
/// Receives the raw bytes of a subscription report.
/// </summary>
public delegate void SubscribeDataMessageDelegate(byte[] data);
