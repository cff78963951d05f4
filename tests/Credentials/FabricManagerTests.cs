using System.IO;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Core.Fabric;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Midalio.Tests.Credentials
{
    /// <summary>The fabric's certificates are process-wide, so the tests that use them run one at a time.</summary>
    [CollectionDefinition("Fabric")]
    public class FabricCollection { }

    [Collection("Fabric")]
    public class FabricManagerTests
    {
        [Fact]
        public void CertificatesAreCreatedOnceAndLoadedAtTheNextStart()
        {
            string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            FabricManager.SetDataDirectory(directory);

            FabricManager.GetCoreCertificates();
            byte[] nodeBytes = CoreNodeCertificate.CoreNodeBytes;
            byte[] fabricId = CoreNodeCertificate.FabricIdBytes;
            RootCertificate.CreateCertificate(); // what a start with no files would hold
            FabricManager.GetCoreCertificates();

            Assert.True(File.Exists(Path.Combine(directory, "Root.cert")) && File.Exists(Path.Combine(directory, "Core.cert")));
            Assert.Equal(nodeBytes, CoreNodeCertificate.CoreNodeBytes);
            Assert.Equal(fabricId, CoreNodeCertificate.FabricIdBytes);
            CoreNodeCertificate.CoreNodeCert.Verify(RootCertificate.RootCert.GetPublicKey());
            Directory.Delete(directory, true);

            // The TLV form names the node and its fabric, as the device reads them.
            var subject = (ATlvContainer)((ATlvContainer)TlvSerialiser.Deserialise(nodeBytes)).GetTlvElement(6);
            Assert.Equal(CoreNodeCertificate.CoreNodeId, TlvConverter.ConvertToUlong(subject.GetTlvElement(17)));
            Assert.Equal(System.Convert.ToHexString(fabricId), TlvConverter.ConvertToUlong(subject.GetTlvElement(21)).ToString("X16"));
        }
    }
}
