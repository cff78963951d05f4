/*
 * Switches the app between two view modes: each command disposes and clears the other mode's view
 * model, reuses or creates its own, then updates the current view and mode.
 */
using System.Windows.Input;

namespace midaLio
{
    /// <summary>
    /// Provides the commands that switch between the site modes.
    /// </summary>
    internal sealed class ModeCommands
    {
        /// <summary>
        /// The property body runs on every read, so each access returns a new RelayCommand; the
        /// static lambda only touches DeviceRegistry.Current.
        /// </summary>
        public ICommand ShowAppleTvCommand => new RelayCommand( static _ =>
        {
            DeviceRegistry.Current.MatterVM?.Dispose();
            DeviceRegistry.Current.MatterVM = null;
            DeviceRegistry.Current.AppleTvVM ??= new AppleTvViewModel();

            DeviceRegistry.Current.CurrentView = DeviceRegistry.Current.AppleTvVM;
            DeviceRegistry.Current.CurrentMode = AppMode.AppleTv;
        });

        public ICommand ShowMatterCommand => new RelayCommand( static _ =>
        {
            DeviceRegistry.Current.AppleTvVM?.Dispose();
            DeviceRegistry.Current.AppleTvVM = null;
            DeviceRegistry.Current.MatterVM ??= new MatterViewModel();

            DeviceRegistry.Current.CurrentView = DeviceRegistry.Current.MatterVM;
            DeviceRegistry.Current.CurrentMode = AppMode.Matter;
        });

    }
}
