/*
 * Runs a WPF wizard that finds Matter devices over mDNS, commissions them onto a fabric, and turns
 * the result into a config file for a processor. The constructor wires everything up. A timer
 * repeats the device scan, and the results fill Devices and CommissionableDevices, while a second
 * discovery manager fills DiscoveredProcessors. CommissionDevice asks for a passcode, calls
 * CommissionManager, traces IPv6 routes and assigns each device an ID. OnDeviceUpdate then checks
 * those IDs for clashes and saves locally. The config can be saved, loaded, uploaded over SFTP or
 * extracted from the processor. The shared field _deviceBeingCommissioned gates navigation, and
 * collections bound to the UI are changed on the dispatcher thread.
 */
using Newtonsoft.Json;
using Renci.SshNet;
using Renci.SshNet.Common;
using Serilog;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Zenvatix.Apps.ZenvatixCommissioningTool.Common;
using Zenvatix.Apps.ZenvatixCommissioningTool.Common.Models;
using Zenvatix.Apps.ZenvatixCommissioningTool.Common.Models.CrestronDiscovery;
using Zenvatix.Apps.ZenvatixCommissioningTool.Extensions;
using Zenvatix.Apps.ZenvatixCommissioningTool.Matter.Models;
using Zenvatix.Apps.ZenvatixCommissioningTool.Matter.Views;
using Zenvatix.Apps.ZenvatixCommissioningTool.Models.CrestronDiscovery;
using Zenvatix.Apps.ZenvatixCommissioningTool.ViewModels;
using Zenvatix.Apps.ZenvatixCommissioningTool.Views;
using Zenvatix.Matter.Core.Commissioning;
using Zenvatix.Matter.Core.Commissioning.DeviceInformation;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Core.Discovery;
using Zenvatix.Matter.Core.Discovery.Clients;
using Zenvatix.Matter.Core.Discovery.Models;
using Zenvatix.Matter.Core.Fabric;
using Zenvatix.Matter.Core.Utilities;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Shared;

namespace Zenvatix.Apps.ZenvatixCommissioningTool.Matter.ViewModels
{
    public partial class MatterViewModel : ObservableBase, IDisposable
    {
        /// <summary>
        /// Processor discovery; its DevicesUpdated event feeds OnCrestronDeviceDiscovery, and it is
        /// disposed in Dispose.
        /// </summary>
        private readonly DeviceDiscoveryManager _cresDiscovery;
        /// <summary>
        /// Timer period in milliseconds; it is one second longer than the 15-second scan window
        /// requested in DISCOVER_DEVICES_PERIOD_SECONDS.
        /// </summary>
        private const int DEVICE_DISCOVERY_PERIOD = 16000;
        /// <summary>
        /// Backing field for SelectedNetworkInterface; CommissionDevice reads its IPv6 index to
        /// scope link-local device addresses.
        /// </summary>
        private NetworkInterface _selectedInterface;
        private bool _showCommissioningProgress = false;
        private bool _showCommissioningProgressBar = false;
        private bool _showCancel = false;
        /// <summary>
        /// Drives CommissioningResultColour, CommissioningResultString, ShowTryAgain and
        /// ShowContinue; it is reset to Pending at the start of each commissioning attempt.
        /// </summary>
        private CommissioningResultEnum _commissioningResult = CommissioningResultEnum.Pending;
        private readonly SolidColorBrush _redBrush = new(Color.FromArgb(255, 198, 2, 3));
        private readonly SolidColorBrush _greenBrush = new(Color.FromArgb(255, 33, 137, 27));
        private const string MOD = "MatterViewModel";
        /// <summary>
        /// Serilog logger tagged with Section=Matter; some paths log through
        /// Zenvatix.Matter.Shared.Logger instead.
        /// </summary>
        private static readonly ILogger Log = Serilog.Log.ForContext("Section", "Matter");
        /// <summary>
        /// Uncommissioned devices, added one at a time by OnDeviceDiscovered (deduplicated by
        /// DeviceName) and pruned after each full scan by RemoveNoLongerCommissionableDevices.
        /// </summary>
        public ObservableCollection<DiscoveredDevice> CommissionableDevices { get; } = [];

        /// <summary>
        /// Performs the actual commissioning; its Products and DeviceTypes are later posted by
        /// SetDeviceTypesAsync, and its ProgressUpdate event feeds CommissioningProgress.
        /// </summary>
        private readonly CommissionManager _commissionManager = new();
        public ObservableCollection<CommissionedDeviceViewModel> CommissionedDevices { get; } = [];
        /// <summary>
        /// Backing list for Devices: the complete result of the latest mDNS scan, cleared and
        /// refilled on every scan.
        /// </summary>
        private ObservableCollection<DiscoveredDevice> dg = [];
        private DiscoveryManager _discoveryManager;
        private System.Timers.Timer _deviceDiscoverTimer;
        private const int DISCOVER_DEVICES_PERIOD_SECONDS = 15;
        /// <summary>
        /// Non-null exactly while a commissioning attempt is in progress; IsCommissioning,
        /// CanSelectProcessor and CheckConfigValidity all read it.
        /// </summary>
        private DiscoveredDevice? _deviceBeingCommissioned;
        /// <summary>
        /// Device from the last attempt that threw, kept so OnTryAgain can retry it after
        /// _deviceBeingCommissioned has been cleared.
        /// </summary>
        private DiscoveredDevice? _failedDevice;
        /// <summary>
        /// Decoded passcode of the last attempt; it is prefilled into the passcode dialog, so a
        /// retry keeps it, while CommissionCommand and OnContinueClick clear it.
        /// </summary>
        private string _pin = string.Empty;
        private bool _showMainView = true;
        private bool _showOnlyImplemented = true;
        /// <summary>
        /// Set by OnDeviceUpdate when two devices share an ID; while true, IsConfigValid is false
        /// and the save, upload and device-information commands are disabled.
        /// </summary>
        private bool _hasConflictingIds = false;
        /// <summary>
        /// Path of the last loaded config file; OnSave uses it as the starting location and OnNew
        /// clears it.
        /// </summary>
        private string _pathName = string.Empty;
        private static CrestronMacValidationRule _macValidationRule = new CrestronMacValidationRule();

        /// <summary>
        /// Rebuilt from CommissionedDevices each time the device information page is opened.
        /// </summary>
        public ObservableCollection<DeviceInfoViewModel> DevicesInfo { get; } = [];
        /// <summary>
        /// Cluster IDs the server reports as implemented; while empty, OnShowDeviceInformation asks
        /// the server again.
        /// </summary>
        private List<Cluster> _implementedClusters = [];
        
