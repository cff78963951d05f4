using System.Net;
using MatterDevice;
using Zenvatix.Matter.Core.Connection.Exchange;
using Zenvatix.Matter.Core.Pase.Connection.Management;
using Zenvatix.Matter.Core.Pase.Connection.Transport;

namespace Midalio.Tests.Exchange
{
    public class ExchangeManagerTests
    {
        [Fact]
        public async Task PaseAnswersReachTheirExchangeWhileALaterOneIsOpen()
        {
            using var device = new StandInDevice { Passcode = 34567890 };
            IPEndPoint endPoint = device.ListenUdp();
            using var connection = new UdpConnection(endPoint);
            connection.ConnectAsync();
            using var exchanges = new ExchangeManager();

            var pase = SessionManager.EstablishPaseSessionAsync(exchanges, connection, endPoint.Address, (ushort)endPoint.Port, "34567890");
            using var later = exchanges.CreateExchange(connection);

            Assert.NotNull(await pase.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void ExchangesOfOneManagerTakeDistinctMessageCounters()
        {
            using var connection = ConnectionManager.CreateConnection(IPAddress.Loopback, 5540);
            using var exchanges = new ExchangeManager();
            var first = exchanges.CreateExchange(connection);
            var second = exchanges.CreateExchange(connection);

            Assert.NotEqual(first.GetNextMessageCounter(), second.GetNextMessageCounter());
        }
    }
}
