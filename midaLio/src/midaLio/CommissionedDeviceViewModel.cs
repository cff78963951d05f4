/*
 * Wraps one commissioned device for WPF binding. The constructor records once whether the device's
 * communication type contains a fixed marker, case-insensitively. It also sets up a filtered
 * default view over the endpoint collection, so bound controls show only endpoints whose
 * HasVisibleClusters is true. Callers add EndpointViewModel items to EndpointClusters, and the
 * view follows that collection.
 */
using System;
using System.ComponentModel;
using System.Data.Common;

namespace midaLio
{
    public sealed class CommissionedDeviceViewModel : ObservableBase
    {
        private readonly Zenvatix.Matter.Core.Commissioning.CommissionedDevice _device;
        private readonly System.Collections.ObjectModel.ObservableCollection<EndpointViewModel> _endpointClusters = new System.Collections.ObjectModel.ObservableCollection<EndpointViewModel>();
        private readonly System.ComponentModel.ICollectionView _endpointClustersView;
        private readonly bool _isThread;

        public CommissionedDeviceViewModel(Zenvatix.Matter.Core.Commissioning.CommissionedDevice device)
        {
            this._device = device;
            // A null CommunicationType gives false. The test uses the current culture and runs
            // only here, so IsThread does not change if the device's communication type changes
            // later.
            this._isThread = device.CommunicationType != null && device.CommunicationType.Contains(StringDecoder.Decode("3otmPxut"), System.StringComparison.CurrentCultureIgnoreCase);

            // GetDefaultView returns the view WPF shares for this collection, so the filter set
            // next applies to any control bound to EndpointClusters as well as to
            // EndpointClustersView.
            _endpointClustersView = System.Windows.Data.CollectionViewSource.GetDefaultView(EndpointClusters);
            // The filter runs when items are added. If HasVisibleClusters changes on an item
            // already in the list, the view must be refreshed before it shows or hides that item.
            EndpointClustersView.Filter = obj => obj is EndpointViewModel endpoint && endpoint.HasVisibleClusters;
        }

        public Zenvatix.Matter.Core.Commissioning.CommissionedDevice Device => _device;
        public bool HasCommunicationTypeInfo => Device.CommunicationType is not null;
        public bool IsThread => _isThread;
        public string DeviceName => $"{Device?.FriendlyName}  •  {Device?.CrestronDeviceId}";
        public System.Collections.ObjectModel.ObservableCollection<EndpointViewModel> EndpointClusters => _endpointClusters;
        public System.ComponentModel.ICollectionView EndpointClustersView => _endpointClustersView;
    }
}
