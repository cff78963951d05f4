using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows;
using Makaretu.Dns;
using Newtonsoft.Json;

namespace midaLio
{
    /// <summary>
    /// The Apple TV page (the shell's AppleTvVM). It keeps the Apple TV configuration file
    /// (SystemConfig: this tool's client identity, the processor MAC, each Apple TV's pairing and
    /// offline key), lists the Apple TVs as AppleTvDevice rows, gives them the address and port
    /// that mDNS finds for their companion-link service, and counts the cloud licences.
    /// </summary>
    public sealed class AppleTvViewModel : ObservableBase, IDisposable
    {
        private static readonly DomainName CompanionLinkService = new DomainName("_companion-link._tcp.local");

        /// <summary>The page the rows save to and refresh (AppState.Current).</summary>
        public static AppleTvViewModel Current { get; private set; }

        private readonly MulticastService mdns = new MulticastService();
        private bool loading;
        private string procIpAddr;
        private ControllerType procType = ControllerType.Unselected;

        public AppleTvViewModel() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "midaLio", "AppleTv.json"))
        {
        }

        public AppleTvViewModel(string configPath)
        {
            Current = this;
            ConfigPath = configPath;
            Manifest = File.Exists(configPath) ? JsonConvert.DeserializeObject<SystemConfig>(File.ReadAllText(configPath)) : new SystemConfig();
            if (string.IsNullOrEmpty(Manifest.Client.Guid))
            {
                Manifest.Client.Guid = Guid.NewGuid().ToString();
                Manifest.Client.PrivateKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            }

            loading = true;
            foreach (LicenceInfo info in Manifest.Devices)
            {
                Devices.Add(new AppleTvDevice { Name = info.Name, Key = info.LicenceKey, AppleTvUniqueIdentifier = info.Guid, AppleTvPublicKey = info.PublicKey });
            }
            loading = false;
            Save();

            FinishStepCommand = new RelayCommand(_ => { Save(); Refresh(); });
            MigrateCommand = new RelayCommand(_ => new ReportWindow { Owner = Application.Current.MainWindow, DataContext = new DeviceCommand { ProcType = ProcType } }.ShowDialog());
            RefreshLicences();

            mdns.NetworkInterfaceDiscovered += (_, _) => mdns.SendQuery(CompanionLinkService, type: DnsType.PTR);
            mdns.AnswerReceived += OnAnswerReceived;
            mdns.Start();
        }

        public string ConfigPath { get; }

        /// <summary>The configuration file; its Client is this tool's identity towards the Apple TVs.</summary>
        public SystemConfig Manifest { get; }

        public ObservableCollection<AppleTvDevice> Devices { get; } = new ObservableCollection<AppleTvDevice>();

        /// <summary>The processor the Apple TV licences are bound to.</summary>
        public string ProcMacAddr
        {
            get => Manifest.Client.Mac;
            set
            {
                Manifest.Client.Mac = value;
                Save();
                RefreshLicences();
            }
        }

        public string ProcIpAddr
        {
            get => procIpAddr;
            set { procIpAddr = value; OnPropertyChanged(nameof(ProcIpAddr)); }
        }

        public ControllerType ProcType
        {
            get => procType;
            set { procType = value; OnPropertyChanged(nameof(ProcType)); }
        }

        public int LicenceCount { get; private set; }

        public int LicencesToAssign { get; private set; }

        public bool LicenceConnectionFailed { get; private set; }

        public RelayCommand FinishStepCommand { get; }

        public RelayCommand MigrateCommand { get; }

        public RelayCommand GoHomeCommand => new RelayCommand(_ =>
        {
            DeviceRegistry.Current.CurrentMode = AppMode.Startup;
            DeviceRegistry.Current.CurrentView = DeviceRegistry.Current.StartupVm;
        });

        public void Save()
        {
            if (loading)
            {
                return;
            }

            Manifest.Devices = Devices.Where(d => !string.IsNullOrWhiteSpace(d.Name)).Select(d => new LicenceInfo
            {
                Name = d.Name, Guid = d.AppleTvUniqueIdentifier, PublicKey = d.AppleTvPublicKey, LicenceKey = d.Key
            }).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(Manifest, Formatting.Indented));
        }

        public void Refresh()
        {
            CalculateLicenceTally();
            OnPropertyChanged(string.Empty);
            foreach (AppleTvDevice device in Devices)
            {
                device.RaisePropertyChanged(string.Empty);
            }
        }

        /// <summary>
        /// The cloud licences go to the paired Apple TVs without an offline key, in list order.
        /// </summary>
        public void CalculateLicenceTally()
        {
            int index = 0;
            foreach (AppleTvDevice device in Devices)
            {
                device.LicenceCount = LicenceCount;
                device.PairIndex = device.IsPaired && device.IsCloudLicenced ? ++index : 0;
                device.IsLicenced = device.PairIndex > 0 && device.PairIndex <= LicenceCount;
            }

            LicencesToAssign = Math.Max(0, LicenceCount - index);
        }

        public void OnDeviceRenamed(AppleTvDevice device)
        {
            Save();
            Refresh();
        }

        /// <summary>Offline keys are bound to the processor MAC, so a move clears them.</summary>
        public void RemoveAllOfflineKeys()
        {
            foreach (AppleTvDevice device in Devices)
            {
                device.Key = string.Empty;
            }
        }

        private void RefreshLicences()
        {
            int? count = string.IsNullOrWhiteSpace(ProcMacAddr) ? 0 : LicenceServer.QueryLicenceCount(ProcMacAddr);
            LicenceConnectionFailed = count == null;
            LicenceCount = count ?? 0;
            Refresh();
        }

        // An Apple TV answers with its companion-link SRV record (port, host) and the host's A record.
        private void OnAnswerReceived(object sender, MessageEventArgs e)
        {
            var records = e.Message.Answers.Concat(e.Message.AdditionalRecords).ToList();
            foreach (SRVRecord srv in records.OfType<SRVRecord>().Where(r => r.Name.Parent().Equals(CompanionLinkService)))
            {
                IPAddress address = records.OfType<ARecord>().FirstOrDefault(a => a.Name.Equals(srv.Target))?.Address;
                if (address != null)
                {
                    Application.Current?.Dispatcher.BeginInvoke(() => OnAppleTvFound(srv.Name.Labels[0], address, srv.Port));
                }
            }
        }

        private void OnAppleTvFound(string name, IPAddress address, ushort port)
        {
            AppleTvDevice device = Devices.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
            if (device == null)
            {
                device = new AppleTvDevice { Name = name };
                Devices.Add(device);
                Save();
            }

            device.Port = port;
            device.IpAddress = address;
        }

        public void Dispose()
        {
            mdns.Stop();
        }
    }
}
