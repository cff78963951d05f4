using System.Net;
using Makaretu.Dns;
using Zenvatix.Matter.Core.Commissioning.Identity;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Core.Discovery;
using Zenvatix.Matter.Core.Discovery.Clients;
using Zenvatix.Matter.Core.Discovery.Models;
using Zenvatix.Matter.Core.Pase.Connection.Management;

namespace Midalio.Tests.Discovery
{
    [Collection("Fabric")]
    public class DiscoveryManagerTests
    {
        // Each run advertises names of its own, so runs on the same network don't meet.
        private static string RandomHex() => Convert.ToHexString(Guid.NewGuid().ToByteArray(), 0, 8);

        [Fact]
        public async Task CommissionableDeviceIsFoundWithItsDiscriminatorAndPortAndLostWhenItWithdraws()
        {
            var instance = RandomHex();
            var profile = new ServiceProfile(instance, "_matterc._udp", 5541, new[] { IPAddress.Loopback });
            profile.AddProperty("D", "3840");
            profile.AddProperty("DN", "Test Light");
            using var advertiser = new ServiceDiscovery();
            advertiser.Advertise(profile);
            advertiser.Mdns.Start();

            using var manager = new DiscoveryManager(new MdnsClient());
            var discovered = new TaskCompletionSource<DiscoveredDevice>();
            var lost = new TaskCompletionSource<DiscoveredDevice>();
            manager.DeviceDiscovered += (_, d) => { if (d.DeviceName == instance) discovered.TrySetResult(d); };
            manager.DeviceLost += (_, d) => { if (d.DeviceName == instance) lost.TrySetResult(d); };

            var devices = await manager.DiscoverDevicesAsync(2);

            var device = Assert.Single(devices, d => d.DeviceName == instance);
            Assert.Equal(3840, device.Discriminator);
            Assert.Equal(5541, device.Port);
            Assert.Equal(IPAddress.Loopback, device.IpAddress);
            Assert.Equal("Test Light", device.DisplayName);
            Assert.False(device.IsCommissioned);
            Assert.Same(device, await discovered.Task.WaitAsync(TimeSpan.FromSeconds(5)));

            advertiser.Unadvertise(profile);
            Assert.Same(device, await lost.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.DoesNotContain(device, manager.DiscoveredDevices);
        }

        [Fact]
        public async Task OperationalInstanceNameResolvesToItsAddress()
        {
            RootCertificate.CreateCertificate();
            CoreNodeCertificate.CreateCertificate();
            var instance = OperationalIdentity.ExpectedInstanceName(0x1234);
            var profile = new ServiceProfile(instance, "_matter._tcp", 5542, new[] { IPAddress.Loopback });
            using var advertiser = new ServiceDiscovery();
            advertiser.Advertise(profile);
            advertiser.Mdns.Start();

            using var manager = new DiscoveryManager(new MdnsClient());
            var devices = await manager.DiscoverDevicesAsync(2);

            var node = Assert.Single(devices, d => string.Equals(d.DeviceInstanceName, instance, StringComparison.OrdinalIgnoreCase));
            Assert.Equal(IPAddress.Loopback, node.IpAddress);
            Assert.Equal(5542, node.Port);
            Assert.True(node.IsCommissioned);

            using var client = new MdnsClient();
            Assert.Equal(IPAddress.Loopback, await ConnectionManager.GetIpFromMdnsName(client, instance));

            // A node that appears after that lookup is found too.
            var later = OperationalIdentity.ExpectedInstanceName(0x5678);
            advertiser.Advertise(new ServiceProfile(later, "_matter._tcp", 5543, new[] { IPAddress.Loopback }));
            Assert.Equal(IPAddress.Loopback, await ConnectionManager.GetIpFromMdnsName(client, later));
        }
    }
}
