/*
 * Plain data holder for licence details, read and written by Json.NET. Each property maps to a
 * fixed camel-case JSON key through JsonProperty, so renaming a C# property does not change the
 * JSON. Setters store values as given, with no checks or notifications, and every property stays
 * null until it is set.
 */
using Newtonsoft.Json;

namespace midaLio
{
    public sealed class LicenceInfo
    {
        private string name;
        private string guid;
        private string publicKey;
        private string licenceKey;

        public LicenceInfo()
        {
        }

        [Newtonsoft.Json.JsonPropertyAttribute("name")]
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("guid")]
        public string Guid
        {
            get
            {
                return this.guid;
            }
            set
            {
                this.guid = value;
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("publicKey")]
        public string PublicKey
        {
            get
            {
                return this.publicKey;
            }
            set
            {
                this.publicKey = value;
            }
        }

        /// <summary>
        /// Uses the same JSON key as LicenceRequest.LicenceKey, so both types carry the key under
        /// one name.
        /// </summary>
        [Newtonsoft.Json.JsonPropertyAttribute("licenceKey")]
        public string LicenceKey
        {
            get
            {
                return this.licenceKey;
            }
            set
            {
                this.licenceKey = value;
            }
        }
    }
}
