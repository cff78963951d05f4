/*
 * Data shape for device credentials, mapped by Newtonsoft.Json to the camelCase keys named in each
 * attribute.
 */
using Newtonsoft.Json;

namespace midaLio
{
    public sealed class DeviceCredentials
    {
        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("privateKey")]
        public string PrivateKey { get; set; }

        [JsonProperty("mac")]
        public string Mac { get; set; }

        [JsonProperty("clientName")]
        public string ClientName { get; set; }
    }
}
