using System;
using Zenvatix.Matter.Core.Pase.Connection.Transport;

namespace Zenvatix.Matter.Core.Pase.Connection.Events
{
    /// <summary>
    /// Event arguments for connection state change events
    /// </summary>
    public class ConnectionStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the ConnectionStateChangedEventArgs class
        /// </summary>
        /// <param name="previousState">The previous connection state</param>
        /// <param name="currentState">The current connection state</param>
        /// <param name="connection">The connection that changed state</param>
        public ConnectionStateChangedEventArgs(ConnectionState previousState, ConnectionState currentState, IConnection connection)
        {
            PreviousState = previousState;
            CurrentState = currentState;
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
            ChangedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Gets the previous connection state
        /// </summary>
        public ConnectionState PreviousState { get; }

        /// <summary>
        /// Gets the current connection state
        /// </summary>
        public ConnectionState CurrentState { get; }

        /// <summary>
        /// Gets the connection that changed state
        /// </summary>
        public IConnection Connection { get; }

        /// <summary>
        /// Gets the timestamp when the state change occurred
        /// </summary>
        public DateTime ChangedAt { get; }
    }
}
