using System.Windows.Input;

namespace midaLio
{
    /// <summary>
    /// Provides the commands that switch between the site modes.
    /// </summary>
    internal sealed class ModeCommands
    {
        public ICommand ShowAppleTvCommand => new RelayCommand( static _ =>
        {
            AppState.Current.MatterVM?.Dispose();
            AppState.Current.MatterVM = null;
            AppState.Current.AppleTvVM ??= new ProcessState();

            AppState.Current.CurrentView = AppState.Current.AppleTvVM;
            AppState.Current.CurrentMode = SiteMode.AppleTv;
        });

        public ICommand ShowMatterCommand => new RelayCommand( static _ =>
        {
            AppState.Current.AppleTvVM?.Dispose();
            AppState.Current.AppleTvVM = null;
            AppState.Current.MatterVM ??= new MatterViewModel();

            AppState.Current.CurrentView = AppState.Current.MatterVM;
            AppState.Current.CurrentMode = SiteMode.Matter;
        });

    }
}
