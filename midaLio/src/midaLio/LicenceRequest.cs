/*
 * Request body for licence calls, serialized by Json.NET under the fixed keys "id" and
 * "licenceKey". Both properties are unchecked strings that stay null until set.
 */
using Newtonsoft.Json;

namespace midaLio
{
    public sealed class LicenceRequest
    {
        private string id;
        private string licenceKey;

        public LicenceRequest()
        {
        }

        [Newtonsoft.Json.JsonPropertyAttribute("id")]
        public string Id
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }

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
