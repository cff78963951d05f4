using System;

namespace Zenvatix.Matter.Core.Ble
{
    /// <summary>
    /// One advertisement seen by a scanning central. ServiceData holds the payload of the Matter
    /// service data (UUID 0xFFF6) when the advertisement carries it, otherwise null.
    /// </summary>
    public class BleAdvertisementReceivedEventArgs : EventArgs
    {
        public BleAdvertisementReceivedEventArgs(ulong address, string localName, byte[] serviceData)
        {
            Address = address;
            LocalName = localName;
            ServiceData = serviceData;
        }

        /// <summary>
        /// The 48-bit Bluetooth address in a 64-bit slot, as IBleCentral.ConnectAsync takes it.
        /// </summary>
        public ulong Address { get; }

        public string LocalName { get; }

        public byte[] ServiceData { get; }
    }
}
