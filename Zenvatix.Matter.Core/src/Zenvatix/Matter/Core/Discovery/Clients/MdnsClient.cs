using System.Net;
using System.Net.Sockets;
using Makaretu.Dns;
using Zenvatix.Matter.Core.Discovery.Interfaces;
using Zenvatix.Matter.Core.Discovery.Models;
using Zenvatix.Matter.Shared;

namespace Zenvatix.Matter.Core.Discovery.Clients
{
    /// <summary>
    /// mDNS browsing for Matter services (commissionable _matterc._udp and operational _matter._tcp)
    /// on the multicast service of Makaretu.Dns.Multicast. Every answer for a Matter instance is
    /// read into a DiscoveredDevice (SRV port, A/AAAA address, TXT keys); an instance is reported
    /// once when first seen and lost when it says goodbye or, while browsing, stops answering.
    /// </summary>
    public class MdnsClient : IMdnsClient
    {
        private const string MOD = "Matter/MdnsClient";

        /// <summary>
        /// How long one browse pass listens after its query, and the gap between the queries of a
        /// continuous browse.
        /// </summary>
        private const int QueryIntervalMs = 3000;

        private static readonly string[] MatterServiceTypes = { Constants.MATTER_SERVICE_TYPE, Constants.COMMISSIONABLE_SERVICE_TYPE };

        private readonly object _lock = new object();
        private readonly MulticastService _mdns;
        private readonly ServiceDiscovery _serviceDiscovery;
        private readonly Dictionary<DomainName, (DiscoveredDevice Device, DateTime Seen)> _known = new();
        private CancellationTokenSource _browsing = new();
        private bool _started;

        /// <summary>
        /// Raised for every answer about a Matter instance, so a browse pass can gather what it saw.
        /// </summary>
        private event Action<DomainName, DiscoveredDevice> Answered;

        public event EventHandler<DiscoveredDevice> DeviceDiscovered;
        public event EventHandler<DiscoveredDevice> DeviceLost;

        public MdnsClient()
        {
            _mdns = new MulticastService();
            _serviceDiscovery = new ServiceDiscovery(_mdns);
            _serviceDiscovery.ServiceInstanceDiscovered += OnServiceInstanceDiscovered;
            _serviceDiscovery.ServiceInstanceShutdown += OnServiceInstanceShutdown;
        }

        public async Task<IEnumerable<DiscoveredDevice>> BrowseAllMatterServicesAsync(CancellationToken cancellationToken = default)
        {
            var passes = await Task.WhenAll(MatterServiceTypes.Select(type => BrowseServicesAsync(type, cancellationToken)))
                .ConfigureAwait(false);
            return passes.SelectMany(devices => devices).ToList();
        }

