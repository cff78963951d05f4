using System;
using System.Threading.Tasks;

namespace Zenvatix.Matter.Core.Ble
{
    /// <summary>
    /// Platform BLE central — performs BLE commissioning of new devices.
    /// </summary>
    public interface IBleCentral : IDisposable
    {
        /// <summary>
        /// Returns whether the host's BLE radio is currently usable — i.e.
        /// the adapter exists and is powered on.
        /// </summary>
        Task<bool> IsRadioAvailableAsync();

        /// <summary>
        /// Whether advertisement scanning is currently running.
        /// </summary>
        bool IsScanning { get; }

        /// <summary>
        /// Raised for every advertisement received during the active scan.
        /// Subscribe before calling <see cref="StartScanAsync"/>.
        /// </summary>
        event EventHandler<BleAdvertisementReceivedEventArgs> AdvertisementReceived;

        /// <summary>
        /// Begins scanning for advertisements.
        /// </summary>
        Task StartScanAsync();

        /// <summary>
        /// Stops the active scan.
        /// </summary>
        void StopScan();

        /// <summary>
        /// Connects to a discovered peripheral by its Bluetooth address,
        /// optionally matching a discriminator.
        /// </summary>
        Task<IBlePeripheral> ConnectAsync(ulong lastKnownAddress, int timeoutMs,
            ushort? discriminator = null);
    }
}
