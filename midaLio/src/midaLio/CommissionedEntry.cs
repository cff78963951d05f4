/*
 * Wraps a commissioned device for a bound list. It passes the name, device id and IP address
 * through to the wrapped device, and it keeps view-side state itself: mDNS presence, licence
 * status and whether the id is valid. Changes that touch the device or the licence go through
 * NotifyDeviceChanged, which raises PropertyChanged and then calls the device-changed handlers
 * with the wrapped device; the other changes raise PropertyChanged alone. Both delegate fields are
 * updated with compare-and-swap loops, so subscribing from several threads does not lose handlers.
 */
using System;
using System.Net;
using System.Threading;
using System.ComponentModel;
using System.Collections.Generic;
using Zenvatix.Matter.Core.Commissioning;
using Zenvatix.Matter.Shared;

namespace midaLio
{
	public sealed class CommissionedEntry : INotifyPropertyChanged, IDisposable
	{
		private CommissionedDevice device;
		/// <summary>
		/// Set to local time when the entry is built. It is a public field rather than a property,
		/// so WPF bindings and change notifications do not cover it.
		/// </summary>
		public DateTime createdAt = DateTime.Now;
		/// <summary>
		/// Counts mDNS misses in a row. A detection resets it to 0, so presence is lost only after
		/// four misses in a row.
		/// </summary>
		private int missedMdnsCount;
		private PropertyChangedEventHandler propertyChanged;
		private CommissionedDeviceHandler deviceChanged;
		private bool isLicenced;
		private bool licenceConnectionFailed;
		/// <summary>
		/// Starts true, so a new entry counts as valid until told otherwise.
		/// </summary>
		private bool validCrestronDeviceId = true;

		public CommissionedEntry(CommissionedDevice device, CommissionedDeviceHandler handler)
		{
			this.device = device;
			this.AddDeviceChangedHandler(handler);
		}

		public CommissionedDevice Device
		{
			get
			{
				return this.device;
			}
			set
			{
				// Preserve the existing FriendlyName when the stored device is replaced.
				if (this.FriendlyName != value.FriendlyName)
				{
					// The incoming device object itself is modified here, and swapping the device
					// raises no notification.
					string text = this.FriendlyName;
					this.device = value;
					this.device.FriendlyName = text;
					return;
				}
				this.device = value;
			}
		}

		public string FriendlyName
		{
			get
			{
				return this.device.FriendlyName;
			}
			set
			{
				// Blank names, whitespace-only names and unchanged values are ignored, so clearing
				// the name leaves the old one in place.
				if (string.IsNullOrWhiteSpace(value) || value == this.device.FriendlyName)
				{
					return;
				}
				this.device.FriendlyName = value;
				this.NotifyDeviceChanged(midaLio.StringDecoder.Decode(""));
			}
		}

		public ushort CrestronDeviceId
		{
			get
			{
				return this.device.CrestronDeviceId;
			}
			set
			{
				if (value == this.device.CrestronDeviceId)
				{
					return;
				}
				// Writes through to the wrapped device and tells device-changed subscribers, while
				// ValidCrestronDeviceId only notifies the view.
				this.device.CrestronDeviceId = value;
				this.NotifyDeviceChanged(midaLio.StringDecoder.Decode(""));
			}
		}

		public IPAddress IpAddress
		{
			get
			{
				return this.device.IpAddress;
			}
		}

		public bool ValidCrestronDeviceId
		{
			get
			{
				return this.validCrestronDeviceId;
			}
			set
			{
				if (value == this.validCrestronDeviceId)
				{
					return;
				}
				this.validCrestronDeviceId = value;
				this.RaisePropertyChanged(midaLio.StringDecoder.Decode(""));
			}
		}

		public bool DetectedInMdns
		{
			get
			{
				// Example: after three misses the count is 3 and the device still reports as
				// detected; the fourth miss makes it 4 and it reports as not detected.
				return this.missedMdnsCount <= 3;
			}
			set
			{
				string source = midaLio.StringDecoder.Decode("");
				string category = midaLio.StringDecoder.Decode("");
				Logger.Debug(source, category, $"{midaLio.StringDecoder.Decode("")}{value}{midaLio.StringDecoder.Decode("")}{this.Device.NodeId}", System.Array.Empty<object>());
				// True resets the counter to 0. False adds one miss instead of marking the device
				// absent at once.
				this.missedMdnsCount = value ? 0 : (this.missedMdnsCount + 1);
				this.RaiseMdnsPropertyChanged(midaLio.StringDecoder.Decode(""));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged
		{
			add
			{
				// Combines with the list just read, then swaps only if no other thread changed the
				// field in the meantime; otherwise it retries with the newer list.
				PropertyChangedEventHandler propertyChangedEventHandler = this.propertyChanged;
				PropertyChangedEventHandler propertyChangedEventHandler2;
				do
				{
					propertyChangedEventHandler2 = propertyChangedEventHandler;
					PropertyChangedEventHandler value2 = (PropertyChangedEventHandler)System.Delegate.Combine(propertyChangedEventHandler2, value);
					propertyChangedEventHandler = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.propertyChanged, value2, propertyChangedEventHandler2);
				}
				while ((object)propertyChangedEventHandler != propertyChangedEventHandler2);
			}
			remove
			{
				// Same retry loop as add, using Delegate.Remove. Removing a handler that is not
				// subscribed leaves the list as it was.
				PropertyChangedEventHandler propertyChangedEventHandler = this.propertyChanged;
				PropertyChangedEventHandler propertyChangedEventHandler2;
				do
				{
					propertyChangedEventHandler2 = propertyChangedEventHandler;
					PropertyChangedEventHandler value2 = (PropertyChangedEventHandler)System.Delegate.Remove(propertyChangedEventHandler2, value);
					propertyChangedEventHandler = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.propertyChanged, value2, propertyChangedEventHandler2);
				}
				while ((object)propertyChangedEventHandler != propertyChangedEventHandler2);
			}
		}

