/*
 * Top-level view model for the main window. It exposes commands to check for updates, open a
 * support target through the shell, and save the current day's log file through a save dialog. It
 * holds the current mode and view, and it registers itself as DeviceRegistry.Current so that
 * NavigationViewModel can swap the mode-specific view models and switch modes. Each mode change
 * raises change notifications that recompute the title and the navigation flags.
 */
using midaLio;
using System;

namespace midaLio
{
    internal sealed class MainViewModel : ObservableBase
    {
        #region COMMMANDS

        /// <summary>
        /// Each read of these properties creates a new RelayCommand. None of them passes a
        /// can-execute check, so each command is always enabled.
        /// </summary>
        public RelayCommand CheckForUpdatesCommand
        {
            get { return new RelayCommand(_ => AppUpdater.CheckForUpdatesAtUserRequest(), null); }
        }

        public RelayCommand ContactSupportCommand
        {
            get
            {
                return new RelayCommand(_ =>
                {
                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = StringDecoder.Decode("]~x|&p/lg_R*>\u001a\u0018\b0x4QC~\u0001%1\u001aU\u0002\u007fCpz8!-{'"),
                        UseShellExecute = true
                    };
                    System.Diagnostics.Process.Start(psi);
                }, null);
            }
        }

        public RelayCommand SaveLogsCommand
        {
            get
            {
                return new RelayCommand(_ =>
                {
                    string appName = StringDecoder.Decode("/49gOxeotOnFjTQZFaSt6dmQfTUUoK7nird7NRY=");
                    string appLogSubDir = StringDecoder.Decode("xoxzKQ==");
                    // The log name includes today's date from DateTime.Now, so only the current
                    // day's file is copied.
                    string logName = StringDecoder.Decode("xoxzdw==") + DateTime.Now.ToString(StringDecoder.Decode("05ptIzeEpOQ=")) + StringDecoder.Decode("");

                    string appDataPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appName, appLogSubDir);
                    var logFileName = System.IO.Path.Combine(appDataPath, logName);

                    // If there is no log for today, a message box is shown and the dialog never
                    // opens.
                    if (!System.IO.File.Exists(logFileName))
                    {
                        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, StringDecoder.Decode("lH=q~c6rd\"%B{T(d\u00108VJ|\u0018\b\u0000cxy~\u000ff*Yi\"t"), StringDecoder.Decode("k?r4u"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                        return;
                    }

                    Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog
                    {
                        FileName = $"{System.DateTime.Now:yyyy-MM-dd HH-mm-ss}",
                        DefaultExt = StringDecoder.Decode(".ctl"),
                        Filter = StringDecoder.Decode("PFVpUrapo\u0016!9@{.n\u0010%"),
                    };

                    bool? result = dlg.ShowDialog();

                    // ShowDialog returns false or null when the user cancels, so only a confirmed
                    // choice copies the file. A copy passes true for overwrite, replacing any file
                    // with that name.
                    if (result == true)
                    {
                        System.IO.File.Copy(logFileName, dlg.FileName, true);
                    }
                }, null);
            }
        }
        #endregion

        #region MODE SWITCHING

        private AppMode _currentMode;
        public AppMode CurrentMode
        {
            get => _currentMode;
            set
            {
                _currentMode = value;
                // An empty property name tells WPF bindings that every property changed. The named
                // notifications that follow are raised in addition. The setter raises all of them
                // even when the mode is unchanged.
                RaisePropertyChanged(string.Empty);
                RaisePropertyChanged(StringDecoder.Decode("+Yt7LSm9ofLelmQ="));
                RaisePropertyChanged(nameof(WindowTitle));
                RaisePropertyChanged(StringDecoder.Decode("+Yt7LTeotPTPkVo7DA=="));
                RaisePropertyChanged(nameof(ShowAppleTvNav));
                RaisePropertyChanged(nameof(ShowMatterNav));
            }
        }
        public bool ShowStartup => CurrentMode == AppMode.Startup;
        public bool ShowAppleTvNav => CurrentMode == AppMode.AppleTv;
        public bool ShowMatterNav => CurrentMode == AppMode.Matter;
        /// <summary>
        /// The title depends only on CurrentMode, and any mode other than the two device modes,
        /// including Startup, falls back to the last string.
        /// </summary>
        public string WindowTitle => CurrentMode switch
        {
            AppMode.AppleTv => StringDecoder.Decode("Ha^H?zrmPH[P,\\G"),
            AppMode.Matter => StringDecoder.Decode("Ja^H?zrmPH[P,\\G"),
            _ => StringDecoder.Decode("/49gOxeotOnFjTQZFaSt6dmQfTUUoK7nird7NRY="),
        };

        private object _currentView;
        public object CurrentView
        {
            get => _currentView;
            set
            {
                // This is a reference comparison. Notifications fire only when a different object
                // is assigned, and then every binding is refreshed.
                if (_currentView != value)
                {
                    _currentView = value;
                    RaisePropertyChanged(string.Empty);
                }
            }
        }

        // AppleTV ViewModel
        private AppleTvViewModel _appleTvVm;
        public AppleTvViewModel AppleTvVM { get => _appleTvVm; set => _appleTvVm = value; }

        // Matter ViewModel
        private MatterViewModel _matterVm;
        public MatterViewModel MatterVM { get => _matterVm; set => _matterVm = value; }

        // Startup ViewModel
        private NavigationViewModel _startupVm;
        public NavigationViewModel StartupVm { get => _startupVm; set => _startupVm = value; }

        public MainViewModel()
        {
            // The mode is set before the registry entry and the startup view exist, and the view's
            // property notification follows when CurrentView is assigned.
            CurrentMode = AppMode.Startup;

            // NavigationViewModel reads and writes this instance through DeviceRegistry.Current,
            // so it must be registered before the user can use a navigation command.
            DeviceRegistry.Current = this;

            StartupVm = new NavigationViewModel();
            CurrentView = StartupVm;

            RaisePropertyChanged(StringDecoder.Decode("lH=q~c6rd\"%C{{A6yx~~\u001b2\"hescuz6yz{+vdwp%\u000ff*BO`}wrwrdbr+pU$qcarqbpw#fllj$dds\u007f{i/["));
        }

        #endregion
    }
}
