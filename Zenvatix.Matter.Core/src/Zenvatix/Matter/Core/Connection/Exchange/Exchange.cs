/*
 * Runs one request/response exchange over an IConnection. SendRequestAsync sends a frame, may
 * start background retransmissions, and awaits a task completion source. That source is filled by
 * HandleResponse when a matching frame arrives, or faulted by the one-shot timer on timeout.
 * ExchangeManager routes incoming frames here, supplies retransmit delays and the shared message
 * counter, and is told to drop the exchange when Complete runs. Once Complete or Dispose has run,
 * no new request can be sent. Every error path in SendRequestAsync, including timeout and
 * cancellation, ends the exchange and returns null instead of throwing.
 */
namespace Zenvatix.Matter.Core.Connection.Exchange;
using System;
using System.Linq;
using System.Threading.Tasks;
using Zenvatix.Matter.Core.Connection.Protocol;
using Zenvatix.Matter.Core.Pase.Connection.Transport;
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using Zenvatix.Matter.Shared;

public class Exchange : IDisposable {
    private readonly IConnection connection;
    private readonly ushort exchangeId;
    private readonly ExchangeManager ExchangeManager;
    /// <summary>
    /// Replaced on each SendRequestAsync call, so HandleResponse, the timer and Complete act on the
    /// latest request's pending result.
    /// </summary>
    private TaskCompletionSource<MessageFrame> ResponseTaskCompletionSource;
    private readonly System.Timers.Timer timer;
    private bool Disposed;
    private bool Completed;
    private readonly bool isInitiator;
    private Action TimeoutOccurred;
    private int messageCounter;
    /// <summary>
    /// Opcodes that HandleResponse(byte[]) accepts for unsecured frames of the current request;
    /// empty until the first send.
    /// </summary>
    private OpCodes[] expectedOpCodes;
    /// <summary>
    /// Read only when a request is sent, so a change affects the next SendRequestAsync, not a
    /// countdown already running.
    /// </summary>
    private TimeSpan timeout = TimeSpan.FromMilliseconds(25000);
    private int MaxRetransmitAttempts = 3;

    public Exchange(IConnection connection, ushort exchangeId, ExchangeManager exchangeManager, bool isInitiator = true) {
        this.connection = connection ?? throw new ArgumentNullException(Strings.EXCHANGE_MANAGER_CONNECTION_INIT_FAIL);
        this.exchangeId = exchangeId;
        this.isInitiator = isInitiator;
        ResponseTaskCompletionSource = new TaskCompletionSource<MessageFrame>();
        ExchangeManager = exchangeManager;

        // Starts with a fixed 25000 ms at construction, so an exchange that never sends still
        // times out; ConfigureTimerForRetransmit restarts it for each request.
        timer = new System.Timers.Timer(25000);
        timer.Elapsed += OnTimeoutElapsed;
        timer.AutoReset = false;
        timer.Start();

        expectedOpCodes = Array.Empty<OpCodes>();
    }

    public event Action OnTimeoutOccurred {
        add => TimeoutOccurred += value;
        remove => TimeoutOccurred -= value;
    }

    public int MessageCounter {
        get => messageCounter;
        set => messageCounter = value;
    }

    public ushort ExchangeId => exchangeId;

    public IConnection Connection => connection;

    public bool IsCompleted => Completed;

    public bool CanSendRequest => !Completed && !Disposed;

    public TimeSpan Timeout {
        get => timeout;
        set => timeout = value;
    }

    public int MaxRetries {
        get => MaxRetransmitAttempts;
        set => MaxRetransmitAttempts = value;
    }

