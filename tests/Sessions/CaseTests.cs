using System.Security.Cryptography;
using Midalio.Tests.Credentials;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Zenvatix.Matter.Core.Commissioning.Case.Status;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Core.Pase.Connection.Management;
using Zenvatix.Matter.Core.Utilities;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Midalio.Tests.Sessions
{
    [Collection("Fabric")]
    public class CaseTests
    {
        [Fact]
        public async Task CaseWithTheNocOpensASessionWhoseKeysReadTheDevice()
        {
            DeviceLink.NewFabric();
            using var link = new DeviceLink();
            link.Device.Attributes[(0, (uint)Cluster.BasicInformation, 1)] = "Zenvatix";
            var noc = await link.CommissionAsync();

            CaseResult session = await SessionManager.EstablishCaseSessionAsync(link.Exchanges, link.Connection, link.EndPoint.Address, (ushort)link.EndPoint.Port, noc);
            var report = await MessageSender.SendStandardReadRequestAsync(session, link.Exchanges, link.Connection, 0, Cluster.BasicInformation, 1, commissioned: true);

            Assert.Equal("Zenvatix", TlvConverter.ConvertToString(report.Data));
            Assert.Equal(noc.NodeId, session.NodeId);
        }

        [Fact]
        public async Task ANodeWhoseNocIsFromAnotherRootIsRefused()
        {
            DeviceLink.NewFabric();
            using var link = new DeviceLink();
            var noc = await link.CommissionAsync();
            DeviceLink.NewFabric(); // this tool now stands on a fabric with another root

            var refusal = await Assert.ThrowsAsync<CaseEstablishmentException>(() =>
                SessionManager.EstablishCaseSessionAsync(link.Exchanges, link.Connection, link.EndPoint.Address, (ushort)link.EndPoint.Port, noc));

            Assert.Contains("NoSharedTrustRoots", refusal.Message);
        }

        [Fact]
        public async Task ANodeAnsweringWithANocFromAnotherRootIsRefused()
        {
            DeviceLink.NewFabric();
            using var link = new DeviceLink();
            var noc = await link.CommissionAsync();

            // The device keeps this fabric's root, its key, node id and fabric id, but its NOC is
            // signed by a root key of its own.
            var otherRoot = new ECKeyPairGenerator();
            otherRoot.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            link.Device.Noc = Certificate.ToMatterTlv(new X509V3CertificateGenerator(noc.X509).Generate(new Asn1SignatureFactory("SHA256WITHECDSA", otherRoot.GenerateKeyPair().Private)));

            var refusal = await Assert.ThrowsAsync<CryptographicException>(() =>
                SessionManager.EstablishCaseSessionAsync(link.Exchanges, link.Connection, link.EndPoint.Address, (ushort)link.EndPoint.Port, noc));

            Assert.Contains("not issued by this fabric's root", refusal.Message);
        }
    }
}
