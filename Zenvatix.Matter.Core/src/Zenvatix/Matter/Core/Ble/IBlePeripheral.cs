using System;
using System.Threading.Tasks;

namespace Zenvatix.Matter.Core.Ble
{
    /// <summary>
    /// A connected BLE peripheral — one device during BLE commissioning.
    /// </summary>
    /// <remarks>
    /// 1. <see cref="OpenAsync"/> — GATT services/characteristics discovered.
    /// 2. <see cref="SubscribeAsync"/> — indications enabled; data arrives via
    ///    <see cref="IndicationReceived"/>.
    /// 3. <see cref="WriteAsync"/> — send data to the peripheral.
    /// </remarks>
    public interface IBlePeripheral : IDisposable
    {
        /// <summary>
        /// The 48-bit Bluetooth address in a 64-bit slot.
        /// </summary>
        ulong DeviceAddress { get; }

        /// <summary>
        /// Whether the underlying GATT connection is still up.
        /// </summary>
        bool Connected { get; }

        /// <summary>
        /// Negotiated ATT MTU.
        /// </summary>
        int AttributeMtu { get; }

        /// <summary>
        /// Raised whenever data has been indicated by the peripheral.
        /// Subscribe before calling <see cref="SubscribeAsync"/>.
        /// </summary>
        event EventHandler<BleDataReceivedEventArgs> IndicationReceived;

        /// <summary>
        /// Raised if the underlying GATT connection drops.
        /// </summary>
        event EventHandler<BleDisconnectedEventArgs> Disconnected;

        /// <summary>
        /// True if the underlying stack enforces that notifications be
        /// subscribed before the first write.
        /// </summary>
        bool SubscribeBeforeFirstWrite { get; }

        /// <summary>
        /// Discovers GATT services and characteristics.
        /// </summary>
        Task OpenAsync(int timeoutMs);

        /// <summary>
        /// Enables indication on the CHIPoBLEChar_TX characteristic.
        /// </summary>
        Task SubscribeAsync(int timeoutMs);

        /// <summary>
        /// Writes data to CHIPoBLEChar_RX.
        /// </summary>
        Task WriteAsync(byte[] data);

        /// <summary>
        /// Closes the GATT connection.
        /// </summary>
        Task CloseAsync();
    }
}
