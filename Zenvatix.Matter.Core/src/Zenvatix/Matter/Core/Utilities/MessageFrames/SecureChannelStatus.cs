/*
 * Secure channel status codes stored as ushort; zero is SessionEstablishmentSuccess.
 */
namespace Zenvatix.Matter.Core.Utilities.MessageFrames;

public enum SecureChannelStatus : ushort
{
    SessionEstablishmentSuccess = 0,
    NoSharedTrustRoots = 1,
    InvalidParameter = 2,
    CloseSession = 3,
    Busy = 4
}
