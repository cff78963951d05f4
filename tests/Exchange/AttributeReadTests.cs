using MatterDevice;
using Zenvatix.Matter.Core.Commissioning.Pase.Status;
using Zenvatix.Matter.Core.Connection.Exchange;
using Zenvatix.Matter.Core.Pase.Connection.Management;
using Zenvatix.Matter.Core.Pase.Connection.Transport;
using Zenvatix.Matter.Core.Utilities;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.Cryptography;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Midalio.Tests.Exchange
{
    public class AttributeReadTests
    {
        private static readonly EncryptionKeys Keys = new EncryptionKeys(Enumerable.Range(1, 48).Select(i => (byte)i).ToArray());

        /// <summary>A device on UDP at 127.0.0.1 in a secure session (ids 0x1234 / 0x4321) with the given keys.</summary>
        private static (StandInDevice, IConnection) Device()
        {
            var device = new StandInDevice();
            device.AddSession(new StandInDevice.Session(0x1234, 0x4321, Keys));
            device.Attributes[(0, (uint)Cluster.BasicInformation, 1)] = "Zenvatix";
            var endpoint = device.ListenUdp();
            return (device, ConnectionManager.CreateConnection(endpoint.Address, endpoint.Port));
        }

        [Fact]
        public async Task AnUnansweredRequestIsRetransmittedThenAnswered()
        {
            var (device, connection) = Device();
            device.Lose = 1;
            using (device)
            using (connection)
            using (var exchanges = new ExchangeManager { RetransmitRequests = true })
            {
                var report = await MessageSender.SendStandardReadRequestAsync(new PaseResult(0x1234, Keys), exchanges, connection, 0, Cluster.BasicInformation, 1)
                    .WaitAsync(TimeSpan.FromSeconds(10));

                Assert.Equal("Zenvatix", TlvConverter.ConvertToString(report.Data));
                Assert.Equal(0, device.Lose);
            }
        }
    }
}
