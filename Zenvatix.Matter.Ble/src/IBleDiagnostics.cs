using System;
using Zenvatix.Matter.Core.Ble;

namespace Zenvatix.Matter.Ble
{
    /// <summary>
    /// Surfaces for seeing what the radio and the transport are doing.
    /// </summary>
    public interface IBleDiagnostics
    {
        /// <summary>
        /// Raised for advertisements the platform reports.
        /// </summary>
        event EventHandler<RawAdvertisementEventArgs> RawAdvertisementReceived;
    }
}
