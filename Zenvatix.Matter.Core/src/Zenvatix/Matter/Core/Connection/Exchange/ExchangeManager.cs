/*
 * Tracks live exchanges by 16-bit id, subscribes once to each connection they use, and routes
 * every received frame to its exchange. Byte frames first pass a duplicate filter keyed by session
 * id and message counter over the last 64 distinct frames. A late duplicate fires a registered
 * acknowledgement callback instead of being delivered. It also holds the message counter shared by
 * exchanges, the retransmit settings Exchange turns into a backoff schedule, and the time of the
 * last received frame, which picks the active or idle interval. Dispose ends every exchange and
 * unsubscribes from the connections.
 */
namespace Zenvatix.Matter.Core.Connection.Exchange;
using System;
using System.Collections.Concurrent;
using Zenvatix.Matter.Core.Pase.Connection.Events;
using Zenvatix.Matter.Core.Pase.Connection.Transport;
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using Zenvatix.Matter.Shared;

public class ExchangeManager : IDisposable {
    private readonly ConcurrentDictionary<ushort, Exchange> ExchangeList = new ConcurrentDictionary<ushort, Exchange>();
    private readonly object LockObject = new object();
    /// <summary>
    /// Maps a frame key to the Environment.TickCount of its first arrival; IncomingFrameOrder holds
    /// the same keys in arrival order so both can be trimmed to 64.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, int> IncomingFrames = new ConcurrentDictionary<ulong, int>();
    private readonly ConcurrentQueue<ulong> IncomingFrameOrder = new ConcurrentQueue<ulong>();
    /// <summary>
    /// Maps a frame key to a callback that resends our acknowledgement for that incoming frame.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, Action> PendingAcknowledgements = new ConcurrentDictionary<ulong, Action>();
    /// <summary>
    /// Used as a set, so each connection gets exactly one DataReceived subscription.
    /// </summary>
    private readonly ConcurrentDictionary<IConnection, bool> Connections = new ConcurrentDictionary<IConnection, bool>();
    private ushort ExchangeIdCounter;
    private bool Disposed;
    private int MessageCounter;
    private Action TimeoutOccurred;
    /// <summary>
    /// UtcNow ticks of the last received frame, accessed through Interlocked; zero means nothing
    /// has been received yet, which counts as idle.
    /// </summary>
    private long LastActivityTicks;

    public static readonly TimeSpan DEFAULT_IDLE_RETRANSMIT = TimeSpan.FromMilliseconds(500);
    public static readonly TimeSpan DEFAULT_ACTIVE_RETRANSMIT = TimeSpan.FromMilliseconds(300);
    public static readonly TimeSpan DEFAULT_ACTIVE_THRESHOLD = TimeSpan.FromMilliseconds(4000);
    private static readonly TimeSpan MaxRetransmitDelay = TimeSpan.FromSeconds(30);

    private TimeSpan idleRetransmitInterval = DEFAULT_IDLE_RETRANSMIT;
    private TimeSpan activeRetransmitInterval = DEFAULT_ACTIVE_RETRANSMIT;
    private TimeSpan activeThreshold = DEFAULT_ACTIVE_THRESHOLD;

    private static readonly Random jitterRandom = new Random();
    private bool retransmitRequests = false;

    public event Action OnExchangeTimeout {
        add => TimeoutOccurred += value;
        remove => TimeoutOccurred -= value;
    }
    public bool RetransmitRequests {
        get { return retransmitRequests; }
        set { retransmitRequests = value; }
    }
    public TimeSpan IdleRetransmitInterval {
        get => idleRetransmitInterval;
        set => idleRetransmitInterval = value;
    }
    public TimeSpan ActiveRetransmitInterval {
        get => activeRetransmitInterval;
        set => activeRetransmitInterval = value;
    }
    public TimeSpan ActiveThreshold {
        get => activeThreshold;
        set => activeThreshold = value;
    }

    public ExchangeManager() {
        Random random = new Random();
        // Random starting points: exchange ids below 64535, and a non-negative message counter.
        ExchangeIdCounter = (ushort)random.Next(64535);
        MessageCounter = random.Next(int.MaxValue);
    }

    public void NotePeerActivity() {
        System.Threading.Interlocked.Exchange(ref LastActivityTicks, DateTime.UtcNow.Ticks);
    }