		public void AddDeviceChangedHandler(CommissionedDeviceHandler e)
		{
			CommissionedDeviceHandler current = this.deviceChanged;
			CommissionedDeviceHandler q;
			do
			{
				q = current;
				CommissionedDeviceHandler value = (CommissionedDeviceHandler)System.Delegate.Combine(q, e);
				current = System.Threading.Interlocked.CompareExchange<CommissionedDeviceHandler>(ref this.deviceChanged, value, q);
			}
			while ((object)current != q);
		}

		public void RemoveDeviceChangedHandler(CommissionedDeviceHandler e)
		{
			CommissionedDeviceHandler current = this.deviceChanged;
			CommissionedDeviceHandler q;
			do
			{
				q = current;
				CommissionedDeviceHandler value = (CommissionedDeviceHandler)System.Delegate.Remove(q, e);
				current = System.Threading.Interlocked.CompareExchange<CommissionedDeviceHandler>(ref this.deviceChanged, value, q);
			}
			while ((object)current != q);
		}

		public bool IsLicenced
		{
			get
			{
				return this.isLicenced;
			}
			set
			{
				if (this.isLicenced == value)
				{
					return;
				}
				this.isLicenced = value;
				// Each of these three calls also runs the device-changed handlers, so one licence
				// change reaches them three times.
				this.NotifyDeviceChanged(midaLio.StringDecoder.Decode(""));
				this.NotifyDeviceChanged(midaLio.StringDecoder.Decode(""));
				this.NotifyDeviceChanged(midaLio.StringDecoder.Decode(""));
			}
		}

		public bool LicenceConnectionFailed
		{
			get
			{
				return this.licenceConnectionFailed;
			}
			set
			{
				if (this.licenceConnectionFailed == value)
				{
					return;
				}
				this.licenceConnectionFailed = value;
				// Raises PropertyChanged only; the device-changed handlers are not told of a
				// connection failure.
				PropertyChangedEventHandler propertyChangedEventHandler = this.propertyChanged;
				if (propertyChangedEventHandler != null)
				{
					propertyChangedEventHandler(this, new PropertyChangedEventArgs(midaLio.StringDecoder.Decode("")));
				}
				PropertyChangedEventHandler propertyChangedEventHandler2 = this.propertyChanged;
				if (propertyChangedEventHandler2 != null)
				{
					propertyChangedEventHandler2(this, new PropertyChangedEventArgs(midaLio.StringDecoder.Decode("")));
				}
			}
		}

		public string LicenceIcon
		{
			get
			{
				// The icon depends only on IsLicenced; a failed licence connection does not change
				// it.
				if (!this.IsLicenced)
				{
					return midaLio.StringDecoder.Decode("");
				}
				return midaLio.StringDecoder.Decode("");
			}
		}

		public string LicenceToolTip
		{
			get
			{
				// Connection failure is checked first, so it takes priority over the licensed and
				// unlicensed texts.
				if (this.LicenceConnectionFailed)
				{
					return midaLio.StringDecoder.Decode("");
				}
				if (!this.IsLicenced)
				{
					return midaLio.StringDecoder.Decode("");
				}
				return midaLio.StringDecoder.Decode("");
			}
		}

		private void NotifyDeviceChanged(string q)
		{
			// Copying each delegate to a local first means a handler removed between the null
			// check and the call cannot cause a null invocation.
			PropertyChangedEventHandler propertyChangedEventHandler = this.propertyChanged;
			if (propertyChangedEventHandler != null)
			{
				propertyChangedEventHandler(this, new PropertyChangedEventArgs(q));
			}
			CommissionedDeviceHandler handler = this.deviceChanged;
			if (handler == null)
			{
				return;
			}
			handler(this.device);
		}

		private void RaisePropertyChanged(string name)
		{
			PropertyChangedEventHandler propertyChangedEventHandler = this.propertyChanged;
			if (propertyChangedEventHandler == null)
			{
				return;
			}
			propertyChangedEventHandler(this, new PropertyChangedEventArgs(name));
		}

		private void RaiseMdnsPropertyChanged(string name)
		{
			PropertyChangedEventHandler propertyChangedEventHandler = this.propertyChanged;
			if (propertyChangedEventHandler == null)
			{
				return;
			}
			propertyChangedEventHandler(this, new PropertyChangedEventArgs(name));
		}

		public void Dispose()
		{
			// Removing the current invocation list from itself yields null, so every
			// device-changed subscriber is dropped; PropertyChanged subscribers are kept.
			this.RemoveDeviceChangedHandler(this.deviceChanged);
		}
	}
}
