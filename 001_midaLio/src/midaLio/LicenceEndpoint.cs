namespace midaLio
{
    public sealed class LicenceEndpoint
    {
        private string licenceKey;
        private bool legacyMode;
        private int retryCount;
        private bool appendSuffix;

        public LicenceEndpoint()
        {
        }

        private static readonly LicenceEndpoint instance = new LicenceEndpoint();

        public static LicenceEndpoint GetInstance()
        {
            return LicenceEndpoint.instance;
        }

        public string GetLicenceKey()
        {
            return this.licenceKey;
        }

        public void SetLicenceKey(string value)
        {
            this.licenceKey = value;
        }

        public bool GetLegacyMode()
        {
            return this.legacyMode;
        }

        public void SetLegacyMode(bool  value)
        {
            this.legacyMode = value;
        }

        public int GetRetryCount()
        {
            return this.retryCount;
        }

        public void SetRetryCount(int value)
        {
            this.retryCount = value;
        }

        public bool GetAppendSuffix()
        {
            return this.appendSuffix;
        }

        public void SetAppendSuffix(bool value)
        {
            this.appendSuffix = value;
        }

        public bool IsManualEntry
        {
            get
            {
                return this.GetLicenceKey() == null;
            }
        }

        public string Endpoint
        {
            get
            {
                if (this.IsManualEntry)
                {
                    return midaLio.StringDecoder.Decode("");
                }
                return !this.GetAppendSuffix() ? this.GetLicenceKey() : this.GetLicenceKey() + midaLio.StringDecoder.Decode("ist3NRSnpePehnBz");
            }
        }
    }
}
