// Names that the files use for classes that stand under another name.
global using DelegateCommand = midaLio.RelayCommand;
global using RelayCommand2 = midaLio.RelayCommand;
global using NotifyPropertyChangedBase = midaLio.ObservableBase;
global using ViewModelBase = midaLio.ObservableBase;
global using SiteMode = midaLio.AppMode;
global using FieldScratch = midaLio.IntBlock;
global using AppState = midaLio.AppleTvViewModel;
global using ProcessState = midaLio.AppleTvViewModel;
global using NumericEntryDialog = midaLio.PasscodeWindow;
global using PasscodeModel = midaLio.PasscodeViewModel;
global using WorkOrder = midaLio.DeviceCommand;
global using ProcessKind = midaLio.ControllerType;
