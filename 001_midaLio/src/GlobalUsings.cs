// Names that the files use for classes that stand under another name.
global using FieldScratch = midaLio.IntBlock;
// The Matter page's names for classes that stand under other names.
global using CommissionStatusHandler = midaLio.CommissionedDeviceHandler;
global using DeviceRowFilter = midaLio.DeviceFilter;
global using ProcessorKind = midaLio.ControllerType;
global using ProcessKind = midaLio.ControllerType;
global using DiscoveryEventArgs = midaLio.OperationResult;
global using ICommissionCallback = midaLio.IDeviceStatusListener;
global using CommissionResult = midaLio.DeviceStatus;
global using IWifiService = midaLio.IWifiProvider;
global using PasscodeWindow2 = midaLio.PasscodeWindow;
global using PairingOptions = midaLio.PasscodeViewModel;
global using CrestronDeviceConfig = midaLio.CrestronDeviceSettings;
global using CredentialsModel = midaLio.LoginCommandModel;
global using CredentialsDialogViewModel = midaLio.LoginCommandModel;
global using SftpCredentialsDialog = Zenvatix.Apps.ZenvatixCommissioningTool.Views.CredentialsDialog;
global using MacAddressConfig = global::NetworkSettings;
global using WifiModel = midaLio.NetworkSelectionViewModel;
global using g0 = midaLio.NetworkSelectionViewModel;
global using NotificationService = midaLio.ToastNotifier;
global using ProgressController = midaLio.NotificationViewModel;
global using IDeviceDiscovery = midaLio.PairingRequestQueue;
global using CommissionedEntry = midaLio.DeviceViewModel2;
global using DeviceRow = global::DeviceViewModel;
// The onboarding window's names for classes that stand under other names.
global using QrCodeReader = midaLio.QrImageReader;
global using QrCodeTools = midaLio.QrImageReader;
global using WlanNetworkScanner = midaLio.WifiScanner;
global using ServerEntry = midaLio.LicenceEndpoint;
// The Apple TV page's names for classes that stand under other names.
global using AppState = midaLio.AppleTvViewModel;
global using ProcessState = midaLio.AppleTvViewModel;
global using NumericEntryDialog = midaLio.PasscodeWindow;
global using PasscodeModel = midaLio.PasscodeViewModel;
global using WorkOrder = midaLio.DeviceCommand;
