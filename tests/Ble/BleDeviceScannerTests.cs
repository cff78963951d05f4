using BleRadio;
using Zenvatix.Matter.Core.Ble;
using Zenvatix.Matter.Core.Discovery.Models;

namespace Midalio.Tests.Ble
{
    public class BleDeviceScannerTests
    {
        private const ulong Address = 0xA1B2C3D4E5F6;

        [Fact]
        public async Task ScannerReportsAnAdvertisedDeviceOnceAndGivesItsAddressBack()
        {
            var central = new StandInBleCentral();
            using var scanner = new BleDeviceScanner(central);
            var reported = new List<DiscoveredDevice>();
            scanner.DeviceDiscovered += (_, d) => reported.Add(d);

            Assert.True(await scanner.StartAsync());
            central.Advertise(Address, 3840, 0xFFF1, 0x8000);
            central.Advertise(Address, 3840, 0xFFF1, 0x8000);

            var device = Assert.Single(reported);
            Assert.True(device.IsBluetooth);
            Assert.Equal(3840, device.Discriminator);
            Assert.True(scanner.TryGetAddress(device, out ulong address));
            Assert.Equal(Address, address);

            scanner.Forget(device);
            Assert.False(scanner.TryGetAddress(device, out _));
            central.Advertise(Address, 3840, 0xFFF1, 0x8000);
            Assert.Equal(2, reported.Count);
        }

        [Fact]
        public async Task ScannerDoesNotStartWithTheRadioOff()
        {
            var central = new StandInBleCentral { RadioOn = false };
            using var scanner = new BleDeviceScanner(central);

            Assert.False(await scanner.StartAsync());
            Assert.False(central.IsScanning);
        }
    }
}
