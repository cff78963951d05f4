// Names that the files use for classes that stand under another name.
// The Matter page's names for classes that stand under other names.
global using CommissionedEntry = midaLio.DeviceViewModel2;
global using DeviceRow = global::DeviceViewModel;
// The onboarding window's names for classes that stand under other names.
global using ServerEntry = midaLio.LicenceEndpoint;
// The Apple TV page's names for classes that stand under other names.
global using AppState = midaLio.AppleTvViewModel;
