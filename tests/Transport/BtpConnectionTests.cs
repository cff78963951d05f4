using MatterDevice;
using Zenvatix.Matter.Core.Ble;
using Zenvatix.Matter.Core.Pase.Connection.Transport;

namespace Midalio.Tests.Transport
{
    public class BtpConnectionTests
    {
        [Fact]
        public async Task HandshakeThenMessagesOfSeveralSegmentsBothWays()
        {
            using var device = new StandInDevice();
            var received = new List<byte[]>();
            device.Answer = message => { received.Add(message); return [message.Reverse().ToArray()]; };
            using var connection = new BtpConnection(device.Peripheral);
            var replies = new List<byte[]>();
            var second = new TaskCompletionSource();
            connection.DataReceived += (_, e) => { replies.Add(e.Data); if (replies.Count == 2) second.TrySetResult(); };

            await connection.OpenAsync(5000);
            Assert.Equal(244, connection.FragmentSize);

            byte[] first = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
            byte[] next = Enumerable.Range(0, 600).Select(i => (byte)(i * 7)).ToArray();
            await connection.SendAsync(first);
            await connection.SendAsync(next);
            await second.Task.WaitAsync(TimeSpan.FromSeconds(10));

            Assert.Equal([first, next], received);
            Assert.Equal([first.Reverse().ToArray(), next.Reverse().ToArray()], replies);
            Assert.True(connection.Connected);
        }

        [Fact]
        public async Task AnAckDueWhileTheWindowIsFullKeepsTheSequenceInOrder()
        {
            var peripheral = new HeldPeripheral();
            using var connection = new BtpConnection(peripheral);
            await connection.OpenAsync(5000);

            // Window 2, 20-byte segments: the third segment waits for an ack.
            _ = connection.SendAsync(new byte[40]);
            await peripheral.WritesAsync(3);
            peripheral.Indicate(0x05, 0x00, 0x01, 0x00, 0x2A); // a message from the device: our ack is due
            await Task.Delay(300);
            peripheral.Indicate(0x08, 0x00, 0x01); // the device acks our first segment
            await peripheral.WritesAsync(4);

            Assert.Equal([0, 1, 2], peripheral.Writes.Skip(1).Take(3).Select(p => (p[0] & 0x08) != 0 ? p[2] : p[1]));
        }

        private sealed class HeldPeripheral : IBlePeripheral
        {
            public List<byte[]> Writes { get; } = new List<byte[]>();
            public ulong DeviceAddress => 1;
            public bool Connected => true;
            public int AttributeMtu => 23;
            public bool SubscribeBeforeFirstWrite => false;
            public event EventHandler<BleDataReceivedEventArgs> IndicationReceived;
            public event EventHandler<BleDisconnectedEventArgs> Disconnected { add { } remove { } }
            public Task OpenAsync(int timeoutMs) => Task.CompletedTask;
            public Task SubscribeAsync(int timeoutMs) { Indicate(0x65, 0x6C, 0x04, 20, 0, 2); return Task.CompletedTask; }
            public Task WriteAsync(byte[] data) { lock (Writes) Writes.Add(data); return Task.CompletedTask; }
            public Task CloseAsync() => Task.CompletedTask;
            public void Dispose() { }
            public void Indicate(params byte[] packet) => IndicationReceived?.Invoke(this, new BleDataReceivedEventArgs(packet));
            public async Task WritesAsync(int count) { for (int i = 0; i < 100 && Writes.Count < count; i++) await Task.Delay(20); }
        }
    }
}
