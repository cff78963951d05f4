/*
 * Connection lifecycle states numbered 0 to 4; the default is Disconnected.
 */
namespace Zenvatix.Matter.Core.Pase.Connection.Events;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Error
}
