/*
 * Byte-sized status codes for session establishment, running from 0x00 for success to 0x0B for a
 * cryptographic failure; because the underlying type is byte, a code casts directly to and from a
 * single wire byte.
 */
namespace Zenvatix.Matter.Core.Commissioning.Pase.Status
{
    public enum PaseStatusCode : byte
    {
        SessionEstablishmentSuccess = 0x00,
        NoSharedTrustRoots = 0x01,
        InvalidParameter = 0x02,
        CloseSession = 0x03,
        Busy = 0x04,
        InvalidPasscode = 0x05,
        InvalidPbkdfParameters = 0x06,
        Spake2ValidationFailed = 0x07,
        ConfirmationFailed = 0x08,
        SessionAlreadyExists = 0x09,
        InvalidSessionId = 0x0A,
        CryptoFailed = 0x0B
    }
}
