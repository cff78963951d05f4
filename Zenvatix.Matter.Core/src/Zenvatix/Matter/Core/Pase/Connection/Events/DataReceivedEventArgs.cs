using System;
using Zenvatix.Matter.Core.Pase.Connection.Transport;

namespace Zenvatix.Matter.Core.Pase.Connection.Events
{
    /// <summary>
    /// Event arguments for data received events
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the DataReceivedEventArgs class
        /// </summary>
        /// <param name="data">The received data</param>
        /// <param name="connection">The connection that received the data</param>
        /// <param name="rawData">The raw received data before any processing</param>
        public DataReceivedEventArgs(byte[] data, IConnection connection, byte[] rawData = null)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
            RawData = rawData;
            ReceivedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Gets the received data
        /// </summary>
        public byte[] Data { get; }

        /// <summary>
        /// Gets the connection that received the data
        /// </summary>
        public IConnection Connection { get; }

        /// <summary>
        /// Gets the raw received data before any processing
        /// </summary>
        public byte[] RawData { get; }

        /// <summary>
        /// Gets the timestamp when the data was received
        /// </summary>
        public DateTime ReceivedAt { get; }
    }
}
