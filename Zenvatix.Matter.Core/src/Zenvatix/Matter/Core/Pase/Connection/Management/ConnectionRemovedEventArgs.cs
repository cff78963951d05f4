/*
 * Payload of a connection-removed event, holding the connection concerned. The constructor rejects
 * a null connection with ArgumentNullException.
 */
using System;
using Zenvatix.Matter.Core.Pase.Connection.Transport;

namespace Zenvatix.Matter.Core.Pase.Connection.Management
{
       public class ConnectionRemovedEventArgs : EventArgs
        {
            private readonly IConnection _connection;

            public ConnectionRemovedEventArgs(IConnection connection)
            {
                _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            }

            public IConnection Connection => _connection;
        }
}
