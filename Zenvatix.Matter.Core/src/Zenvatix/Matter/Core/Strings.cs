/*
 * Holds the core's log and error texts as compile-time string constants and runs no code. Some
 * entries are plain labels and others are composite format strings with numbered placeholders for
 * a caller to fill in. A few end in ": " so that detail text can be appended to them.
 */
namespace Zenvatix.Matter.Core
{
    /// <summary>
    /// The core's log and error texts (readable names, plain messages).
    /// </summary>
    internal static class Strings
    {
        internal const string EXCHANGE_MANAGER_CONNECTION_INIT_FAIL = "connection";
        internal const string REQUEST_IS_NULL = "request";

        /// <summary>
        /// Most entries come in pairs: a short label, such as a method name, next to a _CALL_REQ
        /// format string whose {0} follows the word "Exchange".
        /// </summary>
        internal static class EXCHANGE_MANAGER
        {
            internal const string TAG = "Exchange";
            internal const string INSTANCE_DISPOSED = "Exchange";
            internal const string EXCHANGE_COMPLETED = "SendRequestAsync";
            internal const string EXCHANGE_COMPLETED_CALL_REQ = "Exchange {0} is already completed";
            internal const string SEND_ERROR = "SendRequestAsync";
            internal const string SEND_ERROR_CALL_REQ = "Send failed: {0}";
            internal const string RETRANSMIT = "RetransmitAsync";
            /// <summary>
            /// Takes four arguments in order. For example, formatting it with 7, 300, 1 and 5 gives
            /// "Exchange 7: no response after 300 ms, retransmission 1 of 5". If it is passed to
            /// string.Format with fewer than four arguments, string.Format throws FormatException.
            /// </summary>
            internal const string RETRANSMIT_CALL_REQ = "Exchange {0}: no response after {1} ms, retransmission {2} of {3}";
            internal const string RETRANSMIT_FAIL = "RetransmitAsync";
            internal const string RETRANSMIT_FAIL_CALL_REQ = "Exchange {0}: retransmission failed: {1}";
            internal const string RECV_RESPONSE = "HandleResponse";
            internal const string RECV_RESPONSE_CALL_REQ = "Exchange {0}: message received";
            internal const string NEXT_PROCESS_CALL_REQ = "Exchange {0}: response handed on";
            internal const string COMPLETE = "Complete";
            internal const string COMPLETE_CALL_REQ = "Exchange {0} completed";
            internal const string DISPOSE = "Dispose";
            internal const string DISPOSE_CALL_REQ = "Exchange {0} disposed";
            internal const string TIMEOUT = "OnTimeoutElapsed";
            internal const string TIMEOUT_CALL_REQ = "Exchange {0} timed out waiting for a response";
        }

        internal const string CommissionManager = "CommissionManager";
        internal const string CommissioningComplete = "CommissioningComplete";
        /// <summary>
        /// Needs four arguments, filled in the order they appear: the node, the value after "on",
        /// the value after "at" and the endpoint count.
        /// </summary>
        internal const string CommissioningCompleteLog = "Node {0} commissioned on {1} at {2} with {3} endpoint(s)";
        /// <summary>
        /// Ends in a colon and a space, so it serves as a prefix with the detail appended rather
        /// than as a format string, like the certificate-retrieval and failure-details prefixes.
        /// </summary>
        internal const string ConfiguringNetworkOnTheDevice = "Configuring the network on the device: ";
        internal const string RetrievingOperationalCertificatesFromTheController = "Retrieving operational certificates from the controller: ";
        internal const string LocatingOperationalCertificate = "Locating the operational certificate";
        internal const string OperationalSession = "Operational session";
        internal const string OperationalCertificateLocated = "Operational certificate located";
        internal const string FoundDiscoveredOperationalNode = "Found operational node {0}";
        internal const string EstablishCaseFailed = "The CASE session could not be established";
        internal const string CredentialsNotVerified = "The device's credentials are not verified: {0}";
        internal const string NetworkOperationalTerminated = "Network operation terminated";
        /// <summary>
        /// Takes two arguments: the network status first, then the failure detail.
        /// </summary>
        internal const string NetworkCommissioningManagerReadFailureDetailReadFailureDetailStringFormat = "Network status {0}, failure detail {1}";
        internal const string NetworkCommissioningManagerReadFailureDetailNetworkCommissioningExceptionReadingFailureDetails = "Reading the failure details failed: ";
    }
}
