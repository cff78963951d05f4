// The Matter page's names for classes that stand under other names.
global using CommissionedEntry = midaLio.DeviceViewModel2;
global using DeviceRow = global::DeviceViewModel;
// The Apple TV page's names for classes that stand under other names.
global using AppState = midaLio.AppleTvViewModel;
