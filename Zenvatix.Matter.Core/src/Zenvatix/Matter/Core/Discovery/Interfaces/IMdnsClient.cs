/*
 * Contract for browsing mDNS for devices. The two browse calls return collected DiscoveredDevice
 * results, while StartBrowsingAsync is paired with StopBrowsing and reports changes through
 * DeviceDiscovered and DeviceLost.
 */
using Zenvatix.Matter.Core.Discovery.Models;

namespace Zenvatix.Matter.Core.Discovery.Interfaces
{
    public interface IMdnsClient : IDisposable
    {
        Task<IEnumerable<DiscoveredDevice>> BrowseAllMatterServicesAsync(CancellationToken cancellationToken = default);
        Task<IEnumerable<DiscoveredDevice>> BrowseServicesAsync(string serviceType, CancellationToken cancellationToken = default);
        event EventHandler<DiscoveredDevice> DeviceDiscovered;
        event EventHandler<DiscoveredDevice> DeviceLost;
        Task StartBrowsingAsync(string serviceType, CancellationToken cancellationToken = default);
        void StopBrowsing();
    }
}