        /// <summary>
        /// Order matters here: the event handlers are attached before the first scan starts, and
        /// the commands are created before SelectedNetworkInterface is assigned, because that
        /// setter calls ShowProcessorCommand.RaiseCanExecuteChanged and would throw on a null
        /// command.
        /// </summary>
        public MatterViewModel()
        {
            _appVersion = $"v{Assembly.GetExecutingAssembly().GetName().Version.ToString()}";

            // Handing this event to each CommissionedDeviceViewModel lets changes reported from a
            // row rerun the ID conflict check in OnDeviceUpdate.
            CommissionedDeviceUpdate += OnDeviceUpdate;

            FabricManager.GetCoreCertificates();
            _discoveryManager = new DiscoveryManager(new MdnsClient());
            _commissionManager.ProgressUpdate += OnCommissioningProgressUpdate;
            _discoveryManager.DeviceDiscovered += OnDeviceDiscovered;
            _discoveryManager.DeviceLost += OnDeviceLost;

            // Starts a scan at once instead of waiting 16 seconds for the first timer tick; it is
            // fire-and-forget because DiscoverDevices is async void.
            DiscoverDevices(null, null);

            _deviceDiscoverTimer = new System.Timers.Timer(DEVICE_DISCOVERY_PERIOD)
            {
                AutoReset = true
            };

            // System.Timers.Timer raises Elapsed on a thread-pool thread, which is why
            // DiscoverDevices marshals its collection changes to the dispatcher.
            _deviceDiscoverTimer.Elapsed += DiscoverDevices;
            _deviceDiscoverTimer.Start();
                        
            _cresDiscovery = new DeviceDiscoveryManager();
            _cresDiscovery.DevicesUpdated += OnCrestronDeviceDiscovery;
            _cresDiscovery.Enable();


            // Each predicate is re-queried only when RaiseCanExecuteChanged is called, which the
            // property setters and UpdateCanNavigate do after any relevant state change.
            NewConfigCommand = new RelayCommand(OnNew, CheckMacValidity);
            LoadConfigCommand = new RelayCommand(OnLoad);
            UploadConfigCommand = new RelayCommand(OnUpload, CheckIpAndMacValidity);
            SaveConfigCommand = new RelayCommand(OnSave, CheckConfigValidity);
            ExtractConfigCommand = new RelayCommand(OnExtractConfigFile, CheckIpValidity);
            ShowInterfaceCommand = new RelayCommand(_ => UpdateWizardState(WizardState.InterfaceSelect));            
            ShowProcessorCommand = new RelayCommand(_ => UpdateWizardState(WizardState.SelectProcessor), CanSelectProcessor);            
            ShowCommissioningCommand = new RelayCommand(_ => UpdateWizardState(WizardState.Commissioning), CheckMacValidity);            
            ShowDeviceInformationCommand = new RelayCommand(OnShowDeviceInformation, CheckConfigValidity);
            ShowUploadCommand = new RelayCommand(_ => UpdateWizardState(WizardState.Upload), CheckConfigValidity);            
            RemoveDeviceCommand = new RelayCommand(RemoveDevice);
            // Update licence count for new device
            CommissionedDevices.CollectionChanged += (_, _) => UpdateLicenceStatus();

            // Keeps only interfaces that are up, are neither loopback nor tunnel, and have an IPv6
            // unicast address, since commissioning reaches devices over IPv6 and uses the chosen
            // interface's index as the link-local scope.
            NetworkInterfaces = new ObservableCollection<NetworkInterface>([.. NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                            n.Supports(NetworkInterfaceComponent.IPv6) &&
                            n.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6))]);
            // Picks the first qualifying interface by default; if none qualify this is null,
            // IsNetworkInterfaceSelected is false and processor selection stays disabled.
            SelectedNetworkInterface = NetworkInterfaces.FirstOrDefault();
        }

        #region Public Properties

        public ObservableCollection<NetworkInterface> NetworkInterfaces { get; }

        /// <summary>
        /// Has no equality check: every assignment notifies both this property and
        /// IsNetworkInterfaceSelected, then refreshes the processor command.
        /// </summary>
        public NetworkInterface SelectedNetworkInterface
        {
            get => _selectedInterface;
            set
            {
                _selectedInterface = value;
                RaisePropertyChanged("SelectedNetworkInterface");
                RaisePropertyChanged("IsNetworkInterfaceSelected");
                ShowProcessorCommand.RaiseCanExecuteChanged();
            }
        }

        public bool ShowMainView
        {
            get => _showMainView;
            set
            {
                if (_showMainView != value)
                {
                    _showMainView = value;
                    RaisePropertyChanged("ShowMainView");
                }
            }
        }

        /// <summary>
        /// The getter also requires the commissioning page to be showing, so the progress panel
        /// hides when the wizard moves elsewhere, even while the flag itself stays set.
        /// </summary>
        public bool ShowCommissioningProgress
        {
            get => _showCommissioningProgress && ShowCommissioningPage;
            set
            {
                if (_showCommissioningProgress != value)
                {
                    _showCommissioningProgress = value;
                    RaisePropertyChanged("ShowCommissioningProgress");
                }
            }
        }

        /// <summary>
        /// Unlike its neighbours, this setter raises a notification even when the value is
        /// unchanged.
        /// </summary>
        public bool ShowCommissioningProgressBar
        {
            get => _showCommissioningProgressBar;
            set
            {
                _showCommissioningProgressBar = value;
                RaisePropertyChanged("ShowCommissioningProgressBar");
            }
        }

        public bool ShowCancel
        {
            get => _showCancel;
            set
            {
                if (_showCancel != value)
                {
                    _showCancel = value;
                    RaisePropertyChanged("ShowCancel");
                }
            }
        }

        /// <summary>
        /// Both ShowTryAgain and ShowContinue become true only after a failed attempt, letting the
        /// user choose between a retry and moving on.
        /// </summary>
        public bool ShowTryAgain => _commissioningResult == CommissioningResultEnum.Failure;

        public bool ShowContinue => _commissioningResult == CommissioningResultEnum.Failure;

        /// <summary>
        /// Success maps to the green brush, Failure to the red one, and Pending to plain black.
        /// </summary>
        public Brush CommissioningResultColour {
            get => _commissioningResult switch
            {
                CommissioningResultEnum.Success => _greenBrush,
                CommissioningResultEnum.Failure => _redBrush,
                _ => Brushes.Black
            };
        }

        public string CommissioningResultString => _commissioningResult switch
        {
            CommissioningResultEnum.Success => "Commissioned Successfully",
            CommissioningResultEnum.Failure => "Failed to Commission Device",
            _ => "Commissioning Device...",
        };

        private string _commissioningProgress = string.Empty;

        public string CommissioningProgress {
            get => _commissioningProgress;
            set
            {
                if (_commissioningProgress != value)
                {
                    _commissioningProgress = value;
                    RaisePropertyChanged("CommissioningProgress");
                }
            }
        }

        /// <summary>
        /// Retries the in-progress device if there is one, otherwise the last failed one; _pin is
        /// not cleared, so the dialog reopens with the previous passcode. If both fields are null,
        /// CommissionDevice returns without doing anything.
        /// </summary>
        public void OnTryAgain()
        {
            CommissionDevice(_deviceBeingCommissioned ?? _failedDevice);
        }

        /// <summary>
        /// Clearing the passcode means the next attempt starts with an empty passcode dialog.
        /// </summary>
        public void OnContinueClick()
        {
            _pin = string.Empty;
        }
        #endregion

        #region Discovery
        /// <summary>
        /// Stops the timer before disposing the managers, so no new scan starts against a disposed
        /// DiscoveryManager.
        /// </summary>
        public void Dispose()
        {
            if (_deviceDiscoverTimer != null)
            {
                _deviceDiscoverTimer.Enabled = false;
                _deviceDiscoverTimer.Stop();
                _deviceDiscoverTimer.Dispose();
            }

            if (_commissionManager != null)
            {
                _commissionManager.ProgressUpdate -= OnCommissioningProgressUpdate;
            }

            _commissionManager?.Dispose();
            _discoveryManager?.Dispose();
            _cresDiscovery?.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The setter raises PropertyChanged with an empty name, which WPF treats as "all
        /// properties changed", so every binding on this view model refreshes.
        /// </summary>
        public ObservableCollection<DiscoveredDevice> Devices
        {
            get => dg;
            set
            {
                dg = value;
                RaisePropertyChanged(string.Empty);  // Notify UI
            }
        }


        /// <summary>
        /// Serves both as the startup scan and as the timer's Elapsed handler. Because it is async
        /// void, every exception is caught and logged here; nothing else could observe it. Each run
        /// replaces Devices, refreshes each commissioned device's DetectedInMdns flag and prunes
        /// CommissionableDevices.
        /// </summary>
        public async void DiscoverDevices(object? sender, ElapsedEventArgs? e)
        {
            try
            {
                // Awaits a 15-second mDNS scan; the result is copied to a list before it crosses
                // into the dispatcher call.
                var list = await _discoveryManager.DiscoverDevicesAsync(DISCOVER_DEVICES_PERIOD_SECONDS);
                var discovered = list.ToList();

                // Invoke runs synchronously on the UI thread, because ObservableCollections bound
                // to WPF controls must be changed there.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Clearing and refilling drops any device that was not seen in this scan, even
                    // if OnDeviceLost never fired for it.
                    Devices.Clear();
                    foreach (var device in discovered)
                        Devices.Add(device);

                    foreach (var device in CommissionedDevices)
                    {
                        // A commissioned device counts as seen when a scanned device's DeviceName
                        // equals its NodeMdnsIdentifier; with no match, DetectedInMdns becomes
                        // false.
                        device.DetectedInMdns = Devices.Any(a => a.DeviceName == device.Device.NodeMdnsIdentifier);
                    }

                    // Remove devices in CommissionableDevices that are not in Devices
                    if (CommissionableDevices.Count > 0)
                    {
                        RemoveNoLongerCommissionableDevices();
                    }
                });
            }
            catch (Exception ex)
            {
                Zenvatix.Matter.Shared.Logger.Error(MOD, nameof(DiscoverDevices), $"Discovery failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds only uncommissioned devices, and only once per DeviceName; a device announced twice
        /// in one scan appears once. Such devices go to CommissionableDevices, not Devices.
        /// </summary>
        public void OnDeviceDiscovered(object? sender, DiscoveredDevice device)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (!device.IsCommissioned)
                {
                    if (!CommissionableDevices.Any(d => d.DeviceName == device.DeviceName))
                    {
                        CommissionableDevices.Add(device);
                    }
                }
            });
        }

        /// <summary>
        /// Removes the device from Devices only; CommissionableDevices catches up on the next full
        /// scan through RemoveNoLongerCommissionableDevices.
        /// </summary>
        public void OnDeviceLost(object? sender, DiscoveredDevice device)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var existingDevice = Devices.FirstOrDefault(d => d.DeviceName == device.DeviceName);
                if (existingDevice is not null)
                {
                    Devices.Remove(existingDevice);
                }
            });
        }

        /// <summary>
        /// Finds commissionable devices whose DeviceName is absent from Devices. The matches are
        /// copied to a list first, because removing items from CommissionableDevices while
        /// enumerating it would throw InvalidOperationException.
        /// </summary>
        public void RemoveNoLongerCommissionableDevices()
        {
            List<DiscoveredDevice> devices = [.. CommissionableDevices.Where(cd => !Devices.Any(d => d.DeviceName == cd.DeviceName))];
            if (devices.Count == 0)
            {
                return;
            }

            foreach (DiscoveredDevice device in devices)
            {
                CommissionableDevices.Remove(device);
            }
        }
        #endregion

        /// <summary>
        /// A new command is built on every get; it clears _pin so that a fresh attempt, unlike
        /// OnTryAgain, starts with an empty passcode.
        /// </summary>
        public ICommand CommissionCommand => new RelayCommand((device) =>
                {
                    _pin = string.Empty;
                    CommissionDevice(device);
                });

        public event CommissionedDeviceUpdateHandler CommissionedDeviceUpdate; 
        /// <summary>
        /// Accepts the command parameter as a DiscoveredDevice and ignores anything else. It walks
        /// through the passcode dialog, then commissioning, route tracing, ID assignment, conflict
        /// check and local save. Each outcome keeps its result message on screen for five seconds
        /// before the progress panel hides.
        /// </summary>
        private void CommissionDevice(object sender)
        {
            _deviceBeingCommissioned = sender as DiscoveredDevice;
            if (_deviceBeingCommissioned == null)
            {
                return;
            }

            // Invoke takes an async lambda as an async void Action, so it returns at the first
            // await; the rest of the lambda resumes on the UI thread.
            Application.Current.Dispatcher.Invoke(async () =>
            {
                // Setting _deviceBeingCommissioned beforehand makes IsCommissioning true, so these
                // notifications and UpdateCanNavigate disable navigation while the dialog is open.
                _commissioningResult = CommissioningResultEnum.Pending;
                RaisePropertyChanged("IsCommissioning");
                RaisePropertyChanged("IsNotCommissioning");
                RaisePropertyChanged("CommissioningResultColour");
                RaisePropertyChanged("CommissioningResultString");
                UpdateCanNavigate();

                // Check if PIN needs to be provided
                var pinDialog = new ManualCodeEntryView();
                ManualCodeEntryViewModel? vm = pinDialog.DataContext as ManualCodeEntryViewModel;
                pinDialog.Owner = Application.Current.MainWindow;
                // Prefills the dialog with the last passcode, which is empty unless this is a
                // retry through OnTryAgain.
                vm.Passcode = _pin;
                // ShowDialog returns bool?; both false and null count as cancel. The cancel path
                // clears the in-progress device so that navigation is enabled again.
                if (pinDialog.ShowDialog() is false or null)
                {
                    _deviceBeingCommissioned = null;
                    RaisePropertyChanged("IsCommissioning");
                    RaisePropertyChanged("IsNotCommissioning");
                    UpdateCanNavigate();
                    _pin = string.Empty;
                    return;
                }
                // The decoded value of the entered code is stored in _pin and is what
                // CommissionDeviceAsync receives.
                _pin = ManualPasscodeCalculator.Decode(vm.Passcode);

                ShowCommissioningProgress = true;
                RaisePropertyChanged("ShowCommissioningProgress");
                _commissioningResult = CommissioningResultEnum.Pending;
                ShowCommissioningProgressBar = true;
                string addrStr = _deviceBeingCommissioned.IpAddress.ToString();
                // Link-local addresses need a zone index. Any existing %zone is stripped and the
                // selected interface's IPv6 index is appended; for example, fe80::1%7 with
                // interface index 12 becomes fe80::1%12.
                if (_deviceBeingCommissioned.IpAddress.IsIPv6LinkLocal)
                {
                    addrStr = addrStr.Contains('%') ? addrStr.Split('%')[0] : addrStr;
                    addrStr += $"%{_selectedInterface.GetIPProperties().GetIPv6Properties().Index}";
                }
                CommissionedDevice? device;

                try
                {
                    // The advertised port is cast to ushort for CommissionDeviceAsync.
                    device = await _commissionManager.CommissionDeviceAsync(IPAddress.Parse(addrStr), (ushort)_deviceBeingCommissioned.Port, _pin);
                }
                catch (Exception ex)
                {
                    // The failure path moves the device into _failedDevice for OnTryAgain and
                    // clears the in-progress field. Failure makes Try Again and Continue visible.
                    Log.Error(ex, "Commissioning failed for device at {IpAddress}:{Port}", _deviceBeingCommissioned?.IpAddress, _deviceBeingCommissioned?.Port);
                    _failedDevice = _deviceBeingCommissioned;
                    _deviceBeingCommissioned = null;
                    _commissioningResult = CommissioningResultEnum.Failure;
                    RaisePropertyChanged("CommissioningResultColour");
                    RaisePropertyChanged("CommissioningResultString");
                    ShowCommissioningProgressBar = false;
                    // Used to demonstrate the error message to the user
                    await Task.Delay(TimeSpan.FromSeconds(5));
                    ShowCommissioningProgress = false;
                    RaisePropertyChanged("ShowCommissioningProgress");
                    RaisePropertyChanged("IsCommissioning");
                    UpdateCanNavigate();
                    return;
                }

                // A null result is treated as a failure without an exception; Cancel is shown and
                // the result is displayed for five seconds.
                if (device is null)
                {
                    Log.Error("Commissioning returned null result for device at {IpAddress}:{Port}", _deviceBeingCommissioned?.IpAddress, _deviceBeingCommissioned?.Port);
                    _commissioningResult = CommissioningResultEnum.Failure;
                    RaisePropertyChanged("CommissioningResultColour");
                    RaisePropertyChanged("CommissioningResultString");
                    ShowCancel = true;
                    ShowCommissioningProgressBar = false;
                    // Used to demonstrate the error message to the user
                    await Task.Delay(TimeSpan.FromSeconds(5));
                    ShowCommissioningProgress = false;
                    RaisePropertyChanged("ShowCommissioningProgress");
                    RaisePropertyChanged("IsCommissioning");
                    UpdateCanNavigate();
                    return;
                }

                // Shows the route-tracing step in the progress text.
                OnCommissioningProgressUpdate("Finalising IP Routing");
                // Determine IP routes required
                List<string> routes = await Task.Run(() => { return GetRouteRequired(device.IpAddress); });                

                device.JumpsRequired = routes;
                OnCommissioningProgressUpdate(string.Empty);

                _commissioningResult = CommissioningResultEnum.Success;
                RaisePropertyChanged("CommissioningResultColour");
                RaisePropertyChanged("CommissioningResultString");

                CommissionedDeviceViewModel? existingDevice = CommissionedDevices.FirstOrDefault(d => d.Device.NodeId == device.NodeId);
                // A re-commissioned device (same NodeId) keeps its existing ID. A new device gets
                // the highest ID plus one, or 1 if the list is empty: IDs 1, 2 and 5 give 6.
                // Because the cast is unchecked, 65535 + 1 wraps to 0.
                device.CrestronDeviceId = existingDevice != null ? existingDevice.Device.CrestronDeviceId : CommissionedDevices.Count > 0 ? (ushort)(CommissionedDevices.Max(d => d.Device.CrestronDeviceId) + 1) : (ushort)1; 

                // A new node adds a row, which also triggers UpdateLicenceStatus through
                // CollectionChanged; an existing node has its device replaced in place.
                if (existingDevice == null)
                {
                    CommissionedDevices.Add(new CommissionedDeviceViewModel(device, CommissionedDeviceUpdate));
                }
                else
                {
                    existingDevice.Device = device;
                }                
                Log.Information("Device commissioned: {FriendlyName} | Type={CommunicationType} | NodeId={NodeId} | IP={IpAddress} | DeviceId={CrestronDeviceId}", device.FriendlyName, device.CommunicationType, device.NodeId, device.IpAddress, device.CrestronDeviceId);

                // Runs the ID conflict check and, when there is no clash, saves every device
                // locally.
                OnDeviceUpdate(device);
                // Clearing the in-progress device re-enables navigation and the config commands.
                _deviceBeingCommissioned = null;
                RaisePropertyChanged("IsCommissioning");
                RaisePropertyChanged("IsNotCommissioning");
                UpdateCanNavigate();
                RaisePropertyChanged("UsedLicencesCount");

                ShowCommissioningProgressBar = false;
                RaisePropertyChanged("ConfigHasThreadDevices");

                // Used to demonstrate the result of commissioning to the user
                await Task.Delay(TimeSpan.FromSeconds(5));
                // Hides the panel after the five-second pause; the panel's getter also depends on
                // the commissioning page still being shown.
                ShowCommissioningProgress = false;
                RaisePropertyChanged("ShowCommissioningProgress");

                // Re-queried now that a device has been added, since IsConfigValid depends on the
                // device count.
                SaveConfigCommand.RaiseCanExecuteChanged();
            });
        }

        /// <summary>
        /// Runs "tracert -6" through cmd.exe and treats each output line containing "ms" as one
        /// hop, taking its last space-separated token as the address. For hop lines ending in A, B
        /// and the device, the result is [A, B]. With zero or one hop line, the result is empty.
        /// </summary>
        private static List<string> GetRouteRequired(IPAddress ipAddress)
        {
            List<string> associatedRouteIps = [];
            Process p = new()
            {
                StartInfo = new ProcessStartInfo()
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "cmd.exe",
                    Arguments = $"/C tracert -6 {ipAddress}",
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                }
            };

            using (p)
            {
                p.Start();
                // Reads all output before WaitForExit; waiting first could hang if tracert blocks
                // on a full output pipe.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();

                // Get the lines that include ms time measurements using Contains
                List<string> routeListRaw = [.. output.Split('\n').Where(l => l.Contains("ms"))];

                if (routeListRaw.Count <= 1)
                {
                    // If only one hop is present, it is the processor. We do not
                    // need the IP.
                    return associatedRouteIps;
                }

                foreach (var hop in routeListRaw)
                {
                    // Splitting on '\n' leaves a trailing '\r' on Windows output; Trim removes it
                    // so that the last token is just the address.
                    var parts = hop.Trim().Split(' ');
                    associatedRouteIps.Add(parts.Last());
                }

                // Remove the last hop as this is the device itself
                associatedRouteIps.Remove(associatedRouteIps.Last());
            }

            return associatedRouteIps;
        }

        /// <summary>
        /// Handles CommissionManager.ProgressUpdate and is also called directly; the explicit raise
        /// notifies even when the same message is set twice in a row.
        /// </summary>
        public void OnCommissioningProgressUpdate(string message)
        {
            CommissioningProgress = message;
            RaisePropertyChanged("CommissioningProgress");
        }

        public bool IsCommissioning => _deviceBeingCommissioned is not null;
        public bool IsNotCommissioning => !IsCommissioning;

        /// <summary>
        /// Marks every device valid, then flags as conflicting each device that shares its ID with
        /// a device that has a different NodeMdnsIdentifier. If A and B both hold ID 3, both are
        /// marked invalid, _hasConflictingIds becomes true and nothing is saved. With no clash, all
        /// devices are saved and the config commands are refreshed.
        /// </summary>
        private void OnDeviceUpdate(CommissionedDevice? device)
        {
            foreach (var commissionedDevice in CommissionedDevices)
            {
                commissionedDevice.ValidCrestronDeviceId = true; // Reset validity
            }
            // A pairwise check over all devices; the same device listed twice under one
            // NodeMdnsIdentifier does not count as a clash.
            var conflicts = CommissionedDevices.Where(cd => CommissionedDevices.Any(d => d.CrestronDeviceId == cd.CrestronDeviceId && d.Device.NodeMdnsIdentifier != cd.Device.NodeMdnsIdentifier)).ToList();
            if (conflicts.Count > 0)
            {
                _hasConflictingIds = true;
                UpdateCanNavigate();
                // If there are conflicts, mark all conflicting devices as invalid
                foreach (var conflict in conflicts)
                {
                    conflict.ValidCrestronDeviceId = false; // Third Party ID must be unique
                }
                // Returning before SaveAllDevices keeps a config with duplicate IDs out of local
                // storage until the clash is resolved.
                return;
            }
            _hasConflictingIds = false;
            UpdateCanNavigate();
            SaveAllDevices();
            ShowUploadCommand.RaiseCanExecuteChanged();
            ShowDeviceInformationCommand.RaiseCanExecuteChanged();
            SaveConfigCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Pushes the new value down to every endpoint of every device on the information page, so
        /// the cluster lists filter together.
        /// </summary>
        public bool ShowOnlyImplemented
        {
            get => _showOnlyImplemented;
            set
            {
                if (_showOnlyImplemented != value)
                {
                    _showOnlyImplemented = value;
                    RaisePropertyChanged("ShowOnlyImplemented");
                    foreach (var device in DevicesInfo)
                    {
                        foreach (var endpoint in device.EndpointClusters)
                        {
                            endpoint.ShowOnlyImplemented = value;
                        }
                    }
                }
            }
        }

        #region Config File
        // Define processor file paths
        private const string LICENCE_FILEPATH_APPLIANCE = "/user/Zenvatix/CommissionedDevices.json";
        /// <summary>
        /// Older location for the Custom processor type; SelectOptimalFilePath falls back to it
        /// when reading, but uploads never write here.
        /// </summary>
        private const string LICENCE_FILEPATH_LEGACY = "/nvram/Zenvatix/CommissionedDevices.json";
        private const string LICENCE_FILEPATH_SERVER = "/opt/crestron/virtualcontrol/RunningPrograms/Zenvatix/CommissionedDevices.json";
        private const string LICENCE_FILEPATH_CH = "/user/Data/ThirdParty/Zenvatix/CommissionedDevices.json";
        /// <summary>
        /// Both older locations for the third processor type are tried in order after
        /// LICENCE_FILEPATH_CH when extracting; upload only writes LICENCE_FILEPATH_CH.
        /// </summary>
        private const string LICENCE_FILEPATH_CH_LEGACY = "/user/Data/ProgData/Zenvatix/CommissionedDevices.json";
        private const string LICENCE_FILEPATH_CH_LEGACY_2 = "/nvram/Data/ProgData/Zenvatix/CommissionedDevices.json";

        #region Public Properties

        private string _procMacAddr;
        /// <summary>
        /// The value is trimmed and null becomes empty, so later Replace calls in GetLicences see a
        /// string; the setter then refreshes the New and Load commands.
        /// </summary>
        public string ProcMacAddr
        {
            get => _procMacAddr;
            set
            {
                _procMacAddr = value?.Trim() ?? string.Empty;
                RaisePropertyChanged("ProcMacAddr");
                NewConfigCommand.RaiseCanExecuteChanged();
                LoadConfigCommand.RaiseCanExecuteChanged();
            }
        }

        private string _procIpAddr;

        /// <summary>
        /// Validity is recomputed on every set with IPAddress.TryParse; ProcIpOk gates the upload
        /// and extract commands.
        /// </summary>
        public string ProcIpAddr
        {
            get => _procIpAddr;
            set
            {
                _procIpAddr = value;
                RaisePropertyChanged("ProcIpAddr");
                _ipAddrOk = IPAddress.TryParse(_procIpAddr, out _);
                RaisePropertyChanged("ProcIpOk");
                UploadConfigCommand.RaiseCanExecuteChanged();
                ExtractConfigCommand.RaiseCanExecuteChanged();
            }
        }

        
        private bool _isCrestronHome;
        public bool IsCrestronHome
        {
            get => _isCrestronHome;
            set { _isCrestronHome = value; RaisePropertyChanged("IsCrestronHome"); }
        }

        private bool _isCrestronStd;
        public bool IsCrestronStd
        {
            get => _isCrestronStd;
            set { _isCrestronStd = value; RaisePropertyChanged("IsCrestronStd"); }
        }

        private bool _isCrestronVc;
        public bool IsCrestronVc4
        {
            get => _isCrestronVc;
            set {
                if (_isCrestronVc != value)
                {
                    _isCrestronVc = value;
                    RaisePropertyChanged("IsCrestronVc4");
                }                
            }
        }

        private readonly string _appVersion;
        public string AppVersion => _appVersion;

        private bool _ipAddrOk = false;
        public bool ProcIpOk { get => _ipAddrOk; }

        private CrestronDevice _selectedProcessor;
        /// <summary>
        /// Copies the MAC, IP and processor type flags from the chosen processor; a null assignment
        /// throws, because FormattedMAC is read without a check.
        /// </summary>
        public CrestronDevice SelectedProcessor
        {
            get => _selectedProcessor;
            set
            {
                _selectedProcessor = value;
                ProcMacAddr = _selectedProcessor.FormattedMAC;
                ProcIpAddr = _selectedProcessor.IpAddress.ToString();
                IsCrestronStd = _selectedProcessor.Type == ProcessorType.Custom;
                IsCrestronHome = _selectedProcessor.Type == ProcessorType.CrestronHome;
                IsCrestronVc4 = _selectedProcessor.Type == ProcessorType.Vc4;
                RaisePropertyChanged(nameof(SelectedProcessor));
            }
        }

        private ObservableCollection<CrestronDevice>? _discoveredProcessors = [];

        public ObservableCollection<CrestronDevice> DiscoveredProcessors
        {
            get => _discoveredProcessors;
        }

        /// <summary>
        /// The lock serialises the hostname duplicate check and the add. A processor is accepted
        /// only if its model matches ProcessorModelPattern and does not end in 'r'; models
        /// containing "vc-4" get type Vc4 and all others get Custom.
        /// </summary>
        private void OnCrestronDeviceDiscovery(object? sender, CresDiscoveryEventArgs cdea)
        {
            lock (_discoveredProcessors)
            {
                
                // Check if we already have a discovered device with the same hostname
                if (_discoveredProcessors.Any(proc => proc.Hostname == cdea.Device.Hostname))
                    return;

                
                // For example, "CP4" lowercases to "cp4" and is accepted, while "cp4r" matches the
                // pattern but is rejected by the 'r' test.
                if (ValidateProcessorModel(cdea.Device.Model) && !cdea.Device.Model.ToLower().EndsWith('r'))
                {
                    
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _discoveredProcessors.Add(new CrestronDevice(cdea.Device)
                            { Type = cdea.Device.Model.ToLower().Contains("vc-4") ? ProcessorType.Vc4 : ProcessorType.Custom });
                    });
                }
            }
        }

        /// <summary>
        /// An unanchored pattern: one of the listed prefixes followed by '4' anywhere in the
        /// string, so "pro4", "vc-4" and "xmc4" all match.
        /// </summary>
        [GeneratedRegex(@"(mc|rmc|cp|av|pro|din\-ap|dmps|pc|vc-)(4).*")]
        private static partial Regex ProcessorModelPattern();

        /// <summary>
        /// The model is lowercased first because the pattern contains only lowercase prefixes.
        /// </summary>
        private static bool ValidateProcessorModel(string model)
        {
            var regex = ProcessorModelPattern();
            return regex.Match(model.ToLower()).Success;
        }

        #endregion Public Properties

        #region Commands

        public RelayCommand ShowInterfaceCommand { get; set; }
        public RelayCommand ShowProcessorCommand { get; set; }        
        public RelayCommand ShowUploadCommand { get; set; }        
        public RelayCommand ShowCommissioningCommand { get; set; }        
        public RelayCommand ShowDeviceInformationCommand { get; set; }
        public RelayCommand NewConfigCommand { get; set; }        
        public RelayCommand LoadConfigCommand { get; set; }
        public RelayCommand UploadConfigCommand { get; set; }        
        public RelayCommand SaveConfigCommand { get; set; }
        public RelayCommand ExtractConfigCommand { get; set; }
        public RelayCommand RemoveDeviceCommand { get; set; }

        public RelayCommand RefreshCommand { get; set; }

        /// <summary>
        /// Re-queries every navigation command at once; it is called whenever IsCommissioning or
        /// _hasConflictingIds may have changed.
        /// </summary>
        private void UpdateCanNavigate()
        {
            ShowProcessorCommand.RaiseCanExecuteChanged();
            ShowCommissioningCommand.RaiseCanExecuteChanged();
            ShowDeviceInformationCommand.RaiseCanExecuteChanged();
            ShowUploadCommand.RaiseCanExecuteChanged();
        }

        #endregion Commands

        #region Property Validation

        // Validation for when config file exists
        private bool CheckIpAndMacValidity(object sender)
        {
            return ProcIpOk && Validation.IsValidMac(ProcMacAddr);
        }

        /// <summary>
        /// Also raises IsConfigValid, so bound controls refresh whenever the command is re-queried.
        /// It requires a valid config and no commissioning in progress.
        /// </summary>
        private bool CheckConfigValidity(object sender)
        {
            RaisePropertyChanged("IsConfigValid");
            return IsConfigValid && IsNotCommissioning;
        }                

        /// <summary>
        /// True when any device's CommunicationType contains "thread", ignoring case; a null type
        /// counts as false. Credentials are stored in saved or uploaded configs only when this is
        /// true.
        /// </summary>
        public bool ConfigHasThreadDevices
        {
            get => CommissionedDevices?.Any(dev => dev.Device.CommunicationType?.Contains("thread", StringComparison.CurrentCultureIgnoreCase) ?? false) ?? false;
        }

        private bool CheckIpValidity(object sender)
        {
            return ProcIpOk;
        }

        public bool IsNetworkInterfaceSelected => SelectedNetworkInterface is not null;

        /// <summary>
        /// Processor selection needs a chosen interface and no commissioning attempt in progress.
        /// </summary>
        private bool CanSelectProcessor(object? sender)
        {
            return IsNetworkInterfaceSelected && IsNotCommissioning;
        }

        private bool CheckMacValidity(object sender)
        {
            return Validation.IsValidMac(ProcMacAddr);
        }

        #endregion Property Validation
        public bool CanCommission => Validation.IsValidMac(ProcMacAddr);

        /// <summary>
        /// Fetches the implemented cluster list once, builds one DeviceInfoViewModel per
        /// commissioned device, then switches page. If the fetch fails, the list stays empty, every
        /// cluster shows as not implemented, and the next visit tries again.
        /// </summary>
        private async void OnShowDeviceInformation(object? sender)
        {
            DevicesInfo.Clear();

            if (_implementedClusters.Count == 0)
            {
                await GetImplementedClustersAsync();
            }
            foreach (var device in CommissionedDevices.Select(d => d.Device))
            {
                DeviceInfoViewModel infoModel = new(device);
                IEnumerable<EndpointViewModel> eps = device.EndpointClusters.Select(endpointInfo => CreateEndpointViewModel(endpointInfo, device));
                foreach (var ep in eps)
                {                    
                    infoModel.EndpointClusters.Add(ep);
                }
                DevicesInfo.Add(infoModel);                
            }
            UpdateWizardState(WizardState.DeviceInformation);
        }

        private EndpointViewModel CreateEndpointViewModel(EndpointInfo endpointInfo, CommissionedDevice device)
        {
            // Cluster IDs above 65535 are dropped. Each remaining cluster is marked implemented
            // when it appears in the server's list.
            List<DisplayCluster> clusters = [.. endpointInfo.Clusters.Where(cluster => (uint)cluster <= ushort.MaxValue).Select(cluster => new DisplayCluster(cluster, _implementedClusters.Contains(cluster)))];
            return new EndpointViewModel(endpointInfo, clusters, device);
        }

        #endregion

        #region Wizard
        /// <summary>
        /// Defaults to InterfaceSelect (0), so the wizard opens on interface selection.
        /// </summary>
        private WizardState _wizardState;

        public bool ShowInterfaceSelectPage => _wizardState == WizardState.InterfaceSelect;
        public bool ShowProcessorSelectPage => _wizardState == WizardState.SelectProcessor;
        public bool ShowCommissioningPage => _wizardState == WizardState.Commissioning;
        public bool ShowDeviceInformationPage => _wizardState == WizardState.DeviceInformation;
        public bool ShowUploadPage => _wizardState == WizardState.Upload;

        

        private enum WizardState
        {
            InterfaceSelect = 0,
            SelectProcessor,
            Commissioning,
            DeviceInformation,
            Upload,
            Finish
        }

        /// <summary>
        /// Raises every page flag, because one turns on and another turns off, and refreshes every
        /// navigation command. Entering the commissioning page also requests fresh licence data,
        /// throttled inside GetLicences.
        /// </summary>
        private void UpdateWizardState(WizardState wiz)
        {
            _wizardState = wiz;
            RaisePropertyChanged("ShowInterfaceSelectPage");
            RaisePropertyChanged("ShowProcessorSelectPage");
            RaisePropertyChanged("ShowCommissioningPage");
            RaisePropertyChanged("ShowDeviceInformationPage");
            RaisePropertyChanged("ShowUploadPage");
            RaisePropertyChanged("CanCommission");
            ShowProcessorCommand.RaiseCanExecuteChanged();
            ShowCommissioningCommand.RaiseCanExecuteChanged();
            ShowUploadCommand.RaiseCanExecuteChanged();
            ShowDeviceInformationCommand.RaiseCanExecuteChanged();
            // Get fresh licence data every time commissioning page is shown
            if (wiz == WizardState.Commissioning)
            {
                GetLicences();
            }
        }


        /// <summary>
        /// Hands control back to the root view model's startup view; this view model is not
        /// disposed here.
        /// </summary>
        public ICommand GoHomeCommand => new RelayCommand((o) =>
        {
            MainWindowAccessor.RootViewModel.CurrentMode = AppMode.Startup;
            MainWindowAccessor.RootViewModel.CurrentView = MainWindowAccessor.RootViewModel.StartupVm;
        });

        #endregion

        #region Licences

        /// <summary>
        /// Licences are given out by position: with 5 devices and LicenceCount 3, indexes 0 to 2
        /// are licensed and 3 to 4 are not. It runs on every collection change, so removing a
        /// device can license the one after it.
        /// </summary>
        private void UpdateLicenceStatus()
        {
            for (int i = 0; i < CommissionedDevices.Count; ++i)
            {
                CommissionedDevices[i].IsLicenced = (i < LicenceCount);
            }

            RaisePropertyChanged(nameof(LicenceCount));
            RaisePropertyChanged(nameof(UsedLicencesCount));
        }

        /// <summary>
        /// Set only from the licensing response; a failed request leaves it at 0, which marks every
        /// device unlicensed.
        /// </summary>
        public int LicenceCount { get; set; }

        public int UsedLicencesCount => CommissionedDevices?.Count ?? 0;
        /// <summary>
        /// Ignores calls within five seconds of the last completed fetch. The timestamp is set only
        /// after the request finishes, so two quick calls before the first completes both reach the
        /// server. The MAC is sent without colons.
        /// </summary>
        private async void GetLicences()
        {
            // skip if called recently 
            if (_latestLicenceTimestamp >= DateTime.Now.Ticks - TimeSpan.FromSeconds(5).Ticks)
            {
                return;
            }

            if (string.IsNullOrEmpty(ProcMacAddr.Replace(":", "")))
            {
                Log.Error("Invalid MAC address supplied for licence count");
                MessageBox.Show("Attempted to get licence count for an invalid MAC address", "Licence Error");
                return;
            }
            LicenceCount = await GetLicenceCountForProductAsync(_productId, ProcMacAddr.Replace(":", ""));            
            _latestLicenceTimestamp = DateTime.Now.Ticks;
            UpdateLicenceStatus();
        }

        #endregion
        #region Upload

        /// <summary>
        /// One shared client for the clusters request; the licence and commissioning-info calls
        /// create their own.
        /// </summary>
        private static readonly HttpClient _httpClient = new();
        private const string _productId = "UCMMATTER";
        private const string PORTAL_URL = "https://portal.example/";
        private const string CLUSTERS_ENDPOINT = "api/v1/matter/supported_clusters";
        private const string COMMISSIONING_ENDPOINT = "api/v1/matter/commissioning_info";
        /// <summary>
        /// Unix epoch used to turn the current time into whole seconds for the Timestamp headers.
        /// </summary>
        private static DateTime _baseTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private long _latestLicenceTimestamp = 0L;

        /// <summary>
        /// Sends the MAC-based bearer token with Product-Id, Timestamp and Client-Id headers, then
        /// reads Data.Count from the status response. Any exception, including a null response
        /// object, yields 0. The status code is not checked; the body is parsed either way.
        /// </summary>
        private async static Task<int> GetLicenceCountForProductAsync(string productId, string mac)
        {
            using var client = new HttpClient();
            // Truncated seconds since the Unix epoch; the same value goes into both the token and
            // the Timestamp header.
            TimeSpan timeSinceBaseTime = DateTime.Now.ToUniversalTime() - _baseTime;
            long unixTime = (long)timeSinceBaseTime.TotalSeconds;
            var bearerToken = BuildLicensingBearerToken(mac, unixTime);
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + bearerToken);
            client.DefaultRequestHeaders.Add("Product-Id", productId);
            client.DefaultRequestHeaders.Add("Timestamp", unixTime.ToString());
            client.DefaultRequestHeaders.Add("Client-Id", "Commissioning-Tool");
            var count = 0;
            try
            {
                var response = await client.GetAsync($"{PORTAL_URL}api/v1/licensing/{mac}/status");
                var json = await response.Content.ReadAsStringAsync();
                var licenceResponse = JsonConvert.DeserializeObject<LicenceStatusResponse>(json);
                count = licenceResponse.Data?.Count ?? 0;
            }
            catch
            {
                return 0;
            }
            return count;
        }

        /// <summary>
        /// Concatenates the MAC, a fixed string and the seconds value, hashes the ASCII bytes with
        /// MD5, and formats each byte with "x2". The result is always 32 lowercase hex characters.
        /// </summary>
        private static string BuildLicensingBearerToken(string mac, long unixTime)
        {
            string raw = $"{mac}{"<LICENSING_SECRET>"}{unixTime.ToString()}";
            var bytes = System.Security.Cryptography.MD5.HashData(Encoding.ASCII.GetBytes(raw));
            var sb = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                sb.Append(bytes[i].ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// A null body or a missing ImplementedClusters list leaves _implementedClusters unchanged,
        /// and errors are only logged, so callers see an empty list and retry later.
        /// </summary>
        private async Task GetImplementedClustersAsync()
        {
            try
            {
                string url = $"{PORTAL_URL}{CLUSTERS_ENDPOINT}";
                string resp = await _httpClient.GetStringAsync(url);
                var response = JsonConvert.DeserializeObject<ClusterResponse>(resp);
                if (response?.ImplementedClusters == null)
                    return;
                // The server's integers are cast straight to the Cluster enum.
                _implementedClusters = [.. response.ImplementedClusters.Select((clust) => (Cluster)clust)];
            }
            catch (Exception ex)
            {
                Zenvatix.Matter.Shared.Logger.Error(MOD, nameof(GetImplementedClustersAsync), $"Error getting implemented clusters from server - {ex}");
            }
        }

        /// <summary>
        /// Posts the vendor/product pairs and device types that CommissionManager collected. The
        /// bearer value is the SHA-256 of a fixed string plus the seconds value, with the same
        /// seconds sent as Timestamp. Failures are logged and never rethrown, so an upload
        /// continues either way.
        /// </summary>
        private async Task SetDeviceTypesAsync()
        {
            var requestObj = new CommissioningInfoRequest()
            {
                Products = [.. _commissionManager.Products.Select(p => new ProductItem() { VendorId = p.VendorId, ProductId = p.ProductId })],
                DeviceTypes = [.. _commissionManager.DeviceTypes.Select(dt => new DeviceTypeItem { DeviceTypeId = dt })]
            };
            try
            {
                using var client = new HttpClient();
                string auth = string.Empty;
                long timeSinceBase = (long)(DateTime.Now.ToUniversalTime() - _baseTime).TotalSeconds;
                auth = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.ASCII.GetBytes($"<COMMISSIONING_INFO_SECRET>{timeSinceBase}")));

                var request = new HttpRequestMessage(HttpMethod.Post, $"{PORTAL_URL}{COMMISSIONING_ENDPOINT}")
                {
                    Content = JsonContent.Create(requestObj),
                };
                // Convert.ToHexString returns uppercase, so the value is lowercased before it is
                // sent.
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.ToLower() ?? "");
                request.Headers.Add("Timestamp", timeSinceBase.ToString());
                var resp = await client.SendAsync(request);
                // Turns a non-2xx reply into an exception so the catch below logs it.
                resp.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                Zenvatix.Matter.Shared.Logger.Error(MOD, nameof(SetDeviceTypesAsync), $"Error sending commissioning data to server - {ex}");
            }
        }

        /// <summary>
        /// ProcIpAddr is parsed without a check because UploadConfigCommand is enabled only while
        /// ProcIpOk is true.
        /// </summary>
        private async void OnUpload(object? sender)
        {
            await UploadLicenceFile(IPAddress.Parse(ProcIpAddr));
        }

        /// <summary>
        /// Shows the credentials dialog on the UI thread, then reports device types to the server
        /// whether or not the dialog was confirmed. The SFTP upload runs only if it was confirmed
        /// with a username.
        /// </summary>
        private async Task<bool> UploadLicenceFile(IPAddress ipAddr)
        {
            // pass in the ip for the transfer dialog
            FileTransferDialogViewModel? dm = null;
            bool? tryUpload = false;
            Application.Current.Dispatcher.Invoke(() =>
            {
                var upDialog = new FileTransferDialog
                {
                    Owner = Application.Current.MainWindow
                };
                dm = upDialog.DataContext as FileTransferDialogViewModel;
                dm.Addr = ipAddr.ToString();
                dm.Message = "Enter the connection credentials for the processor.";
                dm.Command = "Upload";
                tryUpload = upDialog.ShowDialog();
            });
            await SetDeviceTypesAsync();

            if (tryUpload == true && dm is not null && !string.IsNullOrEmpty(dm.Username))
            {
                if (UploadLicenceFileSftp(ipAddr, dm.Port, dm.Username, dm.Password))
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show(Application.Current.MainWindow, "The config file was written to the processor.", "Upload Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                    });
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Log.Error("Config file could not be written to the processor");
                        MessageBox.Show(Application.Current.MainWindow, $"The config file could not be written to the processor.", "Upload Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                }
            }
            return tryUpload != true;
        }

        /// <summary>
        /// Connects, detects the processor type, creates the target directory path, serialises the
        /// config with indentation and uploads it from memory. Failures after connecting are shown
        /// as upload errors, and connection failures as SFTP errors. Both return false, and
        /// Disconnect runs after any connected attempt.
        /// </summary>
        private bool UploadLicenceFileSftp(IPAddress ipAddr, ushort port, string username, string password)
        {
            using SftpClient sftp = new(ipAddr.ToString(), port, username, password);
            try
            {
                sftp.Connect();
                try
                {
                    // Setting ProcType also updates the selected processor's type, so GetFilePath
                    // uses the detected type.
                    ProcType = FileHandler.DetermineProcessorType(sftp);
                    string filePath = GetFilePath();
                    // On Windows GetDirectoryName returns backslashes, so
                    // "/a/b/CommissionedDevices.json" gives "\a\b", which is turned back into
                    // "/a/b" for the SFTP server.
                    string dirPath = Path.GetDirectoryName(filePath)!.Replace("\\", "/");
                    CreateDirectoryPath(sftp, dirPath);
                    sftp.ChangeDirectory(dirPath);
                    string content = JsonConvert.SerializeObject(new ConfigFile()
                    {
                        Devices = [.. CommissionedDevices.Select(d => d.Device)],
                        ProcessorMac = ProcMacAddr,
                        Username = ConfigHasThreadDevices ? username : string.Empty,
                        Password = ConfigHasThreadDevices ? password : string.Empty
                    }, Formatting.Indented);
                    using MemoryStream fileStream = new(Encoding.UTF8.GetBytes(content));
                    sftp.UploadFile(fileStream, filePath);
                    return true;
                }
                catch (Exception ex)
                {
                    var msg = string.Format("There was a problem uploading the config file.\n{0}", ex.Message);
                    Log.Error(ex, "Problem uploading config file");
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show(Application.Current.MainWindow, msg, "Upload Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                }
                finally
                {
                    sftp.Disconnect();
                }

            }
            catch (Exception ex)
            {
                var msg = string.Format("There was a problem connecting to the processor.\n{0}", ex.Message);
                Log.Error(ex, "Problem connecting to processor via SFTP");
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(Application.Current.MainWindow, msg, "SFTP Error", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
            return false;
        }

        private ProcessorType _procType = ProcessorType.Custom;
        public ProcessorType ProcType
        {
            // A selected processor's type wins; with only a typed address, the value detected over
            // SFTP is used.
            get => _selectedProcessor?.Type ?? _procType;
            set
            {
                // With a typed processor address no processor is picked: keep the detected type here.
                _procType = value;
                if (_selectedProcessor != null) _selectedProcessor.Type = value;
            }
        }

        /// <summary>
        /// Walks the path one segment at a time, checking each prefix and creating it when missing:
        /// "/a/b" checks "/a", then "/a/b". A prefix that exists as a file throws. An empty path
        /// throws IndexOutOfRangeException on the first character check.
        /// </summary>
        public static void CreateDirectoryPath(SftpClient client, string path)
        {

            string current = string.Empty;

            // Drop a leading '/' so that the first segment is not empty
            if (path[0] == '/')
            {
                path = path[1..];
            }

            while (!string.IsNullOrEmpty(path))
            {
                int separator = path.IndexOf('/');
                current += '/';
                if (separator >= 0)
                {
                    current += path[..separator];
                    path = path[(separator + 1)..];
                }
                else
                {
                    current += path;
                    path = "";
                }

                try
                {
                    // SSH.NET throws SftpPathNotFoundException for a missing path, which is the
                    // signal to create it; other exceptions propagate to the caller's catch.
                    var attributes = client.GetAttributes(current);
                    if (!attributes.IsDirectory)
                    {
                        throw new Exception("Not a directory");
                    }
                }
                catch (SftpPathNotFoundException)
                {
                    client.CreateDirectory(current);
                }
            }
        }

        /// <summary>
        /// Upload always writes the current location for each type; an unknown type throws
        /// InvalidOperationException, which UploadLicenceFileSftp shows as an upload error.
        /// </summary>
        private string GetFilePath()
        {
            return ProcType switch
            {
                ProcessorType.CrestronHome => LICENCE_FILEPATH_CH,
                ProcessorType.Custom => LICENCE_FILEPATH_APPLIANCE,
                ProcessorType.Vc4 => LICENCE_FILEPATH_SERVER,
                _ => throw new InvalidOperationException("The processor type is undefined!"),
            };
        }
        #endregion
        #region Save
        /// <summary>
        /// Asks for credentials only when Thread devices are present; cancelling that dialog or the
        /// file dialog aborts before anything is written. The JSON is written without indentation,
        /// unlike the upload.
        /// </summary>
        private void OnSave(object? sender)
        {
            var startPath = string.IsNullOrWhiteSpace(_pathName)
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : _pathName;

            string? username = null;
            string? password = null;

            if (ConfigHasThreadDevices)
            {
                // If there are Thread devices, we need to ask for credentials
                var credDialog = new CredentialsDialog();
                var dialogVm = new LoginCommandModel
                {
                    Message = "Your config includes Thread devices. Enter credentials.",
                    Command = "Save"
                };
                credDialog.DataContext = dialogVm;
                if (credDialog.ShowDialog() != true)
                {
                    return; // User cancelled
                };
                username = dialogVm.Username;
                password = dialogVm.Password;
            }

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Config File (CommissionedDevices.json)|CommissionedDevices.json|All files (*.*)|*.*",
                InitialDirectory = startPath,
                FileName = "CommissionedDevices.json"
            };
            if (dialog.ShowDialog() == false)
            {
                return;
            }

            ConfigFile file = new()
            {
                Devices = [.. CommissionedDevices.Select(d => d.Device)],
                ProcessorMac = ProcMacAddr,
                Password = password ?? string.Empty,
                Username = username ?? string.Empty
            };
            // StreamWriter overwrites an existing file, and the using declaration flushes and
            // closes it when the method ends.
            using var sw = new StreamWriter(dialog.FileName);

            var json = JsonConvert.SerializeObject(file);
            sw.Write(json);
        }

        #endregion
        #region Extract Existing Config File
        /// <summary>
        /// Runs the extraction on the thread pool; its dialogs and collection changes are
        /// marshalled back to the UI thread.
        /// </summary>
        private void OnExtractConfigFile(object? sender)
        {
            if (_ipAddrOk)
                Task.Run(() => RetrieveExistingLicenceFile(IPAddress.Parse(ProcIpAddr)));
        }

        /// <summary>
        /// After the credentials dialog, the extracted config is rejected if it is null, has no
        /// processor MAC, or has no devices. A valid config is saved locally and then loaded into
        /// the view model, both on the UI thread.
        /// </summary>
        private void RetrieveExistingLicenceFile(IPAddress ipAddr)
        {
            // pass in the ip for the transfer dialog
            FileTransferDialogViewModel? dm = null;
            bool? tryExtract = false;

            Application.Current.Dispatcher.Invoke(() =>
            {
                var upDialog = new FileTransferDialog
                {
                    Owner = Application.Current.MainWindow
                };
                dm = upDialog.DataContext as FileTransferDialogViewModel;
                dm.Addr = ipAddr.ToString();
                dm.Message = "Do you want to try to check for an existing config file?";
                dm.Command = "Extract";
                tryExtract = upDialog.ShowDialog();
            });

            if (tryExtract == true && dm is not null && !string.IsNullOrEmpty(dm.Username))
            {
                ConfigFile? config = ExtractConfigFile(ipAddr, dm.Port, dm.Username, dm.Password);
                if (config is null || string.IsNullOrEmpty(config.ProcessorMac) || config.Devices is null || config.Devices.Count == 0)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Log.Error("Config file could not be found or was invalid after extraction");
                        MessageBox.Show(Application.Current.MainWindow, $"The config file could not be found or is invalid.", "Extract Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                    return;
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    FabricManager.SaveConfigFile(config);
                    ProcessLoadedConfigFile(config);
                });
            }
        }

        /// <summary>
        /// Detects the processor type, picks the path where a config exists, and downloads and
        /// deserialises it. A missing file returns null silently, while connection, download and
        /// JSON errors show an SFTP error and also return null.
        /// </summary>
        private ConfigFile? ExtractConfigFile(IPAddress ipAddr, ushort port, string username, string password)
        {
            using SftpClient sftp = new(ipAddr.ToString(), port, username, password);
            try
            {
                sftp.Connect();
                ProcType = FileHandler.DetermineProcessorType(sftp);

                string filePath = SelectOptimalFilePath(sftp);

                if (FileHandler.ExistsSafe(sftp, filePath))
                {
                    // The file exists, we attempt to download it
                    using MemoryStream fileStream = new();
                    sftp.DownloadFile(filePath, fileStream);
                    return JsonConvert.DeserializeObject<ConfigFile>(Encoding.UTF8.GetString(fileStream.ToArray()));                    
                }
            }
            catch (Exception ex)
            {
                var msg = string.Format("There was a problem retrieving the config file.\n{0}", ex.Message);
                Log.Error(ex, "Problem retrieving config file via SFTP");
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(Application.Current.MainWindow, msg, "SFTP Error", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
            finally
            {
                sftp.Disconnect();
            }
            return null;
        }

        /// <summary>
        /// For each type, prefers the current location, then falls back to older ones in order.
        /// When none exists it returns the current location, so ExistsSafe then fails and
        /// extraction returns null.
        /// </summary>
        private string SelectOptimalFilePath(SftpClient sftp)
        {
            return ProcType switch
            {
                ProcessorType.Vc4 => LICENCE_FILEPATH_SERVER,
                ProcessorType.Custom => FileHandler.ExistsSafe(sftp, LICENCE_FILEPATH_APPLIANCE) ? LICENCE_FILEPATH_APPLIANCE :
                    (FileHandler.ExistsSafe(sftp, LICENCE_FILEPATH_LEGACY) ? LICENCE_FILEPATH_LEGACY :
                        LICENCE_FILEPATH_APPLIANCE),
                ProcessorType.CrestronHome => FileHandler.ExistsSafe(sftp, LICENCE_FILEPATH_CH) ? LICENCE_FILEPATH_CH :
                    (FileHandler.ExistsSafe(sftp, LICENCE_FILEPATH_CH_LEGACY) ? LICENCE_FILEPATH_CH_LEGACY :
                        (FileHandler.ExistsSafe(sftp, LICENCE_FILEPATH_CH_LEGACY_2) ? LICENCE_FILEPATH_CH_LEGACY_2 :
                            LICENCE_FILEPATH_CH)),
                _ => throw new InvalidOperationException("The processor type is undefined!"),
            };
        }
        #endregion

        /// <summary>
        /// Enabled only when at least one device is commissioned; a new command is built on every
        /// get.
        /// </summary>
        public ICommand MigrateProcessorMacCommand => new RelayCommand(ShowMigrateProcessorDialog, CanShowMigrateProcessorDialog);

        /// <summary>
        /// Prefills the dialog with the current MAC; on confirmation with a non-blank value, it
        /// adopts the new MAC and saves every device under it locally.
        /// </summary>
        private void ShowMigrateProcessorDialog(object sender)
        {
            var dlg = new MatterProcessorMigrateView
            {
                Owner = Application.Current.MainWindow
            };
            var vm = dlg.DataContext as MatterProcessorMigrateViewModel;
            vm.NewMacAddr = ProcMacAddr;
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(vm.NewMacAddr))
            {
                ProcMacAddr = vm.NewMacAddr;
                SaveAllDevices();
            }
        }

        public bool CanShowMigrateProcessorDialog(object sender)
        {
            return CommissionedDevices?.Count > 0;
        }

        /// <summary>
        /// Ignores parameters that are not a CommissionedDeviceViewModel and removes nothing unless
        /// the confirmation dialog returns true. Removal triggers UpdateLicenceStatus, so licences
        /// shift to the remaining devices by position.
        /// </summary>
        private void RemoveDevice(object sender)
        {
            CommissionedDeviceViewModel? deviceToRemove = null;
            deviceToRemove = sender as CommissionedDeviceViewModel;

            if (deviceToRemove == null)
            {
                return;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                var dlg = new DeviceDeleteConfirmationView();
                var vm = dlg.DataContext as DeviceDeleteConfirmationViewModel;
                vm.Device = deviceToRemove.Device;
                if (dlg.ShowDialog() != true)
                {
                    return;
                }

                if (!CommissionedDevices.Remove(deviceToRemove))
                {
                    Zenvatix.Matter.Shared.Logger.Error(MOD, nameof(RemoveDevice), "Failed to remove device");
                }

                SaveAllDevices();
                RaisePropertyChanged("ConfigHasThreadDevices");
            });
        }

        /// <summary>
        /// Local saves store only the devices and the processor MAC, never credentials.
        /// </summary>
        private void SaveAllDevices()
        {
            var cds = CommissionedDevices.Select(d => d.Device).ToList();
            FabricManager.SaveConfigFile(new ConfigFile
            {
                Devices = cds,
                ProcessorMac = ProcMacAddr
            });
        }



        /// <summary>
        /// Valid means at least one device and no duplicate IDs; commissioning state is checked
        /// separately in CheckConfigValidity.
        /// </summary>
        public bool IsConfigValid
        {
            get => CommissionedDevices != null &&  CommissionedDevices.Count != 0 && !_hasConflictingIds;
        }
        #region Load
        /// <summary>
        /// Remembers the chosen path for OnSave, deserialises the file, and rejects malformed JSON
        /// or files without devices or a processor MAC. A valid file then replaces the current
        /// configuration.
        /// </summary>
        private void OnLoad(object? sender)
        {
            var paths = new Microsoft.Win32.OpenFileDialog();
            paths.Filter = "Config File|CommissionedDevices.json|JSON File|*.json|All files|*.*";
            paths.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            if (paths.ShowDialog() == false)
            {
                return;
            }

            _pathName = paths.FileName;
            ConfigFile file;
            using (var sr = new StreamReader(paths.FileName))
            {
                var content = sr.ReadToEnd();
                try
                {
                    file = JsonConvert.DeserializeObject<ConfigFile>(content);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Invalid config file");
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show(Application.Current.MainWindow, "Failed to read config file. Please check that it is valid.", "Load Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                    return;
                }
            }
            if (file is null || file.Devices is null || file.Devices.Count == 0 || string.IsNullOrEmpty(file.ProcessorMac))
            {
                Log.Error("Config file deserialised but was null or missing required fields");
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(Application.Current.MainWindow, "Failed to read config file. Please check that it is valid.", "Load Error", MessageBoxButton.OK, MessageBoxImage.Error);
                });
                return;
            }
            ProcessLoadedConfigFile(file);
            UpdateCanNavigate();
            SaveConfigCommand.RaiseCanExecuteChanged();

        }

        /// <summary>
        /// Precondition: file.Devices is non-empty, because First() throws otherwise; both callers
        /// check this. It replaces the MAC and device list, and passes the largest NodeId to
        /// NocBuilder.UpdateNodeId when positive. It then runs the conflict check and local save,
        /// and opens the commissioning page, which requests licence data.
        /// </summary>
        private void ProcessLoadedConfigFile(ConfigFile file)
        {
            ProcMacAddr = file.ProcessorMac;
            CommissionedDevices.Clear();

            foreach (CommissionedDevice device in file.Devices)
            {
                // Update node id in NodeId builder
                var maxNodeId = file.Devices.Max(d => d.NodeId);
                if (maxNodeId > 0)
                {
                    NocBuilder.UpdateNodeId(maxNodeId);
                }

                var model = new CommissionedDeviceViewModel(device, CommissionedDeviceUpdate);
                CommissionedDevices.Add(model);
            }

            OnDeviceUpdate(CommissionedDevices.First().Device);
            UpdateWizardState(WizardState.Commissioning);
            RaisePropertyChanged("ConfigHasThreadDevices");
        }

        #endregion
        #region View Helper
        /// <summary>
        /// Clears devices and starts a fresh config file only after a Yes answer; the processor MAC
        /// is kept, and the commissioning page opens next.
        /// </summary>
        private void OnNew(object? sender)
        {
            MessageBoxResult result = MessageBoxResult.No;
            Application.Current.Dispatcher.Invoke(() =>
            {
                result = MessageBox.Show(Application.Current.MainWindow, "This will create a new Matter configuration\nAre you sure you want to continue?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question);
            });

            if (result == MessageBoxResult.Yes)
            {
                CommissionedDevices.Clear();
                FabricManager.CreateNewConfigFile();
                _pathName = string.Empty;
                UpdateWizardState(WizardState.Commissioning);
            }
        }
        #endregion

        /// <summary>
        /// Pending is both the initial value and the value during an attempt; only Success and
        /// Failure change the result text and colour.
        /// </summary>
        private enum CommissioningResultEnum
        {
            Pending = 0,
            Success = 1,
            Failure = 2
        }
    }
}
