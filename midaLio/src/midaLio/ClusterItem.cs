/*
 * Pairs a Cluster value with a selection flag for list display. ClusterName is worked out again on
 * each read, and neither setter raises a change notification.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Zenvatix.Matter.Core.Utilities.Clusters;

namespace midaLio
{
	/// <summary>
	/// Represents a single cluster selection
	/// </summary>
	public sealed class ClusterItem
	{
		private Cluster cluster;
		private bool isSelected;

		public ClusterItem(Cluster cluster, bool isSelected)
		{
			this.cluster = cluster;
			this.isSelected = isSelected;
		}

		public Cluster GetCluster()
		{
			return this.cluster;
		}

		public void SetCluster(Cluster value)
		{
			this.cluster = value;
		}

		public string ClusterName
		{
			get
			{
				// Enum.GetName gives null when the stored value is not a defined Cluster member,
				// and that null is what the localizer then receives.
				return midaLio.Localizer.Translate(System.Enum.GetName<Cluster>(this.GetCluster()));
			}
		}

		public bool IsSelected
		{
			get
			{
				return this.isSelected;
			}
			set
			{
				this.isSelected = value;
			}
		}
	}
}
