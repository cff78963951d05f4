using System.Collections.Generic;
using System.Linq;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Commissioning
{
    /// <summary>
    /// One endpoint of a device and the cluster servers it implements.
    /// </summary>
    public class EndpointInfo
    {
        private int endpointId;
        private string endpointName;
        private List<ushort> deviceType;
        private List<Cluster> clusters = new List<Cluster>();

        /// <summary>The Matter endpoint ID.</summary>
        public int EndpointId { get => endpointId; set => endpointId = value; }

        /// <summary>
        /// The node label reported for the endpoint, or a generated name when
        /// the device supplied none.
        /// </summary>
        public string EndpointName { get => endpointName; set => endpointName = value; }

        /// <summary>Supported device-type IDs.</summary>
        public List<ushort> DeviceType { get => deviceType; set => deviceType = value; }

        /// <summary>Server clusters, in the order the device lists them.</summary>
        public List<Cluster> Clusters { get => clusters; set => clusters = value; }
    }

    /// <summary>Assembles and diffs the endpoint tree reported by a device.</summary>
    public static class EndpointTopology
    {
        /// <summary>
        /// Builds the endpoint tree from the per-endpoint cluster-server maps
        /// and the device-type and node-label attribute reports.
        /// </summary>
        public static List<EndpointInfo> Build(IReadOnlyDictionary<ushort, Cluster[]> endpointClusters,
            IEnumerable<AttributeReport> deviceTypeLists, IEnumerable<AttributeReport> nodeLabels)
        {
            Dictionary<ushort, List<ushort>> deviceTypeById = deviceTypeLists
                .Where(f => !f.IsStatus && f.Value is ATlvContainer)
                .GroupBy(f => f.EndpointId)
                .ToDictionary(f => f.Key, f => ReadDeviceTypes((ATlvContainer)f.Last().Value));

            Dictionary<ushort, string> nameById = nodeLabels
                .Where(f => !f.IsStatus && f.Value is TlvUtf8String g && !string.IsNullOrWhiteSpace(g.Value))
                .GroupBy(f => f.EndpointId)
                .ToDictionary(f => f.Key, f => ((TlvUtf8String)f.Last().Value).Value);

            return endpointClusters
                .OrderBy(f => f.Key)
                .Select(f => new EndpointInfo
                {
                    EndpointId = f.Key,
                    EndpointName = nameById.TryGetValue(f.Key, out string name)
                        ? name : $"Endpoint {f.Key}",
                    DeviceType = deviceTypeById.TryGetValue(f.Key, out List<ushort> types)
                        ? types : new List<ushort>(),
                    Clusters = f.Value.ToList(),
                })
                .ToList();
        }

        /// <summary>
        /// Reconciles a freshly read topology with the previous snapshot: an
        /// endpoint missing from <paramref name="current"/> is still reported
        /// (and flagged via <see cref="TopologyChange.PendingRemoval"/>) until it
        /// has stayed missing for <paramref name="grace"/> past the time it
        /// disappeared. <paramref name="missingSince"/> carries that state
        /// between reads.
        /// </summary>
        public static TopologyChange Merge(IReadOnlyList<EndpointInfo> previous,
            IReadOnlyList<EndpointInfo> current, IDictionary<ushort, System.DateTime> missingSince,
            System.DateTime now, System.TimeSpan grace)
        {
            var change = new TopologyChange();
            HashSet<int> currentIds = new HashSet<int>(current.Select(f => f.EndpointId));

            foreach (EndpointInfo endpoint in current)
            {
                missingSince.Remove((ushort)endpoint.EndpointId);
                change.Endpoints.Add(endpoint);
            }

            foreach (EndpointInfo endpoint in previous ?? new List<EndpointInfo>())
            {
                if (currentIds.Contains(endpoint.EndpointId))
                    continue;
                ushort id = (ushort)endpoint.EndpointId;
                if (!missingSince.TryGetValue(id, out System.DateTime missingAt))
                    missingSince[id] = missingAt = now;
                if (now - missingAt >= grace)
                {
                    missingSince.Remove(id);
                    change.Removed.Add(id);
                }
                else
                {
                    change.Endpoints.Add(endpoint);
                    change.PendingRemoval = true;
                }
            }

            change.Endpoints = change.Endpoints.OrderBy(f => f.EndpointId).ToList();
            change.Changed = !Equivalent(previous, change.Endpoints);
            return change;
        }

        /// <summary>Reads the device-type IDs from the entries of a device-type list.</summary>
        private static List<ushort> ReadDeviceTypes(ATlvContainer container)
        {
            return container.Children
                .OfType<ATlvContainer>()
                .Select(g => g.GetTlvElement(0ul) as TlvUnsignedInteger)
                .Where(g => g != null)
                .Select(g => (ushort)g.Value)
                .ToList();
        }

        /// <summary>Structural comparison that ignores the order of the cluster-server lists.</summary>
        private static bool Equivalent(IReadOnlyList<EndpointInfo> a, IReadOnlyList<EndpointInfo> b)
        {
            if (a == null || a.Count != b.Count)
                return false;
            Dictionary<int, EndpointInfo> byId = a.ToDictionary(f => f.EndpointId);
            return b.All(f => byId.TryGetValue(f.EndpointId, out EndpointInfo e)
                && e.EndpointName == f.EndpointName
                && (e.DeviceType ?? new List<ushort>()).SequenceEqual(f.DeviceType ?? new List<ushort>())
                && (e.Clusters ?? new List<Cluster>()).OrderBy(g => g)
                    .SequenceEqual((f.Clusters ?? new List<Cluster>()).OrderBy(g => g)));
        }
    }
}
