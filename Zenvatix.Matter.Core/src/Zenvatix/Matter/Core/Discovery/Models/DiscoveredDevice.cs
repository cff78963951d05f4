using System.Net;

namespace Zenvatix.Matter.Core.Discovery.Models
{
    /// <summary>
    /// A Matter device found by mDNS (commissionable or operational) or over BLE.
    /// </summary>
    public class DiscoveredDevice
    {
        /// <summary>
        /// The mDNS service instance name (for an operational node: CompressedFabricId-NodeId), or a
        /// name made from the Bluetooth address for a device found over BLE. Unique per device.
        /// </summary>
        public string DeviceName { get; set; }

        /// <summary>
        /// The device's own name (TXT key DN, or the BLE local name), null when it gives none.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// The mDNS service instance name, without the service type.
        /// </summary>
        public string DeviceInstanceName { get; set; }

        public IPAddress IpAddress { get; set; }

        public int Port { get; set; }

        /// <summary>
        /// The 12-bit discriminator (TXT key D, or the BLE service data).
        /// </summary>
        public ushort Discriminator { get; set; }

        public bool IsBluetooth { get; set; }

        /// <summary>
        /// True for an operational node (_matter._tcp), which is already on a fabric.
        /// </summary>
        public bool IsCommissioned { get; set; }

        /// <summary>
        /// The device type from TXT key DT, when it is a number.
        /// </summary>
        public uint? MatterDeviceType { get; set; }

        /// <summary>
        /// TXT key DT as the device sent it.
        /// </summary>
        public string DeviceType { get; set; }
    }
}
