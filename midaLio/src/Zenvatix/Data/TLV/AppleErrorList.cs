/*
 * Turns the error code carried by a TLV item into an ArgumentException whose message describes the
 * pairing failure.
 */
using System;

namespace Zenvatix.Data.TLV
{
    /// <summary>
    /// Obsolete with error set to true makes any code that references this class fail to compile.
    /// </summary>
    [Obsolete("Not much point?", true)]
    internal static class AppleErrorList
    {
        /// <summary>
        /// Values 1 to 7 are the only codes ErrorHandle reacts to.
        /// </summary>
        public enum Error
        {
            Unknown = 1,
            Authentication = 2,
            Backoff = 3,
            MaxPeers = 4,
            MaxTries = 5,
            Unavailable = 6,
            Busy = 7
        }

        internal static void ErrorHandle(TlvItem TlvError)
        {
            // Only the first element of Value is read and cast to Error; codes 1 through 7 each
            // throw, while any other value, such as 0 or 8, matches no case and the method returns
            // without throwing.
            switch ((Error)TlvError.Value[0])
            {
                case Error.Unknown:
                    throw new ArgumentException("There has been an unknown Error, Please retry and if issue persists please reboot Apple TV.");

                case Error.Authentication:
                    throw new ArgumentException("Failed to Authenticate with the Apple TV, This might be caused by the input password being incorrect.");

                case Error.Backoff:
                    throw new ArgumentException("Too many failed pairing attempts have occured, waiting for the countdown to finish or rebooting Apple TV will resolve this issue.");

                case Error.MaxPeers:
                    throw new ArgumentException("Apple TV cannot accept anymore paired devices, Please delete some unused paired devices and retry pairing process.");

                case Error.MaxTries:
                    throw new ArgumentException("Too many failed attempts to pair with the Apple TV with this machine have occured, factory restore of Apple TV will solve issue.");

                case Error.Unavailable:
                    throw new ArgumentException("Pairing at this time with the Apple TV is Unavailable, please retry and if issue persists please reboot the Apple TV.");

                case Error.Busy:
                    throw new ArgumentException("Apple TV is currently busy processing other information to pair at this time, Retry and if issue persists please reboot Apple TV.");
            }
        }
    }
}
