using Zenvatix.Matter.Core.Discovery.Models;

namespace Zenvatix.Matter.Core.Discovery.Interfaces
{
    /// <summary>
    /// Interface for Matter device discovery manager
    /// </summary>
    public interface IDiscoveryManager : IDisposable
    {
        /// <summary>
        /// Discover Matter devices for a specified duration
        /// </summary>
        /// <param name="timeoutSeconds">Maximum time to spend discovering</param>
        /// <param name="cancellationToken">Token to cancel operation</param>
        /// <returns>Collection of discovered devices</returns>
        Task<IEnumerable<DiscoveredDevice>> DiscoverDevicesAsync(
            int timeoutSeconds = 30,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Start continuous discovery that runs until cancelled
        /// </summary>
        /// <param name="cancellationToken">Token to stop discovery</param>
        Task StartContinuousDiscoveryAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Stop ongoing discovery
        /// </summary>
        void StopDiscovery();

        /// <summary>
        /// Event fired when a new device is discovered
        /// </summary>
        event EventHandler<DiscoveredDevice> DeviceDiscovered;

        /// <summary>
        /// Event fired when a device is no longer available
        /// </summary>
        event EventHandler<DiscoveredDevice> DeviceLost;

        /// <summary>
        /// Get currently discovered devices
        /// </summary>
        IEnumerable<DiscoveredDevice> DiscoveredDevices { get; }
    }
}
