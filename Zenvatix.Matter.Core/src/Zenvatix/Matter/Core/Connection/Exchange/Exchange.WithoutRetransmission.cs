/*
 * Tracks one request/response exchange: SendRequestAsync sends bytes and waits on a
 * TaskCompletionSource, which an incoming frame, a one-shot timer or Complete/Dispose settles. The
 * owning ExchangeManager routes received frames to HandleResponse. That method completes the wait
 * only when the payload's opcode is one the last request expected, or when the frame is secured.
 * Complete stops the timer, cancels any pending wait and removes the exchange from the manager,
 * while Dispose also releases the timer. A completed or disposed exchange refuses further
 * requests. Message counters are drawn from and written back to the manager, so exchanges share
 * one sequence.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Zenvatix.Matter.Shared;

using Zenvatix.Matter.Core.Connection.Protocol;
using Zenvatix.Matter.Core.Utilities.MessageFrames;

namespace Zenvatix.Matter.Core.Connection.Exchange
{
    public class Exchange : IDisposable
    {
        private readonly Pase.Connection.Transport.IConnection _connection;
        private readonly ushort _exchangeId;
        private readonly ExchangeManager _exchangeManager; // To allow self-removal or other manager interactions
        private TaskCompletionSource<MessageFrame>? _responseCompletionSource;
        private TimeSpan _timeout = TimeSpan.FromMilliseconds(25000); // Default timeout

        private readonly System.Timers.Timer _responseTimeoutTimer;
        private bool _isCompleted;
        private bool _isDisposed = false;
        /// <summary>
        /// Set by each SendRequestAsync call. HandleResponse(byte[]) accepts an unsecured frame
        /// only if its opcode is in this list, so an empty list accepts none.
        /// </summary>
        private OpCodes[] expectedResponseOpCode;
        public event Action? OnTimeoutOccurred;
        public int MaxRetries { get; set; } = 3; // Default max retries

        private int _messageCounter;
        public int MessageCounter
        {
            get => _messageCounter;
            set => _messageCounter = value;
        }

        public ushort ExchangeId => _exchangeId;
        public Pase.Connection.Transport.IConnection Connection => _connection;
        public bool IsCompleted => _isCompleted;
        /// <summary>
        /// SendRequestAsync throws in either state, so callers can check this first.
        /// </summary>
        public bool CanSendRequest => !_isCompleted && !_isDisposed;
        // Timeout for this specific exchange operation
        public TimeSpan Timeout
        {
            get { return _timeout; }
            set
            {
                // The timer runs from construction; the new interval restarts its count.
                _timeout = value;
                _responseTimeoutTimer.Interval = value.TotalMilliseconds;
            }
        }

        public Exchange(Pase.Connection.Transport.IConnection connection, ushort exchangeId, ExchangeManager exchangeManager)
        {
            _connection = connection ?? throw new ArgumentNullException(midaLio.f.lo("b+\u001c\n\r?;X\u001e7A%!\u000b}YdB?(\u0002u\u00042d<O"));
            _exchangeId = exchangeId;
            _responseCompletionSource = new TaskCompletionSource<MessageFrame>();
            _exchangeManager = exchangeManager;
            _responseTimeoutTimer = new System.Timers.Timer(_timeout.TotalMilliseconds);
            _responseTimeoutTimer.Elapsed += HandleTimeout;
            _responseTimeoutTimer.AutoReset = false; // Only fire once per start
            // Started here rather than on send, so the deadline counts from creation: with the
            // default 25000 ms, a request sent 20 s after construction has about 5 s left.
            _responseTimeoutTimer.Start();
            expectedResponseOpCode = Array.Empty<OpCodes>(); // Initialize the array
        }

        public async Task<MessageFrame?> SendRequestAsync(byte[] request, params OpCodes[] opCodes)
        {
            // Stored before the null and state checks, so even a rejected call replaces the
            // opcodes that a later response is matched against.
            expectedResponseOpCode = opCodes;
            if (request == null)
                throw new ArgumentNullException("request");

            ThrowIfDisposed();
            if (_isCompleted)
            {
                Logger.Warning("Exchange", "SendRequestAsync", $"[{this._exchangeId}] SendRequestAsync failed because exchange is already closed.");
                throw new Exception("Exchange is expected to be disposed");
            }

            try
            {
                // A fresh source per request, so a result or cancellation left from an earlier
                // request is not returned here.
                _responseCompletionSource = new TaskCompletionSource<MessageFrame>();
                await _connection.SendAsync(request).ConfigureAwait(false);

                // Close exchange if MessageExchangeProtocolOpcode is Standalone Ack
                if (opCodes.Contains<OpCodes>(OpCodes.StandaloneAck))
                {
                    // A standalone ack expects no reply. The wait is cancelled and the exchange
                    // disposed, so the await below throws OperationCanceledException and the
                    // method returns null once the send is done.
                    _responseCompletionSource.TrySetCanceled();
                    Dispose();
                }

                // Resolved by HandleResponse, or faulted by HandleTimeout with a TimeoutException
                // that the general catch turns into null.
                return await _responseCompletionSource.Task.ConfigureAwait(false); // Await the placeholder's task
            }
            catch (OperationCanceledException) // From TaskCompletionSource.SetCanceled() or token cancellation
            {
                Complete(); // Ensure cleanup if canceled
                return null;
            }
            catch (Exception ex)
            {
                // Catches send failures and the TimeoutException from HandleTimeout. Both catch
                // paths return null, so callers see a timeout and an error alike.
                Logger.Warning("Exchange", "SendRequestAsync", $"SendRequestAsync failed: {ex}");
                Complete(); // Ensure cleanup on any send/receive error
                return null;
            }
        }

        public bool HandleResponse(byte[] response)
        {
            Logger.Debug("Exchange", "HandleResponse", $"[{this._exchangeId}] HandleResponse called");
            MessageFrame messageFrame = new MessageFrame(response);

            bool isSecuredFrame = false;
            // A non-zero session ID marks a secured frame, whose payload is left undecoded. Only a
            // session-0 frame is decoded before its opcode is read.
            if (BitConverter.ToUInt16(messageFrame.SessionId, 0) != 0)
            {
                isSecuredFrame = true;
            }
            else
            {
                messageFrame.Payload.DecodePayload(messageFrame.Payload.FullPayloadBytes);
            }

            OpCodes PayloadType = (OpCodes)messageFrame.Payload.ProtocolOpcode;
            // Checked after parsing, so a frame for a completed exchange is still parsed but never
            // sets a result.
            if (_isCompleted) return false;
            Logger.Debug("Exchange", "HandleResponse", $"Setting Result from MessageFrameUtil for exchange :{_exchangeId}.At this point we dont do anything, we only send the whole message to response handler");
            // Secured frames bypass the opcode filter. An unsecured frame with an unexpected
            // opcode returns false and leaves the wait pending.
            if (expectedResponseOpCode.Contains<OpCodes>(PayloadType) || isSecuredFrame)
            {
                _responseCompletionSource.TrySetResult(messageFrame);
                return true;
            }
            return false;
        }

        public bool HandleResponse(MessageFrame frame)
        {
            if (_isCompleted)
            {
                return false;
            }
            Logger.Debug("Exchange", "HandleResponse", $"Setting Result from MessageFrameUtil for exchange :{_exchangeId}");
            // Sets the result with no opcode check. Both paths return false, so the caller cannot
            // tell a delivered frame from a completed exchange.
            _responseCompletionSource.TrySetResult(frame);
            return false;
        }

        /// <summary>
        /// Marks the exchange as completed and cleans up resources.
        /// Should be called after a request/response cycle is finished or if an error/timeout occurs.
        /// </summary>
        public void Complete()
        {
            // The guard makes repeated calls from the timeout, Dispose and the catch blocks
            // harmless; only the first call reaches the manager.
            if (_isCompleted) return;
            _isCompleted = true;
            _responseTimeoutTimer.Stop();
            // If Task was not already faulted/cancelled/completed, cancel it.
            _responseCompletionSource?.TrySetCanceled();
            // After this, frames carrying this ID are no longer routed here.
            _exchangeManager.RemoveExchange(this.ExchangeId); // Notify manager
            Logger.Debug("Exchange", "Complete", $"[{this._exchangeId}] Exchange Completed");
        }

        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true; // Mark as disposed to prevent further use
            // Complete runs first and cancels the pending wait, so a waiting SendRequestAsync sees
            // cancellation and returns null.
            Complete(); // Ensure timer is stopped and exchange is marked as completed
                        // Ensure the TCS is completed if not already
            _responseCompletionSource?.TrySetException(new System.ObjectDisposedException(midaLio.f.lo("(y8_7R8a6Q$ G0U2f:\u00010y0|")));
            // Complete has already stopped the timer. A callback already in flight is covered by
            // HandleTimeout's own _isCompleted check.
            _responseTimeoutTimer.Elapsed -= HandleTimeout;
            _responseTimeoutTimer.Dispose();

            Logger.Debug("Exchange", "Dispose", $"[{this._exchangeId}] Exchange Disposed");
        }

        private void HandleTimeout(object? sender, ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread when the timer elapses. The check skips exchanges that
            // finished first.
            if (_isCompleted) return;
            Logger.Warning("Exchange", "HandleTimeout", string.Format("[{0}] Response timeout after {1} ms", this._exchangeId, _timeout.TotalMilliseconds));
            // Faulted before Complete runs, so SendRequestAsync receives this TimeoutException
            // rather than a cancellation.
            _responseCompletionSource?.TrySetException(new TimeoutException($"Exchange {this._exchangeId} timed out waiting for a response."));
            // The manager forwards this as OnExchangeTimeout, but only for exchanges made by
            // CreateExchange.
            OnTimeoutOccurred?.Invoke();
            Complete(); // Mark as completed on timeout
        }
        public uint GetNextMessageCounter()
        {

            // Example: with the manager at 100, the manager moves to 101, this returns 100 and
            // MessageCounter ends at 101. Negative int values show up as large uint values.
            MessageCounter = (int)_exchangeManager.GetNextMessageCounter();
            return (uint)MessageCounter++;
        }
        public void ChangeMessageCounter(uint counter)
        {
            // Writes the value to the manager too, so the next GetNextMessageCounter on any
            // exchange continues from it. In the default unchecked context the int casts keep the
            // bit pattern, so values above int.MaxValue round-trip.
            _exchangeManager.SetMessageCounter((int)counter);
            MessageCounter = (int)counter;
        }
        private void ThrowIfDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(midaLio.f.lo("]'^WURiQ2[NTHFZg9]\"F)|"));
        }
    }
}
