using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace midaLio
{
    public sealed class NetworkSelectionViewModel : ObservableBase
    {
        private LicenceEndpoint selectedNetwork;
        private bool isScanning;
        private readonly ObservableCollection<LicenceEndpoint> networks = new ObservableCollection<LicenceEndpoint>();
        private string manualSsid = string.Empty;

        public NetworkSelectionViewModel()
        {
        }

        public ObservableCollection<LicenceEndpoint> Networks => networks;

        public LicenceEndpoint SelectedNetwork
        {
            get => selectedNetwork;
            set
            {
                if (ReferenceEquals(selectedNetwork, value))
                {
                    return;
                }

                selectedNetwork = value;
                base.RaisePropertyChanged(StringDecoder.Decode(""));
                base.RaisePropertyChanged(StringDecoder.Decode("45BZOxS8oezvjWAoAw=="));
                base.RaisePropertyChanged(StringDecoder.Decode(""));
                base.RaisePropertyChanged(StringDecoder.Decode("+ZB9Pg=="));
            }
        }

        public string ManualSsid
        {
            get => manualSsid;
            set
            {
                if (manualSsid == value)
                {
                    return;
                }

                manualSsid = value;
                base.RaisePropertyChanged(StringDecoder.Decode(""));
                base.RaisePropertyChanged(StringDecoder.Decode("+ZB9Pg=="));
            }
        }

        public bool IsManualEntry => SelectedNetwork?.IsManualEntry ?? false;

        public bool IsPasswordRequired
        {
            get
            {
                if (!IsManualEntry)
                {
                    return SelectedNetwork?.GetLegacyMode() ?? true;
                }

                return true;
            }
        }

        public string Ssid
        {
            get
            {
                if (!IsManualEntry)
                {
                    return SelectedNetwork?.GetLicenceKey();
                }

                return manualSsid?.Trim();
            }
        }

        public bool IsScanning
        {
            get => isScanning;
            private set
            {
                isScanning = value;
                base.RaisePropertyChanged(StringDecoder.Decode("45BHORunrunEhA=="));
            }
        }

        public ICommand RescanCommand => new RelayCommand(ExecuteRescan, null);

        public new void RaisePropertyChanged(string preferredSsid)
        {
            LoadNetworks(WifiScanner.GetCachedNetworks(), preferredSsid);
        }

        private void LoadNetworks(IReadOnlyList<LicenceEndpoint> scannedNetworks, string preferredSsid)
        {
            Networks.Clear();
            foreach (LicenceEndpoint network in scannedNetworks)
            {
                Networks.Add(network);
            }

            Networks.Add(LicenceEndpoint.GetInstance());

            if (string.IsNullOrEmpty(preferredSsid))
            {
                SelectedNetwork = Networks.FirstOrDefault(network => network.GetAppendSuffix()) ?? Networks[0];
                return;
            }

            LicenceEndpoint match = Networks.FirstOrDefault(network => string.Equals(network.GetLicenceKey(), preferredSsid, StringComparison.Ordinal));
            if (match != null)
            {
                SelectedNetwork = match;
                return;
            }

            ManualSsid = preferredSsid;
            SelectedNetwork = LicenceEndpoint.GetInstance();
        }

        private async void ScanNetworks()
        {
            if (IsScanning)
            {
                return;
            }

            IsScanning = true;
            bool wasManualEntry = IsManualEntry;
            try
            {
                IReadOnlyList<LicenceEndpoint> scannedNetworks = await WifiScanner.ScanAsync();
                LoadNetworks(scannedNetworks, wasManualEntry ? null : Ssid);
                if (wasManualEntry)
                {
                    SelectedNetwork = LicenceEndpoint.GetInstance();
                }
            }
            finally
            {
                IsScanning = false;
            }
        }

        private void ExecuteRescan(object parameter)
        {
            ScanNetworks();
        }
    }
}
