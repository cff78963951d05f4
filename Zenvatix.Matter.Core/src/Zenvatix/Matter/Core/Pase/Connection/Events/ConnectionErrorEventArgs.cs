using System;
using Zenvatix.Matter.Core.Pase.Connection.Transport;

namespace Zenvatix.Matter.Core.Pase.Connection.Events
{
    /// <summary>
    /// Event arguments for connection error events
    /// </summary>
    public class ConnectionErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the ConnectionErrorEventArgs class
        /// </summary>
        /// <param name="error">The exception that occurred</param>
        /// <param name="connection">The connection that experienced the error</param>
        /// <param name="isRecoverable">Whether the error is recoverable</param>
        public ConnectionErrorEventArgs(Exception error, IConnection connection, bool isRecoverable = false)
        {
            Error = error ?? throw new ArgumentNullException(nameof(error));
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
            IsRecoverable = isRecoverable;
            ErrorAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Gets the exception that occurred
        /// </summary>
        public Exception Error { get; }

        /// <summary>
        /// Gets the connection that experienced the error
        /// </summary>
        public IConnection Connection { get; }

        /// <summary>
        /// Gets the timestamp when the error occurred
        /// </summary>
        public DateTime ErrorAt { get; }

        /// <summary>
        /// Gets whether the error is recoverable
        /// </summary>
        public bool IsRecoverable { get; }
    }
}
