using Zenvatix.Matter.Ble.Platform.Windows;
using Zenvatix.Matter.Core.Ble;

namespace Zenvatix.Matter.Ble
{
    /// <summary>
    /// Makes the BLE central of the platform the app runs on (Windows only).
    /// </summary>
    public static class BleCentralFactory
    {
        /// <summary>
        /// Names the radio stack the central uses, for the log.
        /// </summary>
        public static string BackendName => "Windows.Devices.Bluetooth";

        public static IBleCentral Create() => new WindowsBleCentral();
    }
}
