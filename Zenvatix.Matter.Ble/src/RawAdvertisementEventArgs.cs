using System;

namespace Zenvatix.Matter.Ble
{
    /// <summary>
    /// An advertisement as the platform reported it: the sender's address and the raw bytes.
    /// </summary>
    public class RawAdvertisementEventArgs : EventArgs
    {
        public RawAdvertisementEventArgs(ulong address, byte[] data)
        {
            Address = address;
            Data = data;
        }

        public ulong Address { get; }

        public byte[] Data { get; }
    }
}
