// Stand-in for the tool's Windows WLAN scanner, which no part holds. It asks Windows' Wi-Fi
// adapters (WinRT Windows.Devices.WiFi) for the networks in range and keeps the last list.
using Windows.Devices.WiFi;
using Windows.Networking.Connectivity;

namespace midaLio
{
    public static class WifiScanner
    {
        private static IReadOnlyList<WifiNetwork> cachedNetworks = Array.Empty<WifiNetwork>();

        public static IReadOnlyList<WifiNetwork> GetCachedNetworks() => cachedNetworks;

        public static async Task<IReadOnlyList<WifiNetwork>> ScanAsync()
        {
            var networks = new List<WifiNetwork>();
            try
            {
                if (await WiFiAdapter.RequestAccessAsync() != WiFiAccessStatus.Allowed)
                {
                    return cachedNetworks = networks;
                }

                foreach (var adapter in await WiFiAdapter.FindAllAdaptersAsync())
                {
                    await adapter.ScanAsync();
                    var connected = await adapter.NetworkAdapter.GetConnectedProfileAsync();
                    foreach (var found in adapter.NetworkReport.AvailableNetworks)
                    {
                        if (string.IsNullOrEmpty(found.Ssid) || networks.Any(n => n.GetSsid() == found.Ssid))
                        {
                            continue;
                        }

                        var network = new WifiNetwork();
                        network.SetSsid(found.Ssid);
                        network.SetSecured(found.SecuritySettings.NetworkAuthenticationType != NetworkAuthenticationType.Open80211);
                        network.SetConnected(connected?.ProfileName == found.Ssid);
                        networks.Add(network);
                    }
                }
            }
            catch (Exception ex)
            {
                Zenvatix.Matter.Shared.Logger.Warning(nameof(WifiScanner), nameof(ScanAsync), ex.GetType().Name);
            }

            return cachedNetworks = networks;
        }
    }
}
