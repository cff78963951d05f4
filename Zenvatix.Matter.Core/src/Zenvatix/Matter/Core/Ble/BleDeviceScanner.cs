using Zenvatix.Matter.Core.Discovery.Models;
using Zenvatix.Matter.Shared;

namespace Zenvatix.Matter.Core.Ble
{
    /// <summary>
    /// Watches a central's advertisements for Matter devices in commissioning mode and reports each
    /// one once, keeping its Bluetooth address for the connect that follows. The Matter service
    /// data is: opcode (0 = commissionable), then 16 bits little-endian with the 12-bit
    /// discriminator in the low bits and the advertisement version in the top 4, then vendor id,
    /// product id and a flags byte. The scanner owns the central and disposes it.
    /// </summary>
    public class BleDeviceScanner : IDisposable
    {
        private const string MOD = "Matter/BleDeviceScanner";
        private const byte CommissionableOpcode = 0x00;

        private readonly IBleCentral _central;
        private readonly Dictionary<ulong, DiscoveredDevice> _byAddress = new();
        private bool _subscribed;

        public event EventHandler<DiscoveredDevice> DeviceDiscovered;

        public BleDeviceScanner(IBleCentral central)
        {
            _central = central ?? throw new ArgumentNullException(nameof(central));
        }

        /// <summary>
        /// Starts scanning; false when the radio is missing or off.
        /// </summary>
        public async Task<bool> StartAsync()
        {
            if (!await _central.IsRadioAvailableAsync().ConfigureAwait(false)) return false;

            if (!_subscribed)
            {
                _central.AdvertisementReceived += OnAdvertisementReceived;
                _subscribed = true;
            }
            if (!_central.IsScanning) await _central.StartScanAsync().ConfigureAwait(false);
            return true;
        }

        public bool TryGetAddress(DiscoveredDevice device, out ulong address)
        {
            lock (_byAddress)
            {
                foreach (var entry in _byAddress)
                {
                    if (ReferenceEquals(entry.Value, device))
                    {
                        address = entry.Key;
                        return true;
                    }
                }
            }
            address = 0;
            return false;
        }

        public void Stop()
        {
            _central.StopScan();
        }

        /// <summary>
        /// Drops the device, so that its next advertisement reports it anew.
        /// </summary>
        public void Forget(DiscoveredDevice device)
        {
            if (!TryGetAddress(device, out ulong address)) return;
            lock (_byAddress) _byAddress.Remove(address);
        }

        private void OnAdvertisementReceived(object sender, BleAdvertisementReceivedEventArgs e)
        {
            byte[] data = e.ServiceData;
            if (data == null || data.Length < 3 || data[0] != CommissionableOpcode) return;

            var device = new DiscoveredDevice
            {
                DeviceName = e.Address.ToString("X12"),
                DisplayName = e.LocalName,
                Discriminator = (ushort)((data[1] | data[2] << 8) & 0x0FFF),
                IsBluetooth = true,
            };
            lock (_byAddress)
            {
                if (!_byAddress.TryAdd(e.Address, device)) return;
            }

            Logger.Debug(MOD, nameof(OnAdvertisementReceived),
                "Matter device " + device.DeviceName + " advertises discriminator " + device.Discriminator);
            DeviceDiscovered?.Invoke(this, device);
        }

        public void Dispose()
        {
            _central.AdvertisementReceived -= OnAdvertisementReceived;
            _central.StopScan();
            _central.Dispose();
        }
    }
}