    /// <summary>
    /// Generates retry times based on network activity and instance settings.
    /// </summary>
    internal TimeSpan[] ComputeRetransmitDelays() {
        long lastActivityTicks = System.Threading.Interlocked.Read(ref LastActivityTicks);
        // Active means a frame arrived less than ActiveThreshold ago (4000 ms by default).
        bool isActive = lastActivityTicks != 0 && (DateTime.UtcNow.Ticks - lastActivityTicks) < ActiveThreshold.Ticks;

        TimeSpan effectiveRetransmit = isActive ? ActiveRetransmitInterval : IdleRetransmitInterval;

        if (effectiveRetransmit > MaxRetransmitDelay)
            effectiveRetransmit = MaxRetransmitDelay;

        // Four delays give Exchange.RetransmitAsync up to four resends.
        var retryTimes = new TimeSpan[4];
        // The shared Random is not thread-safe, so concurrent callers take turns on it.
        lock (jitterRandom) {
            for (int i = 0; i < retryTimes.Length; i++) {
                // Multipliers run 1, 1, 1.6, 2.56, each scaled by 1.1 and a jitter in [1.0, 1.25).
                // Example, active 300 ms without jitter: 330, 330, 528, 844.8 ms.
                double backoffMultiplier = Math.Pow(1.6, Math.Max(0, i - 1));
                double jitter = 1.0 + (jitterRandom.NextDouble() * 0.25);
                retryTimes[i] = TimeSpan.FromMilliseconds(effectiveRetransmit.TotalMilliseconds * 1.1 * backoffMultiplier * jitter);
            }
        }

        return retryTimes;
    }

    /// <summary>
    /// Takes a fresh id, forwards this exchange's timeout to OnExchangeTimeout and seeds it with
    /// the shared counter. If the id is still taken after wraparound, TryAdd keeps the old entry
    /// and the returned exchange gets no routed frames.
    /// </summary>
    public Exchange CreateExchange(IConnection connection) {
        var exchangeId = GetNextExchangeId();
        var exchange = new Exchange(connection, exchangeId, this, isInitiator: true);
        Listen(connection);
        exchange.OnTimeoutOccurred += NotifyTimeout;
        exchange.MessageCounter = MessageCounter;
        ExchangeList.TryAdd(exchangeId, exchange);
        return exchange;
    }

    /// <summary>
    /// Reuses the id last handed out by CreateExchange, or the random start, without advancing it;
    /// as a non-initiator it never retransmits, and its timeout is not forwarded.
    /// </summary>
    public Exchange RestartExchange(IConnection connection) {
        var exchangeId = ExchangeIdCounter;
        var exchange = new Exchange(connection, exchangeId, this, isInitiator: false);
        Listen(connection);
        exchange.MessageCounter = MessageCounter;
        ExchangeList.TryAdd(exchangeId, exchange);
        return exchange;
    }

    /// <summary>
    /// Joins an existing exchange initiated by a remote node.
    /// </summary>
    public Exchange JoinExchange(IConnection connection, ushort exchangeId) {
        // Uses the peer's id as given; if that id is already registered, the existing exchange
        // keeps receiving the frames.
        var exchange = new Exchange(connection, exchangeId, this, isInitiator: false);
        Listen(connection);
        exchange.MessageCounter = MessageCounter;
        ExchangeList.TryAdd(exchangeId, exchange);
        return exchange;
    }

    /// <summary>
    /// Hands each message that the connection receives to HandleIncomingFrame.
    /// </summary>
    private void Listen(IConnection connection) {
        if (Connections.TryAdd(connection, true)) connection.DataReceived += OnDataReceived;
    }

    /// <summary>
    /// Errors from parsing or routing are logged here so they don't reach the code raising
    /// DataReceived; the returned flag is discarded.
    /// </summary>
    private void OnDataReceived(object sender, DataReceivedEventArgs e) {
        try {
            HandleIncomingFrame(e.Data);
        } catch (Exception ex) {
            Logger.Warning("ExchangeManager", "OnDataReceived", "Received message not handled: {0}", ex.Message);
        }
    }

    public void RemoveExchange(ushort exchangeId) {
        ExchangeList.TryRemove(exchangeId, out _);
    }

    /// <summary>
    /// Handles duplicate secure frames before they reach the exchange.
    /// Returns true when the frame is a duplicate and should be dropped.
    /// </summary>
    public bool HandleIncomingFrame(byte[] frame) {
        NotePeerActivity();

        // Secured frames go to the exchange with the id CreateExchange handed out last, because
        // their exchange id isn't read here.
        var exchangeId = ExchangeIdCounter;
        // An unsecured frame names its exchange; a secured one holds it in its encrypted payload.
        var message = new MessageFrame(frame);
        if (BitConverter.ToUInt16(message.SessionId, 0) == 0) {
            message.Payload.DecodePayload(message.Payload.FullPayloadBytes);
            exchangeId = BitConverter.ToUInt16(message.Payload.ExchangeId, 0);
        }
        // Packs the 16-bit session id above the 32-bit counter, so session 1, counter 5 gives
        // 0x0000000100000005; unsecured frames are filtered too, under session 0.
        ulong frameKey = GetFrameKey(message);
        if (!TryMarkIncomingFrame(frameKey, out int firstSeenTick)) {
            // TickCount is a wrapping int, and this subtraction stays correct across the wrap.
            int ageMs = Environment.TickCount - firstSeenTick;
            // A copy within 100 ms of the first arrival is only logged; an older one has its
            // registered acknowledgement resent. Neither reaches an exchange.
            if (ageMs < 100) {
                Logger.Debug("ExchangeManager", "DuplicateFrame", $"Duplicate secure frame 0x{(frameKey >> 32):X8}/{(uint)frameKey} before session state update");
                return true;
            }

            Logger.Info("ExchangeManager", "DuplicateFrame", $"Late duplicate secure frame 0x{(frameKey >> 32):X8}/{(uint)frameKey} on exchange {exchangeId}, firing ser1 if any");
            ResendAckForFrame(frameKey);
            return true;
        }

        // Returns the exchange's own result, so true can also mean an accepted frame, not only a
        // duplicate.
        if (ExchangeList.TryGetValue(exchangeId, out Exchange value)) {
            return value.HandleResponse(frame);
        }

        Logger.Debug("ExchangeManager", "HandleIncomingFrame", $"Exchange not found: {exchangeId}");
        return false;
    }

