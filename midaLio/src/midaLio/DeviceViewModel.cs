/*
 * Wraps a commissioned device for display. It exposes the device, a combined name string, a flag
 * fixed at construction from the device's communication type, and a collection of endpoint view
 * models seen through its filtered default collection view. The filter keeps only endpoint items
 * that report visible clusters, so endpoints added without visible clusters stay hidden in any
 * bound view.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using Zenvatix.Matter.Core.Commissioning;

namespace midaLio
{
	public sealed class DeviceViewModel : ObservableBase
	{
		public CommissionedDevice Device
		{
			get
			{
				return this.device;
			}
		}

		public bool HasCommunicationTypeInfo
		{
			get
			{
				return this.Device.CommunicationType != null;
			}
		}

		public bool IsThread
		{
			get
			{
				return this.isThread;
			}
		}

		public string DeviceName
		{
			get
			{
				return this.Device?.FriendlyName + StringCipher.Decode("UXIhJyTI5MgUf0gnYYSt") + this.Device?.CrestronDeviceId;
			}
		}

		public ObservableCollection<EndpointViewModel> EndpointClusters
		{
			get
			{
				return this.endpointClusters;
			}
		}

		public ICollectionView EndpointClustersView
		{
			get
			{
				return this.endpointClustersView;
			}
		}

		public DeviceViewModel(CommissionedDevice device)
		{
			this.device = device;
			// This is computed once, so later changes to the device's communication type do not
			// update it. A null communication type gives false.
			this.isThread = (device.CommunicationType != null && device.CommunicationType.Contains(StringCipher.Decode("BTdzBiDa"), StringComparison.CurrentCultureIgnoreCase));
			// GetDefaultView returns the view shared by every binding to this same collection, so
			// the filter set next applies to all of them.
			this.endpointClustersView = CollectionViewSource.GetDefaultView(this.EndpointClusters);
			// The predicate is built on first use and cached in a static field, so every instance
			// shares one delegate.
			EndpointClustersView.Filter = DeviceViewModel.DefaultFilter.filterPredicate ?? (DeviceViewModel.DefaultFilter.filterPredicate = new Predicate<object>(DeviceViewModel.DefaultFilter.Instance.Matches));
		}

		private readonly CommissionedDevice device;

		private readonly bool isThread;

		private readonly ObservableCollection<EndpointViewModel> endpointClusters = new ObservableCollection<EndpointViewModel>();

		private readonly ICollectionView endpointClustersView;

		[Serializable]
		private sealed class DefaultFilter
		{
			public static readonly DeviceViewModel.DefaultFilter Instance = new DeviceViewModel.DefaultFilter();

			public static Predicate<object> filterPredicate;

			internal bool Matches(object item)
			{
				EndpointViewModel endpoint = item as EndpointViewModel;
				// Items that are not endpoint view models are filtered out as well.
				return endpoint != null && endpoint.HasVisibleClusters;
			}
		}
	}
}