        /// <summary>
        /// Sends one query for the service type and returns what answers within one interval, or
        /// until the token is cancelled.
        /// </summary>
        public async Task<IEnumerable<DiscoveredDevice>> BrowseServicesAsync(string serviceType, CancellationToken cancellationToken = default)
        {
            var service = new DomainName(serviceType);
            var found = new Dictionary<DomainName, DiscoveredDevice>();
            void Collect(DomainName instance, DiscoveredDevice device)
            {
                if (!instance.Parent().Equals(service)) return;
                lock (found) found[instance] = device;
            }

            Answered += Collect;
            try
            {
                Query(service);
                await Task.Delay(QueryIntervalMs, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The pass ends early; what answered so far stands.
            }
            finally
            {
                Answered -= Collect;
            }

            lock (found) return found.Values.ToList();
        }

        /// <summary>
        /// Queries the service type every interval until StopBrowsing or the token; an instance
        /// that has not answered for DEVICE_LOSS_MULTIPLIER intervals is reported lost.
        /// </summary>
        public async Task StartBrowsingAsync(string serviceType, CancellationToken cancellationToken = default)
        {
            var service = new DomainName(serviceType);
            CancellationToken browsing;
            lock (_lock) browsing = _browsing.Token;
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(browsing, cancellationToken);

            while (!linked.IsCancellationRequested)
            {
                Query(service);
                try
                {
                    await Task.Delay(QueryIntervalMs, linked.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                DateTime cutoff = DateTime.UtcNow.AddMilliseconds(-QueryIntervalMs * Timing.DEVICE_LOSS_MULTIPLIER);
                List<DomainName> stale;
                lock (_lock)
                {
                    stale = _known.Where(entry => entry.Key.Parent().Equals(service) && entry.Value.Seen < cutoff)
                        .Select(entry => entry.Key).ToList();
                }
                stale.ForEach(Lose);
            }
        }

        public void StopBrowsing()
        {
            lock (_lock)
            {
                _browsing.Cancel();
                _browsing.Dispose();
                _browsing = new CancellationTokenSource();
            }
        }

        private void Query(DomainName service)
        {
            lock (_lock)
            {
                if (!_started)
                {
                    try
                    {
                        _mdns.Start();
                    }
                    catch (Exception ex)
                    {
                        throw new MatterMdnsInitialisationException("mDNS could not start: " + ex.Message, ex);
                    }
                    _started = true;
                }
            }
            _mdns.SendQuery(service, type: DnsType.PTR);
        }

        private void OnServiceInstanceDiscovered(object sender, ServiceInstanceDiscoveryEventArgs e)
        {
            DomainName instance = e.ServiceInstanceName;
            if (!MatterServiceTypes.Any(type => instance.Parent().Equals(new DomainName(type)))) return;

            DiscoveredDevice device = ToDevice(instance, e.Message);
            if (device == null) return;

            bool isNew;
            lock (_lock)
            {
                isNew = !_known.ContainsKey(instance);
                _known[instance] = (device, DateTime.UtcNow);
            }

            Answered?.Invoke(instance, device);
            if (isNew)
            {
                Logger.Debug(MOD, nameof(OnServiceInstanceDiscovered), "Found " + instance + " at " + device.IpAddress + ":" + device.Port);
                DeviceDiscovered?.Invoke(this, device);
            }
        }

        private void OnServiceInstanceShutdown(object sender, ServiceInstanceShutdownEventArgs e)
        {
            Lose(e.ServiceInstanceName);
        }

        private void Lose(DomainName instance)
        {
            DiscoveredDevice device;
            lock (_lock)
            {
                if (!_known.TryGetValue(instance, out var entry)) return;
                _known.Remove(instance);
                device = entry.Device;
            }

            Logger.Debug(MOD, nameof(Lose), "Lost " + instance);
            DeviceLost?.Invoke(this, device);
        }

        /// <summary>
        /// Reads the instance's SRV, TXT and address records from the answer. An answer that holds
        /// no SRV record or no address for its target is skipped.
        /// </summary>
        private static DiscoveredDevice ToDevice(DomainName instance, Message message)
        {
            var records = message.Answers.Concat(message.AdditionalRecords).ToList();
            SRVRecord srv = records.OfType<SRVRecord>().FirstOrDefault(record => record.Name.Equals(instance));
            if (srv == null) return null;

            // IPv6 first: a Matter node always has an IPv6 address, and may have an IPv4 one.
            IPAddress address = records.OfType<AddressRecord>()
                .Where(record => record.Name.Equals(srv.Target))
                .Select(record => record.Address)
                .OrderBy(ip => ip.AddressFamily == AddressFamily.InterNetworkV6 ? 0 : 1)
                .FirstOrDefault();
            if (address == null) return null;

            var txt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string entry in records.OfType<TXTRecord>().Where(record => record.Name.Equals(instance)).SelectMany(record => record.Strings))
            {
                string[] pair = entry.Split('=', 2);
                if (pair.Length == 2) txt.TryAdd(pair[0], pair[1]);
            }

            txt.TryGetValue(Constants.MatterTxtFields.DISCRIMINATOR, out string discriminator);
            txt.TryGetValue(Constants.MatterTxtFields.DEVICE_TYPE, out string deviceType);
            txt.TryGetValue(Constants.MatterTxtFields.DEVICE_INSTANCE_NAME, out string displayName);
            string label = instance.Labels[0];

            return new DiscoveredDevice
            {
                DeviceName = label,
                DeviceInstanceName = label,
                DisplayName = displayName,
                IpAddress = address,
                Port = srv.Port,
                Discriminator = ushort.TryParse(discriminator, out ushort d) ? d : (ushort)0,
                IsCommissioned = instance.Parent().Equals(new DomainName(Constants.MATTER_SERVICE_TYPE)),
                DeviceType = deviceType,
                MatterDeviceType = uint.TryParse(deviceType, out uint type) ? type : null,
            };
        }

        public void Dispose()
        {
            _serviceDiscovery.ServiceInstanceDiscovered -= OnServiceInstanceDiscovered;
            _serviceDiscovery.ServiceInstanceShutdown -= OnServiceInstanceShutdown;
            _browsing.Cancel();
            _serviceDiscovery.Dispose();
            _mdns.Stop();
            _browsing.Dispose();
        }
    }
}
