namespace midaLio
{
    public sealed class WifiNetwork
    {
        private string ssid;
        private bool secured;
        private int retryCount;
        private bool connected;

        public WifiNetwork()
        {
        }

        private static readonly WifiNetwork instance = new WifiNetwork();

        public static WifiNetwork GetInstance()
        {
            return WifiNetwork.instance;
        }

        public string GetSsid()
        {
            return this.ssid;
        }

        public void SetSsid(string value)
        {
            this.ssid = value;
        }

        public bool GetSecured()
        {
            return this.secured;
        }

        public void SetSecured(bool  value)
        {
            this.secured = value;
        }

        public int GetRetryCount()
        {
            return this.retryCount;
        }

        public void SetRetryCount(int value)
        {
            this.retryCount = value;
        }

        public bool GetConnected()
        {
            return this.connected;
        }

        public void SetConnected(bool value)
        {
            this.connected = value;
        }

        public bool IsManualEntry
        {
            get
            {
                return this.GetSsid() == null;
            }
        }

        public string DisplayName
        {
            get
            {
                if (this.IsManualEntry)
                {
                    return midaLio.StringDecoder.Decode("");
                }
                return !this.GetConnected() ? this.GetSsid() : this.GetSsid() + midaLio.StringDecoder.Decode("ist3NRSnpePehnBz");
            }
        }
    }
}
