using System.Net;
using MatterDevice;
using Zenvatix.Matter.Core.Connection.Exchange;
using Zenvatix.Matter.Core.Pase.Connection.Management;
using Zenvatix.Matter.Core.Pase.Connection.Transport;
using Zenvatix.Matter.Core.Utilities;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Midalio.Tests.Sessions
{
    public class PaseTests
    {
        [Fact]
        public async Task ThePasscodeOpensASessionWhoseKeysReadTheDevice()
        {
            using var device = new StandInDevice { Passcode = 34567890 };
            device.Attributes[(0, (uint)Cluster.BasicInformation, 1)] = "Zenvatix";
            IPEndPoint endPoint = device.ListenUdp();
            using var connection = new UdpConnection(endPoint);
            connection.ConnectAsync();
            using var exchanges = new ExchangeManager();

            var pase = await SessionManager.EstablishPaseSessionAsync(exchanges, connection, endPoint.Address, (ushort)endPoint.Port, "34567890");
            var report = await MessageSender.SendStandardReadRequestAsync(pase, exchanges, connection, 0, Cluster.BasicInformation, 1);

            Assert.Equal("Zenvatix", TlvConverter.ConvertToString(report.Data));
        }

        [Fact]
        public async Task AWrongPasscodeIsRefusedByTheToolAtPake2()
        {
            using var device = new StandInDevice { Passcode = 34567890 };
            IPEndPoint endPoint = device.ListenUdp();
            using var connection = new UdpConnection(endPoint);
            connection.ConnectAsync();
            using var exchanges = new ExchangeManager();

            var refusal = await Assert.ThrowsAnyAsync<Exception>(() => SessionManager.EstablishPaseSessionAsync(exchanges, connection, endPoint.Address, (ushort)endPoint.Port, "34567891"));

            Assert.Contains("Pake2", refusal.Message);
        }
    }
}
