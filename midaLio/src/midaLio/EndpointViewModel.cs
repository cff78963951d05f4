/*
 * Presents one endpoint of a commissioned device: its id, name, translated device types and its
 * clusters. The clusters are exposed two ways, as a WPF ICollectionView filtered in place by
 * FilterCluster and as a FilteredClusters collection rebuilt on every read. Both hide clusters
 * whose IsSelected is false while ShowOnlyImplemented is true, which is the starting state.
 * Toggling ShowOnlyImplemented raises notifications and refreshes the view, so both forms update.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using Zenvatix.Matter.Core.Commissioning;

namespace midaLio
{
    public sealed class EndpointViewModel : ObservableBase
    {
        private IEnumerable<ClusterItem> clusters;
        private readonly ICollectionView clustersView;
        private CommissionedDevice device;
        private readonly EndpointInfo endpointInfo;
        private readonly string deviceTypeString;
        /// <summary>
        /// Starts true, so a new view model shows only clusters with IsSelected set.
        /// </summary>
        private bool showOnlyImplemented = true;

        public EndpointViewModel(EndpointInfo endpointInfo, IEnumerable<ClusterItem> clusters, CommissionedDevice device)
        {
            this.endpointInfo = endpointInfo;
            Clusters = clusters;
            // The view comes from the collection passed to the constructor, and assigning Clusters
            // later does not replace clustersView. GetDefaultView returns the default view shared
            // for this collection, so other bindings to it see the same filter.
            clustersView = CollectionViewSource.GetDefaultView(Clusters);
            ClustersView.Filter = FilterCluster;
            Device = device;
            // Translates the enum name of each entry in EndpointInfo.DeviceType and joins the
            // results with a decoded separator; a null EndpointInfo or DeviceType gives an empty
            // string.
            deviceTypeString = EndpointInfo?.DeviceType != null
                ? string.Join(
                    StringDecoder.Decode("oA=="),
                    EndpointInfo.DeviceType.Select(deviceType => Localizer.Translate(Enum.GetName(typeof(Zenvatix.Matter.Core.Commissioning.DeviceInformation.DeviceType), deviceType))))
                : string.Empty;
            RaisePropertyChanged(StringDecoder.Decode(""));
        }

        public int Endpoint => EndpointInfo.EndpointId;

        public string EndpointName => EndpointInfo.EndpointName;

        public IEnumerable<ClusterItem> Clusters
        {
            get => clusters;
            set => clusters = value;
        }

        public ICollectionView ClustersView => clustersView;

        public CommissionedDevice Device
        {
            get => device;
            set => device = value;
        }

        /// <summary>
        /// Builds a new ObservableCollection on every read, so callers get a fresh snapshot of the
        /// current filter each time rather than a stable instance.
        /// </summary>
        public ObservableCollection<ClusterItem> FilteredClusters
        {
            get
            {
                if (!ShowOnlyImplemented)
                {
                    return new ObservableCollection<ClusterItem>(Clusters);
                }

                return new ObservableCollection<ClusterItem>(Clusters.Where(cluster => cluster.IsSelected));
            }
        }

        public EndpointInfo EndpointInfo => endpointInfo;

        public bool ShowOnlyImplemented
        {
            get => showOnlyImplemented;
            set
            {
                // Returns early on an unchanged value, so bindings are not notified and the view
                // is not refreshed for nothing.
                if (showOnlyImplemented == value)
                {
                    return;
                }

                showOnlyImplemented = value;
                RaisePropertyChanged(StringDecoder.Decode(""));
                RaisePropertyChanged(StringDecoder.Decode(""));
                // Refresh re-runs FilterCluster over every item in the view.
                ClustersView.Refresh();
            }
        }

        /// <summary>
        /// Items that are not ClusterItem are always excluded; a cluster passes when the filter is
        /// off or when it is selected.
        /// </summary>
        private bool FilterCluster(object item)
        {
            if (item is not ClusterItem cluster)
            {
                return false;
            }

            return !ShowOnlyImplemented || cluster.IsSelected;
        }

        public string DeviceTypeString => deviceTypeString;

        /// <summary>
        /// Builds and enumerates a new FilteredClusters on each read; true when at least one
        /// cluster passes the current filter.
        /// </summary>
        public bool HasVisibleClusters => FilteredClusters.Any();
    }
}
