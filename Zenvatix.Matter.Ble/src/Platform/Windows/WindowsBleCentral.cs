using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Zenvatix.Matter.Core.Ble;
using Zenvatix.Matter.Shared;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Radios;

namespace Zenvatix.Matter.Ble.Platform.Windows
{
    /// <summary>
    /// Windows BLE central: an active advertisement watcher for scanning, and BluetoothLEDevice by
    /// address for connecting, handed to a WindowsBlePeripheral.
    /// </summary>
    public class WindowsBleCentral : IBleCentral
    {
        private const string MOD = "Matter/WindowsBleCentral";

        /// <summary>
        /// AD type of "Service Data - 16-bit UUID": the UUID (little-endian) and then its data.
        /// </summary>
        private const byte ServiceData16BitUuid = 0x16;

        private readonly BluetoothLEAdvertisementWatcher _watcher;
        private readonly byte[] _matterUuid = BleConstants.MATTER_SERVICE_UUID.ToByteArray();

        public event EventHandler<BleAdvertisementReceivedEventArgs>? AdvertisementReceived;

        public WindowsBleCentral()
        {
            _watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
            _watcher.Received += OnReceived;
        }

        public bool IsScanning => _watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started;

        public async Task<bool> IsRadioAvailableAsync()
        {
            BluetoothAdapter? adapter = await BluetoothAdapter.GetDefaultAsync().AsTask().ConfigureAwait(false);
            if (adapter == null || !adapter.IsLowEnergySupported) return false;

            Radio? radio = await adapter.GetRadioAsync().AsTask().ConfigureAwait(false);
            return radio != null && radio.State == RadioState.On;
        }

        public Task StartScanAsync()
        {
            _watcher.Start();
            return Task.CompletedTask;
        }

        public void StopScan()
        {
            if (IsScanning) _watcher.Stop();
        }

        /// <summary>
        /// Opens the device at the address. The discriminator is not checked here: the scanner
        /// matched the address to its advertisement.
        /// </summary>
        public async Task<IBlePeripheral> ConnectAsync(ulong lastKnownAddress, int timeoutMs, ushort? discriminator = null)
        {
            BluetoothLEDevice? device = await BluetoothLEDevice.FromBluetoothAddressAsync(lastKnownAddress).AsTask()
                .WaitAsync(TimeSpan.FromMilliseconds(timeoutMs)).ConfigureAwait(false);
            if (device == null)
                throw new InvalidOperationException($"No BLE device answers at {lastKnownAddress:X12}.");

            Logger.Info(MOD, nameof(ConnectAsync), $"Connecting to {lastKnownAddress:X12}");
            return new WindowsBlePeripheral(device, lastKnownAddress);
        }

        private void OnReceived(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            byte[]? serviceData = null;
            foreach (BluetoothLEAdvertisementDataSection section in args.Advertisement.GetSectionsByType(ServiceData16BitUuid))
            {
                byte[] bytes = section.Data.ToArray();
                if (bytes.Length >= 2 && bytes[0] == _matterUuid[0] && bytes[1] == _matterUuid[1])
                {
                    serviceData = bytes.Skip(2).ToArray();
                    break;
                }
            }

            AdvertisementReceived?.Invoke(this,
                new BleAdvertisementReceivedEventArgs(args.BluetoothAddress, args.Advertisement.LocalName, serviceData));
        }

        public void Dispose()
        {
            _watcher.Received -= OnReceived;
            StopScan();
        }
    }
}