    public async Task<MessageFrame> SendRequestAsync(byte[] request, params OpCodes[] opCodes) {
        try {
            // Stored before validation, so even a call rejected below replaces the accepted
            // opcodes.
            expectedOpCodes = opCodes;
            if (request == null) {
                throw new ArgumentNullException(Strings.REQUEST_IS_NULL);
            }
            CheckState();

            // Reached after Complete, for example after a timeout; the exception is caught below,
            // Complete does nothing more, and the call returns null.
            if (Completed) {
                Logger.Warning(Strings.EXCHANGE_MANAGER.TAG, Strings.EXCHANGE_MANAGER.EXCHANGE_COMPLETED, string.Format(Strings.EXCHANGE_MANAGER.EXCHANGE_COMPLETED_CALL_REQ, ExchangeId));
                throw new Exception(Strings.EXCHANGE_MANAGER.EXCHANGE_COMPLETED_CALL_REQ);
            }

            // A fresh source per request keeps a result or cancellation from an earlier request
            // out of this one.
            ResponseTaskCompletionSource = new TaskCompletionSource<MessageFrame>();
            // Listing ACK marks a pure acknowledgement send: it never retransmits and ends the
            // exchange right after sending.
            bool waitForAck = expectedOpCodes.Contains(OpCodes.ACK);

            bool willRetransmit = CanRetransmit(waitForAck);


            var retryTimes = willRetransmit ? ExchangeManager.ComputeRetransmitDelays() : Array.Empty<TimeSpan>();

            ConfigureTimerForRetransmit(retryTimes);
            await Connection.SendAsync(request);

            if (waitForAck) {
                // Cancelling and then disposing makes the await below throw
                // OperationCanceledException, so an acknowledgement send returns null and the
                // exchange leaves the manager.
                ResponseTaskCompletionSource.TrySetCanceled();
                Dispose();
            }

            // Fire-and-forget; it stops on its own once the response task settles or the exchange
            // ends.
            if (retryTimes.Length > 0) _ = RetransmitAsync(request, ResponseTaskCompletionSource.Task, retryTimes);

            // Yields the frame from HandleResponse, or throws on timeout, Complete or Dispose; the
            // catch blocks turn each of these into null.
            return await ResponseTaskCompletionSource.Task;
        }
        catch (OperationCanceledException) {
            Complete();
            return null;
        }
        catch (Exception ex) {
            Logger.Warning(Strings.EXCHANGE_MANAGER.TAG, Strings.EXCHANGE_MANAGER.SEND_ERROR, string.Format(Strings.EXCHANGE_MANAGER.SEND_ERROR_CALL_REQ, ex));
            Complete();
            return null;
        }
    }

    /// <summary>
    /// Each delay races the response; if the delay wins and the exchange is still live, the same
    /// bytes go out again, one resend per delay. A failed send stops the remaining resends.
    /// </summary>
    private async Task RetransmitAsync(byte[] request, Task<MessageFrame> responseTask, TimeSpan[] backoffSchedule) {
        for (int attempt = 0; attempt < backoffSchedule.Length; attempt++) {
            var delayTask = Task.Delay(backoffSchedule[attempt]);
            var completedTask = await Task.WhenAny(responseTask, delayTask);

            if (completedTask == responseTask || Completed || Disposed)
                break;

            Logger.Debug(Strings.EXCHANGE_MANAGER.TAG, Strings.EXCHANGE_MANAGER.RETRANSMIT,
                string.Format(Strings.EXCHANGE_MANAGER.RETRANSMIT_CALL_REQ, ExchangeId, backoffSchedule[attempt].TotalMilliseconds, attempt + 1, backoffSchedule.Length));

            try {
                await Connection.SendAsync(request);
            } catch (Exception ex) {
                Logger.Warning(Strings.EXCHANGE_MANAGER.TAG, Strings.EXCHANGE_MANAGER.RETRANSMIT_FAIL,
                    string.Format(Strings.EXCHANGE_MANAGER.RETRANSMIT_FAIL_CALL_REQ, ExchangeId, ex.Message));
                break;
            }
        }
    }
    /// <summary>
    /// Only the side that started the exchange retransmits, only when the manager allows it, and
    /// never for acknowledgement sends.
    /// </summary>
    private bool CanRetransmit(bool isAckWaiting)
        => isInitiator && !isAckWaiting && ExchangeManager != null && ExchangeManager.RetransmitRequests;
    private void ConfigureTimerForRetransmit(TimeSpan[] retryTimes) {
        // The timer must cover the whole backoff plus one extra final interval for the reply to
        // the last resend. Example without jitter: 550+550+880+1408 = 3388, plus 1408 = 4796 ms,
        // below the default 25000 ms, so the timeout wins.
        double maxDuration = timeout.TotalMilliseconds;
        if (retryTimes.Length > 0) {
            double totalBackoff = retryTimes.Sum(d => d.TotalMilliseconds) + retryTimes[retryTimes.Length - 1].TotalMilliseconds;
            maxDuration = Math.Max(maxDuration, totalBackoff);
        }

        // Stopping before setting Interval makes the countdown restart from this send.
        timer.Stop();
        timer.Interval = maxDuration;
        timer.Start();
    }

    public bool HandleResponse(byte[] response) {
        Logger.Debug(Strings.EXCHANGE_MANAGER.TAG, Strings.EXCHANGE_MANAGER.RECV_RESPONSE, string.Format(Strings.EXCHANGE_MANAGER.RECV_RESPONSE_CALL_REQ, ExchangeId));

        var frame = new MessageFrame(response);
        bool isSecuredFrame = false;
        // A non-zero session id marks a secured frame; its payload is not decoded here.
        if (BitConverter.ToUInt16(frame.SessionId, 0) != 0) {
            isSecuredFrame = true;
        }
        else {
            frame.Payload.DecodePayload(frame.Payload.FullPayloadBytes);
        }
        OpCodes responseOpCode = (OpCodes)frame.Payload.ProtocolOpcode;

        // A frame for a finished exchange is ignored and reported as not handled.
        if (Completed) return false;

        Logger.Debug(Strings.EXCHANGE_MANAGER.TAG, Strings.EXCHANGE_MANAGER.RECV_RESPONSE, string.Format(Strings.EXCHANGE_MANAGER.NEXT_PROCESS_CALL_REQ, ExchangeId));

        // Any secured frame completes the pending request whatever its opcode, while an unsecured
        // one must carry an expected opcode; true means the frame was accepted.
        if (expectedOpCodes.Contains(responseOpCode) | isSecuredFrame) {
            ResponseTaskCompletionSource.TrySetResult(frame);
            return true;
        }

        return false;
    }

