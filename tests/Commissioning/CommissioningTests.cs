using System.IO;
using System.Net;
using MatterDevice;
using Zenvatix.Matter.Core.Commissioning;
using Zenvatix.Matter.Core.Commissioning.NetworkCommissioning;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Core.Fabric;
using Zenvatix.Matter.Core.Utilities.Clusters;

namespace Midalio.Tests.Commissioning
{
    /// <summary>Commissioning onto this tool's fabric, whose certificates are process-wide.</summary>
    [Collection("Fabric")]
    public class CommissioningTests : IDisposable
    {
        private const string Passcode = "20202021";
        private readonly string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly StandInDevice device = new StandInDevice();
        private readonly IPEndPoint operational;
        private readonly CommissionManager manager = new CommissionManager();
        private readonly List<(CommissioningStep Step, string Detail)> progress = new();

        public CommissioningTests()
        {
            FabricManager.SetDataDirectory(directory);
            FabricManager.GetCoreCertificates();
            device.WiFiOnAir["Workshop"] = "open sesame";
            operational = device.ListenUdp();
            manager.ProgressUpdate += (step, detail) => progress.Add((step, detail));
        }

        public void Dispose()
        {
            manager.Dispose();
            device.Dispose();
            Directory.Delete(directory, true);
        }

        // The node on the operational network, as the page's mDNS lookup finds it.
        private Task<OperationalNode> Resolve(ulong nodeId, int timeoutMs) =>
            Task.FromResult(new OperationalNode { IpAddress = operational.Address, Port = (ushort)operational.Port });

        [Fact]
        public async Task CommissionsOverBleWithWiFiCredentials()
        {
            CommissionedDevice commissioned = await manager.CommissionOverBleAsync(device.Peripheral, Passcode, new WiFiCredentials("Workshop", "open sesame"), Resolve);

            Assert.NotEqual(0UL, commissioned.NodeId);
            Assert.Equal(device.NodeId, commissioned.NodeId);
            Assert.Equal(Certificate.ToMatterTlv(RootCertificate.RootCert), device.TrustedRoot);
            Assert.True(device.Commissioned);
            Assert.Equal(("Workshop", "open sesame"), device.WiFiNetwork);
            Assert.True(device.NetworkConnected);
            Assert.Equal("Stand-in light", commissioned.FriendlyName);
            Assert.Equal([0, 1], commissioned.EndpointClusters.Select(endpoint => endpoint.EndpointId));
            Assert.Contains(Cluster.OnOff, commissioned.EndpointClusters[1].Clusters);

            // Each step is reported, in the order CommissioningSteps gives, and the run ends Complete.
            var indexes = progress.Select(p => CommissioningSteps.IndexOf(p.Step)).Where(index => index > 0).ToList();
            Assert.Equal(indexes.Order(), indexes);
            Assert.Equal(Enumerable.Range(1, CommissioningSteps.Count), indexes.Distinct());
            Assert.Equal(CommissioningStep.Complete, progress.Last().Step);
        }

        [Fact]
        public async Task CommissionsOverIp()
        {
            CommissionedDevice commissioned = await manager.CommissionDeviceAsync(operational.Address, (ushort)operational.Port, Passcode);

            Assert.True(commissioned.Success);
            Assert.Equal(device.NodeId, commissioned.NodeId);
            Assert.True(device.Commissioned);
            Assert.Equal(operational.Address, commissioned.IpAddress);
            Assert.Equal(device.Dac, commissioned.OperationalDevice.AttestationCertificate); // the chain type asked for the DAC
            Assert.Equal([0, 1], commissioned.EndpointClusters.Select(endpoint => endpoint.EndpointId));
            Assert.Equal(CommissioningStep.Complete, progress.Last().Step);

            // The manager's exchanges outlive the run: the page commissions the next device with it.
            using var next = new StandInDevice();
            IPEndPoint nextEndPoint = next.ListenUdp();
            CommissionedDevice second = await manager.CommissionDeviceAsync(nextEndPoint.Address, (ushort)nextEndPoint.Port, Passcode);
            Assert.Equal(next.NodeId, second.NodeId);
        }

        [Fact]
        public async Task AWrongPasscodeFailsAtThePaseStep()
        {
            await Assert.ThrowsAnyAsync<Exception>(() => manager.CommissionOverBleAsync(device.Peripheral, "20202022", new WiFiCredentials("Workshop", "open sesame"), Resolve));

            Assert.Equal([CommissioningStep.Connecting, CommissioningStep.SecureSession, CommissioningStep.Failed], progress.Select(p => p.Step));
            Assert.Null(device.Noc);
        }

        [Fact]
        public async Task ADeviceWithoutWiFiIsReportedWithTheNetworksItSupports()
        {
            device.Attributes[(0, (uint)Cluster.NetworkCommissioning, 0xFFFC)] = (uint)NetworkCommissioningFeature.ThreadNetworkInterface;

            var unsupported = await Assert.ThrowsAsync<UnsupportedNetworkTypeException>(() => manager.CommissionOverBleAsync(device.Peripheral, Passcode, new WiFiCredentials("Workshop", "open sesame"), Resolve));

            Assert.True(unsupported.SupportsThread);
            Assert.Null(device.Noc);
        }

        [Fact]
        public async Task RefusedNetworkCredentialsRevertTheFailSafeAndReportTheError()
        {
            var refusal = await Assert.ThrowsAsync<NetworkCommissioningException>(() => manager.CommissionOverBleAsync(device.Peripheral, Passcode, new WiFiCredentials("Workshop", "wrong"), Resolve));

            Assert.Equal(NetworkCommissioningStatus.AuthFailure, refusal.Status);
            Assert.Equal((CommissioningStep.Failed, refusal.Message), progress.Last());
            Assert.False(device.FailSafeArmed);
            Assert.Null(device.Noc);
            Assert.Null(device.TrustedRoot);
            Assert.Null(device.WiFiNetwork);
        }
    }
}
