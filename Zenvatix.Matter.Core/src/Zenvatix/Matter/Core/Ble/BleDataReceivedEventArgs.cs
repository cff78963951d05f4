using System;

namespace Zenvatix.Matter.Core.Ble
{
    /// <summary>
    /// Bytes indicated by a peripheral.
    /// </summary>
    public class BleDataReceivedEventArgs : EventArgs
    {
        public BleDataReceivedEventArgs(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }
}
