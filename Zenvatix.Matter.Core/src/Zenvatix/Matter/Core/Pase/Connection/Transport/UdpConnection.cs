using System.Net;
using System.Net.Sockets;
using Zenvatix.Matter.Core.Pase.Connection.Events;
using Zenvatix.Matter.Shared;

namespace Zenvatix.Matter.Core.Pase.Connection.Transport;

/// <summary>
/// Matter messages over UDP to one peer; each datagram is one message.
/// </summary>
public class UdpConnection : IConnection
{
    private readonly IPEndPoint _remoteEndPoint;
    private UdpClient _client;
    private ConnectionState _state;
    private bool _disposed;

    public UdpConnection(IPEndPoint remoteEndPoint)
    {
        _remoteEndPoint = remoteEndPoint ?? throw new ArgumentNullException(nameof(remoteEndPoint));
    }

    public bool Connected => _state == ConnectionState.Connected;

    public EndPoint RemoteEndPoint => _remoteEndPoint;

    public EndPoint LocalEndPoint => _client?.Client.LocalEndPoint;

    public int MaxTransmissionUnit => 1280;

    public event EventHandler<DataReceivedEventArgs> DataReceived;

    public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

    public event EventHandler<ConnectionErrorEventArgs> ConnectionError;

    public void ConnectAsync()
    {
        ThrowIfDisposed();
        SetState(ConnectionState.Connecting);
        _client = new UdpClient(_remoteEndPoint.AddressFamily);
        _client.Connect(_remoteEndPoint);
        SetState(ConnectionState.Connected);
        _ = ReceiveAsync(_client);
    }

    public async Task SendAsync(byte[] data)
    {
        ThrowIfDisposed();
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }
        if (!Connected)
        {
            throw new InvalidOperationException($"Cannot send while the connection is {_state}");
        }
        if (data.Length > MaxTransmissionUnit)
        {
            throw new ArgumentException($"Message of {data.Length} bytes exceeds the MTU of {MaxTransmissionUnit}");
        }
        try
        {
            await _client.SendAsync(data, data.Length).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            RaiseConnectionError(ex);
            throw;
        }
    }

    private async Task ReceiveAsync(UdpClient client)
    {
        while (Connected)
        {
            UdpReceiveResult result;
            try
            {
                result = await client.ReceiveAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (!Connected || ex is ObjectDisposedException)
                {
                    return;
                }
                RaiseConnectionError(ex);
                continue;
            }
            try
            {
                DataReceived?.Invoke(this, new DataReceivedEventArgs(result.Buffer, this, result.Buffer));
            }
            catch (Exception ex)
            {
                Logger.Warning("UdpConnection", "ReceiveAsync", "Received message not handled: {0}", ex.Message);
            }
        }
    }

    public void ClearExchangePackets()
    {
    }

    public Task DisconnectAsync()
    {
        if (_state == ConnectionState.Connected)
        {
            SetState(ConnectionState.Disconnecting);
            _client.Dispose();
            SetState(ConnectionState.Disconnected);
        }
        return Task.CompletedTask;
    }

    private void SetState(ConnectionState state)
    {
        ConnectionState previous = _state;
        _state = state;
        if (previous != state)
        {
            ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(previous, state, this));
        }
    }

    private void RaiseConnectionError(Exception exception)
    {
        Logger.Error("UdpConnection", "ConnectionError", "{0}", exception.Message);
        ConnectionError?.Invoke(this, new ConnectionErrorEventArgs(exception, this));
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(UdpConnection));
        }
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            DisconnectAsync();
            _disposed = true;
        }
    }
}
