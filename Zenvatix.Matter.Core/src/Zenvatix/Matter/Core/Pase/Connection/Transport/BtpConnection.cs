/*
 * Adapts a BLE peripheral to the generic connection interface by running a BTP transport over it.
 * The constructor builds the transport and subscribes to its message and close callbacks;
 * OpenAsync, SendAsync and DisconnectAsync forward to the transport while moving the connection
 * through states via SetState. SetState raises ConnectionStateChanged only on a real change, and
 * failures go out through ConnectionError. Received payloads are relayed as DataReceived. Callers
 * open before sending, since SendAsync requires the transport to report itself connected, and
 * Dispose detaches the callbacks and disposes the transport.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Zenvatix.Matter.Core.Ble;
using Zenvatix.Matter.Core.Pase.Connection.Events;
using Zenvatix.Matter.Shared;

namespace Zenvatix.Matter.Core.Pase.Connection.Transport;

public class BtpConnection : IConnection, IDisposable
{
    /// <summary>
    /// Created in the constructor and owned by this connection; Dispose disposes it.
    /// </summary>
    private readonly midaLio.BtpTransport _transport;
    private readonly BleEndPoint _remoteEndPoint;
    /// <summary>
    /// Always built from 0UL and never reassigned, so LocalEndPoint returns the same value for the
    /// life of the connection.
    /// </summary>
    private readonly BleEndPoint _localEndPoint = new BleEndPoint(0UL);
    /// <summary>
    /// Written only inside SetState under _stateLock; DisconnectAsync and the SendAsync error
    /// message read it without taking the lock.
    /// </summary>
    private ConnectionState _state;
    private readonly object _stateLock = new object();
    private bool _disposed;
    /// <summary>
    /// When true, a fatal close reported by the transport is handled as an ordinary disconnect
    /// instead of an error.
    /// </summary>
    private bool _expectDisconnect;
    private EventHandler<DataReceivedEventArgs>? _dataReceived;
    private EventHandler<ConnectionStateChangedEventArgs>? _connectionStateChanged;
    private EventHandler<ConnectionErrorEventArgs>? _connectionError;

    /// <summary>
    /// Reads the transport's own flag rather than _state, so the two can disagree, for example
    /// while the state is still Connecting.
    /// </summary>
    public bool Connected => _transport.IsConnected();

    public EndPoint RemoteEndPoint => _remoteEndPoint;

    public EndPoint LocalEndPoint => _localEndPoint;

    /// <summary>
    /// Upper bound on one SendAsync payload; larger arrays are rejected before they reach the
    /// transport.
    /// </summary>
    public int MaxTransmissionUnit => 1280;

    /// <summary>
    /// Per-fragment size reported by the transport, separate from the 1280-byte limit on a whole
    /// message.
    /// </summary>
    public int FragmentSize => _transport.GetFragmentSize();

    public bool ExpectDisconnect
    {
        get
        {
            return _expectDisconnect;
        }
        set
        {
            _expectDisconnect = value;
        }
    }

    /// <summary>
    /// Both accessors pass straight through to the transport; no copy is kept here.
    /// </summary>
    public bool? SubscribeBeforeFirstWriteOverride
    {
        get
        {
            return _transport.GetSubscribeBeforeFirstWrite();
        }
        set
        {
            _transport.SetSubscribeBeforeFirstWrite(value);
        }
    }

    /// <summary>
    /// Lock-free add and remove: take the current delegate, build the combined or reduced one, and
    /// publish it with CompareExchange; if another thread changed the field in between, retry with
    /// the value it returned. The two events below use the same loop.
    /// </summary>
    public event EventHandler<DataReceivedEventArgs>? DataReceived
    {
        add
        {
            EventHandler<DataReceivedEventArgs> eventHandler = _dataReceived;
            EventHandler<DataReceivedEventArgs> eventHandler2;
            do
            {
                eventHandler2 = eventHandler;
                EventHandler<DataReceivedEventArgs> value2 = (EventHandler<DataReceivedEventArgs>)Delegate.Combine(eventHandler2, value);
                eventHandler = Interlocked.CompareExchange(ref _dataReceived, value2, eventHandler2);
            }
            while ((object)eventHandler != eventHandler2);
        }
        remove
        {
            EventHandler<DataReceivedEventArgs> eventHandler = _dataReceived;
            EventHandler<DataReceivedEventArgs> eventHandler2;
            do
            {
                eventHandler2 = eventHandler;
                EventHandler<DataReceivedEventArgs> value2 = (EventHandler<DataReceivedEventArgs>)Delegate.Remove(eventHandler2, value);
                eventHandler = Interlocked.CompareExchange(ref _dataReceived, value2, eventHandler2);
            }
            while ((object)eventHandler != eventHandler2);
        }
    }

    public event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged
    {
        add
        {
            EventHandler<ConnectionStateChangedEventArgs> eventHandler = _connectionStateChanged;
            EventHandler<ConnectionStateChangedEventArgs> eventHandler2;
            do
            {
                eventHandler2 = eventHandler;
                EventHandler<ConnectionStateChangedEventArgs> value2 = (EventHandler<ConnectionStateChangedEventArgs>)Delegate.Combine(eventHandler2, value);
                eventHandler = Interlocked.CompareExchange(ref _connectionStateChanged, value2, eventHandler2);
            }
            while ((object)eventHandler != eventHandler2);
        }
        remove
        {
            EventHandler<ConnectionStateChangedEventArgs> eventHandler = _connectionStateChanged;
            EventHandler<ConnectionStateChangedEventArgs> eventHandler2;
            do
            {
                eventHandler2 = eventHandler;
                EventHandler<ConnectionStateChangedEventArgs> value2 = (EventHandler<ConnectionStateChangedEventArgs>)Delegate.Remove(eventHandler2, value);
                eventHandler = Interlocked.CompareExchange(ref _connectionStateChanged, value2, eventHandler2);
            }
            while ((object)eventHandler != eventHandler2);
        }
    }

    public event EventHandler<ConnectionErrorEventArgs>? ConnectionError
    {
        add
        {
            EventHandler<ConnectionErrorEventArgs> eventHandler = _connectionError;
            EventHandler<ConnectionErrorEventArgs> eventHandler2;
            do
            {
                eventHandler2 = eventHandler;
                EventHandler<ConnectionErrorEventArgs> value2 = (EventHandler<ConnectionErrorEventArgs>)Delegate.Combine(eventHandler2, value);
                eventHandler = Interlocked.CompareExchange(ref _connectionError, value2, eventHandler2);
            }
            while ((object)eventHandler != eventHandler2);
        }
        remove
        {
            EventHandler<ConnectionErrorEventArgs> eventHandler = _connectionError;
            EventHandler<ConnectionErrorEventArgs> eventHandler2;
            do
            {
                eventHandler2 = eventHandler;
                EventHandler<ConnectionErrorEventArgs> value2 = (EventHandler<ConnectionErrorEventArgs>)Delegate.Remove(eventHandler2, value);
                eventHandler = Interlocked.CompareExchange(ref _connectionError, value2, eventHandler2);
            }
            while ((object)eventHandler != eventHandler2);
        }
    }

    /// <summary>
    /// Subscribing in the constructor means the handlers are in place before OpenAsync is ever
    /// called.
    /// </summary>
    public BtpConnection(IBlePeripheral peripheral)
    {
        if (peripheral == null)
        {
            throw new ArgumentNullException(midaLio.f.lo("P6cReFewpOYurg=="));
        }
        _remoteEndPoint = new BleEndPoint(peripheral.DeviceAddress);
        _transport = new midaLio.BtpTransport(peripheral);
        _transport.AddMessageReceivedHandler(new EventHandler<BytesEventArgs>(OnTransportDataReceived));
        _transport.AddClosedHandler(new EventHandler<FailureEventArgs>(OnTransportDisconnected));
    }

    /// <summary>
    /// Moves to Connecting, then Connected on success. Any exception sets Error, raises
    /// ConnectionError and is rethrown, so the caller sees the failure both as an event and as an
    /// exception. After a successful open, fragment and window sizes are logged.
    /// </summary>
    public async Task OpenAsync(int timeoutMs)
    {
        ThrowIfDisposed();
        SetState(ConnectionState.Connecting);
        try
        {
            await _transport.OpenAsync(timeoutMs).ConfigureAwait(continueOnCapturedContext: false);
            SetState(ConnectionState.Connected);
            Logger.Info(midaLio.f.lo("AqMXZUKq7tY7siB+Sbak9zurDH8="), midaLio.f.lo("ALIGf2aruPos"), string.Format(midaLio.f.lo(""), _remoteEndPoint, _transport.GetFragmentSize(), _transport.GetWindowSize()));
        }
        catch (Exception ex)
        {
            SetState(ConnectionState.Error);
            RaiseConnectionError(ex, silent: false);
            throw;
        }
    }

    /// <summary>
    /// Blocks the calling thread until OpenAsync finishes, with a fixed 30000 ms timeout, and
    /// rethrows whatever OpenAsync throws.
    /// </summary>
    public void ConnectAsync()
    {
        OpenAsync(30000).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Checks run in order: disposed, null data, connected, then size. For example, a 1281-byte
    /// array throws ArgumentException, while a 1280-byte array goes on to the transport.
    /// </summary>
    public async Task SendAsync(byte[] data)
    {
        ThrowIfDisposed();
        if (data == null)
        {
            throw new ArgumentNullException(midaLio.f.lo(""));
        }
        if (!Connected)
        {
            throw new InvalidOperationException(string.Format(midaLio.f.lo("DKMNf0is4ecqrAcxULCk+m+xF3BTveH9POIYIVo="), _state));
        }
        if (data.Length > MaxTransmissionUnit)
        {
            throw new ArgumentException(string.Format(midaLio.f.lo(""), data.Length, MaxTransmissionUnit));
        }
        try
        {
            await _transport.SendAsync(data).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception ex)
        {
            // A send failure is reported and rethrown, but the state is left unchanged.
            RaiseConnectionError(ex, silent: false);
            throw;
        }
    }

    /// <summary>
    /// Returns at once if already Disconnected or Disconnecting, so repeated calls do nothing.
    /// Unlike OpenAsync, a failed close sets Error and raises ConnectionError without rethrowing,
    /// and this method does not check for disposal.
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (_state == ConnectionState.Disconnected || _state == ConnectionState.Disconnecting)
        {
            return;
        }
        SetState(ConnectionState.Disconnecting);
        try
        {
            await _transport.CloseAsync().ConfigureAwait(continueOnCapturedContext: false);
            SetState(ConnectionState.Disconnected);
        }
        catch (Exception ex)
        {
            SetState(ConnectionState.Error);
            RaiseConnectionError(ex, silent: false);
        }
    }

    public void ClearExchangePackets()
    {
    }

    private void OnTransportDataReceived(object? sender, BytesEventArgs e)
    {
        // The transport payload fills both data arguments, and this connection is passed as the
        // source.
        _dataReceived?.Invoke(this, new DataReceivedEventArgs(e.GetPayload(), this, e.GetPayload()));
    }

    /// <summary>
    /// A non-fatal close, or any close while ExpectDisconnect is set, is logged and ends in
    /// Disconnected. A fatal, unexpected close sets Error and raises ConnectionError with the
    /// transport's exception.
    /// </summary>
    private void OnTransportDisconnected(object? sender, FailureEventArgs e)
    {
        if (!e.IsFatal() || ExpectDisconnect)
        {
            Logger.Info(midaLio.f.lo("AqMXZUKq7tY7siB+Sbak9zurDH8="), midaLio.f.lo(""), string.Format(midaLio.f.lo(""), _remoteEndPoint, e.GetException().Message));
            SetState(ConnectionState.Disconnected);
        }
        else
        {
            SetState(ConnectionState.Error);
            RaiseConnectionError(e.GetException(), silent: false);
        }
    }

    /// <summary>
    /// Swaps the state under the lock but logs and raises the event outside it, so handlers run
    /// without holding _stateLock. Setting the current state again, such as Connected to Connected,
    /// produces no log and no event.
    /// </summary>
    private void SetState(ConnectionState state)
    {
        ConnectionState connectionState;
        lock (_stateLock)
        {
            connectionState = _state;
            _state = state;
        }
        if (connectionState != state)
        {
            Logger.Debug(midaLio.f.lo("AqMXZUKq7tY7siB+Sbak9zurDH8="), midaLio.f.lo(""), string.Format(midaLio.f.lo("HLYCZUL4ovwurAR0Q/in5iCvQ2oXpeHgIOIYIFo="), connectionState, state));
            _connectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(connectionState, state, this));
        }
    }

    /// <summary>
    /// Logs first, then raises the event. The silent flag is only copied into the event args, and
    /// every call here passes false.
    /// </summary>
    private void RaiseConnectionError(Exception exception, bool silent)
    {
        Logger.Error(midaLio.f.lo("AqMXZUKq7tY7siB+Sbak9zurDH8="), midaLio.f.lo(""), string.Format(midaLio.f.lo(""), exception));
        _connectionError?.Invoke(this, new ConnectionErrorEventArgs(exception, this, silent));
    }

    /// <summary>
    /// Only OpenAsync and SendAsync call this guard.
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(midaLio.f.lo("DbYTUki2r/Estgp+SQ=="));
        }
    }

    /// <summary>
    /// _disposed makes repeat calls do nothing. The method removes the two handlers added in the
    /// constructor and then disposes the transport; it neither changes _state nor raises any event.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;
            _transport.RemoveMessageReceivedHandler(new EventHandler<BytesEventArgs>(OnTransportDataReceived));
            _transport.RemoveClosedHandler(new EventHandler<FailureEventArgs>(OnTransportDisconnected));
            _transport.Dispose();
        }
    }
}
