/*
 * Runs a BTP link over a BLE peripheral. OpenAsync performs the handshake: it writes a request,
 * subscribes either before or after that write, and waits for the first indication. From the
 * response it sets the fragment size and the window. After that, each indication goes to
 * HandlePacket, which applies acks, checks sequence numbers, reassembles messages and raises
 * messageReceived. SendAsync and standalone acks share sendLock and take windowSlots, so at most
 * one window of packets is unacknowledged. Two one-shot timers bound the delay before this side
 * sends an ack and how long it waits for the peer's ack. State under syncRoot covers sequence, ack
 * and connection status.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Zenvatix.Matter.Core.Ble;
using Zenvatix.Matter.Core.Pase.Connection.Transport.Btp;
using Zenvatix.Matter.Shared;
using Timer = System.Timers.Timer;
namespace midaLio;
internal sealed class BtpTransport : IDisposable
{
	private readonly IBlePeripheral peripheral;

	private readonly BtpReassembler reassembler = new BtpReassembler();

	private readonly object syncRoot = new object();

	private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

	/// <summary>
	/// Holds one count per packet that may still be sent before the peer acks. It is created in
	/// OpenAsync, so sending before a successful open fails on null.
	/// </summary>
	private SemaphoreSlim windowSlots;

	private Timer ackTimer;

	private Timer ackReceivedTimer;

	private TaskCompletionSource<byte[]> handshakeResponse;

	private byte nextSendSequence;

	private byte lastReceivedSequence;

	/// <summary>
	/// Before the first received packet, any sequence number is accepted.
	/// </summary>
	private bool hasReceived;

	private byte lastAckedSequence;

	/// <summary>
	/// Until the first ack arrives, every packet sent so far counts as in flight.
	/// </summary>
	private bool hasAcked;

	/// <summary>
	/// Sequence number of the newest received data packet that has not been acked yet. The ack
	/// rides on the next segment sent or goes out as a standalone ack.
	/// </summary>
	private byte? pendingAck;

	/// <summary>
	/// Counts how many more peer packets can arrive before this side must ack. TakePendingAck
	/// resets it to the full window.
	/// </summary>
	private int receiveWindowRemaining;

	private bool connected;

	private bool disposed;

	private EventHandler<BytesEventArgs> messageReceived;

	private EventHandler<FailureEventArgs> closed;

	private int fragmentSize;

	private byte windowSize;

	/// <summary>
	/// When null, OpenAsync uses the peripheral's own SubscribeBeforeFirstWrite setting.
	/// </summary>
	private bool? subscribeBeforeFirstWrite;

	internal BtpTransport(IBlePeripheral blePeripheral)
	{
		peripheral = blePeripheral ?? throw new ArgumentNullException(midaLio.f.lo("ᆘ"));
	}

	internal void AddMessageReceivedHandler(EventHandler<BytesEventArgs> handler)
	{
		// Retries the compare-exchange until no concurrent add or remove changed the delegate in
		// between, so a concurrent change is not lost.
		EventHandler<BytesEventArgs> eventHandler = this.messageReceived;
		EventHandler<BytesEventArgs> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<BytesEventArgs> value = (EventHandler<BytesEventArgs>)Delegate.Combine(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref this.messageReceived, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	internal void RemoveMessageReceivedHandler(EventHandler<BytesEventArgs> handler)
	{
		EventHandler<BytesEventArgs> eventHandler = this.messageReceived;
		EventHandler<BytesEventArgs> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<BytesEventArgs> value = (EventHandler<BytesEventArgs>)Delegate.Remove(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref this.messageReceived, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	internal void AddClosedHandler(EventHandler<FailureEventArgs> handler)
	{
		EventHandler<FailureEventArgs> eventHandler = closed;
		EventHandler<FailureEventArgs> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<FailureEventArgs> value = (EventHandler<FailureEventArgs>)Delegate.Combine(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref closed, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	internal void RemoveClosedHandler(EventHandler<FailureEventArgs> handler)
	{
		EventHandler<FailureEventArgs> eventHandler = closed;
		EventHandler<FailureEventArgs> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<FailureEventArgs> value = (EventHandler<FailureEventArgs>)Delegate.Remove(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref closed, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	internal bool IsConnected()
	{
		lock (syncRoot)
		{
			return connected;
		}
	}

	internal int GetFragmentSize()
	{
		return fragmentSize;
	}

	private void SetFragmentSize(int value)
	{
		fragmentSize = value;
	}

	internal byte GetWindowSize()
	{
		return windowSize;
	}

	private void SetWindowSize(byte value)
	{
		windowSize = value;
	}

	internal bool? GetSubscribeBeforeFirstWrite()
	{
		return subscribeBeforeFirstWrite;
	}

	internal void SetSubscribeBeforeFirstWrite(bool? value)
	{
		subscribeBeforeFirstWrite = value;
	}

	internal async Task OpenAsync(int timeout)
	{
		ThrowIfDisposed();
		peripheral.IndicationReceived += OnIndicationReceived;
		peripheral.Disconnected += OnDisconnected;
		await peripheral.OpenAsync(timeout).ConfigureAwait(continueOnCapturedContext: false);
		// Created before the subscribe and the write, so the first indication reaches this
		// completion source and not HandlePacket.
		handshakeResponse = new TaskCompletionSource<byte[]>();
		ushort mtu = (ushort)peripheral.AttributeMtu;
		byte[] handshakeRequest = BtpFrame.BuildHandshakeRequest(mtu, 6);
		bool subscribeFirst = this.GetSubscribeBeforeFirstWrite() ?? peripheral.SubscribeBeforeFirstWrite;
		if (subscribeFirst)
		{
			await peripheral.SubscribeAsync(timeout).ConfigureAwait(continueOnCapturedContext: false);
		}
		Logger.Info(midaLio.f.lo("ᆙ"), midaLio.f.lo("ᆚ"), string.Format(midaLio.f.lo("ᆛ"), mtu, (byte)6) + string.Format(midaLio.f.lo("ᆜ"), System.BitConverter.ToString(handshakeRequest), subscribeFirst));
		await peripheral.WriteAsync(handshakeRequest).ConfigureAwait(continueOnCapturedContext: false);
		if (!subscribeFirst)
		{
			await peripheral.SubscribeAsync(timeout).ConfigureAwait(continueOnCapturedContext: false);
		}
		Task<byte[]> task = handshakeResponse.Task;
		// On timeout the handshake task is left incomplete and a BtpException is thrown.
		if (await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(continueOnCapturedContext: false) != task)
		{
			throw new BtpException(string.Format(midaLio.f.lo("ᆟ"), timeout));
		}
		BtpHandshakeResponse response = BtpFrame.ParseHandshakeResponse(await task.ConfigureAwait(continueOnCapturedContext: false));
		// BLE ATT reserves 3 bytes of each write or indication. For example, an MTU of 247 caps
		// fragments at 244 bytes, even if the peer offers more.
		int maxPayload = peripheral.AttributeMtu - 3;
		int negotiatedFragmentSize = Math.Min(response.GetSegmentSize(), maxPayload);
		byte negotiatedWindowSize = Math.Min(response.GetWindowSize(), (byte)6);
		lock (syncRoot)
		{
			SetFragmentSize(negotiatedFragmentSize);
			SetWindowSize(negotiatedWindowSize);
			windowSlots = new SemaphoreSlim(negotiatedWindowSize, negotiatedWindowSize);
			receiveWindowRemaining = negotiatedWindowSize;
			handshakeResponse = null;
			connected = true;
		}
		// On a fresh transport nextSendSequence is 0, so nothing is in flight and no timer starts
		// here.
		StartAckReceivedTimer(restart: false);
		Logger.Info(midaLio.f.lo("ᆠ"), midaLio.f.lo("ᆡ"), string.Format(midaLio.f.lo("ᆢ"), response, negotiatedFragmentSize) + string.Format(midaLio.f.lo("ᆤ"), negotiatedFragmentSize - BtpPacket.ComputeHeaderLength(false, false)));
	}

	private void OnIndicationReceived(object sender, BleDataReceivedEventArgs e)
	{
		try
		{
			TaskCompletionSource<byte[]> taskCompletionSource;
			// A non-null handshakeResponse means the handshake has not finished, so this
			// indication is the handshake response and not a BTP packet.
			lock (syncRoot)
			{
				taskCompletionSource = handshakeResponse;
			}
			if (taskCompletionSource != null)
			{
				taskCompletionSource.TrySetResult(e.Data);
			}
			else
			{
				HandlePacket(e.Data);
			}
		}
		catch (Exception ex)
		{
			Logger.Error(midaLio.f.lo("ᆦ"), midaLio.f.lo("ᆧ"), string.Format(midaLio.f.lo("ᆨ"), ex));
			// Any parse, sequence or ack error ends the connection.
			Fail(ex);
		}
	}

	private void HandlePacket(byte[] data)
	{
		BtpPacket packet = BtpPacket.Parse(data);
		int released = 0;
		bool ackNow = false;
		byte[] message = null;
		lock (syncRoot)
		{
			if (!connected)
			{
				// Packets that arrive after Fail or CloseAsync are dropped.
				return;
			}
			if (packet.IsAcknowledgement())
			{
				released = ProcessAck(packet.GetAckNumber().Value);
			}
			// Every packet, standalone acks included, uses a sequence number and must follow the
			// previous one.
			CheckSequence(packet.GetSequenceNumber());
			lastReceivedSequence = packet.GetSequenceNumber();
			hasReceived = true;
			if (!packet.IsStandaloneAck())
			{
				pendingAck = packet.GetSequenceNumber();
				receiveWindowRemaining--;
				// With a window of 6, the fifth data packet without an ack leaves 1 and forces an
				// immediate ack.
				ackNow = receiveWindowRemaining <= 1;
			}
		}
		if (released > 0)
		{
			// Slots are released outside syncRoot, and messageReceived is raised outside it too.
			windowSlots.Release(released);
		}
		if (!packet.IsStandaloneAck())
		{
			message = reassembler.ProcessSegment(packet);
		}
		if (message != null)
		{
			this.messageReceived?.Invoke(this, new BytesEventArgs(message));
		}
		if (ackNow)
		{
			ScheduleStandaloneAck();
		}
		else
		{
			// Only starts a timer when none is running, so later packets do not push back the 2.5
			// s deadline.
			StartAckTimer();
		}
	}

	private int ProcessAck(byte ackNumber)
	{
		int inFlight = this.InFlightCount();
		if (inFlight == 0)
		{
			throw new BtpException(string.Format(midaLio.f.lo("ᆩ"), ackNumber));
		}
		// Before the first ack, inFlight equals nextSendSequence, so this works out to 255, one
		// before sequence 0.
		byte lastAcked = ((!hasAcked) ? ((byte)(nextSendSequence - inFlight - 1)) : lastAckedSequence);
		// Byte arithmetic wraps modulo 256. For example, after sending 0, 1 and 2, an ack of 1
		// gives (1 - 255) & 0xFF = 2, which frees two slots.
		int acked = (byte)(ackNumber - lastAcked);
		if (acked <= 0 || acked > inFlight)
		{
			throw new BtpException(string.Format(midaLio.f.lo("ᆪ"), ackNumber, lastAcked, inFlight));
		}
		lastAckedSequence = ackNumber;
		hasAcked = true;
		if (this.InFlightCount() == 0)
		{
			// Caller HandlePacket already holds syncRoot, as StopAckReceivedTimer requires.
			StopAckReceivedTimer();
		}
		return acked;
	}

	private int InFlightCount()
	{
		if (!hasAcked)
		{
			return nextSendSequence;
		}
		// For example, lastAcked 4 and nextSend 7 give 2, namely packets 5 and 6. Wrapping keeps
		// the result right across 255→0.
		return (byte)(nextSendSequence - lastAckedSequence - 1);
	}

	private void CheckSequence(byte sequence)
	{
		if (hasReceived)
		{
			// Wraps so that 0 follows 255.
			byte expected = (byte)(lastReceivedSequence + 1);
			if (sequence != expected)
			{
				throw new BtpException(string.Format(midaLio.f.lo("ᆫ"), expected, sequence));
			}
		}
	}

	/// <summary>
	/// Callers hold syncRoot. Handing out the pending ack gives the peer back a full receive
	/// window.
	/// </summary>
	private byte? TakePendingAck()
	{
		byte? result = pendingAck;
		if (result.HasValue)
		{
			pendingAck = null;
			receiveWindowRemaining = this.GetWindowSize();
		}
		return result;
	}

	private async Task SendStandaloneAckAsync()
	{
		byte sequence;
		byte? ack;
		await sendLock.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			lock (syncRoot)
			{
				// A SendAsync that held sendLock first may already have carried the ack on a
				// segment. In that case nothing is sent.
				if (!connected || !pendingAck.HasValue)
				{
					return;
				}
			}
			// A standalone ack uses a sequence number, so like a data segment it needs a window
			// slot and stays in flight until the peer acks it.
			await windowSlots.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
			lock (syncRoot)
			{
				ack = TakePendingAck();
				sequence = nextSendSequence;
				nextSendSequence = (byte)(nextSendSequence + 1);
			}
			BtpPacket packet = new BtpPacket(BtpControlFlags.Acknowledgement, sequence, ack, 0, null);
			await peripheral.WriteAsync(packet.ToBytes()).ConfigureAwait(continueOnCapturedContext: false);
			StopAckTimer();
			StartAckReceivedTimer(restart: true);
			Logger.Debug(midaLio.f.lo("ᆸ"), midaLio.f.lo("ᆹ"), string.Format(midaLio.f.lo("ᆺ"), ack.Value));
		}
		finally
		{
			sendLock.Release();
		}
	}

	private void ScheduleStandaloneAck()
	{
		// Runs on the thread pool so the indication or timer thread is not blocked on sendLock or
		// the window. Errors are handled in RunStandaloneAckAsync.
		Task.Run(RunStandaloneAckAsync);
	}

	private void StartAckTimer()
	{
		lock (syncRoot)
		{
			if (connected && ackTimer == null)
			{
				ackTimer = new Timer(2500.0)
				{
					AutoReset = false
				};
				ackTimer.Elapsed += OnAckTimerElapsed;
				ackTimer.Start();
			}
		}
	}

	private void StopAckTimer()
	{
		lock (syncRoot)
		{
			if (ackTimer != null)
			{
				ackTimer.Stop();
				ackTimer.Dispose();
				ackTimer = null;
			}
		}
	}

	private void StartAckReceivedTimer(bool restart)
	{
		lock (syncRoot)
		{
			if (!connected)
			{
				return;
			}
			if (ackReceivedTimer != null)
			{
				// restart=false keeps a running deadline. Writes pass true, so each write restarts
				// the 15 s wait.
				if (!restart)
				{
					return;
				}
				ackReceivedTimer.Stop();
				ackReceivedTimer.Dispose();
				ackReceivedTimer = null;
			}
			// The timer exists only while packets await the peer's ack.
			if (InFlightCount() != 0)
			{
				ackReceivedTimer = new Timer(15000.0)
				{
					AutoReset = false
				};
				ackReceivedTimer.Elapsed += OnAckReceivedTimeout;
				ackReceivedTimer.Start();
			}
		}
	}

	private void StopAckReceivedTimer()
	{
		// Takes no lock itself; every caller already holds syncRoot.
		if (ackReceivedTimer != null)
		{
			ackReceivedTimer.Stop();
			ackReceivedTimer.Dispose();
			ackReceivedTimer = null;
		}
	}

	private void OnDisconnected(object sender, BleDisconnectedEventArgs e)
	{
		lock (syncRoot)
		{
			connected = false;
		}
		// Raises closed on each disconnect, without Fail's check for an earlier close. The flag is
		// true when the peer's disconnect was not expected.
		closed?.Invoke(this, new FailureEventArgs(new BtpException(midaLio.f.lo("ᆯ") + e.Reason), !e.Expected));
	}

	private void Fail(Exception error)
	{
		lock (syncRoot)
		{
			// Only the first failure while connected raises closed.
			if (!connected)
			{
				return;
			}
			connected = false;
		}
		reassembler.Reset();
		closed?.Invoke(this, new FailureEventArgs(error, true));
	}

	internal async Task SendAsync(byte[] message)
	{
		ThrowIfDisposed();
		if (message == null)
		{
			throw new ArgumentNullException(midaLio.f.lo("ᆰ"));
		}
		if (!this.IsConnected())
		{
			throw new BtpException(midaLio.f.lo("ᆱ"));
		}
		// Serializes whole messages, so segments of different messages do not interleave and
		// sequence numbers go out in write order.
		await sendLock.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			BtpSegmenter fragmenter = new BtpSegmenter(message, GetFragmentSize());
			int count = 0;
			while (fragmenter.HasMore())
			{
				// Blocks while the window is full, until ProcessAck releases slots.
				await windowSlots.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
				byte sequence;
				byte? ack;
				lock (syncRoot)
				{
					sequence = nextSendSequence;
					nextSendSequence = (byte)(nextSendSequence + 1);
					ack = TakePendingAck();
				}
				BtpPacket packet = fragmenter.NextSegment(sequence, ack);
				await peripheral.WriteAsync(packet.ToBytes()).ConfigureAwait(continueOnCapturedContext: false);
				count++;
				if (ack.HasValue)
				{
					// The piggybacked ack makes the pending standalone-ack timer unnecessary.
					StopAckTimer();
				}
				StartAckReceivedTimer(restart: true);
			}
			Logger.Debug(midaLio.f.lo("ᆲ"), midaLio.f.lo("ᆳ"), string.Format(midaLio.f.lo("ᆴ"), message.Length, count));
		}
		finally
		{
			sendLock.Release();
		}
	}

	internal async Task CloseAsync()
	{
		lock (syncRoot)
		{
			// Cleared first, so HandlePacket drops late packets and neither timer can be
			// restarted. CloseAsync does not raise closed.
			connected = false;
		}
		StopAckTimer();
		lock (syncRoot)
		{
			StopAckReceivedTimer();
		}
		peripheral.IndicationReceived -= OnIndicationReceived;
		peripheral.Disconnected -= OnDisconnected;
		reassembler.Reset();
		await peripheral.CloseAsync().ConfigureAwait(continueOnCapturedContext: false);
	}

	private async Task RunStandaloneAckAsync()
	{
		try
		{
			await SendStandaloneAckAsync().ConfigureAwait(continueOnCapturedContext: false);
		}
		catch (Exception ex)
		{
			Logger.Error(midaLio.f.lo("ᇁ"), midaLio.f.lo("ᇂ"), string.Format(midaLio.f.lo("ᇃ"), ex));
			Fail(ex);
		}
	}

	private void OnAckTimerElapsed(object sender, ElapsedEventArgs e)
	{
		StopAckTimer();
		ScheduleStandaloneAck();
	}

	private void OnAckReceivedTimeout(object sender, ElapsedEventArgs e)
	{
		// Fires when in-flight packets got no ack for 15 s after the last write.
		Fail(new BtpException(string.Format(midaLio.f.lo("ᇄ"), 15000)));
	}

	private void ThrowIfDisposed()
	{
		if (disposed)
		{
			throw new ObjectDisposedException(midaLio.f.lo("ᇅ"));
		}
	}

	public void Dispose()
	{
		// Later calls do nothing. CloseAsync is waited on synchronously, and its errors are
		// logged, not thrown.
		if (disposed)
		{
			return;
		}
		disposed = true;
		try
		{
			CloseAsync().GetAwaiter().GetResult();
		}
		catch (Exception ex)
		{
			Logger.Error(midaLio.f.lo("ᇆ"), midaLio.f.lo("ᇇ"), string.Format(midaLio.f.lo("ᇈ"), ex));
		}
		sendLock.Dispose();
		// windowSlots is null if OpenAsync never finished its handshake.
		windowSlots?.Dispose();
		reassembler.Reset();
	}
}
