using System;

namespace Zenvatix.Matter.Shared
{
    /// <summary>
    /// Global constants for Matter protocol device discovery and validation.
    /// Provides strongly-typed constants to eliminate magic numbers and improve maintainability.
    /// </summary>
    public static class Constants
    {


        // Minimum timeout value in seconds
        public const int MIN_TIMEOUT_SECONDS = 1;
        /// <summary>
        /// Discovery timeouts are in seconds and must not go below MIN_TIMEOUT_SECONDS.
        /// </summary>
        public const int DISCOVERY_TIMEOUT_SECONDS = 30;

        // Matter protocol service types for mDNS discovery
        public const string MATTER_SERVICE_TYPE = "_matter._tcp.local";
        /// <summary>
        /// Commissionable devices advertise over UDP, while operational devices use the TCP service
        /// type above.
        /// </summary>
        public const string COMMISSIONABLE_SERVICE_TYPE = "_matterc._udp.local";

        // Standard Matter port
        public const int MATTER_PORT = 5540;

        // Default test vendor ID for Matter device commissioning
        public const int TEST_VENDOR_ID = 65521;

        /// <summary>
        /// Device type identifiers appear in hex, with their decimal values in trailing comments.
        /// Values read from the DT TXT field are compared against these.
        /// </summary>
        public const int ON_OFF_LIGHT_DEVICE_TYPE = 0x0100; // 256
        public const int DIMMABLE_LIGHT_DEVICE_TYPE = 0x0101; // 257        
        public const int ON_OFF_SWITCH_DEVICE_TYPE = 0x0103; // 259

        /// <summary>
        /// Default values used in Matter device discovery and processing
        /// </summary>
        public static class MatterDefaults
        {
            /// <summary>
            /// Default device type when none can be determined
            /// </summary>
            public const string UNKNOWN_DEVICE_TYPE = "Unknown Device Type";
            
            /// <summary>
            /// Used as the fallback when no name can be found for a device.
            /// </summary>
            public const string UNKNOWN_DEVICE_NAME = "Unknown Device";            
            
            /// <summary>
            /// Default Matter port number for device connections
            /// </summary>
            public const int DEFAULT_MATTER_PORT = 5540;
            
            /// <summary>
            /// Minimum valid port number for network connections
            /// </summary>
            public const int MIN_PORT_NUMBER = 1;
            
            /// <summary>
            /// Maximum valid port number for network connections
            /// </summary>
            public const int MAX_PORT_NUMBER = 65535;
            
            /// <summary>
            /// Default pairing hint when not specified in TXT records
            /// </summary>
            public const ushort DEFAULT_PAIRING_HINT = 0;
            
            /// <summary>
            /// Default commissioning window when not specified in TXT records
            /// </summary>
            public const ushort DEFAULT_COMMISSIONING_WINDOW = 0;
        }
        
        /// <summary>
        /// Matter TXT record field keys and constants
        /// </summary>
        public static class MatterTxtFields
        {
            /// <summary>
            /// Device discriminator field in TXT record
            /// </summary>
            public const string DISCRIMINATOR = "D";
            
            /// <summary>
            /// Vendor and product ID field in TXT record
            /// </summary>
            public const string VENDOR_PRODUCT = "VP";
            
            /// <summary>
            /// Device type field in TXT record
            /// </summary>
            public const string DEVICE_TYPE = "DT";
            
            /// <summary>
            /// Commissioning mode field in TXT record
            /// </summary>
            public const string COMMISSIONING_MODE = "CM";
            
            /// <summary>
            /// Device instance name field in TXT record
            /// </summary>
            public const string DEVICE_INSTANCE_NAME = "DN";
            
            /// <summary>
            /// Rotating device ID field in TXT record
            /// </summary>
            public const string ROTATING_DEVICE_ID = "RI";
            
            /// <summary>
            /// Pairing hint field in TXT record
            /// </summary>
            public const string PAIRING_HINT = "PH";
            
            /// <summary>
            /// Commissioning window field in TXT record
            /// </summary>
            public const string COMMISSIONING_WINDOW = "CW";
            
            /// <summary>
            /// Thread network data field in TXT record
            /// </summary>
            public const string THREAD_NETWORK_DATA = "TH";
            
            /// <summary>
            /// WiFi network data field in TXT record
            /// </summary>
            public const string WIFI_NETWORK_DATA = "W";
            
            /// <summary>
            /// Expected number of parts when splitting vendor product string
            /// </summary>
            public const int VENDOR_PRODUCT_PARTS_COUNT = 2;
        }
    }
    
    /// <summary>
    /// Timing constants for discovery operations and delays
    /// </summary>
    public static class Timing
    {
        /// <summary>
        /// Default timeout for mDNS service initialisation in milliseconds
        /// </summary>
        public const int MDNS_INITIALISATION_TIMEOUT_MS = 10000;
        
        /// <summary>
        /// Interval for checking cancellation tokens during long operations
        /// </summary>
        public const int CANCELLATION_CHECK_INTERVAL_MS = 1000;
        
        /// <summary>
        /// Interval between mock discovery attempts
        /// </summary>
        public const int MOCK_DISCOVERY_INTERVAL_MS = 5000;
        
        /// <summary>
        /// Delay before generating mock device data
        /// </summary>
        public const int MOCK_GENERATION_DELAY_MS = 1000;
        
        /// <summary>
        /// Chance of discovering a mock device per cycle (percentage)
        /// </summary>
        public const int MOCK_DEVICE_DISCOVERY_CHANCE_PERCENT = 30;
        
        /// <summary>
        /// Multiplier for device loss timeout calculation
        /// </summary>
        public const int DEVICE_LOSS_MULTIPLIER = 2;
    }
}
