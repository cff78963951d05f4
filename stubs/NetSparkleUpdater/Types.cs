// Stand-in for the NetSparkle updater's types (package NetSparkleUpdater, which NuGet doesn't serve):
// only the members that midaLio's update windows and its AppUpdater use.
namespace NetSparkleUpdater
{
    /// <summary>One release in the appcast.</summary>
    public sealed class AppCastItem
    {
        public string Title { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }
        public string DownloadLink { get; set; }
        public long DownloadSize { get; set; }
    }

    /// <summary>The outcome of a check: the releases newer than the running one, newest first.</summary>
    public sealed class UpdateInfo(Enums.UpdateStatus status, List<AppCastItem> updates)
    {
        public Enums.UpdateStatus Status { get; } = status;
        public List<AppCastItem> Updates { get; } = updates;
    }
}

namespace NetSparkleUpdater.Enums
{
    public enum UpdateStatus { UpdateAvailable, UpdateNotAvailable, CouldNotDetermine }

    public enum UpdateAvailableResult { None, InstallUpdate, RemindMeLater }
}

namespace NetSparkleUpdater.Events
{
    using NetSparkleUpdater.Enums;

    public delegate void DownloadInstallEventHandler(object sender, DownloadInstallEventArgs e);

    public delegate void UserRespondedToUpdate(object sender, UpdateResponseEventArgs e);

    public sealed class DownloadInstallEventArgs(bool shouldInstall) : EventArgs
    {
        public bool ShouldInstall { get; } = shouldInstall;
    }

    public sealed class ItemDownloadProgressEventArgs(int progressPercentage, long bytesReceived, long totalBytesToReceive) : EventArgs
    {
        public int ProgressPercentage { get; } = progressPercentage;
        public long BytesReceived { get; } = bytesReceived;
        public long TotalBytesToReceive { get; } = totalBytesToReceive;
    }

    public sealed class UpdateResponseEventArgs(UpdateAvailableResult result, AppCastItem updateItem) : EventArgs
    {
        public UpdateAvailableResult Result { get; } = result;
        public AppCastItem UpdateItem { get; } = updateItem;
    }
}

namespace NetSparkleUpdater.Interfaces
{
    using NetSparkleUpdater.Enums;
    using NetSparkleUpdater.Events;

    /// <summary>The window shown while a check the user asked for runs.</summary>
    public interface ICheckingForUpdates
    {
        event EventHandler UpdatesUIClosing;
        void Show();
        void Close();
    }

    /// <summary>The window that offers the newest release.</summary>
    public interface IUpdateAvailable
    {
        event UserRespondedToUpdate UserResponded;
        void Show();
        void Close();
    }

    /// <summary>The window that follows the download and starts the install.</summary>
    public interface IDownloadProgress
    {
        event DownloadInstallEventHandler DownloadProcessCompleted;
        void Show();
        void Close();
        void SetDownloadAndInstallButtonEnabled(bool shouldBeEnabled);
        void OnDownloadProgressChanged(object sender, ItemDownloadProgressEventArgs args);
        void FinishedDownloadingFile(bool isDownloadedFileValid);
        bool DisplayErrorMessage(string errorMessage);
    }

    /// <summary>Makes the update windows; the app implements it.</summary>
    public interface IUIFactory
    {
        ICheckingForUpdates CreateCheckingForUpdates();
        IUpdateAvailable CreateUpdateAvailable(List<AppCastItem> updates, string currentVersion);
        IDownloadProgress CreateDownloadProgress(AppCastItem item);
        void ShowCheckResult(UpdateStatus status);
    }
}
