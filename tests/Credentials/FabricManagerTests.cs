using System.IO;
using System.Net;
using MatterDevice;
using Zenvatix.Matter.Core.Commissioning.DeviceAttestation;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Core.Commissioning.Pase.Status;
using Zenvatix.Matter.Core.Connection.Exchange;
using Zenvatix.Matter.Core.Fabric;
using Zenvatix.Matter.Core.Pase.Connection.Management;
using Zenvatix.Matter.Core.Pase.Connection.Transport;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Midalio.Tests.Credentials
{
    /// <summary>The fabric's certificates are process-wide, so the tests that use them run one at a time.</summary>
    [CollectionDefinition("Fabric")]
    public class FabricCollection { }

    /// <summary>A stand-in device on UDP at 127.0.0.1, reached through this tool's own session and credential classes.</summary>
    public sealed class DeviceLink : IDisposable
    {
        public StandInDevice Device { get; } = new StandInDevice();
        public IPEndPoint EndPoint { get; }
        public UdpConnection Connection { get; }
        public ExchangeManager Exchanges { get; } = new ExchangeManager();

        public DeviceLink()
        {
            EndPoint = Device.ListenUdp();
            Connection = new UdpConnection(EndPoint);
            Connection.ConnectAsync();
        }

        /// <summary>Makes a new fabric in a directory of its own, as this tool's first start would.</summary>
        public static void NewFabric()
        {
            FabricManager.SetDataDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            FabricManager.GetCoreCertificates();
        }

        public Task<PaseResult> PaseAsync() => SessionManager.EstablishPaseSessionAsync(Exchanges, Connection, EndPoint.Address, (ushort)EndPoint.Port, Device.Passcode.ToString());

        /// <summary>PASE, then the device's CSR, this fabric's root, its NOC and AddNOC.</summary>
        public async Task<NodeOperationalCertificate> CommissionAsync()
        {
            PaseResult pase = await PaseAsync();
            using var manager = new OperationalCredentialsManager(pase, new DeviceCertificates(pase, Exchanges, Connection, pase.SessionId));
            byte[] csr = await manager.GetCsrAsync();
            await manager.AddTrustedRootAsync();
            NodeOperationalCertificate noc = await manager.GenerateNocAsync(csr);
            await manager.AddNocAsync();
            return noc;
        }

        public void Dispose()
        {
            Exchanges.Dispose();
            Connection.Dispose();
            Device.Dispose();
        }
    }

    [Collection("Fabric")]
    public class FabricManagerTests
    {
        [Fact]
        public void CertificatesAreCreatedOnceAndLoadedAtTheNextStart()
        {
            DeviceLink.NewFabric();
            byte[] nodeBytes = CoreNodeCertificate.CoreNodeBytes;
            byte[] fabricId = CoreNodeCertificate.FabricIdBytes;
            RootCertificate.CreateCertificate(); // what a start with no files would hold
            FabricManager.GetCoreCertificates();

            Assert.True(File.Exists(Path.Combine(FabricManager.DataDirectory, "Root.cert")) && File.Exists(Path.Combine(FabricManager.DataDirectory, "Core.cert")));
            Assert.Equal(nodeBytes, CoreNodeCertificate.CoreNodeBytes);
            Assert.Equal(fabricId, CoreNodeCertificate.FabricIdBytes);
            CoreNodeCertificate.CoreNodeCert.Verify(RootCertificate.RootCert.GetPublicKey());

            // The TLV form names the node and its fabric, as the device reads them.
            var subject = (ATlvContainer)((ATlvContainer)TlvSerialiser.Deserialise(nodeBytes)).GetTlvElement(6);
            Assert.Equal(CoreNodeCertificate.CoreNodeId, TlvConverter.ConvertToUlong(subject.GetTlvElement(17)));
            Assert.Equal(System.Convert.ToHexString(fabricId), TlvConverter.ConvertToUlong(subject.GetTlvElement(21)).ToString("X16"));
        }
    }
}
