using System.Reflection;
using System.Windows;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using Zenvatix.Apps.ZenvatixCommissioningTool.Properties;

namespace midaLio
{
    /// <summary>
    /// The tool's wrapper of the NetSparkle updater: it checks the feed that the UpdateFeedUrl setting
    /// names, makes the update windows, and shuts the tool down once the installer has started.
    /// </summary>
    internal sealed class AppUpdater : IUIFactory
    {
        private static readonly SparkleUpdater Updater = CreateUpdater();

        /// <summary>Check for updates at the user's request.</summary>
        public static async void CheckForUpdatesAtUserRequest() => await Updater.CheckForUpdatesAtUserRequest();

        /// <summary>Check for updates quietly, when the main window has loaded.</summary>
        public static async void CheckForUpdatesQuietly() => await Updater.CheckForUpdatesQuietly();

        private static SparkleUpdater CreateUpdater()
        {
            var updater = new SparkleUpdater(Settings.Default.UpdateFeedUrl, Assembly.GetEntryAssembly().GetName().Version, new AppUpdater());
            updater.CloseApplication += (_, _) => Application.Current.Shutdown();
            return updater;
        }

        public ICheckingForUpdates CreateCheckingForUpdates() => new UpdateDialog { Owner = Application.Current.MainWindow };

        public IUpdateAvailable CreateUpdateAvailable(List<AppCastItem> updates, string currentVersion) =>
            new UpdateAvailableWindow(updates, currentVersion, StringDecoder.Decode("/49gOxeotOnFjTQZFaSt6dmQfTUUoK7nird7NRY="), false);

        public IDownloadProgress CreateDownloadProgress(AppCastItem item)
        {
            var window = new DownloadProgressWindow("Install");
            // the brush that DisplayErrorMessage looks up, under the same key
            window.Resources[StringDecoder.Decode("")] = System.Windows.Media.Brushes.Firebrick;
            return window;
        }

        public void ShowCheckResult(UpdateStatus status) =>
            MessageBox.Show(Application.Current.MainWindow,
                status == UpdateStatus.UpdateNotAvailable ? "This is the latest version." : "The update feed could not be read.",
                StringDecoder.Decode("/49gOxeotOnFjTQZFaSt6dmQfTUUoK7nird7NRY="), MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