    public bool HandleResponse(MessageFrame frame) {

        if (Completed) return false;
        // A bare AckNoData is reported as handled but leaves the request waiting; any other frame
        // completes it, and the method then returns false.
        if (frame.Payload.ProtocolOpcode == (byte)OpCodes.AckNoData) {
            return true;
        }

        Logger.Debug(Strings.EXCHANGE_MANAGER.TAG, Strings.EXCHANGE_MANAGER.RECV_RESPONSE, string.Format(Strings.EXCHANGE_MANAGER.NEXT_PROCESS_CALL_REQ, ExchangeId));
        ResponseTaskCompletionSource.TrySetResult(frame);
        return false;

    }

    public void Complete() {
        // Idempotent, since Dispose, the timeout handler and the catch blocks in SendRequestAsync
        // all call it.
        if (Completed) return;

        Completed = true;
        timer.Stop();
        // Wakes a waiting SendRequestAsync with cancellation, which it turns into null.
        ResponseTaskCompletionSource?.TrySetCanceled();
        // Without this entry the manager no longer routes frames to this exchange.
        ExchangeManager.RemoveExchange(ExchangeId);
        Logger.Debug(Strings.EXCHANGE_MANAGER.TAG, Strings.EXCHANGE_MANAGER.COMPLETE, string.Format(Strings.EXCHANGE_MANAGER.COMPLETE_CALL_REQ, ExchangeId));
    }

    public void Dispose() {
        if (Disposed) return;

        Disposed = true;
        // Complete runs first and cancels the pending result, so a waiting SendRequestAsync
        // returns null.
        Complete();

        ResponseTaskCompletionSource?.TrySetException(new ObjectDisposedException(nameof(Exchange)));

        timer.Elapsed -= OnTimeoutElapsed;
        timer.Dispose();

        Logger.Debug(Strings.EXCHANGE_MANAGER.TAG, Strings.EXCHANGE_MANAGER.DISPOSE, string.Format(Strings.EXCHANGE_MANAGER.DISPOSE_CALL_REQ, ExchangeId));
    }

    /// <summary>
    /// Runs on a thread-pool thread. The waiter is faulted with TimeoutException, subscribers are
    /// told (the manager forwards this to OnExchangeTimeout for exchanges from CreateExchange), and
    /// only then is the exchange completed and removed.
    /// </summary>
    private void OnTimeoutElapsed(object sender, System.Timers.ElapsedEventArgs e) {
        if (Completed) return;

        Logger.Warning(Strings.EXCHANGE_MANAGER.TAG, Strings.EXCHANGE_MANAGER.TIMEOUT, string.Format(Strings.EXCHANGE_MANAGER.TIMEOUT_CALL_REQ, ExchangeId, timer.Interval));
        ResponseTaskCompletionSource.TrySetException(new TimeoutException(string.Format(Strings.EXCHANGE_MANAGER.TIMEOUT_CALL_REQ, ExchangeId)));
        TimeoutOccurred?.Invoke();

        Complete();
    }

    public uint GetNextMessageCounter() {
        // Draws from the shared manager counter, keeps the local counter one ahead, and returns
        // the drawn value. Example: manager at 10 moves to 11; this returns 10 and the local
        // counter becomes 11.
        MessageCounter = (int)ExchangeManager.GetNextMessageCounter();
        return (uint)MessageCounter++;
    }

    /// <summary>
    /// Sets the shared manager counter and this exchange's counter together, so later draws
    /// continue from this value.
    /// </summary>
    public void ChangeMessageCounter(uint counter) {
        ExchangeManager.SetMessageCounter((int)counter);
        MessageCounter = (int)counter;
    }

    /// <summary>
    /// Only Disposed is checked here; a completed but undisposed exchange is rejected by the
    /// Completed test in SendRequestAsync.
    /// </summary>
    private void CheckState() {
        if (Disposed) throw new ObjectDisposedException(Strings.EXCHANGE_MANAGER.INSTANCE_DISPOSED);
    }
}

public class ExchangeException : Exception {
    public ExchangeException(string message) : base(message) { }
    public ExchangeException(string message, Exception innerException) : base(message, innerException) { }
}
