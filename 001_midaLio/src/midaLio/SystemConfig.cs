using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace midaLio
{
	public sealed class SystemConfig
	{
		private Xp client;

		private List<ap> devices;

		private List<yp> modules;

		[JsonProperty("client")]
		public Xp Client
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
		public List<ap> Devices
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
		public List<yp> Modules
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
			this.Client = new Xp();
			this.Devices = new List<ap>();
			this.Modules = new List<yp>();
		}

		internal ap FindDevice(string name)
		{
			return this.Devices.Find(new Predicate<ap>(new SystemConfig.NameMatcher
			{
				name = name
			}.Matches));
		}

		private sealed class NameMatcher
		{
			public string name;

			internal bool Matches(ap device)
			{
				return device.Name.ToLower() == this.name.ToLower();
			}
		}
	}
}
