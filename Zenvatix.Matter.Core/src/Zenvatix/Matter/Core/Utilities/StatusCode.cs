/*
 * Interaction status codes held as int. The numbering is sparse: 0 and 1, then 125 and up with
 * gaps. Casting an unlisted number, such as 130, gives a value with no name, and its ToString
 * returns just the digits. Because every member has an explicit value, reordering the members does
 * not change any number.
 */
namespace Zenvatix.Matter.Core.Utilities;

public enum StatusCode : int
{
    Success = 0,
    Failure = 1,
    InvalidSubscription = 125,
    UnsupportedAccess = 126,
    UnsupportedEndpoint = 127,
    InvalidAction = 128,
    UnsupportedCommand = 129,
    InvalidCommand = 133,
    UnsupportedAttribute = 134,
    ConstraintError = 135,
    UnsupportedWrite = 136,
    ResourceExhausted = 137,
    NotFound = 139,
    UnreportableAttribute = 140,
    InvalidDataType = 141,
    UnsupportedRead = 143,
    DataVersionMismatch = 146,
    Timeout = 148,
    UnsupportedNode = 155,
    Busy = 156,
    AccessRestricted = 157,
    UnsupportedCluster = 195,
    NoUpstreamSubscription = 197,
    NeedsTimedInteration = 198,
    UnsupportedEvent = 199,
    PathsExhausted = 200,
    TimedRequestMismatch = 201,
    FailsafeRequired = 202,
    InvalidInState = 203,
    NoCommandResponse = 204,
    TermsAndConditionsChanged = 205,
    MaintenanceRequired = 206
}
