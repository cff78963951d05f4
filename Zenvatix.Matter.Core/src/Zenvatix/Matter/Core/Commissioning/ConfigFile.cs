namespace Zenvatix.Matter.Core.Commissioning
{
	using System.Collections.Generic;
	using Newtonsoft.Json;

    /// <summary>
    /// Represents the config file for the processor. This file contains the username, password,
    /// processor MAC, and a list of commissioned devices.
    /// </summary>
    public class ConfigFile
	{
		private string username = string.Empty;
		private string password = string.Empty;
		private string processorMac;
		private List<CommissionedDevice> devices;

        /// <summary>
		/// Initializes a new instance of the <see cref="ConfigFile"/> class.
		/// </summary>
		public ConfigFile() { }


		[JsonProperty("username")]
		public string Username
		{
			get { return username; }
			set { username = value; }
		}


		[JsonProperty("password")]
		public string Password
		{
			get { return password; }
			set { password = value; }
		}


		[JsonProperty("processorMac")]
		public string ProcessorMac
		{
			get { return processorMac; }
			set { processorMac = value; }
		}


        /// <summary>
        /// Stores the commissioned devices.
        /// </summary>
        [JsonProperty("devices")]
		public List<CommissionedDevice> Devices
		{
			get { return devices; }
			set { devices = value; }
		}
	}
}
