using System;

namespace Zenvatix.Matter.Shared
{
    /// <summary>
    /// Custom exception hierarchy for Matter-specific operations.
    /// Provides domain-specific error types for better error categorisation and handling.
    /// </summary>
    public class MatterException : Exception
    {
        /// <summary>
        /// The base type, so callers can catch every domain failure in one handler.
        /// </summary>
        public MatterException(string message) : base(message) { }
        public MatterException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Exception thrown when Matter device discovery fails.
    /// Indicates network interface issues, mDNS problems, or discovery timeout conditions.
    /// </summary>
    public class MatterDiscoveryException : MatterException
    {
        public MatterDiscoveryException(string message) : base(message) { }
        public MatterDiscoveryException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Exception thrown when network-related Matter operations fail.
    /// Covers HTTP communication issues, network connectivity problems, and API failures.
    /// </summary>
    public class MatterNetworkException : MatterException
    {
        /// <summary>
        /// The default retry predicate treats this type as transient and retries it.
        /// </summary>
        public MatterNetworkException(string message) : base(message) { }
        public MatterNetworkException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Exception thrown when no suitable network interfaces are available for Matter operations.
    /// Raised when Matter requires network interfaces that are not present on the system.
    /// </summary>
    public class MatterNoNetworkInterfacesException : MatterException
    {
        /// <summary>
        /// This type is not retried by the default predicate, so it surfaces on the first failure.
        /// </summary>
        public MatterNoNetworkInterfacesException(string message) : base(message) { }
        public MatterNoNetworkInterfacesException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Exception thrown when Matter device validation fails.
    /// Indicates issues with device configuration, missing required fields, or invalid device information.
    /// </summary>
    public class MatterDeviceValidationException : MatterException
    {
        /// <summary>
        /// Identifies the device that failed validation. It is passed through as given and may be
        /// null.
        /// </summary>
        public string DeviceId { get; }

        public MatterDeviceValidationException(string message, string deviceId) : base(message)
        {
            DeviceId = deviceId;
        }

        public MatterDeviceValidationException(string message, string deviceId, Exception innerException) : base(message, innerException)
        {
            DeviceId = deviceId;
        }
    }

    /// <summary>
    /// Exception thrown when mDNS (Multicast DNS) service initialisation fails.
    /// Specific to mDNS service startup and configuration issues.
    /// </summary>
    public class MatterMdnsInitialisationException : MatterException
    {
        /// <summary>
        /// The default retry predicate also retries this type. MdnsInitialisationRetry allows up to
        /// 6 attempts in total.
        /// </summary>
        public MatterMdnsInitialisationException(string message) : base(message) { }
        public MatterMdnsInitialisationException(string message, Exception innerException) : base(message, innerException) { }
    }
}
