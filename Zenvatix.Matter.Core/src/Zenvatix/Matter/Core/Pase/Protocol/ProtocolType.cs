namespace Zenvatix.Matter.Core.Pase.Protocol;

/// <summary>
/// Protocol identifiers for different Matter protocol layers
/// </summary>
public enum ProtocolType : ushort
{
    /// <summary>
    /// Sent on the wire as a 16-bit protocol id.
    /// </summary>
    SecureChannel = 0x0000,
    InteractionModel = 0x0001,
    BDX = 0x0002,
    UserDirectedCommissioning = 0x0003
}
