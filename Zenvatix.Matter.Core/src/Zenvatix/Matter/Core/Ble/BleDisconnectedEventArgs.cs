using System;

namespace Zenvatix.Matter.Core.Ble
{
    /// <summary>
    /// Why a peripheral's link went down, and whether the commissioner asked for it.
    /// </summary>
    public class BleDisconnectedEventArgs : EventArgs
    {
        public BleDisconnectedEventArgs(bool expected, string reason)
        {
            Expected = expected;
            Reason = reason;
        }

        public bool Expected { get; }

        public string Reason { get; }
    }
}
