/*
 * Drives a WPF commissioning workflow for Matter devices. It finds devices over mDNS, with a timer
 * refreshing every 16 seconds, and over Bluetooth, then commissions a chosen device with a typed
 * passcode or a QR payload. The commissioned list is kept as a JSON config that is saved locally,
 * written to a user-chosen file, or moved to and from a processor over SFTP. Discovery callbacks
 * arrive on background threads and are marshalled onto the Dispatcher before they touch the
 * observable collections, which feed a merged DeviceRows list shown through a filtered view. Only
 * one commissioning run at a time is allowed, through _commissioningLock and _commissioningBusy,
 * and _commissionedDevice holds the device in progress.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Newtonsoft.Json;
using Renci.SshNet;
using Renci.SshNet.Common;
using Serilog;
using Zenvatix.Apps.ZenvatixCommissioningTool.Views;
using Zenvatix.Matter.Ble;
using Zenvatix.Matter.Core.Ble;
using Zenvatix.Matter.Core.Commissioning;
using Zenvatix.Matter.Core.Commissioning.Identity;
using Zenvatix.Matter.Core.Commissioning.NetworkCommissioning;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Core.Discovery;
using Zenvatix.Matter.Core.Discovery.Clients;
using Zenvatix.Matter.Core.Discovery.Interfaces;
using Zenvatix.Matter.Core.Discovery.Models;
using Zenvatix.Matter.Core.Fabric;
using Zenvatix.Matter.Core.Utilities;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.Onboarding;
using Zenvatix.Matter.Shared;
using Timer = System.Timers.Timer;

namespace midaLio;

public sealed partial class MatterViewModel : ObservableBase, IDisposable, IWifiProvider
{
    /// <summary>
    /// Pages of the wizard. ShowPage sets _currentPage, and each ShowXxxPage property compares
    /// against one distinct value, so exactly one page flag is true at a time.
    /// </summary>
    private enum Page
    {
        ProcessorInterfaceSelection,
        ProcessorTypeSelection,
        Commissioning,
        DeviceInformation,
        Uploading
    }

    /// <summary>
    /// Filled once in the constructor with interfaces that are up, are not loopback or tunnel, and
    /// hold an IPv6 unicast address; nothing assigns it again.
    /// </summary>
    private readonly ObservableCollection<NetworkInterface> _networkInterfaces;

    private NetworkInterface? _selectedNetworkInterface;

    /// <summary>
    /// Created by InitializeBluetooth and set back to null by ShutdownBluetooth;
    /// CommissionOverBluetoothAsync dereferences both without a check, so it relies on them being
    /// set.
    /// </summary>
    private IBleCentral? _bleCentral;
    private BleDeviceScanner? _bleScanner;
    private bool _btAvailable;
    /// <summary>
    /// Wi-Fi SSID and passphrase handed to Bluetooth commissioning. Null until the dialog or an
    /// IWifiProvider caller sets them, and that null is what HasNetworkCredentials tests.
    /// </summary>
    private WiFiCredentials? _wifiCredentials;
    private readonly DiscoveryManager _discoveryManager;
    private readonly Timer _discoveryTimer;
    /// <summary>
    /// Multicast delegate passed to each new CommissionedEntry; it is changed only through the
    /// compare-and-swap loops in AddStatusHandler and RemoveStatusHandler.
    /// </summary>
    private CommissionedDeviceHandler? _statusHandler;
    /// <summary>
    /// Guarded by _commissioningLock. TryBeginCommissioning sets it, and the finally blocks of
    /// CommissionDiscoveredAsync and PromptPasscodeAndCommission clear it.
    /// </summary>
    private bool _commissioningBusy;
    /// <summary>
    /// Busy toast of the running commissioning. UpdateCommissioningProgress writes step text into
    /// it, and it is set to null once the run succeeds or fails.
    /// </summary>
    private NotificationViewModel? _onboardingProgress;
    /// <summary>
    /// Device being commissioned right now. Non-null means IsCommissioning, which disables the
    /// navigation commands and marks its row.
    /// </summary>
    private DiscoveredDevice? _commissionedDevice;
    /// <summary>
    /// Set by ValidateDeviceIds when two entries share a device ID but have different mDNS
    /// identifiers; while it is set, IsConfigValid is false.
    /// </summary>
    private bool _hasDuplicateIds;
    private string _procMacAddr = null!;
    private string _procIpAddr = null!;
    private bool _isCrestronHome;
    private bool _isCrestronStd;
    private bool _isCrestronVc4;
    /// <summary>
    /// Cached result of IPAddress.TryParse on ProcIpAddr, updated in that setter.
    /// </summary>
    private bool _procIpOk;
    private DiscoveredProcessor? _selectedProcessor;
    private ControllerType _procType = ControllerType.Custom;
    private ICollectionView? _deviceRowsView;
    private DeviceFilter _selectedRowFilter;
    private RelayCommand _showInterfaceCommand = null!;
    private RelayCommand _showProcessorCommand = null!;
    private RelayCommand _showUploadCommand = null!;
    private RelayCommand _showCommissioningCommand = null!;
    private RelayCommand _showDeviceInformationCommand = null!;
    private RelayCommand _newConfigCommand = null!;
    private RelayCommand _loadConfigCommand = null!;
    private RelayCommand _uploadConfigCommand = null!;
    private RelayCommand _saveConfigCommand = null!;
    private RelayCommand _extractConfigCommand = null!;
    private RelayCommand _removeDeviceCommand = null!;
    private RelayCommand _editDeviceCommand = null!;
    private RelayCommand _refreshCommand = null!;
    private Page _currentPage;
    private int _licenceCount;
    private bool _licenceConnectionFailed;
    /// <summary>
    /// DateTime.Now ticks of the last completed licence query; RefreshLicences skips any query
    /// started within five seconds of it.
    /// </summary>
    private long _lastLicenceRefreshTicks;
    private PairingRequestQueue? _provisioner;
    private PhoneScanner? _phoneScanner;
    private OnboardingWindow? _onboardingWindow;

    private bool _showMainView = true;
    private ObservableCollection<DiscoveredDevice> _devices = [];
    private readonly ObservableCollection<DiscoveredDevice> _commissionableDevices = [];
    private readonly CommissionManager _commissionManager = new();
    private readonly ObservableCollection<CommissionedEntry> _commissionedDevices = [];
    private string _pcString = string.Empty;
    private string _passCode = string.Empty;
    /// <summary>
    /// Serialises the check-and-set of _commissioningBusy across UI and background callers.
    /// </summary>
    private readonly object _commissioningLock = new();
    private bool _showOnlyImplemented = true;
    private string _configFilePath = string.Empty;
    /// <summary>
    /// IP addresses, as strings, of devices whose info is already reported. Filled from loaded
    /// configs and by MarkReported; IsUnreported and IsPreReported split the not-yet-reported
    /// devices by membership here.
    /// </summary>
    private readonly HashSet<string> _preAuthorisedAddrs = [];
    private readonly ObservableCollection<DeviceViewModel> _devicesInfo = [];
    private readonly ObservableCollection<DiscoveredProcessor> _discoveredProcessors = [];
    private readonly ObservableCollection<DeviceRow> _deviceRows = [];
    /// <summary>
    /// Cluster IDs from the remote definition, loaded on demand. VisualClusterForm passes
    /// membership in this list to each ClusterItem.
    /// </summary>
    private List<Cluster> _genericClusters = [];

    private static readonly ILogger ClassLogger = Log.ForContext(StringCipher.Decode("IjpiFyjR4w=="), (object)StringCipher.Decode("PD51FyTM"), false);
    private static readonly HttpClient SharedHttpClient = new();
    /// <summary>
    /// Unix epoch used to turn the current UTC time into whole seconds for request timestamps.
    /// </summary>
    private static DateTime UnixEpoch = new(1970, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc);

    public MatterViewModel()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        AppVersion = StringCipher.Decode("Bw==") + version!.ToString();
        // Registered first, so _statusHandler already holds ValidateDeviceIds when entries are
        // later created with it.
        AddStatusHandler(ValidateDeviceIds);

        FabricManager.GetCoreCertificates();

        _discoveryManager = new DiscoveryManager(new MdnsClient());
        _commissionManager.ProgressUpdate += UpdateCommissioningProgress;
        _discoveryManager.DeviceDiscovered += OnDeviceDiscovered;
        _discoveryManager.DeviceLost += OnDeviceLost;

        InitializeBluetooth();

        // Starts one discovery pass now instead of waiting 16 seconds for the first tick. Being
        // async void, it returns at its first await, so the constructor carries on while discovery
        // runs.
        OnRefreshTimerElapsed(null, null);
        // System.Timers raises Elapsed on a thread-pool thread, which is why OnRefreshTimerElapsed
        // marshals its collection work to the Dispatcher.
        _discoveryTimer = new Timer(16000d) { AutoReset = true };
        _discoveryTimer.Elapsed += OnRefreshTimerElapsed;
        _discoveryTimer.Start();
        ProcessorDiscovery.AddProcessorFound(OnProcessorFound);

        // Create commands
        NewConfigCommand = new RelayCommand(OnNewConfigClicked, OnNewConfigCanClick);
        LoadConfigCommand = new RelayCommand(OnLoadConfig);
        UploadConfigCommand = new RelayCommand(OnUploadConfigClicked, OnUploadConfigCanClick);
        SaveConfigCommand = new RelayCommand(OnSaveConfigClicked, OnConfigCanExecute);
        ExtractConfigCommand = new RelayCommand(OnExtractConfigClicked, OnExtractConfigCanClick);
        ShowInterfaceCommand = new RelayCommand(OnShowInterfaceClicked, OnShowInterfaceCanClick);
        ShowProcessorCommand = new RelayCommand(OnShowProcessorClicked, OnShowWhenNotCommissioningCanClick);
        // Commissioning reuses the new-config predicate, so it is enabled only once the processor
        // MAC passes MacAddressRule.
        ShowCommissioningCommand = new RelayCommand(OnShowCommissioningClicked, OnNewConfigCanClick);
        ShowDeviceInformationCommand = new RelayCommand(OnShowDeviceInformationClicked, OnConfigCanExecute);
        ShowUploadCommand = new RelayCommand(OnShowUploadClicked, OnConfigCanExecute);
        RemoveDeviceCommand = new RelayCommand(OnRemoveDeviceClicked);
        EditDeviceCommand = new RelayCommand(OnEditDeviceClicked);

        // Recomputes licence flags whenever the commissioned list changes; SetupDeviceListUI adds
        // a second handler on the same event for the device rows.
        CommissionedDevices.CollectionChanged += OnCommissionedDevicesOnCollectionChanged;

        SetupDeviceListUI();

        // Only IPv6-capable interfaces are offered; CommissionSelectedDeviceAsync later reads the
        // selected one's IPv6 index for link-local device addresses.
        _networkInterfaces = new ObservableCollection<NetworkInterface>(
            NetworkInterface.GetAllNetworkInterfaces()
            	.Where(interfaceName => interfaceName.OperationalStatus == OperationalStatus.Up
            		&& interfaceName.NetworkInterfaceType != NetworkInterfaceType.Loopback
            		&& interfaceName.NetworkInterfaceType != NetworkInterfaceType.Tunnel
            		&& interfaceName.Supports(NetworkInterfaceComponent.IPv6)
            		&& interfaceName.GetIPProperties().UnicastAddresses.Any(ua => ua.Address.AddressFamily == AddressFamily.InterNetworkV6)));
        // Set after the commands exist because the setter raises CanExecuteChanged on
        // ShowProcessorCommand. With no matching interface this is null, and the processor page
        // stays disabled.
        SelectedNetworkInterface = NetworkInterfaces.FirstOrDefault();
    }

    public ObservableCollection<NetworkInterface> NetworkInterfaces => _networkInterfaces;

    public NetworkInterface? SelectedNetworkInterface
    {
        get => _selectedNetworkInterface;
        set
        {
            _selectedNetworkInterface = value;
            OnPropertyChanged(StringCipher.Decode("IjptBiLK6M8/OnUULszm4h8rZBEn3+7O"));
            // An empty property name tells WPF bindings that every property may have changed,
            // which also refreshes IsNetworkInterfaceSelected.
            OnPropertyChanged(string.Empty);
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
                OnPropertyChanged(StringCipher.Decode("IjduFAzf5MUnNmQU"));
            }
        }
    }

    public void Dispose()
    {
        // Stop and destroy timers so that we don't get threading issues
        if (_discoveryTimer != null)
        {
            // The timer is stopped before the managers are disposed, so no Elapsed callback runs
            // discovery against a disposed DiscoveryManager.
            _discoveryTimer.Enabled = false;
            _discoveryTimer.Stop();
            _discoveryTimer.Dispose();
        }

        if (_commissionManager != null)
        {
            _commissionManager.ProgressUpdate -= UpdateCommissioningProgress;
        }
        _commissionManager?.Dispose();
        _discoveryManager?.Dispose();

        // Unsubscribing from the static ProcessorDiscovery event stops it from keeping this
        // instance reachable and calling it after disposal.
        ProcessorDiscovery.RemoveProcessorFound(OnProcessorFound);
        ShutdownBluetooth();
        DisposeProvisioning();

        GC.SuppressFinalize(this);
    }

    public bool BluetoothAvailable
    {
        get => _btAvailable;
        private set => _btAvailable = value;
    }

    /// <summary>
    /// Async void, started from the constructor. It creates the BLE central and scanner, starts
    /// scanning and records whether that worked. Any exception is logged and leaves
    /// BluetoothAvailable false, because an exception escaping an async void method would be
    /// unhandled.
    /// </summary>
    private async void InitializeBluetooth()
    {
        try
        {
            _bleCentral = BleCentralFactory.Create();
            _bleScanner = new BleDeviceScanner(_bleCentral);
            _bleScanner.DeviceDiscovered += OnBluetoothDeviceDiscovered;
            BluetoothAvailable = await _bleScanner.StartAsync();
            OnPropertyChanged(Md.Oh1p());

            if (BluetoothAvailable)
            {
                Logger.Info(
                    Md.Oh1P(),
                    Md.Oh2G(),
                    Md.Oh2I() + BleCentralFactory.BackendName);
            }
            else
            {
                Logger.Info(Md.Oh1P(), Md.Oh2G(), Md.Oh21(), System.Array.Empty<object>());
            }
        }
        catch (Exception ex)
        {
            BluetoothAvailable = false;
            OnPropertyChanged(Md.Oh1p());
            Logger.Error(Md.Oh1P(), Md.Oh2G(), Md.Oh2h() + ex.Message, System.Array.Empty<object>());
        }
    }

    private void OnBluetoothDeviceDiscovered(object? sender, DiscoveredDevice device)
    {
        // Called from external bluetooth lib so don't really know what thread we're on
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // Duplicates are skipped by the device's own equality, unlike OnDeviceDiscovered,
            // which matches on DeviceName.
            if (CommissionableDevices.Contains(device)) return;
            CommissionableDevices.Add(device);
            RefreshDeviceRows();
        });
    }

    /// <summary>
    /// Resolves the BLE address and requires Wi-Fi credentials, then pauses scanning while it
    /// connects and runs BLE commissioning. FindOperationalNodeAsync is handed over so the manager
    /// can locate the node on IP afterwards. A missing address or missing credentials throws
    /// InvalidOperationException, whose message CommissionSelectedDeviceAsync shows as the failure
    /// text.
    /// </summary>
    private async Task<CommissionedDevice> CommissionOverBluetoothAsync(DiscoveredDevice device, string passcode, string deviceLabel)
    {
        if (!_bleScanner!.TryGetAddress(device, out var address))
        {
            throw new InvalidOperationException(deviceLabel + StringCipher.Decode("UTZyQy/RrcceMWYGM57szwc6cxcozeTFFn9uFSTMrekdKmQXLtH5w18="));
        }

        if (!HasNetworkCredentials)
        {
            throw new InvalidOperationException(StringCipher.Decode("") + deviceLabel + StringCipher.Decode("UStuQyvR5MVf"));
        }

        // Scanning is stopped for the connection and restarted in finally, whether commissioning
        // returns or throws.
        _bleScanner.Stop();
        try
        {
            using var peripheral = await _bleCentral!.ConnectAsync(address, 30000, null);
            return await _commissionManager.CommissionOverBleAsync(peripheral, passcode, _wifiCredentials, FindOperationalNodeAsync);
        }
        finally
        {
            try
            {
                // The device is forgotten by the scanner and removed from the commissionable list
                // before scanning restarts.
                _bleScanner.Forget(device);
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    CommissionableDevices.Remove(device);
                    RefreshDeviceRows();
                });
                await _bleScanner.StartAsync();
            }
            catch (Exception ex)
            {
                // Cleanup errors are only logged, so they do not replace the commissioning result
                // or its exception.
                Logger.Warning(StringCipher.Decode(""), StringCipher.Decode(""), StringCipher.Decode("") + ex.Message, System.Array.Empty<object>());
            }
        }
    }

    public bool HasNetworkCredentials => _wifiCredentials != null;

    public ICommand SetNetworkCommand => new RelayCommand(OnSetNetworkClicked, null);

    /// <summary>
    /// Short-circuits, so the dialog opens only when no credentials are held yet.
    /// </summary>
    private bool EnsureNetworkCredentials()
    {
        return HasNetworkCredentials || PromptForNetworkCredentials();
    }

    /// <summary>
    /// Opens the Wi-Fi dialog prefilled with the current SSID and passphrase. A cancelled dialog
    /// returns false and keeps the old credentials; a network that needs no password is stored with
    /// an empty passphrase.
    /// </summary>
    private bool PromptForNetworkCredentials()
    {
        var window = new PasswordWindow { Owner = Application.Current.MainWindow };
        var model = window.DataContext as NetworkSelectionViewModel;
        model!.RaisePropertyChanged(_wifiCredentials?.Ssid);
        window.SetPassword(_wifiCredentials?.Passphrase);

        if (!window.ShowDialog().GetValueOrDefault())
        {
            return false;
        }

        var passphrase = model.IsPasswordRequired ? window.GetPassword() : string.Empty;
        SetNetworkCredentials(model.Ssid, passphrase);
        return true;
    }

    string IWifiProvider.GetSsid()
    {
        return _wifiCredentials?.Ssid!;
    }

    bool IWifiProvider.HasCredentials()
    {
        return HasNetworkCredentials;
    }

    /// <summary>
    /// Callers through IWifiProvider may be off the UI thread, so the update and its property
    /// change run on the Dispatcher.
    /// </summary>
    void IWifiProvider.SetCredentials(string ssid, string passphrase)
    {
        Application.Current?.Dispatcher.Invoke(() => SetNetworkCredentials(ssid, passphrase));
    }

    private void SetNetworkCredentials(string ssid, string passphrase)
    {
        _wifiCredentials = new WiFiCredentials(ssid, passphrase);
        OnPropertyChanged(StringCipher.Decode("OT5yLSTK+sQDNEIRJNroxQU2YA8y"));
    }

    /// <summary>
    /// Polls the discovered Devices list about once a second for the mDNS instance name expected
    /// for nodeId, and returns its address and port. Example: timeoutMs 5000 checks at roughly 0,
    /// 1, 2, 3, 4 and 5 seconds, then logs and returns null.
    /// </summary>
    private async Task<OperationalNode?> FindOperationalNodeAsync(ulong nodeId, int timeoutMs)
    {
        var operationalInstanceName = OperationalIdentity.ExpectedInstanceName(nodeId);
        // The page's discovery keeps filling Devices: look again until the node is there or the time is up.
        var waited = Stopwatch.StartNew();
        while (true)
        {
            List<DiscoveredDevice>? useableOperationalNodes = null;

            // The list is copied on the Dispatcher so the search never enumerates while the
            // refresh timer clears and refills it. If Application.Current is null the copy stays
            // null, and this round is skipped.
            Application.Current?.Dispatcher.Invoke(() => useableOperationalNodes = new List<DiscoveredDevice>(Devices));

            if (useableOperationalNodes != null)
            {
                foreach (var operationalDevice in useableOperationalNodes)
                {
                    if (operationalDevice.IpAddress != null &&
                        operationalDevice.DeviceInstanceName != null &&
                        // mDNS instance names are case-insensitive; tolerate provider casing differences.
                        string.Equals(operationalDevice.DeviceInstanceName, operationalInstanceName, StringComparison.OrdinalIgnoreCase))
                    {
                        return new OperationalNode
                        {
                            IpAddress = operationalDevice.IpAddress,
                            Port = (ushort)operationalDevice.Port,
                            InstanceName = operationalDevice.DeviceInstanceName
                        };
                    }
                }
            }
            // The timeout is tested after the search, so even a timeoutMs of 0 gets one look.
            if (waited.ElapsedMilliseconds >= timeoutMs)
            {
                break;
            }
            await Task.Delay(1000);
        }

        Logger.Info(StringCipher.Decode(""), StringCipher.Decode("IzpyDC3I6OQBOnMCNdfixRAzTwwl28zYCDFi"), operationalInstanceName + Md.Oh1t(), System.Array.Empty<object>());
        return null;
    }

    private void ShutdownBluetooth()
    {
        if (_bleScanner != null)
        {
            // The handler is unhooked before disposal, so no discovery event reaches a disposed
            // scanner; _bleCentral is only dropped here, not disposed.
            _bleScanner.DeviceDiscovered -= OnBluetoothDeviceDiscovered;
            _bleScanner.Dispose();
            _bleScanner = null;
        }

        _bleCentral = null;
    }

    public ObservableCollection<DiscoveredDevice> Devices
    {
        get => _devices;
        // Replacing the collection raises a change for all properties; the refresh pass instead
        // clears and refills the existing collection.
        set
        {
            _devices = value;
            OnPropertyChanged(string.Empty);
        }
    }

    public ObservableCollection<DiscoveredDevice> CommissionableDevices => _commissionableDevices;

    /// <summary>
    /// Runs one mDNS discovery pass. Then, on the UI thread, it replaces Devices, sets each
    /// commissioned entry's DetectedInMdns by matching NodeMdnsIdentifier to DeviceName, prunes
    /// on-network commissionables no longer seen and rebuilds the rows. Errors are logged, so later
    /// timer ticks still run.
    /// </summary>
    public async void OnRefreshTimerElapsed(object? sender, System.Timers.ElapsedEventArgs? e)
    {
        try
        {
            var discovered = (await _discoveryManager.DiscoverDevicesAsync(15, default)).ToList();
            Application.Current.Dispatcher.Invoke(() =>
            {
                Devices.Clear();
                foreach (var device in discovered)
                {
                    Devices.Add(device);
                }

                foreach (var commissioned in CommissionedDevices)
                {
                    commissioned.DetectedInMdns = Devices.Any(d => d.DeviceName == commissioned.Device.NodeMdnsIdentifier);
                }

                if (CommissionableDevices.Count > 0)
                {
                    RemoveStaleCommissionables();
                }

                RefreshDeviceRows();
            });
        }
        catch (Exception ex)
        {
            Logger.Error(StringCipher.Decode("PD51FyTM28IUKEwMJdvh"), StringCipher.Decode("NTZyAC7I6Nk1OncKItv+"), StringCipher.Decode("NTZyAC7I6NkIf2cCKNLoz0t/") + ex.Message, System.Array.Empty<object>());
        }
    }

    /// <summary>
    /// Adds an uncommissioned device once per DeviceName and ignores commissioned ones. The
    /// CollectionChanged handler on CommissionableDevices then rebuilds the rows.
    /// </summary>
    public void OnDeviceDiscovered(object? o, DiscoveredDevice discovered)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (!discovered.IsCommissioned)
            {
                if (!CommissionableDevices.Any(d => d.DeviceName == discovered.DeviceName))
                    CommissionableDevices.Add(discovered);
            }
        });
    }

    /// <summary>
    /// Removes the device only from Devices; a commissionable copy stays until the next refresh
    /// pass finds it stale.
    /// </summary>
    public void OnDeviceLost(object? o, DiscoveredDevice lost)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            var removed = Devices.FirstOrDefault(device => device.DeviceName == lost.DeviceName);
            if (removed is not null)
            {
                Devices.Remove(removed);
            }
        });
    }

    /// <summary>
    /// Removes on-network commissionable entries that are no longer present in the discovered devices.
    /// </summary>
    public void RemoveStaleCommissionables()
    {
        // ToList collects the matches first, because removing items while enumerating the
        // ObservableCollection would throw. Bluetooth entries never match, since
        // IsStaleCommissionable excludes them.
        var toRemove = CommissionableDevices.Where(IsStaleCommissionable).ToList();

        if (toRemove.Count == 0) return;

        foreach (var device in toRemove)
            CommissionableDevices.Remove(device);
    }

    public ObservableCollection<CommissionedEntry> CommissionedDevices => _commissionedDevices;

    public ICommand CommissionCommand => new RelayCommand(OnCommissionClicked, null);

    /// <summary>
    /// Lock-free add. It combines the handler with the value it read, then calls CompareExchange;
    /// if another thread changed the field meanwhile, the returned value differs and the loop
    /// retries with it, so no concurrent add or remove is lost.
    /// </summary>
    public void AddStatusHandler(CommissionedDeviceHandler handler)
    {
        var current = _statusHandler;
        CommissionedDeviceHandler? previous;
        do
        {
            previous = current;
            var combined = (CommissionedDeviceHandler?)Delegate.Combine(previous, handler);
            current = Interlocked.CompareExchange(ref _statusHandler, combined, previous);
        } while (current != previous);
    }

    /// <summary>
    /// Same compare-and-swap retry as AddStatusHandler, using Delegate.Remove. Removing a handler
    /// that is absent leaves the delegate unchanged, and the loop ends after one pass.
    /// </summary>
    public void RemoveStatusHandler(CommissionedDeviceHandler handler)
    {
        var current = _statusHandler;
        CommissionedDeviceHandler? previous;
        do
        {
            previous = current;
            var reduced = (CommissionedDeviceHandler?)Delegate.Remove(previous, handler);
            current = Interlocked.CompareExchange(ref _statusHandler, reduced, previous);
        } while (current != previous);
    }

    private DiscoveredDevice? GetCommissionedDevice()
    {
        return _commissionedDevice;
    }

    /// <summary>
    /// Setting the device toggles IsCommissioning for all bindings and re-marks which row is being
    /// commissioned.
    /// </summary>
    private void SetCommissionedDevice(DiscoveredDevice? dev)
    {
        _commissionedDevice = dev;
        OnPropertyChanged(string.Empty);
        OnPropertyChanged(string.Empty);
        UpdateCommissioningState();
    }

    /// <summary>
    /// Entry point from the commission button. It claims the busy flag, then opens the passcode
    /// prompt on the Dispatcher; a click during a run, or a parameter that is not a
    /// DiscoveredDevice, does nothing.
    /// </summary>
    private void CommissionDevice(object? parameter)
    {
        if (!TryBeginCommissioning(parameter as DiscoveredDevice))
        {
            return;
        }

        Application.Current.Dispatcher.Invoke(PromptPasscodeAndCommission);
    }

    /// <summary>
    /// Commissions with a known passcode, as the QR flow does. It returns a failure result when
    /// another run holds the slot, and it clears the busy flag in finally whatever the outcome.
    /// </summary>
    public async Task<OperationResult> CommissionDiscoveredAsync(DiscoveredDevice device, string passcode)
    {
        if (!TryBeginCommissioning(device))
        {
            return OperationResult.Failure(StringCipher.Decode(""));
        }

        try
        {
            RaiseAllPageNavigationCanExecute();
            return await CommissionSelectedDeviceAsync(passcode, device.DisplayName ?? device.DeviceName);
        }
        finally
        {
            lock (_commissioningLock)
            {
                _commissioningBusy = false;
            }
        }
    }

    /// <summary>
    /// Claims the single commissioning slot atomically and records the device. Each true result
    /// must be paired with clearing _commissioningBusy, which callers do in finally.
    /// </summary>
    private bool TryBeginCommissioning(DiscoveredDevice? device)
    {
        lock (_commissioningLock)
        {
            if (_commissioningBusy || device == null)
            {
                return false;
            }

            SetCommissionedDevice(device);
            _commissioningBusy = true;
            return true;
        }
    }

    /// <summary>
    /// Performs one run on the device in _commissionedDevice. It ensures Wi-Fi credentials for BLE,
    /// fixes the link-local zone and commissions over BLE or IP. It then measures route jumps,
    /// assigns a device ID, adds or replaces the entry, validates IDs and saves, and updates the
    /// toast. Each failure path clears _commissionedDevice and re-enables navigation.
    /// </summary>
    private async Task<OperationResult> CommissionSelectedDeviceAsync(string passcode, string deviceName)
    {
        CommissionedDevice? commissionedDevice = null;

        // Captures the device before clearing it, so the toast's retry action can restart
        // CommissionDevice on the same device.
        OperationResult HandleFailure(string message)
        {
            var failedDevice = _commissionedDevice;
            SetCommissionedDevice(null);
            ToastNotifier.UpdateError(_onboardingProgress!, message, StringCipher.Decode("Izp1ETg="), () => CommissionDevice(failedDevice));
            _onboardingProgress = null;
            RaiseAllPageNavigationCanExecute();
            return OperationResult.Failure(message);
        }

        // A BLE device whose Wi-Fi dialog is cancelled stops here, before the toast exists; that
        // is why this path does not go through HandleFailure, which needs _onboardingProgress.
        if (_commissionedDevice!.IsBluetooth && !EnsureNetworkCredentials())
        {
            SetCommissionedDevice(null);
            RaiseAllPageNavigationCanExecute();
            return OperationResult.Failure(deviceName + StringCipher.Decode(""));
        }

        _onboardingProgress = ToastNotifier.ShowBusy(
            Md.Oh2K() + deviceName + StringCipher.Decode("k9+n"), null, null);

        // BLE devices need no IP, so deviceAddress stays null and is parsed only on the IP branch.
        var deviceAddress = _commissionedDevice.IsBluetooth ? null : _commissionedDevice.IpAddress!.ToString();

        if (!_commissionedDevice.IsBluetooth && _commissionedDevice.IpAddress!.IsIPv6LinkLocal)
        {
            // Remove zone specifier if present for link-local addresses (ex. fe80::e7ce:f5ff:fe8c:71b1%7 -> fe80::e7ce:f5ff:fe8c:71b1)
            deviceAddress = deviceAddress!.Contains('%') ? deviceAddress.Split('%')[0] : deviceAddress;

            // Example: fe80::1%7 loses its zone and becomes fe80::1, then takes the selected
            // interface's IPv6 index as its zone, so traffic leaves through the chosen adapter.
            if (_selectedNetworkInterface != null)
            {
                // And add the zone specifier of the selected interface
                deviceAddress += $"{StringCipher.Decode("VA==")}{_selectedNetworkInterface.GetIPProperties().GetIPv6Properties().Index}";
            }
        }

        try
        {
            commissionedDevice = _commissionedDevice.IsBluetooth
                ? await CommissionOverBluetoothAsync(_commissionedDevice, passcode, deviceName)
                : await _commissionManager.CommissionDeviceAsync(
                    IPAddress.Parse(deviceAddress!),
                    (ushort)_commissionedDevice.Port,
                    passcode);
        }
        catch (ArgumentException aex)
        {
            // Argument errors get a fixed message naming the device, while the text of an
            // InvalidOperationException, such as the BLE address and credential errors, is shown
            // as it stands.
            ClassLogger.Error(aex, Md.Oh2Y(), _commissionedDevice?.IpAddress, _commissionedDevice?.Port);
            return HandleFailure(StringCipher.Decode("") + deviceName + StringCipher.Decode(""));
        }
        catch (InvalidOperationException ioex)
        {
            ClassLogger.Error(ioex, Md.Oh2c(), _commissionedDevice?.IpAddress, _commissionedDevice?.Port);
            return HandleFailure(ioex.Message);
        }
        catch (Exception commissionEx)
        {
            // UnsupportedNetworkTypeException is translated into a specific message instead of the generic commissioning failure.
            ClassLogger.Error(commissionEx, Md.Oh2l(), _commissionedDevice?.IpAddress, _commissionedDevice?.Port);
            return HandleFailure(DescribeCommissionFailure(deviceName, commissionEx));
        }

        // A null result without an exception is treated as a failure too.
        if (commissionedDevice == null)
        {
            ClassLogger.Error(Md.Oh2r(), _commissionedDevice?.IpAddress, _commissionedDevice?.Port);
            return HandleFailure(StringCipher.Decode("") + deviceName);
        }

        _onboardingProgress!.Message = Md.Oh1C();

        var device = commissionedDevice;
        // The route lookup starts a process and reads all of its output, so it runs on the thread
        // pool to keep the UI responsive.
        device.JumpsRequired = await Task.Run(() => GetRouteJumps(device.IpAddress));

        // And check if we have any pre-existing devices with the same NodeId
        var existingDevice =
            CommissionedDevices.FirstOrDefault(d => d.Device.NodeId == commissionedDevice.NodeId);

        // Reuses the ID of an entry with the same NodeId; otherwise it takes one more than the
        // highest ID in use, or 1 for an empty list. Example: with IDs 1 and 3 in use, a new node
        // gets 4, while recommissioning the node holding 3 keeps 3.
        commissionedDevice.CrestronDeviceId = existingDevice != null
            ? existingDevice.Device.CrestronDeviceId
            : CommissionedDevices.Count > 0
            ? (ushort)(CommissionedDevices.Max(d => d.Device.CrestronDeviceId) + 1)
            : (ushort)1;

        // A recommissioned node replaces the Device of its existing entry instead of adding a
        // second row.
        if (existingDevice == null)
        {
            CommissionedDevices.Add(
                new CommissionedEntry(commissionedDevice, _statusHandler)
            );
        }
        else
        {
            existingDevice.Device = commissionedDevice;
        }
        ClassLogger.Information(Md.Oh1z(), commissionedDevice.FriendlyName,
            commissionedDevice.CommunicationType, commissionedDevice.NodeId,
            commissionedDevice.IpAddress, commissionedDevice.CrestronDeviceId);

        // Checks the whole list for clashing IDs and, when there are none, saves the config to
        // DevicesFilePath.
        ValidateDeviceIds(commissionedDevice);

        // Clearing the device ends IsCommissioning before the navigation commands are
        // re-evaluated.
        SetCommissionedDevice(null);
        RaiseAllPageNavigationCanExecute();
        OnPropertyChanged(Md.Oh18());
        OnPropertyChanged(Md.Oh1Y());

        var friendlyName = Md.Oh26() + commissionedDevice.FriendlyName;
        ToastNotifier.UpdateSuccess(_onboardingProgress, friendlyName, null);
        _onboardingProgress = null;

        SaveConfigCommand.RaiseCanExecuteChanged();

        return OperationResult.Success(friendlyName, commissionedDevice.FriendlyName);
    }

    /// <summary>
    /// Walks the exception and its inner exceptions for an UnsupportedNetworkTypeException, so a
    /// wrapped one still yields the network-specific message; otherwise it returns a generic
    /// failure text naming the device.
    /// </summary>
    private static string DescribeCommissionFailure(string deviceName, Exception exception)
    {
        for (var current = exception; current != null; current = current.InnerException)
        {
            if (current is UnsupportedNetworkTypeException unsupported)
            {
                return DescribeUnsupportedNetwork(deviceName, unsupported);
            }
        }

        return StringCipher.Decode("") + deviceName;
    }

    /// <summary>
    /// Chooses among three messages: the device supports Thread, it supports no known network, or a
    /// list of the network types it does support.
    /// </summary>
    private static string DescribeUnsupportedNetwork(string deviceName, UnsupportedNetworkTypeException exception)
    {
        if (exception.SupportsThread)
        {
            return deviceName + StringCipher.Decode("");
        }

        if (exception.Supported == 0)
        {
            return deviceName + StringCipher.Decode("");
        }

        return deviceName + StringCipher.Decode("") + DescribeNetworkFeatures(exception.Supported) + StringCipher.Decode("");
    }

    /// <summary>
    /// Tests each flag on its own, so combined features give a joined list, and no matching flag
    /// falls back to a fixed text. Example: Thread plus Wi-Fi yields two names joined by the
    /// separator.
    /// </summary>
    private static string DescribeNetworkFeatures(NetworkCommissioningFeature features)
    {
        var names = new List<string>();
        if ((features & NetworkCommissioningFeature.ThreadNetworkInterface) != 0)
        {
            names.Add(StringCipher.Decode("JTdzBiDa"));
        }

        if ((features & NetworkCommissioningFeature.WiFiNetworkInterface) != 0)
        {
            names.Add(StringCipher.Decode(""));
        }

        if ((features & NetworkCommissioningFeature.EthernetNetworkInterface) != 0)
        {
            names.Add(StringCipher.Decode(""));
        }

        if (names.Count != 0)
        {
            return string.Join(StringCipher.Decode(""), names);
        }

        return StringCipher.Decode("EDEhFi/V48QGMSEALtDjzhIraAwv");
    }

    /// <summary>
    /// Runs an external command on the address and keeps the output lines that contain a marker.
    /// The last space-separated token of each line is taken as a hop, and the final token is
    /// removed before returning. A null or non-IPv6 address, or output with at most one matching
    /// line, gives an empty list. Example: three matching lines give two hops.
    /// </summary>
    private static List<string> GetRouteJumps(IPAddress? address)
    {
        var jumps = new List<string>();
        if (address == null || address.AddressFamily != AddressFamily.InterNetworkV6)
        {
            return jumps;
        }

        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = StringCipher.Decode("EjJlTSTG6A=="),
                Arguments = $"{StringCipher.Decode("")}{address}",
                UseShellExecute = false,
                RedirectStandardOutput = true
            }
        };

        process.Start();
        var output = process.StandardOutput.ReadToEnd();
        // Output is read to the end before WaitForExit, so a full redirected pipe cannot stall the
        // child process.
        process.WaitForExit();

        var routeLines = output.Split('\n').Where(line => line.Contains(StringCipher.Decode("HCw="))).ToList();
        if (routeLines.Count <= 1)
        {
            return jumps;
        }

        foreach (var line in routeLines)
        {
            // Trim also strips the carriage return left by splitting on '\n', so Last() is the
            // final word and not an empty string.
            var parts = line.Trim().Split(' ');
            jumps.Add(parts.Last());
        }

        jumps.Remove(jumps.Last());
        return jumps;
    }

    private void UpdateCommissioningProgress(CommissioningStep step, string message)
    {
        // Completed and Failed are left to the success and failure paths, which replace the toast;
        // with no toast there is nothing to update.
        if (step is CommissioningStep.Completed or CommissioningStep.Failed)
        {
            return;
        }

        if (_onboardingProgress == null)
        {
            return;
        }

        var text = string.IsNullOrEmpty(message) ? Localizer.Translate(step.ToString()) : message;
        // Example: a step at index 3 of 8 steps shows a prefix with 3 and 8 before its text, while
        // index 0 shows the text alone.
        var index = CommissioningSteps.IndexOf(step);
        _onboardingProgress.Message = index != 0
            ? $"{StringCipher.Decode("IitkE2E=")}{index}{StringCipher.Decode("")}{CommissioningSteps.Count}{StringCipher.Decode("S38=")}{text}"
            : text;
    }

    public bool IsCommissioning => _commissionedDevice != null;

    public bool IsNotCommissioning => !IsCommissioning;

    /// <summary>
    /// Marks every entry valid, then marks invalid each entry whose ID is shared with an entry of
    /// another mDNS identifier. Any clash sets _hasDuplicateIds and returns without saving; with
    /// none, the list is saved and the config commands are re-evaluated.
    /// </summary>
    private void ValidateDeviceIds(CommissionedDevice device)
    {
        foreach (var entry in CommissionedDevices)
        {
            entry.ValidCrestronDeviceId = true;
        }

        var duplicates = CommissionedDevices.Where(IsDevicePreauthorised).ToList();
        if (duplicates.Count > 0)
        {
            _hasDuplicateIds = true;
            RaiseAllPageNavigationCanExecute();
            foreach (var duplicate in duplicates)
            {
                duplicate.ValidCrestronDeviceId = false;
            }
            return;
        }

        _hasDuplicateIds = false;
        RaiseAllPageNavigationCanExecute();
        SaveConfig();
        ShowUploadCommand.RaiseCanExecuteChanged();
        ShowDeviceInformationCommand.RaiseCanExecuteChanged();
        SaveConfigCommand.RaiseCanExecuteChanged();
    }

    public bool ShowOnlyImplemented
    {
        get => _showOnlyImplemented;
        set
        {
            // Pushes the flag to every cluster of every shown device and refreshes each view, so
            // the filter applies at once.
            if (_showOnlyImplemented != value)
            {
                _showOnlyImplemented = value;
                OnPropertyChanged(StringCipher.Decode("IjduFA7Q4dI4MnEPJNPoxQU6ZQ=="));
                foreach (var deviceEntry in DevicesInfo)
                {
                    foreach (var cluster in deviceEntry.EndpointClusters)
                    {
                        cluster.ShowOnlyImplemented = value;
                    }

                    deviceEntry.EndpointClustersView.Refresh();
                }
            }
        }
    }

    /// <summary>
    /// Asks for confirmation, then empties the list and writes a fresh config at DevicesFilePath.
    /// Clearing _configFilePath makes the next save dialog start in Documents.
    /// </summary>
    private void OnNewConfigClicked(object? _)
    {
        var result = MessageBoxResult.No;

        Application.Current.Dispatcher.Invoke(() =>
        {
            result = MessageBox.Show(Application.Current.MainWindow!, Md.Oh2f(), Md.Oh2Q(),
                MessageBoxButton.YesNo, MessageBoxImage.Question);
        });

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // Clearing fires the licence and row handlers, so counts and rows update before the page
        // switch.
        CommissionedDevices.Clear();

        FabricManager.CreateNewConfigFile(FabricManager.DevicesFilePath);
        _configFilePath = string.Empty;

        ShowPage(Page.Commissioning);
    }

    /// <summary>
    /// Valid when at least one entry exists and no device IDs clash.
    /// </summary>
    public bool IsConfigValid => CommissionedDevices != null && CommissionedDevices.Count != 0 && !_hasDuplicateIds;

    /// <summary>
    /// Loads a user-picked JSON config. A parse error, or a file without devices or a processor
    /// MAC, shows an error and leaves the current list as it was.
    /// </summary>
    private void OnLoadConfig(object? _)
    {
        var openFileDialog = new OpenFileDialog
        {
            Filter = Md.Oh1E(),
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        var result = openFileDialog.ShowDialog();

        if (result == false)
        {
            return;
        }

        _configFilePath = openFileDialog.FileName;

        var configFile = new ConfigFile();

        using (var reader = new StreamReader(openFileDialog.FileName))
        {
            var jsonStr = reader.ReadToEnd();

            try
            {
                configFile = JsonConvert.DeserializeObject<ConfigFile>(jsonStr)!;
            }
            catch (Exception jex)
            {
                ClassLogger.Error(jex, Md.Oh2X());

                Application.Current.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(Application.Current.MainWindow!, StringCipher.Decode("Nz5oDyTard8ef3MGINqtyB4xZwomnuvCHTovQxHS6MoCOiEAKdvuwFEraQI1nuTfUTZyQzff4cIVcQ=="),
                        Md.Oh2Q(), MessageBoxButton.OK, MessageBoxImage.Error);
                });
                return;
            }
        }

        if (configFile == null || configFile.Devices == null || configFile.Devices.Count == 0 ||
            string.IsNullOrEmpty(configFile.ProcessorMac))
        {
            ClassLogger.Error(Md.Oh1e());

            Application.Current.Dispatcher.Invoke(() =>
            {
                MessageBox.Show(Application.Current.MainWindow!, StringCipher.Decode("Nz5oDyTard8ef3MGINqtyB4xZwomnuvCHTovQxHS6MoCOiEAKdvuwFEraQI1nuTfUTZyQzff4cIVcQ=="),
                    Md.Oh2Q(), MessageBoxButton.OK, MessageBoxImage.Error);
            });
            return;
        }

        UpdateUIFromConfiguration(configFile);
        RaiseAllPageNavigationCanExecute();
        SaveConfigCommand.RaiseCanExecuteChanged();
        ToastNotifier.ShowSuccess(StringCipher.Decode("") + Path.GetFileName(_configFilePath), null);
    }

    public ObservableCollection<DeviceViewModel> DevicesInfo
    {
        get => _devicesInfo;
    }

    /// <summary>
    /// Applies a loaded config. It sets the MAC, rebuilds the pre-authorised IP set from devices
    /// already reported and replaces the entries. It passes the highest NodeId to NocBuilder, then
    /// validates IDs and opens the commissioning page. Callers reject configs with no devices, and
    /// First() relies on that.
    /// </summary>
    private void UpdateUIFromConfiguration(ConfigFile configFile)
    {
        ProcMacAddr = configFile.ProcessorMac;
        _preAuthorisedAddrs.Clear();
        foreach (var configFileCommissionedDevice in configFile.Devices)
            if (configFileCommissionedDevice.InfoReported && configFileCommissionedDevice.IpAddress != null)
            {
                _preAuthorisedAddrs.Add(configFileCommissionedDevice.IpAddress.ToString());
            }
        CommissionedDevices.Clear();
        foreach (var commissionedDevice in configFile.Devices)
        {
            // Sync static node ID with the loaded device
            var maxNodeId = configFile.Devices.Max(d => d.NodeId);
            // The maximum is the same on every pass of the loop, and a maximum of 0 is not passed
            // to NocBuilder.
            if (maxNodeId > 0) NocBuilder.UpdateNodeId(maxNodeId);

            var uiDevice = new CommissionedEntry(commissionedDevice, _statusHandler);
            CommissionedDevices.Add(uiDevice);
        }
        // When IDs are distinct, this also saves the loaded config to DevicesFilePath.
        ValidateDeviceIds(CommissionedDevices.First().Device);
        ShowPage(Page.Commissioning);
        OnPropertyChanged(Md.Oh2P());
    }

    private async void OnUploadConfigClicked(object? _)
    {
        // ProcIpAddr is parsed directly, relying on CanExecute having required ProcIpOk.
        await UploadConfigAsync(IPAddress.Parse(ProcIpAddr));
    }

    /// <summary>
    /// Prompts for SFTP credentials on the UI thread, reports unreported device info, then uploads
    /// if the dialog was confirmed with a username. Returns true when the dialog was not confirmed.
    /// </summary>
    private async Task<bool> UploadConfigAsync(IPAddress address)
    {
        ConnectionPromptModel? model = null;
        bool? dialogResult = false;

        Application.Current.Dispatcher.Invoke(() =>
        {
            var window = new ConnectionPromptWindow { Owner = Application.Current.MainWindow };
            model = window.DataContext as ConnectionPromptModel;
            model!.Addr = address.ToString();
            model.Message = StringCipher.Decode("");
            model.Command = StringCipher.Decode("JC9tDCDa");
            dialogResult = window.ShowDialog();
        });

        // Reporting runs before the confirmation check, so it also happens when the dialog is
        // cancelled.
        await ReportDeviceInfoAsync();

        if (dialogResult.GetValueOrDefault() && model != null && !string.IsNullOrEmpty(model.Username))
        {
            if (ConnectUploadBackupConfigFile(address, model.Port, model.Username, model.Password))
            {
                ToastNotifier.ShowSuccess(StringCipher.Decode(""), null);
            }
            else
            {
                ClassLogger.Error(StringCipher.Decode(""));
                ToastNotifier.ShowError(StringCipher.Decode("JTdkQyLR480YOCEFKNLoixIwdA8lnuPEBX9jBmHJ/8IFK2QNYcriiwU3ZEMxzOLIFCxyDDOQ"), null, null, null);
            }
        }

        return !dialogResult.GetValueOrDefault();
    }

    /// <summary>
    /// Uploads the backup JSON of the commissioned devices to the processor.
    /// </summary>
    private bool ConnectUploadBackupConfigFile(IPAddress ipAddress, ushort port, string username, string password)
    {
        // One SFTP session covers layout detection and upload. The outer catch handles connect
        // failures, and the inner catch handles errors after connecting, with Disconnect in its
        // finally. It returns true only after UploadFile completes.
        using var sftp = new SftpClient(ipAddress.ToString(), port, username, password);
        try
        {
            sftp.Connect();
            try
            {
                // The detected layout updates ProcType, which chooses the remote path below.
                ProcType = SftpLayoutDetector.DetectLayout(sftp);

                var configFilePath = GetConfigFilePath();
                // Path.GetDirectoryName can return Windows separators, so they are turned into '/'
                // for the SFTP server.
                var remoteDirectory = Path.GetDirectoryName(configFilePath)!.Replace('\\', '/');

                EnsureRemoteDirectory(sftp, remoteDirectory);
                sftp.ChangeDirectory(remoteDirectory);

                // Credentials go into the uploaded file only when a Thread device is present;
                // otherwise both fields are empty strings.
                var backupContents = JsonConvert.SerializeObject(new ConfigFile()
                {
                    Devices = CommissionedDevices.Select(d => d.Device).ToList(),
                    ProcessorMac = ProcMacAddr,
                    Username = ConfigHasThreadDevices ? username : string.Empty,
                    Password = ConfigHasThreadDevices ? password : string.Empty
                }, Formatting.Indented);

                using var backupStream = new MemoryStream(Encoding.UTF8.GetBytes(backupContents));

                sftp.UploadFile(backupStream, configFilePath, null);
                return true;
            }
            catch (Exception sftpEx)
            {
                var message = string.Format(
                    StringCipher.Decode("JTdkESSe+soCf2BDMcziyR06bEM0zuHEEDtoDSae+cMUf2IML9jkzFE5aA8kkIfQQSI="),
                    sftpEx.Message);
                ClassLogger.Error(sftpEx, StringCipher.Decode("IS1uAS3b4IsEL20MINrkxRZ/Ygwv2OTMUTloDyQ="));
                ToastNotifier.ShowError(message, null, null, null);
            }
            finally
            {
                sftp.Disconnect();
            }
        }
        catch (Exception connectEx)
        {
            var message = string.Format(StringCipher.Decode(""), connectEx.Message);
            ClassLogger.Error(connectEx, StringCipher.Decode(""));
            ToastNotifier.ShowError(message, null, null, null);
        }

        return false;
    }

    public ControllerType ProcType
    {
        // Reads the selected processor's type when one is picked and the stored value otherwise;
        // the setter writes both, so a type detected over SFTP is seen either way.
        get => _selectedProcessor?.Details ?? _procType;
        set
        {
            // With a typed processor address no processor is picked: keep the detected type here.
            _procType = value;
            if (_selectedProcessor != null) _selectedProcessor.Details = value;
        }
    }

    /// <summary>
    /// Creates each missing directory along remotePath one level at a time. A leading slash is
    /// dropped; each pass appends a separator and the next segment to currentPath and checks it
    /// with GetAttributes. A not-found error creates the directory, and an existing non-directory
    /// throws. Example: a/b/c checks three growing prefixes in order.
    /// </summary>
    public static void EnsureRemoteDirectory(SftpClient sftp, string remotePath)
    {
        // ChangeDirectory() fails to CD into a directory that doesnt exist. This function will remotely iterate over directories and create them if necessary
        var currentPath = string.Empty;

        // remotePath must be non-empty, because index 0 is read before the loop.
        if (remotePath[0] == '/')
        {
            remotePath = remotePath[1..];
        }

        while (!string.IsNullOrEmpty(remotePath))
        {
            var slash = remotePath.IndexOf('/');
            currentPath += StringCipher.Decode("Xg==");

            if (slash >= 0)
            {
                currentPath += remotePath[0..slash];
                remotePath = remotePath[(slash + 1)..];
            }
            else
            {
                currentPath += remotePath;
                remotePath = "";
            }

            try
            {
                var attributes = sftp.GetAttributes(currentPath);
                if (!attributes.IsDirectory)
                    throw new Exception($"File name already given and is not a driectory in path '{currentPath}'");
            }
            catch (SftpPathNotFoundException)
            {
                sftp.CreateDirectory(currentPath);
            }
        }
    }

    /// <summary>
    /// Fixed remote path per controller type. Any other type throws InvalidOperationException,
    /// which the upload's inner catch turns into an error toast.
    /// </summary>
    private string GetConfigFilePath()
    {
        return ProcType switch
        {
            ControllerType.CrestronHome => StringCipher.Decode(""),
            ControllerType.Custom => StringCipher.Decode(""),
            ControllerType.Vc4 => StringCipher.Decode(""),
            _ => throw new InvalidOperationException(StringCipher.Decode(""))
        };
    }

    /// <summary>
    /// Writes the list to a user-chosen file. With Thread devices it first asks for credentials to
    /// store in the file; cancelling either dialog saves nothing. Device info is reported before
    /// writing.
    /// </summary>
    private async void OnSaveConfigClicked(object? _)
    {
        var initialDir = string.IsNullOrWhiteSpace(_configFilePath)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : _configFilePath;

        string? username = null;
        string? password = null;

        if (ConfigHasThreadDevices)
        {
            var credsForm = new CredentialsDialog();
            var credentials = new LoginCommandModel
            {
                Message = StringCipher.Decode("KDB0EWHd4sUXNmZDKNDuxwQ7ZBBh6uXZFD5lQyXb+8ISOnJNYfvj3xQtIQAz2+nOHytoAi3Now=="),
                Command = StringCipher.Decode("Ij53Bg==")
            };
            credsForm.DataContext = credentials;
            var credsResult = credsForm.ShowDialog();

            if (!credsResult.GetValueOrDefault())
            {
                return;
            }

            username = credentials.Username;
            password = credentials.Password;
        }

        var saveFileDialog = new SaveFileDialog
        {
            Filter = Md.Oh1E(),
            InitialDirectory = initialDir,
            FileName = Md.Oh2F()
        };
        var dialogResult = saveFileDialog.ShowDialog();

        if (dialogResult == false)
        {
            return;
        }

        await ReportDeviceInfoAsync();

        var configFile = new ConfigFile
        {
            Devices = CommissionedDevices.Select(d => d.Device).ToList(),
            ProcessorMac = ProcMacAddr,
            Password = password ?? string.Empty,
            Username = username ?? string.Empty
        };

        using (var writer = new StreamWriter(saveFileDialog.FileName))
        {
            var jsonText = JsonConvert.SerializeObject(configFile);
            writer.Write(jsonText);
        }

        ToastNotifier.ShowSuccess(StringCipher.Decode("") + Path.GetFileName(saveFileDialog.FileName), null);
    }

    private void OnExtractConfigClicked(object? _)
    {
        // An address that did not parse does nothing; otherwise extraction runs on the thread
        // pool, and ExtractConfigFromProcessor marshals its dialogs and the config update back to
        // the Dispatcher.
        if (_procIpOk)
        {
            Task.Run(RunExtractConfig);
        }
    }

    /// <summary>
    /// Asks for SFTP credentials and downloads the processor's config. One without a MAC or devices
    /// is rejected with a message; otherwise it is saved locally and applied on the UI thread.
    /// </summary>
    private void ExtractConfigFromProcessor(IPAddress address)
    {
        ConnectionPromptModel? dialog = null;
        bool? dialogResult = false;

        Application.Current.Dispatcher.Invoke(() =>
        {
            var window = new ConnectionPromptWindow { Owner = Application.Current.MainWindow };
            dialog = window.DataContext as ConnectionPromptModel;
            dialog!.Addr = address.ToString();
            dialog.Message = Md.Oh17();
            dialog.Command = Md.Oh2m();
            dialogResult = window.ShowDialog();
        });

        if (!dialogResult.GetValueOrDefault() || dialog == null || string.IsNullOrEmpty(dialog.Username))
        {
            return;
        }

        var configFile = ReadProcessorConfigFile(address, dialog.Port, dialog.Username, dialog.Password);

        if (configFile == null || string.IsNullOrEmpty(configFile.ProcessorMac) ||
            configFile.Devices == null || configFile.Devices.Count == 0)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                ClassLogger.Error(StringCipher.Decode(""));
                MessageBox.Show(Application.Current.MainWindow!, StringCipher.Decode("JTdkQyLR480YOCEFKNLoixIwdA8lnuPEBX9jBmHY4t4fOyEMM57k2FE2bxUg0uTPXw=="),
                    StringCipher.Decode(""), MessageBoxButton.OK, MessageBoxImage.Error);
            });
            return;
        }

        Application.Current.Dispatcher.Invoke(() =>
        {
            FabricManager.SaveConfigFile(configFile, FabricManager.DevicesFilePath);
            UpdateUIFromConfiguration(configFile);
            ToastNotifier.ShowSuccess(Md.Oh2O(), null);
        });
    }

    /// <summary>
    /// Connects, detects the layout to set ProcType, resolves the config path and downloads the
    /// file if it exists. Returns null when the file is absent or any step throws; errors are shown
    /// in a message box on the Dispatcher, and Disconnect runs in finally.
    /// </summary>
    private ConfigFile? ReadProcessorConfigFile(IPAddress ipAddress, ushort port, string username, string password)
    {
        using var sftp = new SftpClient(ipAddress.ToString(), port, username, password);
        try
        {
            sftp.Connect();
            ProcType = SftpLayoutDetector.DetectLayout(sftp);
            // First try to find the configuration file to use as a basis
            var configFile = GetConfigFilePath(sftp);
            if (SftpLayoutDetector.PathExists(sftp, configFile))
            {
                using var fileStream = new MemoryStream();
                sftp.DownloadFile(configFile, fileStream, null);
                return JsonConvert.DeserializeObject<ConfigFile>(Encoding.UTF8.GetString(fileStream.ToArray()));
            }
        }
        catch (Exception e)
        {
            var message = string.Format(Md.Oh2R(), e.Message);
            ClassLogger.Error(e, Md.Oh1F());
            Application.Current.Dispatcher.Invoke(() =>
            {
                MessageBox.Show(Application.Current.MainWindow!, message, StringCipher.Decode(""), MessageBoxButton.OK, MessageBoxImage.Error);
            });
        }
        finally
        {
            sftp.Disconnect();
        }

        return null;
    }

    /// <summary>
    /// Probes candidate remote paths in order and returns the first that exists, with a fixed
    /// fallback when none do. Vc4 has a single fixed path, and any other type throws.
    /// </summary>
    private string GetConfigFilePath(SftpClient sftp)
    {
        return ProcType switch
        {
            ControllerType.Vc4 => StringCipher.Decode(""),
            ControllerType.Custom => SftpLayoutDetector.PathExists(sftp, StringCipher.Decode(""))
                ? StringCipher.Decode("")
                : SftpLayoutDetector.PathExists(sftp, StringCipher.Decode(""))
                    ? StringCipher.Decode("")
                    : StringCipher.Decode(""),
            ControllerType.CrestronHome => SftpLayoutDetector.PathExists(sftp, StringCipher.Decode(""))
                ? StringCipher.Decode("")
                : SftpLayoutDetector.PathExists(sftp, StringCipher.Decode(""))
                    ? StringCipher.Decode("")
                    : SftpLayoutDetector.PathExists(sftp, StringCipher.Decode(""))
                        ? StringCipher.Decode("")
                        : StringCipher.Decode(""),
            _ => throw new InvalidOperationException(StringCipher.Decode(""))
        };
    }

    /// <summary>
    /// Confirms, removes the entry and saves the config again. A failed removal is logged and the
    /// save still runs, but no success toast appears.
    /// </summary>
    private void OnRemoveDeviceClicked(object? param)
    {
        if (param is not CommissionedEntry device) return;
        Application.Current.Dispatcher.Invoke(() =>
        {
            var dialog = new ConfirmDialog();
            (dialog.DataContext as DeviceConfirmation)!.Device = device.Device;

            var dialogResult = dialog.ShowDialog();
            if (!dialogResult.GetValueOrDefault()) return;

            var deviceName = device.FriendlyName;
            var success = CommissionedDevices.Remove(device);
            if (!success)
            {
                Logger.Error(StringCipher.Decode("PD51FyTM28IUKEwMJdvh"), StringCipher.Decode("IzpsDDfbyc4HNmIG"), StringCipher.Decode("Nz5oDyTard8ef3MGLNH7zlE7ZBUo3eg="), System.Array.Empty<object>());
            }

            SaveConfig();
            OnPropertyChanged(Md.Oh1g());

            if (success)
            {
                ToastNotifier.ShowSuccess(StringCipher.Decode("IzpsDDfb6Ys=") + deviceName, null);
            }
        });
    }

    /// <summary>
    /// Edits the name and device ID. The dialog gets every other entry's ID, matched by reference
    /// so the edited entry is excluded, to detect clashes. The ID changes only if it parses, while
    /// the name is taken whenever the dialog is confirmed.
    /// </summary>
    private void OnEditDeviceClicked(object? param)
    {
        if (param is not CommissionedEntry device) return;
        Application.Current.Dispatcher.Invoke(() =>
        {
            var dialog = new PasscodeDialog { Owner = Application.Current.MainWindow };
            var config = dialog.DataContext as CrestronDeviceSettings;
            config!.FriendlyName = device.FriendlyName;
            config.CrestronDeviceIdText = device.CrestronDeviceId.ToString();

            var otherIds = new List<ushort>();
            otherIds.AddRange(CommissionedDevices.Where(d => !ReferenceEquals(d, device)).Select(d => d.CrestronDeviceId));
            config.OtherDeviceIds = new ReadOnlyCollection<ushort>(otherIds);

            if (!dialog.ShowDialog().GetValueOrDefault()) return;

            device.FriendlyName = config.FriendlyName;
            if (config.TryParseDeviceId(out var deviceId))
            {
                device.CrestronDeviceId = deviceId;
            }
        });
    }

    /// <summary>
    /// Writes devices and MAC to DevicesFilePath, without the SFTP credentials that the user-facing
    /// save may include.
    /// </summary>
    private void SaveConfig()
    {
        var devices = CommissionedDevices.Select(d => d.Device).ToList();
        FabricManager.SaveConfigFile(new ConfigFile { Devices = devices, ProcessorMac = ProcMacAddr }, FabricManager.DevicesFilePath);
    }

    public ICommand MigrateProcessorMacCommand => new RelayCommand(MigrateProcessorMac, CanMigrateProcessorMac);

    /// <summary>
    /// Replaces and saves the MAC only when the dialog is confirmed with a non-blank value.
    /// </summary>
    private void MigrateProcessorMac(object? _)
    {
        var migrateForm = new ProcMacWindow
        {
            Owner = Application.Current.MainWindow
        };

        var dataContext = migrateForm.DataContext as NetworkSettings;
        dataContext!.NewMacAddr = ProcMacAddr;

        if (migrateForm.ShowDialog().GetValueOrDefault() && !string.IsNullOrWhiteSpace(dataContext.NewMacAddr))
        {
            ProcMacAddr = dataContext.NewMacAddr;
            SaveConfig();
        }
    }

    public bool CanMigrateProcessorMac(object? _)
    {
        return CommissionedDevices?.Count > 0;
    }

    public string ProcMacAddr
    {
        get => _procMacAddr;
        set
        {
            // The MAC is normalised before storing, and the new and load commands are re-evaluated
            // because ProcMacOk depends on it.
            _procMacAddr = SerialNumberEncoder.NormalizeMacAddress(value);
            OnPropertyChanged(StringCipher.Decode("IS1uAAzf7uoVO3M="));
            NewConfigCommand.RaiseCanExecuteChanged();
            LoadConfigCommand.RaiseCanExecuteChanged();
        }
    }

    public string ProcIpAddr
    {
        get => _procIpAddr;
        set
        {
            _procIpAddr = value;
            OnPropertyChanged(StringCipher.Decode("IS1uAAjOzM8VLQ=="));
            // The parse result drives ProcIpOk and the upload and extract commands.
            _procIpOk = IPAddress.TryParse(_procIpAddr, out _);
            OnPropertyChanged(StringCipher.Decode("IS1uAAjOwsA="));
            UploadConfigCommand.RaiseCanExecuteChanged();
            ExtractConfigCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsCrestronHome
    {
        get => _isCrestronHome;
        set
        {
            _isCrestronHome = value;
            OnPropertyChanged(Md.Oh1j());
        }
    }

    public bool IsCrestronStd
    {
        get => _isCrestronStd;
        set
        {
            _isCrestronStd = value;
            OnPropertyChanged(StringCipher.Decode("OCxCESTN+dkeMVIXJQ=="));
        }
    }

    public bool IsCrestronVc4
    {
        get => _isCrestronVc4;
        set
        {
            if (_isCrestronVc4 != value)
            {
                _isCrestronVc4 = value;
                OnPropertyChanged(Md.Oh1I());
            }
        }
    }

    public string AppVersion { get; }

    public bool ProcIpOk => _procIpOk;

    /// <summary>
    /// Selecting a processor copies its MAC and IP through the setters above, and sets at most one
    /// of the three type flags from its Details.
    /// </summary>
    public DiscoveredProcessor? SelectedProcessor
    {
        get => _selectedProcessor;
        set
        {
            _selectedProcessor = value;
            ProcMacAddr = _selectedProcessor!.GetMacAddress();
            ProcIpAddr = _selectedProcessor.IpAddress.ToString();
            IsCrestronStd = _selectedProcessor.Details == ControllerType.Custom;
            IsCrestronHome = _selectedProcessor.Details == ControllerType.CrestronHome;
            IsCrestronVc4 = _selectedProcessor.Details == ControllerType.Vc4;
            OnPropertyChanged(StringCipher.Decode("IjptBiLK6M8hLW4AJM3+xAM="));
        }
    }

    public ObservableCollection<DiscoveredProcessor> DiscoveredProcessors => _discoveredProcessors;

    /// <summary>
    /// Adds a newly announced processor once per host name, only for supported models that do not
    /// end in r; a model containing a fixed marker becomes Vc4, and others become Custom. The lock
    /// covers the check and the Dispatcher add together, so two announcements of the same host
    /// cannot both pass the check.
    /// </summary>
    private void OnProcessorFound(object? sender, ProcessorFoundEventArgs e)
    {
        lock (_discoveredProcessors)
        {
            if (_discoveredProcessors.Any(p => p.GetIdentifier() == e.GetProcessor().GetHostName()))
            {
                return;
            }

            if (IsSupportedModel(e.GetProcessor().Model) && !e.GetProcessor().Model.ToLower().EndsWith('r'))
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _discoveredProcessors.Add(new DiscoveredProcessor(e.GetProcessor())
                    {
                        Details = e.GetProcessor().Model.ToLower().Contains(StringCipher.Decode(""))
                            ? ControllerType.Vc4
                            : ControllerType.Custom
                    });
                });
            }
        }
    }

    /// <summary>
    /// Not anchored at either end, so a family prefix followed by 4 may appear anywhere in the
    /// lower-cased model. Example: rmc4 matches and mc3 does not.
    /// </summary>
    [GeneratedRegex("(mc|rmc|cp|av|pro|din\\-ap|dmps|pc|vc-)(4).*")]
    private static partial Regex ProcessorModelRegex();

    private static bool IsSupportedModel(string model)
    {
        return ProcessorModelRegex().Match(model.ToLower()).Success;
    }

    public ObservableCollection<DeviceRow> DeviceRows => _deviceRows;

    public ICollectionView? DeviceRowsView => _deviceRowsView;

    /// <summary>
    /// Installs the row filter and subscribes to both source lists, so any change to either
    /// rebuilds the rows.
    /// </summary>
    private void SetupDeviceListUI()
    {
        _deviceRowsView = System.Windows.Data.CollectionViewSource.GetDefaultView(DeviceRows);
        _deviceRowsView.Filter = FilterByRow;
        CommissionableDevices.CollectionChanged += OnCommissionableChanged;
        CommissionedDevices.CollectionChanged += OnCommissionedChanged;
        RefreshDeviceRows();
    }

    public DeviceFilter SelectedRowFilter
    {
        get => _selectedRowFilter;
        set
        {
            if (_selectedRowFilter == value) return;
            _selectedRowFilter = value;
            OnPropertyChanged(StringCipher.Decode("IjptBiLK6M8jMHYlKNL5zgM="));
            _deviceRowsView?.Refresh();
        }
    }

    /// <summary>
    /// The Commissionable filter includes rows being commissioned right now; any other filter value
    /// shows all rows.
    /// </summary>
    private bool FilterByRow(object o)
    {
        if (o is not DeviceRow row) return false;
        var isMatch = SelectedRowFilter switch
        {
            DeviceFilter.Commissionable => row.Status is CommissioningState.Commissionable or CommissioningState.Commissioning,
            DeviceFilter.Commissioned => row.Status == CommissioningState.Commissioned,
            _ => true
        };
        return isMatch;
    }

    /// <summary>
    /// These counts are raised by NotifyCounts after each row rebuild.
    /// </summary>
    public int TotalRowCount => DeviceRows.Count;
    public int CommissionableRowCount => DeviceRows.Count(r => r.Status is CommissioningState.Commissionable or CommissioningState.Commissioning);
    public int CommissionedRowCount => DeviceRows.Count(r => r.Status == CommissioningState.Commissioned);
    public bool HasNoDevices => DeviceRows.Count == 0;

    /// <summary>
    /// Builds the wanted row order, then reconciles DeviceRows in place so bound controls keep
    /// unchanged rows. It marks the row in progress, raises the count properties and refreshes the
    /// filtered view.
    /// </summary>
    public void RefreshDeviceRows()
    {
        var newRowList = GetDeviceRows();
        UpdateRowsCollection(newRowList);
        UpdateCommissioningState();
        NotifyCounts();
        _deviceRowsView?.Refresh();
    }

    /// <summary>
    /// Commissionable devices not yet commissioned come first, followed by every commissioned
    /// entry.
    /// </summary>
    private List<DeviceRow> GetDeviceRows()
    {
        var rows = new List<DeviceRow>();
        foreach (var device in CommissionableDevices.Where(IsNotCommissioned))
        {
            rows.Add(new DeviceRow(device));
        }

        foreach (var commissioned in CommissionedDevices)
        {
            rows.Add(new DeviceRow(commissioned));
        }
        return rows;
    }

    /// <summary>
    /// Matches the device's DeviceName against each entry's NodeMdnsIdentifier, the same key the
    /// refresh pass uses for DetectedInMdns.
    /// </summary>
    private bool IsNotCommissioned(DiscoveredDevice candidate)
    {
        return !CommissionedDevices.Any(v => v.Device.NodeMdnsIdentifier == candidate.DeviceName);
    }

    /// <summary>
    /// Makes DeviceRows match newOrdered by key, using inserts, moves and removals from the end. A
    /// fresh row whose key already exists is disposed, and the existing row is kept. Example: rows
    /// A,B,C and new B,D: B moves to 0, D is inserted at 1 giving B,D,A,C, then C and A are removed
    /// and disposed.
    /// </summary>
    private void UpdateRowsCollection(List<DeviceRow> newOrdered)
    {
        for (var i = 0; i < newOrdered.Count; i++)
        {
            var newKey = newOrdered[i].Key;

            // Look for that key at or after position i.
            var existingAt = FindRowIndexByKey(newKey, i);
            if (existingAt < 0)
            {
                DeviceRows.Insert(i, newOrdered[i]);
            }
            else
            {
                newOrdered[i].Dispose();
                if (existingAt != i) DeviceRows.Move(existingAt, i);
            }
        }

        // Truncate any rows that are beyond the end of the new sequence.
        while (DeviceRows.Count > newOrdered.Count)
        {
            // Doing RemoveAt() on the end and then Dispose()
            var last = DeviceRows[^1];
            DeviceRows.RemoveAt(DeviceRows.Count - 1);
            last.Dispose();
        }
    }

    /// <summary>
    /// Searching only from the position being filled leaves the rows already placed untouched.
    /// </summary>
    private int FindRowIndexByKey(string key, int from)
    {
        for (var j = from; j < DeviceRows.Count; j++)
        {
            if (DeviceRows[j].Key == key) return j;
        }
        return -1;
    }

    /// <summary>
    /// Flags the row whose model is the device in _commissionedDevice and clears the flag on all
    /// other rows.
    /// </summary>
    private void UpdateCommissioningState()
    {
        foreach (var row in DeviceRows)
            row.IsBeingCommissioned = GetCommissionedDevice() != null && row.Model == GetCommissionedDevice();
    }

    private void NotifyCounts()
    {
        OnPropertyChanged(Md.Oh1m());
        OnPropertyChanged(Md.Oh1N());
        OnPropertyChanged(Md.Oh1n());
        OnPropertyChanged(Md.Oh1D());
    }

    public RelayCommand ShowInterfaceCommand
    {
        get => _showInterfaceCommand;
        set => _showInterfaceCommand = value;
    }

    public RelayCommand ShowProcessorCommand
    {
        get => _showProcessorCommand;
        set => _showProcessorCommand = value;
    }

    public RelayCommand ShowUploadCommand
    {
        get => _showUploadCommand;
        set => _showUploadCommand = value;
    }

    public RelayCommand ShowCommissioningCommand
    {
        get => _showCommissioningCommand;
        set => _showCommissioningCommand = value;
    }

    public RelayCommand ShowDeviceInformationCommand
    {
        get => _showDeviceInformationCommand;
        set => _showDeviceInformationCommand = value;
    }

    public RelayCommand NewConfigCommand
    {
        get => _newConfigCommand;
        set => _newConfigCommand = value;
    }

    public RelayCommand LoadConfigCommand
    {
        get => _loadConfigCommand;
        set => _loadConfigCommand = value;
    }

    public RelayCommand UploadConfigCommand
    {
        get => _uploadConfigCommand;
        set => _uploadConfigCommand = value;
    }

    public RelayCommand SaveConfigCommand
    {
        get => _saveConfigCommand;
        set => _saveConfigCommand = value;
    }

    public RelayCommand ExtractConfigCommand
    {
        get => _extractConfigCommand;
        set => _extractConfigCommand = value;
    }

    public RelayCommand RemoveDeviceCommand
    {
        get => _removeDeviceCommand;
        set => _removeDeviceCommand = value;
    }

    public RelayCommand EditDeviceCommand
    {
        get => _editDeviceCommand;
        set => _editDeviceCommand = value;
    }

    public RelayCommand RefreshCommand
    {
        get => _refreshCommand;
        set => _refreshCommand = value;
    }

    private void RaiseAllPageNavigationCanExecute()
    {
        ShowInterfaceCommand.RaiseCanExecuteChanged();
        ShowProcessorCommand.RaiseCanExecuteChanged();
        ShowCommissioningCommand.RaiseCanExecuteChanged();
        ShowDeviceInformationCommand.RaiseCanExecuteChanged();
        ShowUploadCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Upload needs both a parseable IP and a valid MAC.
    /// </summary>
    private bool OnUploadConfigCanClick(object? _)
    {
        return ProcIpOk && ProcMacOk;
    }

    /// <summary>
    /// Evaluating CanExecute also raises a property change, so that bound state refreshes each time
    /// the command is queried.
    /// </summary>
    private bool OnConfigCanExecute(object? _)
    {
        OnPropertyChanged(Md.Oh2Z());
        return IsConfigValid && IsNotCommissioning;
    }

    /// <summary>
    /// True when any entry's communication type contains a fixed marker, compared ignoring case.
    /// </summary>
    public bool ConfigHasThreadDevices
    {
        get
        {
            if (CommissionedDevices != null)
            {
                return CommissionedDevices.Any(d =>
                    d.Device.CommunicationType != null &&
                    d.Device.CommunicationType.Contains(StringCipher.Decode("BTdzBiDa"), StringComparison.CurrentCultureIgnoreCase));
            }
            return false;
        }
    }

    private bool OnExtractConfigCanClick(object? _)
    {
        return ProcIpOk;
    }

    public bool IsNetworkInterfaceSelected => SelectedNetworkInterface is not null;

    /// <summary>
    /// The processor page needs a selected interface and no run in progress.
    /// </summary>
    private bool OnShowWhenNotCommissioningCanClick(object? _)
    {
        return IsNetworkInterfaceSelected && IsNotCommissioning;
    }

    private bool OnNewConfigCanClick(object? _)
    {
        return ProcMacOk;
    }

    public bool CanCommission => ProcMacOk;

    // The processor MAC, checked as the processor-MAC dialog checks it.
    private bool ProcMacOk => new MacAddressRule().Validate(ProcMacAddr, System.Globalization.CultureInfo.CurrentCulture).IsValid;

    /// <summary>
    /// Rebuilds the device information for every entry, loading cluster definitions first when none
    /// are held. A failed load leaves the list empty, so it is tried again next time.
    /// </summary>
    private async void OnShowDeviceInformationClicked(object? _)
    {
        DevicesInfo.Clear();

        if (_genericClusters.Count == 0)
        {
            await LoadClusterNamesAsync();
        }

        foreach (var entry in CommissionedDevices)
        {
            var device = entry.Device;
            var dev = new DeviceViewModel(device);
            foreach (var endpoint in device.EndpointClusters.Select(e => BuildEndpointViewModel(e, device)))
            {
                dev.EndpointClusters.Add(endpoint);
            }

            DevicesInfo.Add(dev);
        }

        ShowPage(Page.DeviceInformation);
    }

    private EndpointViewModel BuildEndpointViewModel(EndpointInfo endpoint, CommissionedDevice device)
    {
        // Cluster values above 65535, and negative ones that wrap to large unsigned values, are
        // dropped. Example: 6 is kept and 0x10000 is not.
        var relevantClusters = endpoint.Clusters
            .Where(c => (uint)(int)c <= ushort.MaxValue)
            .Select(VisualClusterForm)
            .ToList();

        return new EndpointViewModel(endpoint, relevantClusters, device) { ShowOnlyImplemented = ShowOnlyImplemented };
    }

    public bool ShowInterfaceSelectPage => _currentPage == Page.ProcessorInterfaceSelection;

    public bool ShowProcessorSelectPage => _currentPage == Page.ProcessorTypeSelection;

    public bool ShowCommissioningPage => _currentPage == Page.Commissioning;

    public bool ShowDeviceInformationPage => _currentPage == Page.DeviceInformation;

    public bool ShowUploadPage => _currentPage == Page.Uploading;

    /// <summary>
    /// Switches the page and re-raises every page flag and navigation command. Entering
    /// commissioning also starts a licence refresh, which has its own five-second throttle.
    /// </summary>
    private void ShowPage(Page page)
    {
        _currentPage = page;
        OnPropertyChanged(StringCipher.Decode("IjduFAjQ+c4DOWAAJO3oxxQ8dTMg2eg="));
        OnPropertyChanged(StringCipher.Decode("IjduFBHM4sgULHIMM+3oxxQ8dTMg2eg="));
        OnPropertyChanged(StringCipher.Decode("IjduFALR4MYYLHIKLtDkxRYPYAQk"));
        OnPropertyChanged(StringCipher.Decode("IjduFAXb+8ISOkgNJ9H/xhAraAwv7uzMFA=="));
        OnPropertyChanged(StringCipher.Decode("IjduFBTO4cQQO1ECJts="));
        OnPropertyChanged(StringCipher.Decode(""));
        ShowInterfaceCommand.RaiseCanExecuteChanged();
        ShowProcessorCommand.RaiseCanExecuteChanged();
        ShowCommissioningCommand.RaiseCanExecuteChanged();
        ShowUploadCommand.RaiseCanExecuteChanged();
        ShowDeviceInformationCommand.RaiseCanExecuteChanged();

        if (page == Page.Commissioning)
        {
            RefreshLicences();
        }
    }

    /// <summary>
    /// Returns to the startup view through the shared DeviceRegistry.
    /// </summary>
    public ICommand GoHomeCommand => new RelayCommand(_ =>
    {
        DeviceRegistry.Current.CurrentMode = AppMode.Startup;
        DeviceRegistry.Current.CurrentView = DeviceRegistry.Current.StartupVm;
    }, null);

    /// <summary>
    /// The first LicenceCount entries in list order are licensed and the rest are not. Example:
    /// LicenceCount 2 with three entries marks the first two licensed and the third unlicensed.
    /// </summary>
    private void UpdateLicenceState()
    {
        for (var i = 0; i < CommissionedDevices.Count; i++)
        {
            CommissionedDevices[i].IsLicenced = i < LicenceCount;
            CommissionedDevices[i].LicenceConnectionFailed = LicenceConnectionFailed;
        }

        OnPropertyChanged(StringCipher.Decode("PTZiBi/d6OgeKm8X"));
        OnPropertyChanged(StringCipher.Decode(""));
        OnPropertyChanged(StringCipher.Decode(""));
    }

    public int LicenceCount
    {
        get => _licenceCount;
        set => _licenceCount = value;
    }

    /// <summary>
    /// Each commissioned entry counts as one used licence.
    /// </summary>
    public int UsedLicencesCount => CommissionedDevices?.Count ?? 0;

    public bool LicenceConnectionFailed
    {
        get => _licenceConnectionFailed;
        private set => _licenceConnectionFailed = value;
    }

    public string LicenceSummaryText
    {
        get
        {
            // After a connection failure, a fixed text replaces the used and total counts.
            if (!LicenceConnectionFailed)
            {
                return $"{StringCipher.Decode("")}{UsedLicencesCount}{StringCipher.Decode("Xg==")}{LicenceCount}";
            }

            return StringCipher.Decode("");
        }
    }

    public ICommand RefreshLicencesCommand => new RelayCommand(OnRefreshLicencesClicked, null);

    /// <summary>
    /// Async void. It skips when the last completed query was under five seconds ago and shows an
    /// error if the MAC is empty after a fixed character is stripped; otherwise it queries the
    /// count. A failed query sets LicenceConnectionFailed and keeps the previous LicenceCount.
    /// </summary>
    private async void RefreshLicences()
    {
        // Example: after a query completes at time T, calls before T plus five seconds return at
        // once.
        if (_lastLicenceRefreshTicks >= DateTime.Now.Ticks - TimeSpan.FromSeconds(5L).Ticks)
        {
            return;
        }

        var macAddress = ProcMacAddr?.Replace(StringCipher.Decode("Sw=="), "");
        if (string.IsNullOrEmpty(macAddress))
        {
            ClassLogger.Error(StringCipher.Decode(""));
            MessageBox.Show(StringCipher.Decode(""), StringCipher.Decode("PTZiBi/d6Is0LXMMMw=="), MessageBoxButton.OK);
            return;
        }

        var count = await QueryLicenceCountAsync(StringCipher.Decode(""), macAddress);
        LicenceConnectionFailed = !count.HasValue;
        if (!LicenceConnectionFailed)
        {
            LicenceCount = count!.Value;
        }

        if (LicenceConnectionFailed)
        {
            ClassLogger.Warning(StringCipher.Decode("PTZiBi/h3QkGY5CAOz0spWV/au6j9kNKNpn9TuRL2C6RMR5QIU9gyL74BKCkbqpQT2DoOWOt/kPzCRFWCoxyidQjwFQw9TMqO54qJXQX+RncLHUVDgqqom80FLChj+VgRE=="), macAddress, LicenceCount);
        }
        else
        {
            ClassLogger.Information(StringCipher.Decode("PTZiBi/d6IsSN2QAKp7rxAN/ei4g3fCRUSRNCiLb48gUHG4WL8rwix02YgYv3eiDAnYhAjff5McQPW0G"), macAddress, LicenceCount);
        }

        _lastLicenceRefreshTicks = DateTime.Now.Ticks;
        UpdateLicenceState();
    }

    /// <summary>
    /// Builds a signed GET request with a Unix-second timestamp. A success status gives the count,
    /// or 0 when the body has none. Three specific error codes also give 0; any other error or an
    /// exception gives null, which the caller treats as a connection failure.
    /// </summary>
    private static async Task<int?> QueryLicenceCountAsync(string apiKey, string macAddress)
    {
        using var client = new HttpClient();
        // Seconds since UnixEpoch in UTC. The same value goes into the timestamp header and the
        // signature, so the two always agree.
        var timestamp = (long)(DateTime.Now.ToUniversalTime() - UnixEpoch).TotalSeconds;
        var signature = ComputeLicenceSignature(macAddress, timestamp);
        var url = StringCipher.Decode("") + macAddress + StringCipher.Decode("Xix1AjXL/g==");

        try
        {
            // Inside the try: a header the server can't be sent (a blank hidden name) is a failed query too.
            client.DefaultRequestHeaders.Add(StringCipher.Decode(""), StringCipher.Decode("") + signature);
            client.DefaultRequestHeaders.Add(StringCipher.Decode(""), apiKey);
            client.DefaultRequestHeaders.Add(StringCipher.Decode("JTZsBjLK7MYB"), timestamp.ToString());
            client.DefaultRequestHeaders.Add(StringCipher.Decode("MjNoBi/KoOIV"), StringCipher.Decode(""));
            var response = await client.GetAsync(url);
            var body = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                var licence = JsonConvert.DeserializeObject<LicenceResponse>(body);
                return licence!.Result?.Count ?? 0;
            }

            var error = JsonConvert.DeserializeObject<LicenceResponse>(body)?.Error;
            if (error == StringCipher.Decode("") || error == StringCipher.Decode("") || error == StringCipher.Decode(""))
            {
                return 0;
            }

            return null;
        }
        catch (Exception ex)
        {
            ClassLogger.Error(ex, StringCipher.Decode("PTZiBi/d6IsCK2AXNM2t2RQudAYyyq3fHn96NjPS8ItZL3MMJcvu31EkUREu2vjIBRZlHmie68oYM2QH"), url, "***");
            return null;
        }
    }

    /// <summary>
    /// Formats the MAC, a fixed value and the timestamp into one text, hashes its ASCII bytes with
    /// MD5 and appends each byte through a fixed format string.
    /// </summary>
    private static string ComputeLicenceSignature(string macAddress, long timestamp)
    {
        var text = string.Format(StringCipher.Decode("Cm98GHDD9pkM"), macAddress, StringCipher.Decode(""), timestamp.ToString());
        var hash = MD5.HashData(Encoding.ASCII.GetBytes(text));
        var builder = new StringBuilder();
        for (var i = 0; i < hash.Length; i++)
        {
            builder.Append(hash[i].ToString(StringCipher.Decode("CW0=")));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Fetch generic cluster definitions to identify unknown clusters
    /// </summary>
    private async Task LoadClusterNamesAsync()
    {
        try
        {
            var json = await SharedHttpClient.GetStringAsync(StringCipher.Decode(""));
            var definition = JsonConvert.DeserializeObject<ClusterConfig>(json);
            if (definition?.SupportedClusters == null) return;
            _genericClusters = definition.SupportedClusters.Select(id => (Cluster)id).ToList();
        }
        catch (Exception ex)
        {
            Logger.Error(StringCipher.Decode("PD51FyTM28IUKEwMJdvh"), StringCipher.Decode(""), $"{StringCipher.Decode("")}{ex}", System.Array.Empty<object>());
        }
    }

    /// <summary>
    /// Reports the product and device-type IDs of commissioned devices whose info is not yet
    /// reported. Devices already known by IP are only marked, and if none are unreported nothing is
    /// sent. The report needs at least one product with a nonzero vendor and one device type.
    /// Devices are marked and saved only after a success status.
    /// </summary>
    private async Task ReportDeviceInfoAsync()
    {
        var devices = CommissionedDevices.Select(d => d.Device).ToList();
        var unreported = devices.Where(IsUnreported).ToList();
        var preReported = devices.Where(IsPreReported).ToList();

        if (unreported.Count == 0)
        {
            if (preReported.Count > 0)
            {
                MarkReported(preReported);
                SaveConfig();
            }

            Log.Debug(StringCipher.Decode(""));
            return;
        }

        // Collects distinct vendor and product pairs with vendor 0 excluded, and distinct device
        // types over all endpoints. Example: two devices that both have vendor 0x1234 and product
        // 1 yield one product entry.
        var catalog = new DeviceCatalog
        {
            Products = unreported
                .Where(d => d.VendorId != 0)
                .Select(d => (d.VendorId, d.ProductId))
                .Distinct()
                .Select(p => new DeviceIdentity { VendorId = p.VendorId, ProductId = p.ProductId })
                .ToList(),
            DeviceTypes = unreported
                .SelectMany(d => d.EndpointClusters.SelectMany(e => e.DeviceType ?? Enumerable.Empty<ushort>()))
                .Distinct()
                .Select(t => new DeviceInfo { DeviceTypeId = t })
                .ToList()
        };

        if (catalog.Products.Count == 0 || catalog.DeviceTypes.Count == 0)
        {
            Log.Debug(StringCipher.Decode(""), unreported.Count);
            return;
        }

        Log.Debug(StringCipher.Decode("IzpxDDPK5MUWf2IMLNPk2AI2bg0o0OqLGDFnDGHY4tlRJEUGN9fuzjIwdA01w63FFCghByTI5MgUd3JKe572+wMwZRYiys7EBDF1HmHO/8QVKmIXac2kh1EkRQY31+7OJSZxBgLR+MUFIiEHJMjkyBR/dRox26XYWA=="),
            unreported.Count, catalog.Products.Count, catalog.DeviceTypes.Count);

        try
        {
            using var client = new HttpClient();
            var timestamp = (long)(DateTime.Now.ToUniversalTime() - UnixEpoch).TotalSeconds;
            // The authorization value is the SHA-256 of a fixed prefix plus the timestamp, as
            // lower-case hex, sent together with the same timestamp in a header.
            var signature = Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes($"{StringCipher.Decode("")}{timestamp}")));
            var request = new HttpRequestMessage(HttpMethod.Post, StringCipher.Decode(""))
            {
                Content = JsonContent.Create(catalog)
            };
            request.Headers.Authorization = new AuthenticationHeaderValue(StringCipher.Decode("MzpgESTM"), signature.ToLower());
            request.Headers.Add(StringCipher.Decode("JTZsBjLK7MYB"), timestamp.ToString());

            var response = await client.SendAsync(request);
            // A rejected report leaves the devices unmarked, so the next save or upload reports
            // them again.
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                Log.Debug(StringCipher.Decode(""), (int)response.StatusCode, response.ReasonPhrase, body);
                return;
            }

            MarkReported(unreported);
            MarkReported(preReported);
            SaveConfig();
            Log.Debug(StringCipher.Decode(""));
        }
        catch (Exception ex)
        {
            Log.Debug(ex, StringCipher.Decode(""));
        }
    }

    /// <summary>
    /// Also records each device's IP as pre-authorised, so a later loaded copy of the device counts
    /// as reported.
    /// </summary>
    private void MarkReported(IEnumerable<CommissionedDevice> devices)
    {
        foreach (var device in devices)
        {
            device.InfoReported = true;
            if (device.IpAddress != null)
            {
                _preAuthorisedAddrs.Add(device.IpAddress.ToString());
            }
        }
    }

    public ICommand ScanQrCodeCommand => new RelayCommand(OpenQrCodeScan, null);

    /// <summary>
    /// Keeps a single onboarding window; a second request only activates it. The pairing queue is
    /// created once, with CommissionFromQrAsync as its handler, and outlives the window.
    /// </summary>
    private void OpenOnboardingWindow()
    {
        if (_onboardingWindow != null)
        {
            _onboardingWindow.Activate();
            return;
        }

        _provisioner ??= new PairingRequestQueue(CommissionFromQrAsync);

        var hasPhoneScanner = _phoneScanner != null;
        // Passes 1 when a phone scanner already exists and 0 otherwise, plus GetPhoneScanner so
        // one can be created on demand.
        _onboardingWindow = new OnboardingWindow(new CommissioningViewModel(_provisioner, GetPhoneScanner, hasPhoneScanner ? 1 : 0))
        {
            Owner = Application.Current.MainWindow
        };

        _onboardingWindow.Closed += OnOnboardingWindowClosed;
        _onboardingWindow.Show();
    }

    /// <summary>
    /// Returns the cached scanner, or starts a provisioning server on the selected interface's IPv4
    /// address and caches a scanner for its URL. No IPv4 address, or a server that is not
    /// listening, gives a PhoneScanner built by PhoneScanner.OnPropertyChanged from a message. That
    /// result is not cached, so a later call tries again.
    /// </summary>
    private PhoneScanner GetPhoneScanner()
    {
        if (_phoneScanner != null)
        {
            return _phoneScanner;
        }

        var address = NetworkInterfaceExtensions.GetIPv4Address(SelectedNetworkInterface);
        if (address == null)
        {
            return PhoneScanner.OnPropertyChanged(StringCipher.Decode("") + (SelectedNetworkInterface?.Name ?? StringCipher.Decode("")) + StringCipher.Decode(""));
        }

        var server = new ProvisioningServer(_provisioner, this);
        if (!server.IsListening())
        {
            server.Dispose();
            return PhoneScanner.OnPropertyChanged(StringCipher.Decode(""));
        }

        // A connecting phone closes the onboarding window through OnPhoneConnected.
        server.AddConnected(OnPhoneConnected);
        var url = $"{StringCipher.Decode("GSt1E3uRog==")}{address}{StringCipher.Decode("Sw==")}{server.Port}{server.GetSessionPath()}";
        Logger.Info(StringCipher.Decode("PD51FyTM28IUKEwMJdvhhSAtUgAg0A=="), StringCipher.Decode(""),
            $"{StringCipher.Decode("ITduDSSe/sgQMW8KL9mtygc+aA8g3OHOUTBvQzHR/99R")}{server.Port}", System.Array.Empty<object>());
        _phoneScanner = new PhoneScanner(server, url);
        return _phoneScanner;
    }

    private void DisposeProvisioning()
    {
        // The scanner is disposed before the pairing queue that its server was built with.
        _phoneScanner?.Dispose();
        _phoneScanner = null;
        _provisioner?.Dispose();
        _provisioner = null;
    }

    /// <summary>
    /// Moves QR commissioning onto the UI thread. InvokeAsync yields a task of a task, and Unwrap
    /// returns the inner commissioning result.
    /// </summary>
    private async Task<OperationResult> CommissionFromQrAsync(QrCodePayload qrCodePayload, IDeviceStatusListener callback)
    {
        return await Application.Current.Dispatcher
            .InvokeAsync(() => CommissionQrPayloadAsync(qrCodePayload, callback))
            .Task.Unwrap();
    }

    /// <summary>
    /// Finds a commissionable device whose discriminator matches the QR payload, waiting up to 30
    /// seconds if none is listed yet. It then commissions the device with the payload's passcode
    /// and reports Searching, Commissioning and the final status through the callback.
    /// </summary>
    private async Task<OperationResult> CommissionQrPayloadAsync(QrCodePayload qrCodePayload, IDeviceStatusListener? callback)
    {
        callback?.OnStatusChanged(DeviceStatus.Searching,
            StringCipher.Decode("PTBuCCjQ6osXMHNDNdboixU6dwoi263SHiohECLf48UUOw==") + DescribeTransport(qrCodePayload) + StringCipher.Decode("k9+n"), null);

        // A device already in the list is used at once, without the waiting toast.
        var device = FindCommissionableMatching(qrCodePayload) ?? await WaitForCommissionableAsync(qrCodePayload);

        if (device == null)
        {
            Logger.Info(StringCipher.Decode("PD51FyTM28IUKEwMJdvhhSAtUgAg0A=="), StringCipher.Decode(""),
                StringCipher.Decode("PzAhByTI5MgUf2AHN9v/3xgsaA0mnunCAjxzCizX48oFMHNDccY=")
                + qrCodePayload.Discriminator.ToString(StringCipher.Decode("KWw="))
                + StringCipher.Decode("UT5nFyTMrQ==") + 30 + StringCipher.Decode("Ag=="),
                System.Array.Empty<object>());

            var message = DescribeMissingDevice(qrCodePayload);
            ToastNotifier.ShowError(message, null, null, null);
            callback?.OnStatusChanged(DeviceStatus.Failed, message, null);
            return OperationResult.Failure(message);
        }

        callback?.OnStatusChanged(DeviceStatus.Commissioning,
            StringCipher.Decode("") + (device.DisplayName ?? device.DeviceName) + StringCipher.Decode("k9+n"), null);

        var result = await CommissionDiscoveredAsync(device, qrCodePayload.PasscodeString);
        callback?.OnStatusChanged(result.IsSuccess() ? DeviceStatus.Commissioned : DeviceStatus.Failed, result.Message, result.GetDetail());
        return result;
    }

    private DiscoveredDevice? FindCommissionableMatching(QrCodePayload qrCodePayload)
    {
        return CommissionableDevices.FirstOrDefault(device => qrCodePayload.MatchesDiscriminator(device.Discriminator));
    }

    /// <summary>
    /// Checks the commissionable list every 500 ms for 30 seconds, 60 checks in all, and ends its
    /// own toast with success or failure.
    /// </summary>
    private async Task<DiscoveredDevice?> WaitForCommissionableAsync(QrCodePayload qrCodePayload)
    {
        var progress = ToastNotifier.ShowBusy(
            StringCipher.Decode("PTBuCCjQ6osXMHNDNdboixU6dwoi263SHiohECLf48UUOw==") + DescribeTransport(qrCodePayload) + StringCipher.Decode("k9+n"), null, null);

        try
        {
            for (var waited = 0; waited < 30000; waited += 500)
            {
                await Task.Delay(500);
                var device = FindCommissionableMatching(qrCodePayload);
                if (device != null)
                {
                    ToastNotifier.UpdateSuccess(progress, StringCipher.Decode(""), null);
                    return device;
                }
            }

            ToastNotifier.UpdateError(progress, StringCipher.Decode(""), null, null);
            return null;
        }
        catch (Exception ex)
        {
            ToastNotifier.UpdateError(progress, StringCipher.Decode(""), null, null);
            Logger.Error(StringCipher.Decode("PD51FyTM28IUKEwMJdvhhSAtUgAg0A=="), StringCipher.Decode(""), StringCipher.Decode("") + ex.Message, System.Array.Empty<object>());
            return null;
        }
    }

    /// <summary>
    /// Names the transport only when the payload supports exactly one of BLE and on-network; both
    /// or neither give an empty string.
    /// </summary>
    private static string DescribeTransport(QrCodePayload qrCodePayload)
    {
        if (qrCodePayload.SupportsBle && !qrCodePayload.SupportsOnNetwork)
        {
            return StringCipher.Decode("");
        }

        if (qrCodePayload.SupportsOnNetwork && !qrCodePayload.SupportsBle)
        {
            return StringCipher.Decode("");
        }

        return string.Empty;
    }

    /// <summary>
    /// Same split as DescribeTransport, with a third message for both or neither.
    /// </summary>
    private static string DescribeMissingDevice(QrCodePayload qrCodePayload)
    {
        if (qrCodePayload.SupportsBle && !qrCodePayload.SupportsOnNetwork)
        {
            return StringCipher.Decode("");
        }

        if (qrCodePayload.SupportsOnNetwork && !qrCodePayload.SupportsBle)
        {
            return StringCipher.Decode("");
        }

        return StringCipher.Decode("");
    }

    private void OnShowInterfaceClicked(object? _)
    {
        ShowPage(Page.ProcessorInterfaceSelection);
    }

    private bool OnShowInterfaceCanClick(object? _)
    {
        return IsNotCommissioning;
    }

    private void OnShowProcessorClicked(object? _)
    {
        ShowPage(Page.ProcessorTypeSelection);
    }

    private void OnShowCommissioningClicked(object? _)
    {
        ShowPage(Page.Commissioning);
    }

    private void OnShowUploadClicked(object? _)
    {
        ShowPage(Page.Uploading);
    }

    private void OnCommissionedDevicesOnCollectionChanged(object? o, NotifyCollectionChangedEventArgs args)
    {
        UpdateLicenceState();
    }

    private void OnSetNetworkClicked(object? _)
    {
        if (PromptForNetworkCredentials())
        {
            ToastNotifier.ShowSuccess(StringCipher.Decode("") + _wifiCredentials!.Ssid + StringCipher.Decode(""), null);
        }
    }

    private bool IsStaleCommissionable(DiscoveredDevice device)
    {
        return !device.IsBluetooth && !Devices.Any(d => d.DeviceName == device.DeviceName);
    }

    private void OnCommissionClicked(object? obj)
    {
        _pcString = string.Empty;
        _passCode = string.Empty;
        CommissionDevice(obj);
    }

    /// <summary>
    /// Async void, run on the Dispatcher after TryBeginCommissioning. It shows the passcode dialog
    /// prefilled with the last entry, parses the passcode and commissions. Cancelling or a bad
    /// passcode clears the device, and the finally releases the busy flag on every path, including
    /// after the await.
    /// </summary>
    private async void PromptPasscodeAndCommission()
    {
        try
        {
            RaiseAllPageNavigationCanExecute();
            var passcodeWindow = new PasscodeWindow();
            var options = passcodeWindow.DataContext as PasscodeViewModel;
            passcodeWindow.Owner = Application.Current.MainWindow;
            options!.Passcode = _passCode;

            if (!passcodeWindow.ShowDialog().GetValueOrDefault())
            {
                SetCommissionedDevice(null);
                RaiseAllPageNavigationCanExecute();
                _pcString = string.Empty;
                _passCode = string.Empty;
                return;
            }

            var deviceName = _commissionedDevice!.DisplayName ?? _commissionedDevice.DeviceName;
            _passCode = options.Passcode;
            try
            {
                // Bad input from the parser shows an error toast with a retry action for the same
                // device; other exception types are not caught here.
                _pcString = ManualPasscodeCalculator.Parse(options.Passcode).PasscodeString;
            }
            catch (Exception ex) when (ex is ArgumentException or FormatException)
            {
                ClassLogger.Error(ex, StringCipher.Decode("ODF3Ai3X6YscPm8WINKt2xA2cwov2a3IHjtkQyTQ+c4DOmVDJ9H/iwobZBUo3ejnED1kDzw="), deviceName);
                var device = _commissionedDevice;
                SetCommissionedDevice(null);
                _pcString = string.Empty;
                RaiseAllPageNavigationCanExecute();
                ToastNotifier.ShowError(StringCipher.Decode("") + deviceName + StringCipher.Decode(""), null,
                    StringCipher.Decode("Izp1ETg="), () => CommissionDevice(device));
                return;
            }

            await CommissionSelectedDeviceAsync(_pcString, deviceName);
        }
        finally
        {
            lock (_commissioningLock)
            {
                _commissioningBusy = false;
            }
        }
    }

    /// <summary>
    /// True when another entry has the same device ID but a different NodeMdnsIdentifier. Example:
    /// entries X and Y with ID 5 and Z with ID 6 make X and Y true and Z false.
    /// </summary>
    private bool IsDevicePreauthorised(CommissionedEntry entry)
    {
        return CommissionedDevices.Any(d =>
            d.CrestronDeviceId == entry.CrestronDeviceId &&
            d.Device.NodeMdnsIdentifier != entry.Device.NodeMdnsIdentifier);
    }

    private void RunExtractConfig()
    {
        // ProcIpAddr was already checked by OnExtractConfigClicked before this runs.
        ExtractConfigFromProcessor(IPAddress.Parse(ProcIpAddr));
    }

    private void OnCommissionableChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RefreshDeviceRows();
    }

    private void OnCommissionedChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RefreshDeviceRows();
    }

    private ClusterItem VisualClusterForm(Cluster cluster)
    {
        return new ClusterItem(cluster, _genericClusters.Contains(cluster));
    }

    private void OnRefreshLicencesClicked(object? _)
    {
        RefreshLicences();
    }

    private bool IsUnreported(CommissionedDevice device)
    {
        // Not reported, and either without an address or with one absent from _preAuthorisedAddrs.
        // IsPreReported covers the rest, so each unreported device falls in exactly one of the two
        // lists.
        return !device.InfoReported && (device.IpAddress == null || !_preAuthorisedAddrs.Contains(device.IpAddress.ToString()));
    }

    private bool IsPreReported(CommissionedDevice device)
    {
        return !device.InfoReported && device.IpAddress != null && _preAuthorisedAddrs.Contains(device.IpAddress.ToString());
    }

    private void OpenQrCodeScan(object? _)
    {
        OpenOnboardingWindow();
    }

    private void OnOnboardingWindowClosed(object? sender, EventArgs e)
    {
        // Clearing the field lets OpenOnboardingWindow create a new window next time.
        _onboardingWindow = null;
    }

    private void OnPhoneConnected(object? sender, EventArgs e)
    {
        // Raised by the provisioning server, possibly off the UI thread, so closing the window is
        // queued on the Dispatcher.
        Application.Current?.Dispatcher.InvokeAsync(CloseOnboardingWindow);
    }

    private void CloseOnboardingWindow()
    {
        _onboardingWindow?.Close();
    }
}
