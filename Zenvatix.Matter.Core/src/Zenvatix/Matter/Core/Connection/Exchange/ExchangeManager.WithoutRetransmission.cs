/*
 * Owns the live Exchange objects, keyed by a 16-bit exchange ID, and routes each received frame to
 * one of them. An incoming frame is first checked against a 64-entry window of recent
 * session/counter keys. A repeat within 100 ms is dropped, and a later repeat triggers the
 * acknowledgement registered through RegisterAck. Exchanges share the manager's message counter
 * and remove themselves through RemoveExchange when they complete. Only exchanges from
 * CreateExchange have their timeouts forwarded as OnExchangeTimeout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Zenvatix.Matter.Shared;
using Zenvatix.Matter.Core.Utilities.MessageFrames; // For parsing response frames

namespace Zenvatix.Matter.Core.Connection.Exchange
{
    /// <summary>
    /// Manages Matter message exchanges over a connection.
    /// Handles exchange ID allocation, request/response correlation, and timeouts.
    /// </summary>
    public class ExchangeManager : IDisposable
    {
        /// <summary>
        /// Filled by the Create/Restart/Join methods and emptied through each exchange's Complete.
        /// </summary>
        private readonly ConcurrentDictionary<ushort, Exchange> _activeExchanges = new ConcurrentDictionary<ushort, Exchange>();
        /// <summary>
        /// The last ID handed out by CreateExchange. RestartExchange reuses it, and
        /// HandleIncomingFrame routes secured frames to it.
        /// </summary>
        private ushort _nextExchangeId;
        private readonly object _idLock = new object();
        private bool _isDisposed = false;

        private int _messageCounter;
        /// <summary>
        /// Holds the first-seen Environment.TickCount per message key. The queue below fixes the
        /// order in which keys are evicted.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, int> _recentMessages = new ConcurrentDictionary<ulong, int>();
        private readonly ConcurrentQueue<ulong> _recentMessageKeys = new ConcurrentQueue<ulong>();
        /// <summary>
        /// Resend actions by message key. An entry is dropped when its key leaves the recent
        /// window.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, Action> _pendingAcks = new ConcurrentDictionary<ulong, Action>();

        public event Action? OnExchangeTimeout;
        public ExchangeManager()
        {
            Random random = new Random();
            // Starts in 0..64534, leaving at least 1000 IDs before the ushort wraps to 0.
            _nextExchangeId = (ushort)random.Next(0xFFFF - 1000);
            // Random start in 0..int.MaxValue-1, copied into each new exchange.
            _messageCounter = random.Next(int.MaxValue);
        }


        /// <summary>
        /// Creates a new message exchange over the specified connection.
        /// The caller is responsible for calling Complete() or Dispose() on the returned Exchange object.
        /// </summary>
        /// <param name="connection">The connection to use for this exchange.</param>
        /// <returns>A new Exchange object.</returns>
        public Exchange CreateExchange(Pase.Connection.Transport.IConnection connection)
        {
            // The new Exchange starts its timeout timer as soon as it is constructed.
            ushort exchangeId = GetNextId();
            var exchange = new Exchange(connection, exchangeId, this);

            exchange.OnTimeoutOccurred += ExchangeTimeout;
            exchange.MessageCounter = _messageCounter;
            // If the ID is already registered (possible after the ushort wraps), TryAdd keeps the
            // existing entry and the new exchange is returned without being tracked.
            _activeExchanges.TryAdd(exchangeId, exchange);
            return exchange;
        }

        public Exchange RestartExchange(Pase.Connection.Transport.IConnection connection)
        {
            // Reuses the last allocated ID without advancing it. Unlike CreateExchange, it does
            // not subscribe to the timeout event.
            ushort exchangeId = _nextExchangeId;
            var exchange = new Exchange(connection, exchangeId, this);

            exchange.MessageCounter = _messageCounter;
            _activeExchanges.TryAdd(exchangeId, exchange);
            return exchange;
        }

        public Exchange JoinExchange(Pase.Connection.Transport.IConnection connection, ushort exchangeId)
        {
            // Takes the ID from the caller. The same TryAdd rule applies if that ID is already in
            // use.
            var exchange = new Exchange(connection, exchangeId, this);

            exchange.MessageCounter = _messageCounter;
            _activeExchanges.TryAdd(exchangeId, exchange);
            return exchange;
        }


        // Called by Exchange object when it completes or times out
        public void RemoveExchange(ushort exchangeId)
        {
            _activeExchanges.TryRemove(exchangeId, out _);
        }

        /// <summary>
        /// Handles an incoming transport frame, filtering retransmitted and duplicate frames and
        /// dispatching an unsecured frame to the exchange it names, and a secured one (whose exchange
        /// ID is encrypted) to the active exchange with the most recently allocated exchange ID.
        /// </summary>
        /// <param name="frame">The raw received transport frame bytes.</param>
        /// <returns>True if the frame was handled, false otherwise.</returns>
        public bool HandleIncomingFrame(byte[] frame)
        {
            // Secured frames keep this default, because only a session-0 frame has its exchange ID
            // read from the decoded payload.
            ushort id = _nextExchangeId;
            MessageFrame message = new MessageFrame(frame);
            if (BitConverter.ToUInt16(message.SessionId, 0) == 0)
            {
                message.Payload.DecodePayload(message.Payload.FullPayloadBytes);
                id = BitConverter.ToUInt16(message.Payload.ExchangeId, 0);
            }
            // Example: session 0x0012 and counter 5 give 0x0000001200000005, logged as 18.5.
            ulong key = GetMessageKey(frame);

            int timestamp;
            if (!TryStartExchange(key, out timestamp))
            {
                // The timestamp is the first sighting. Within 100 ms the repeat is dropped
                // silently; after that it is treated as a duplicate and the registered ack is
                // resent. Both cases return true and never reach an exchange.
                if (Environment.TickCount - timestamp < 100)
                {
                    Logger.Debug("ExchangeManager", "HandleIncomingFrame", $"[{key >> 32}.{(uint)key}] Frame: RETRANSMIT (Resetting backoff)");
                    return true;
                }
                Logger.Info("ExchangeManager", "HandleIncomingFrame", $"[{key >> 32}.{(uint)key}] Frame: {id}: DUPLICATE");
                InvokeAck(key);
                return true;
            }

            if (_activeExchanges.TryGetValue(id, out Exchange? exchange))
            {
                // An unsecured frame must also carry an opcode the exchange expects; otherwise
                // this returns false.
                return exchange.HandleResponse(frame);
            }
            Logger.Debug("ExchangeManager", "HandleIncomingFrame", $"Frame: {id}: No active exchange for frame");
            return false;
        }

        public void RegisterAck(ushort sessionId, uint messageCounter, Action resendAck)
        {
            if (resendAck == null)
            {
                return;
            }
            // Overwrites any action already registered for this session/counter pair.
            _pendingAcks[GetMessageKey(sessionId, messageCounter)] = resendAck;
        }

        private static ulong GetMessageKey(byte[] frame)
        {
            MessageFrame messageFrame = new MessageFrame(frame);
            return GetMessageKey(BitConverter.ToUInt16(messageFrame.SessionId, 0), BitConverter.ToUInt32(messageFrame.MessageCounter, 0));
        }

        private static ulong GetMessageKey(ushort sessionId, uint counter)
        {
            // The session ID fills the high 32 bits and the counter the low 32, so distinct pairs
            // never collide.
            return (ulong)sessionId << 32 | counter;
        }

        private bool TryStartExchange(ulong key, out int timestamp)
        {
            // On a new key this records the current time. On a repeat it is replaced by the stored
            // first-seen time.
            timestamp = Environment.TickCount;
            if (!_recentMessages.TryAdd(key, timestamp))
            {
                _recentMessages.TryGetValue(key, out timestamp);
                return false;
            }
            _recentMessageKeys.Enqueue(key);
            // Bounds the window at 64 keys, evicting the oldest first. An evicted key counts as
            // new again if it reappears, and its pending ack is dropped with it.
            while (_recentMessageKeys.Count > 64 && _recentMessageKeys.TryDequeue(out var item))
            {
                    _recentMessages.TryRemove(item, out _);
                    _pendingAcks.TryRemove(item, out _);
            }
            return true;
        }

        private void InvokeAck(ulong key)
        {
            if (!_pendingAcks.TryGetValue(key, out var action))
            {
                Logger.Debug("ExchangeManager", "InvokeAck", $"[{key >> 32}.{(uint)key}] No ack to resend.");
                return;
            }
            try
            {
                // The action stays registered whether it runs or fails, so each later duplicate
                // resends it again.
                action();
            }
            catch (Exception ex)
            {
                Logger.Warning("ExchangeManager", "InvokeAck", $"[{key >> 32}.{(uint)key}] Failed to resend ack: {ex.Message}");
            }
        }

        public bool HandleIncomingFrame(MessageFrame frame)
        {
            // Reads the exchange ID straight from the payload and skips the duplicate window,
            // unlike the byte[] overload. Exchange.HandleResponse(MessageFrame) returns false, so
            // this method returns false in every case.
            ushort exchangeId = BitConverter.ToUInt16(frame.Payload.ExchangeId, 0);

            if (_activeExchanges.TryGetValue(exchangeId, out Exchange? exchange))
            {
                return exchange.HandleResponse(frame);
            }
            Logger.Debug("ExchangeManager", "HandleIncomingFrame", $"Exchange: {exchangeId}: No active exchange for frame");
            return false;
        }

        public bool HasExchange(ushort exchangeId) => _activeExchanges.ContainsKey(exchangeId);
        public int GetActiveExchangeCount() => _activeExchanges.Count;

        public void Dispose()
        {
            if (_isDisposed) return;

            // Each Dispose calls Complete, which removes the entry during this loop.
            // ConcurrentDictionary enumeration tolerates that change.
            foreach (var ex in _activeExchanges.Values)
            {
                ex.Dispose(); // This will try to remove itself, but we are clearing the dict anyway
            }
            _activeExchanges.Clear();
            _recentMessages.Clear();
            _pendingAcks.Clear();
            _isDisposed = true;
        }

        private ushort GetNextId()
        {
            lock (_idLock)
            {
                // Pre-increments under the lock, so concurrent callers get distinct IDs. 65535
                // wraps to 0.
                return _nextExchangeId = (ushort)(_nextExchangeId + 1);
            }
        }

        public uint GetNextMessageCounter()
        {
            // Returns the current value, then advances it. On int overflow the value wraps to
            // negative numbers, which the uint cast shows as large values.
            return (uint)_messageCounter++;
        }
        public void SetMessageCounter(int counter)
        {
            // Called by Exchange.ChangeMessageCounter. Exchanges created afterwards copy this
            // value.
            _messageCounter = counter;
        }
        private void ExchangeTimeout()
        {
            // Invoked from the exchange's timer callback, so handlers run on a thread-pool thread.
            OnExchangeTimeout?.Invoke();
        }
    }
}
