/*
 * Supplies the commands that switch the main window between its two device modes through
 * DeviceRegistry.Current. Each command disposes and clears the other mode's view model, creates
 * the target view model only if none exists, shows it, and then sets the mode. Repeating a command
 * keeps the existing instance.
 */
using System.Windows.Input;

namespace midaLio
{
    internal sealed class NavigationViewModel
    {
        public ICommand SwitchToAppleTvCommand
        {
            get
            {
                return new RelayCommand(_ =>
                {
                    // Disposing and clearing the other mode first means only one mode-specific
                    // view model is alive after a switch. The null-conditional call skips disposal
                    // when none exists.
                    DeviceRegistry.Current.MatterVM?.Dispose();
                    DeviceRegistry.Current.MatterVM = null;

                    if (DeviceRegistry.Current.AppleTvVM is null)
                    {
                        DeviceRegistry.Current.AppleTvVM = new AppleTvViewModel();
                    }

                    // The view is assigned before the mode. Setting the mode raises a notification
                    // for every property, so bindings see the new view and the new mode together.
                    DeviceRegistry.Current.CurrentView = DeviceRegistry.Current.AppleTvVM;
                    DeviceRegistry.Current.CurrentMode = AppMode.AppleTv;
                }, null);
            }
        }
        public ICommand SwitchToMatterCommand
        {
            get
            {
                return new RelayCommand(_ =>
                {
                    DeviceRegistry.Current.AppleTvVM?.Dispose();
                    DeviceRegistry.Current.AppleTvVM = null;

                    if (DeviceRegistry.Current.MatterVM is null)
                    {
                        DeviceRegistry.Current.MatterVM = new MatterViewModel();
                    }

                    DeviceRegistry.Current.CurrentView = DeviceRegistry.Current.MatterVM;
                    DeviceRegistry.Current.CurrentMode = AppMode.Matter;
                }, null);
            }
        }
    }
}
