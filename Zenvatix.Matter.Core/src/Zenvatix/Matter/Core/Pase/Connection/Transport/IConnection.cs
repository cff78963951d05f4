/*
 * Contract for a transport link. Callers send byte arrays with SendAsync and learn of incoming
 * data, state changes and errors through its three events. ConnectAsync returns void, so it cannot
 * be awaited; watch Connected or ConnectionStateChanged instead.
 */
using Zenvatix.Matter.Core.Pase.Connection.Events;
using Zenvatix.Matter.Core.Utilities;

namespace Zenvatix.Matter.Core.Pase.Connection.Transport;

public interface IConnection : IDisposable
{
    bool Connected { get; }
    System.Net.EndPoint RemoteEndPoint { get; }
    System.Net.EndPoint LocalEndPoint { get; }
    int MaxTransmissionUnit { get; }

    event EventHandler<DataReceivedEventArgs> DataReceived;
    event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
    event EventHandler<ConnectionErrorEventArgs> ConnectionError;

    Task SendAsync(byte[] data);
    void ConnectAsync();
    void ClearExchangePackets();
    Task DisconnectAsync();
}
