/*
 * Backs a network picker: Networks holds the scanned networks followed by one item from
 * WifiNetwork.GetInstance(), and the selected item determines Ssid and whether a password is
 * required. When that item reports IsManualEntry, Ssid comes from the trimmed ManualSsid text
 * instead of the network. The public RaisePropertyChanged(string) loads networks from
 * WifiScanner's cache, while RescanCommand starts an asynchronous scan; both paths end in
 * LoadNetworks, which rebuilds the list and chooses a selection from a preferred SSID. The
 * property setters call base.RaisePropertyChanged explicitly, so they send notifications rather
 * than reload the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace midaLio
{
    public sealed class NetworkSelectionViewModel : ObservableBase
    {
        private WifiNetwork selectedNetwork;
        private bool isScanning;
        private readonly ObservableCollection<WifiNetwork> networks = new ObservableCollection<WifiNetwork>();
        private string manualSsid = string.Empty;

        public NetworkSelectionViewModel()
        {
        }

        public ObservableCollection<WifiNetwork> Networks => networks;

        public WifiNetwork SelectedNetwork
        {
            get => selectedNetwork;
            set
            {
                // Reference equality decides whether the selection changed, so a different
                // instance describing the same network still raises notifications.
                if (ReferenceEquals(selectedNetwork, value))
                {
                    return;
                }

                // IsManualEntry, IsPasswordRequired and Ssid are all computed from the selection,
                // so storing it is followed by several notifications.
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

        /// <summary>
        /// False when nothing is selected.
        /// </summary>
        public bool IsManualEntry => SelectedNetwork?.IsManualEntry ?? false;

        /// <summary>
        /// A manual entry always needs a password; otherwise the selected network's GetSecured
        /// decides, and with no selection the answer defaults to true.
        /// </summary>
        public bool IsPasswordRequired
        {
            get
            {
                if (!IsManualEntry)
                {
                    return SelectedNetwork?.GetSecured() ?? true;
                }

                return true;
            }
        }

        /// <summary>
        /// Null when nothing is selected; manual text is trimmed, so " Home " yields "Home".
        /// </summary>
        public string Ssid
        {
            get
            {
                if (!IsManualEntry)
                {
                    return SelectedNetwork?.GetSsid();
                }

                return manualSsid?.Trim();
            }
        }

        public bool IsScanning
        {
            get => isScanning;
            // Notifies on every assignment, even when the value does not change.
            private set
            {
                isScanning = value;
                base.RaisePropertyChanged(StringDecoder.Decode("45BHORunrunEhA=="));
            }
        }

        /// <summary>
        /// Creates a new RelayCommand on each read.
        /// </summary>
        public ICommand RescanCommand => new RelayCommand(ExecuteRescan, null);

        /// <summary>
        /// The new modifier hides ObservableBase.RaisePropertyChanged only for calls made through
        /// this type; a call through an ObservableBase reference reaches the base notification
        /// method instead. Here the argument is a preferred SSID, not a property name.
        /// </summary>
        public new void RaisePropertyChanged(string preferredSsid)
        {
            LoadNetworks(WifiScanner.GetCachedNetworks(), preferredSsid);
        }

        /// <summary>
        /// Rebuilds the list in place and picks a selection. With no preferred SSID it takes the
        /// first connected network, or else the first item, which always exists because the
        /// GetInstance item is appended. Otherwise it takes the network whose SSID matches exactly
        /// and case-sensitively, and if none does, the SSID goes into ManualSsid and the
        /// GetInstance item is selected.
        /// </summary>
        private void LoadNetworks(IReadOnlyList<WifiNetwork> scannedNetworks, string preferredSsid)
        {
            Networks.Clear();
            foreach (WifiNetwork network in scannedNetworks)
            {
                Networks.Add(network);
            }

            Networks.Add(WifiNetwork.GetInstance());

            if (string.IsNullOrEmpty(preferredSsid))
            {
                SelectedNetwork = Networks.FirstOrDefault(network => network.GetConnected()) ?? Networks[0];
                return;
            }

            WifiNetwork match = Networks.FirstOrDefault(network => string.Equals(network.GetSsid(), preferredSsid, StringComparison.Ordinal));
            if (match != null)
            {
                SelectedNetwork = match;
                return;
            }

            // ManualSsid is set before the selection changes, so the text is already in place when
            // the selection notifications fire.
            ManualSsid = preferredSsid;
            SelectedNetwork = WifiNetwork.GetInstance();
        }

        /// <summary>
        /// The IsScanning guard drops a rescan while one is running, and finally clears the flag
        /// even when ScanAsync throws; this async void method does not catch that exception.
        /// </summary>
        private async void ScanNetworks()
        {
            if (IsScanning)
            {
                return;
            }

            IsScanning = true;
            // Captured before the await because LoadNetworks replaces the selection.
            bool wasManualEntry = IsManualEntry;
            try
            {
                IReadOnlyList<WifiNetwork> scannedNetworks = await WifiScanner.ScanAsync();
                // Ssid is evaluated before LoadNetworks clears the list, so the chosen network is
                // selected again if it appears in the new scan. After a manual entry, null picks a
                // default and the GetInstance item is then reselected, leaving ManualSsid
                // untouched.
                LoadNetworks(scannedNetworks, wasManualEntry ? null : Ssid);
                if (wasManualEntry)
                {
                    SelectedNetwork = WifiNetwork.GetInstance();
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
