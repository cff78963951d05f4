using Zenvatix.Matter.Core.Discovery.Interfaces;
using Zenvatix.Matter.Core.Discovery.Models;
using Zenvatix.Matter.Shared;

namespace Zenvatix.Matter.Core.Discovery
{
    /// <summary>
    /// Finds Matter devices, commissionable and operational, through an mDNS client, keeps the ones
    /// present by name and passes on the client's found and lost reports.
    /// </summary>
    public class DiscoveryManager : IDiscoveryManager
    {
        private readonly IMdnsClient _mdnsClient;
        private readonly Dictionary<string, DiscoveredDevice> _devices = new();

        public event EventHandler<DiscoveredDevice> DeviceDiscovered;
        public event EventHandler<DiscoveredDevice> DeviceLost;

        public DiscoveryManager(IMdnsClient mdnsClient)
        {
            _mdnsClient = mdnsClient ?? throw new ArgumentNullException(nameof(mdnsClient));
            _mdnsClient.DeviceDiscovered += OnDeviceDiscovered;
            _mdnsClient.DeviceLost += OnDeviceLost;
        }

        public IEnumerable<DiscoveredDevice> DiscoveredDevices
        {
            get
            {
                lock (_devices) return _devices.Values.ToList();
            }
        }

        /// <summary>
        /// Browses both Matter service types, pass after pass, for timeoutSeconds (at least
        /// MIN_TIMEOUT_SECONDS) and returns every device that answered meanwhile.
        /// </summary>
        public async Task<IEnumerable<DiscoveredDevice>> DiscoverDevicesAsync(int timeoutSeconds = Constants.DISCOVERY_TIMEOUT_SECONDS,
            CancellationToken cancellationToken = default)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(timeoutSeconds, Constants.MIN_TIMEOUT_SECONDS)));

            var found = new Dictionary<string, DiscoveredDevice>();
            while (!timeout.IsCancellationRequested)
            {
                foreach (DiscoveredDevice device in await _mdnsClient.BrowseAllMatterServicesAsync(timeout.Token).ConfigureAwait(false))
                {
                    found[device.DeviceName] = device;
                }
            }
            return found.Values.ToList();
        }

        public Task StartContinuousDiscoveryAsync(CancellationToken cancellationToken = default)
        {
            return Task.WhenAll(
                _mdnsClient.StartBrowsingAsync(Constants.MATTER_SERVICE_TYPE, cancellationToken),
                _mdnsClient.StartBrowsingAsync(Constants.COMMISSIONABLE_SERVICE_TYPE, cancellationToken));
        }

        public void StopDiscovery()
        {
            _mdnsClient.StopBrowsing();
        }

        private void OnDeviceDiscovered(object sender, DiscoveredDevice device)
        {
            lock (_devices) _devices[device.DeviceName] = device;
            DeviceDiscovered?.Invoke(this, device);
        }

        private void OnDeviceLost(object sender, DiscoveredDevice device)
        {
            lock (_devices) _devices.Remove(device.DeviceName);
            DeviceLost?.Invoke(this, device);
        }

        public void Dispose()
        {
            _mdnsClient.DeviceDiscovered -= OnDeviceDiscovered;
            _mdnsClient.DeviceLost -= OnDeviceLost;
            _mdnsClient.Dispose();
        }
    }
}
