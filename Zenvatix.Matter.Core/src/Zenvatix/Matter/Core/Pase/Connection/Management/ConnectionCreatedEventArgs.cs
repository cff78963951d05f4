/*
 * Carries a newly created connection along with the IP address and port it targets, as the payload
 * of a connection-created event. The connection and address must not be null, and the port is
 * stored without any range check.
 */
using System;
using System.Net;
using Zenvatix.Matter.Core.Pase.Connection.Transport;

namespace Zenvatix.Matter.Core.Pase.Connection.Management
{
    // Define custom event argument classes
    public class ConnectionCreatedEventArgs : EventArgs
    {
        private readonly IConnection _connection;
        private readonly IPAddress _ipAddress;
        private readonly int _port;

        public ConnectionCreatedEventArgs(IConnection connection, IPAddress ipAddress, int port)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _ipAddress = ipAddress ?? throw new ArgumentNullException(nameof(ipAddress));
            _port = port;
        }

        public IConnection Connection => _connection;
        public IPAddress IPAddress => _ipAddress;
        public int Port => _port;
    }
}
