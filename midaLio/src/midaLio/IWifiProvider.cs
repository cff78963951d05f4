namespace midaLio
{
    /// <summary>
    /// The Wi-Fi network that BLE devices are commissioned onto, as the Matter page keeps it; the
    /// phone's provisioning server reads and sets it too.
    /// </summary>
    public interface IWifiProvider
    {
        string GetSsid();

        bool HasCredentials();

        void SetCredentials(string ssid, string passphrase);
    }
}
