/*
 * Exception type for BTP transport errors, with an optional underlying cause.
 */
using System;

namespace Zenvatix.Matter.Core.Pase.Connection.Transport.Btp
{
    public class BtpException : Exception
    {
        public BtpException(string message) : base(message) { }
        /// <summary>
        /// Wraps a lower-level failure so it stays visible through InnerException.
        /// </summary>
        public BtpException(string message, Exception innerException) : base(message, innerException) { }
    }
}
