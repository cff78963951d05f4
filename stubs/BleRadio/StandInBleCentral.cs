// Stand-in for the host's BLE radio: the Windows central (WindowsBleCentral) needs WinRT and a
// Bluetooth adapter, which aren't here. A device put on the air with Advertise is reported to a
// running scan with the Matter service data made from its discriminator, vendor and product ids
// (opcode 0, commissionable); ConnectAsync hands back the peripheral advertised at that address.
using Zenvatix.Matter.Core.Ble;

namespace BleRadio
{
    public class StandInBleCentral : IBleCentral
    {
        private readonly Dictionary<ulong, IBlePeripheral> _peripherals = new();

        public event EventHandler<BleAdvertisementReceivedEventArgs> AdvertisementReceived;

        /// <summary>
        /// Whether the radio is on, as IsRadioAvailableAsync reports it.
        /// </summary>
        public bool RadioOn { get; set; } = true;

        public bool IsScanning { get; private set; }

        public Task<bool> IsRadioAvailableAsync() => Task.FromResult(RadioOn);

        public Task StartScanAsync()
        {
            IsScanning = true;
            return Task.CompletedTask;
        }

        public void StopScan() => IsScanning = false;

        /// <summary>
        /// Sends one advertisement of a Matter device in commissioning mode; a scan that isn't
        /// running doesn't hear it.
        /// </summary>
        public void Advertise(ulong address, ushort discriminator, ushort vendorId, ushort productId,
            IBlePeripheral peripheral = null, string localName = null)
        {
            lock (_peripherals) _peripherals[address] = peripheral;
            if (!IsScanning) return;

            byte[] serviceData =
            {
                0x00, (byte)discriminator, (byte)(discriminator >> 8 & 0x0F),
                (byte)vendorId, (byte)(vendorId >> 8), (byte)productId, (byte)(productId >> 8), 0x00,
            };
            AdvertisementReceived?.Invoke(this, new BleAdvertisementReceivedEventArgs(address, localName, serviceData));
        }

        public Task<IBlePeripheral> ConnectAsync(ulong lastKnownAddress, int timeoutMs, ushort? discriminator = null)
        {
            lock (_peripherals)
            {
                if (_peripherals.TryGetValue(lastKnownAddress, out IBlePeripheral peripheral) && peripheral != null)
                    return Task.FromResult(peripheral);
            }
            throw new InvalidOperationException($"No BLE device answers at {lastKnownAddress:X12}.");
        }

        public void Dispose() => StopScan();
    }
}
