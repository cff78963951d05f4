// Stand-in for the tool's Windows WLAN scanner, which no part holds. It asks Windows' Wi-Fi
// adapters (WinRT Windows.Devices.WiFi) for the networks in range and keeps the last list.
using Windows.Devices.WiFi;
using Windows.Networking.Connectivity;

namespace midaLio
{
    public static class WifiScanner
    {
        private static IReadOnlyList<LicenceEndpoint> cachedNetworks = Array.Empty<LicenceEndpoint>();

        public static IReadOnlyList<LicenceEndpoint> GetCachedNetworks() => cachedNetworks;

        public static async Task<IReadOnlyList<LicenceEndpoint>> ScanAsync()
        {
            var networks = new List<LicenceEndpoint>();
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
                        if (string.IsNullOrEmpty(found.Ssid) || networks.Any(n => n.GetLicenceKey() == found.Ssid))
                        {
                            continue;
                        }

                        var network = new LicenceEndpoint();
                        network.SetLicenceKey(found.Ssid);
                        network.SetLegacyMode(found.SecuritySettings.NetworkAuthenticationType != NetworkAuthenticationType.Open80211);
                        network.SetAppendSuffix(connected?.ProfileName == found.Ssid);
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
