/*
 * A JSON-mapped configuration holding credentials and two lists under the keys client, devices and
 * modules. The constructor fills all three with empty instances. FindDevice returns the first
 * device whose Name matches the given name ignoring case, or null if none matches.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace midaLio
{
	public sealed class SystemConfig
	{
		private DeviceCredentials client;

		private List<LicenceInfo> devices;

		private List<LicenceRequest> modules;

		[JsonProperty("client")]
		public DeviceCredentials Client
		{
			get
			{
				return this.client;
			}
			set
			{
				this.client = value;
			}
		}

		[JsonProperty("devices")]
		public List<LicenceInfo> Devices
		{
			get
			{
				return this.devices;
			}
			set
			{
				this.devices = value;
			}
		}

		[JsonProperty("modules")]
		public List<LicenceRequest> Modules
		{
			get
			{
				return this.modules;
			}
			set
			{
				this.modules = value;
			}
		}

		public SystemConfig()
		{
			this.Client = new DeviceCredentials();
			this.Devices = new List<LicenceInfo>();
			this.Modules = new List<LicenceRequest>();
		}

		internal LicenceInfo FindDevice(string name)
		{
			// List.Find returns the first match in list order, or null if none matches, so a
			// duplicate name after the first is never returned.
			return this.Devices.Find(new Predicate<LicenceInfo>(new SystemConfig.NameMatcher
			{
				name = name
			}.Matches));
		}

		private sealed class NameMatcher
		{
			public string name;

			internal bool Matches(LicenceInfo device)
			{
				// Both sides are lower-cased with the current culture. A device with a null Name,
				// or a null search name, throws NullReferenceException once the list has an entry
				// to test.
				return device.Name.ToLower() == this.name.ToLower();
			}
		}
	}
}
