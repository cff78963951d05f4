// Stand-in for a Matter device's BLE radio, which isn't here: an IBlePeripheral in process that
// answers as the device's BTP end would: the handshake response, segments and acknowledgements.
using System.Threading.Channels;
using Zenvatix.Matter.Core.Ble;

namespace MatterDevice;

public sealed class DevicePeripheral : IBlePeripheral
{
    private const byte Beginning = 0x01, Continuing = 0x02, Ending = 0x04, Ack = 0x08;

    private readonly StandInDevice device;
    private readonly object sync = new object();
    private readonly Channel<byte[]> indications = Channel.CreateUnbounded<byte[]>();
    private readonly Queue<byte> unacked = new Queue<byte>();
    private readonly SemaphoreSlim acked = new SemaphoreSlim(0);
    private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
    private MemoryStream incoming;
    private int incomingLength;
    private byte[] handshakeResponse;
    private bool subscribed;
    private int segmentSize;
    private byte window;
    private byte nextSequence;
    private byte? pendingAck;
    private Task answering = Task.CompletedTask;

    internal DevicePeripheral(StandInDevice device)
    {
        this.device = device;
        _ = IndicateAsync();
    }

    public ulong DeviceAddress => 0xA0B1C2D3E4F5;

    public bool Connected { get; private set; }

    public int AttributeMtu { get; set; } = 247;

    /// <summary>The largest window the device accepts in the handshake.</summary>
    public byte MaxWindow { get; set; } = 4;

    public bool SubscribeBeforeFirstWrite => false;

    public event EventHandler<BleDataReceivedEventArgs> IndicationReceived;

    public event EventHandler<BleDisconnectedEventArgs> Disconnected;

    public Task OpenAsync(int timeoutMs)
    {
        Connected = true;
        return Task.CompletedTask;
    }

    public Task SubscribeAsync(int timeoutMs)
    {
        lock (sync)
        {
            subscribed = true;
            if (handshakeResponse != null)
            {
                indications.Writer.TryWrite(handshakeResponse);
            }
        }
        return Task.CompletedTask;
    }

    public Task WriteAsync(byte[] data)
    {
        if (!Connected)
        {
            throw new InvalidOperationException("The device is not connected");
        }
        lock (sync)
        {
            if (segmentSize == 0)
            {
                Handshake(data);
            }
            else
            {
                Receive(data);
            }
        }
        return Task.CompletedTask;
    }

    // Request: 0x65 0x6C, four bytes of versions, ATT MTU (little-endian), window size.
    private void Handshake(byte[] request)
    {
        if (request.Length != 9 || request[0] != 0x65 || request[1] != 0x6C || (request[2] & 0x0F) != 4)
        {
            throw new InvalidOperationException("Not a BTP handshake request: " + Convert.ToHexString(request));
        }
        segmentSize = Math.Min(request[6] | request[7] << 8, AttributeMtu) - 3;
        window = Math.Min(request[8], MaxWindow);
        handshakeResponse = [0x65, 0x6C, 0x04, (byte)segmentSize, (byte)(segmentSize >> 8), window];
        if (subscribed)
        {
            indications.Writer.TryWrite(handshakeResponse);
        }
    }

    private void Receive(byte[] packet)
    {
        int i = 0;
        byte flags = packet[i++];
        if ((flags & Ack) != 0)
        {
            byte ack = packet[i++];
            while (unacked.Count > 0 && (byte)(ack - unacked.Peek()) < 128)
            {
                unacked.Dequeue();
            }
            acked.Release();
        }
        pendingAck = packet[i++];
        if ((flags & (Beginning | Continuing | Ending)) == 0)
        {
            SendStandaloneAck();
            return;
        }
        if ((flags & Beginning) != 0)
        {
            incomingLength = packet[i] | packet[i + 1] << 8;
            i += 2;
            incoming = new MemoryStream();
        }
        incoming.Write(packet, i, packet.Length - i);
        if ((flags & Ending) == 0)
        {
            SendStandaloneAck();
            return;
        }
        byte[] message = incoming.ToArray();
        incoming = null;
        if (message.Length != incomingLength)
        {
            throw new InvalidOperationException($"BTP message of {message.Length} bytes, {incomingLength} announced");
        }
        answering = answering.ContinueWith(_ => AnswerAsync(message)).Unwrap();
    }

    private async Task AnswerAsync(byte[] message)
    {
        bool answered = false;
        foreach (byte[] reply in device.Receive(message))
        {
            await SendAsync(reply);
            answered = true;
        }
        if (!answered)
        {
            lock (sync)
            {
                SendStandaloneAck();
            }
        }
    }

    private void SendStandaloneAck()
    {
        if (pendingAck.HasValue)
        {
            indications.Writer.TryWrite([Ack, pendingAck.Value, nextSequence++]);
            pendingAck = null;
        }
    }

    // Segments a message: flags, [ack], sequence, [length on the first], payload; at most
    // `window` segments unacknowledged.
    private async Task SendAsync(byte[] message)
    {
        await sending.WaitAsync();
        try
        {
            int offset = 0;
            do
            {
                while (true)
                {
                    lock (sync)
                    {
                        if (unacked.Count < window)
                        {
                            break;
                        }
                    }
                    await acked.WaitAsync();
                }
                lock (sync)
                {
                    bool first = offset == 0;
                    byte? ack = pendingAck;
                    pendingAck = null;
                    int length = Math.Min(segmentSize - 2 - (ack.HasValue ? 1 : 0) - (first ? 2 : 0), message.Length - offset);
                    bool last = offset + length >= message.Length;
                    var segment = new List<byte>();
                    segment.Add((byte)((first ? Beginning : 0) | (last ? Ending : 0) | (!first && !last ? Continuing : 0) | (ack.HasValue ? Ack : 0)));
                    if (ack.HasValue)
                    {
                        segment.Add(ack.Value);
                    }
                    unacked.Enqueue(nextSequence);
                    segment.Add(nextSequence++);
                    if (first)
                    {
                        segment.AddRange([(byte)message.Length, (byte)(message.Length >> 8)]);
                    }
                    segment.AddRange(message.AsSpan(offset, length));
                    offset += length;
                    indications.Writer.TryWrite(segment.ToArray());
                }
            }
            while (offset < message.Length);
        }
        finally
        {
            sending.Release();
        }
    }

    // Indications reach the central one at a time and in order, as over the air.
    private async Task IndicateAsync()
    {
        await foreach (byte[] packet in indications.Reader.ReadAllAsync())
        {
            IndicationReceived?.Invoke(this, new BleDataReceivedEventArgs(packet));
        }
    }

    public Task CloseAsync()
    {
        Connected = false;
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        Connected = false;
        indications.Writer.TryComplete();
    }
}
