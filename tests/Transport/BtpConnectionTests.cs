using MatterDevice;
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
    }
}