    /// <summary>
    /// Registers a callback that resends the acknowledgement when a late duplicate of the given (sessionId, counter) frame arrives.
    /// </summary>
    public void RegisterAck(ushort sessionId, uint messageCounter, Action resendAck) {
        // Null callbacks are ignored; registering the same session and counter again replaces the
        // earlier callback.
        if (resendAck == null) return;
        ulong key = FrameKeyOf((uint)sessionId, messageCounter);
        PendingAcknowledgements[key] = resendAck;
    }

    private static ulong GetFrameKey(MessageFrame fullFrame) {
        return FrameKeyOf(BitConverter.ToUInt16(fullFrame.SessionId, 0), BitConverter.ToUInt32(fullFrame.MessageCounter, 0));
    }

    private static ulong FrameKeyOf(uint sessionId, uint messageCounter) => ((ulong)sessionId << 32) | messageCounter;

    private bool TryMarkIncomingFrame(ulong frameKey, out int firstSeenTick) {
        // On a repeat, the stored first-arrival tick replaces the current one in the out value.
        firstSeenTick = Environment.TickCount;
        if (!IncomingFrames.TryAdd(frameKey, firstSeenTick)) {
            IncomingFrames.TryGetValue(frameKey, out firstSeenTick);
            return false;
        }

        IncomingFrameOrder.Enqueue(frameKey);
        // Evicts the oldest keys beyond 64 together with their callbacks; an evicted frame that
        // arrives again is treated as new and delivered.
        while (IncomingFrameOrder.Count > 64 && IncomingFrameOrder.TryDequeue(out var oldFrameKey)) {
            IncomingFrames.TryRemove(oldFrameKey, out _);
            PendingAcknowledgements.TryRemove(oldFrameKey, out _);
        }

        return true;
    }

    private void ResendAckForFrame(ulong frameKey) {
        if (!PendingAcknowledgements.TryGetValue(frameKey, out Action resendAck)) {
            Logger.Debug("ExchangeManager", "DuplicateFrame", $"No ack callback registered for frame 0x{(frameKey >> 32):X8}/{(uint)frameKey}; remote may need to time out and retransmit");
            return;
        }

        // A failing callback is logged, and the duplicate is still dropped.
        try {
            resendAck();
        } catch (Exception ex) {
            Logger.Warning("ExchangeManager", "DuplicateFrame", $"ack resend failed for frame 0x{(frameKey >> 32):X8}/{(uint)frameKey}: {ex.Message}");
        }
    }

    /// <summary>
    /// Routes an already parsed frame without duplicate filtering; its payload must already hold
    /// the exchange id.
    /// </summary>
    public bool HandleIncomingFrame(MessageFrame frame) {
        NotePeerActivity();

        var exchangeId = BitConverter.ToUInt16(frame.Payload.ExchangeId, 0);

        if (ExchangeList.TryGetValue(exchangeId, out Exchange exchange)) {
            return exchange.HandleResponse(frame);
        }

        Logger.Debug("ExchangeManager", "HandleIncomingFrame", $"Exchange not found: {exchangeId}");
        return false;
    }

    public bool HasExchange(ushort exchangeId) {
        return ExchangeList.ContainsKey(exchangeId);
    }

    public int GetActiveExchangeCount() {
        return ExchangeList.Count;
    }

    public void Dispose() {
        if (Disposed) return;

        // ConcurrentDictionary.Values is a snapshot, so each exchange removing itself through
        // Complete leaves this loop intact.
        foreach (var exchange in ExchangeList.Values) exchange.Dispose();
        foreach (var connection in Connections.Keys) connection.DataReceived -= OnDataReceived;
        Connections.Clear();
        ExchangeList.Clear();
        IncomingFrames.Clear();
        PendingAcknowledgements.Clear();
        Disposed = true;
    }

    private ushort GetNextExchangeId() {
        // Pre-increments under a lock; the ushort wraps from 65535 to 0.
        lock (LockObject) return ++ExchangeIdCounter;
    }

    public uint GetNextMessageCounter() {
        // Returns the value before the increment; CreateExchange and the exchanges' counters read
        // this shared value.
        return (uint)MessageCounter++;
    }

    public void SetMessageCounter(int counter) {
        this.MessageCounter = counter;
    }
    private void NotifyTimeout() {
        TimeoutOccurred?.Invoke();
    }
}
