using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;

namespace Midalio.Tests.Credentials
{
    [Collection("Fabric")]
    public class OperationalCredentialsTests
    {
        [Fact]
        public async Task ANocMadeFromTheDevicesCsrChainsToTheRootAndTheDeviceTakesIt()
        {
            DeviceLink.NewFabric();
            using var link = new DeviceLink();

            NodeOperationalCertificate noc = await link.CommissionAsync();

            noc.X509.Verify(RootCertificate.RootCert.GetPublicKey());
            Assert.Equal(noc.Bytes, link.Device.Noc);
            Assert.Equal(noc.NodeId, link.Device.NodeId);
            Assert.Equal(NocBuilder.LatestNodeId, noc.NodeId);
        }
    }
}
