/*
 * General codes with int values taken from their position, 0 to 17, so casting to or from
 * GeneralStatusCode matches them by number.
 */
namespace Zenvatix.Matter.Core.Utilities.MessageFrames;

// GeneralCodes
public enum GeneralCode
{
    Success,
    Failure,
    BadPrecondition,
    OutOfRange,
    BadRequest,
    Unsupported,
    Unexpected,
    ResourceExhausted,
    Busy,
    Timeout,
    Continue,
    Aborted,
    InvalidArgument,
    NotFound,
    AlreadyExists,
    PermissionDenied,
    DataLoss,
    MessageTooLate
}
