/*
 * Byte-sized general status codes numbered 0 to 17. Success is zero, so a default or zeroed field
 * reads as Success.
 */
namespace Zenvatix.Matter.Core.Pase.Status;

/// <summary>
/// General protocol status codes used across protocols
/// </summary>
public enum GeneralStatusCode : byte
{
    Success = 0,
    Failure = 1,
    BadPrecondition = 2,
    OutOfRange = 3,
    BadRequest = 4,
    Unsupported = 5,
    Unexpected = 6,
    ResourceExhausted = 7,
    Busy = 8,
    Timeout = 9,
    Continue = 10,
    Aborted = 11,
    InvalidArgument = 12,
    NotFound = 13,
    AlreadyExists = 14,
    PermissionDenied = 15,
    DataLoss = 16,
    MessageTooLarge = 17
}
