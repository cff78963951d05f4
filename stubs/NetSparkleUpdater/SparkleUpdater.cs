// Stand-in for the NetSparkle updater (package NetSparkleUpdater, which NuGet doesn't serve): it reads
// the appcast (RSS items, each with an enclosure and a version) from the feed URL it is given, keeps
// the releases newer than the running version, and drives the app's update windows through the
// download to the start of the installer.
using System.Diagnostics;
using System.Xml.Linq;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater
{
    public sealed class SparkleUpdater(string appcastUrl, Version currentVersion, IUIFactory uiFactory)
    {
        private static readonly HttpClient Http = new();

        /// <summary>Raised once the installer has started: the app should close.</summary>
        public event EventHandler CloseApplication;

        /// <summary>Reads the appcast and keeps the releases newer than the running version.</summary>
        private async Task<UpdateInfo> CheckForUpdatesAsync(CancellationToken token = default)
        {
            List<AppCastItem> items;
            try
            {
                string xml = await Http.GetStringAsync(appcastUrl, token);
                items = XDocument.Parse(xml).Descendants("item").Select(ReadItem).ToList();
            }
            catch (Exception)
            {
                return new UpdateInfo(UpdateStatus.CouldNotDetermine, []);
            }

            var newer = items
                .Select(item => (item, version: System.Version.TryParse(item.Version, out var v) ? v : null))
                .Where(x => x.version != null && x.version > currentVersion)
                .OrderByDescending(x => x.version)
                .Select(x => x.item)
                .ToList();
            return new UpdateInfo(newer.Count > 0 ? UpdateStatus.UpdateAvailable : UpdateStatus.UpdateNotAvailable, newer);
        }

        /// <summary>A check the user asked for: shows the checking window, then the release or the result.</summary>
        public async Task CheckForUpdatesAtUserRequest()
        {
            var cancel = new CancellationTokenSource();
            ICheckingForUpdates checking = uiFactory.CreateCheckingForUpdates();
            checking.UpdatesUIClosing += (_, _) => cancel.Cancel();
            checking.Show();

            UpdateInfo info = await CheckForUpdatesAsync(cancel.Token);
            if (cancel.IsCancellationRequested)
            {
                return;
            }

            checking.Close();
            if (info.Status == UpdateStatus.UpdateAvailable)
            {
                ShowUpdateAvailable(info.Updates);
            }
            else
            {
                uiFactory.ShowCheckResult(info.Status);
            }
        }

        /// <summary>A check in the background: shows a window only when a newer release is there.</summary>
        public async Task CheckForUpdatesQuietly()
        {
            UpdateInfo info = await CheckForUpdatesAsync();
            if (info.Status == UpdateStatus.UpdateAvailable)
            {
                ShowUpdateAvailable(info.Updates);
            }
        }

        private void ShowUpdateAvailable(List<AppCastItem> updates)
        {
            IUpdateAvailable window = uiFactory.CreateUpdateAvailable(updates, currentVersion.ToString());
            window.UserResponded += async (_, e) =>
            {
                if (e.Result == UpdateAvailableResult.InstallUpdate)
                {
                    await DownloadAndInstall(e.UpdateItem);
                }
            };
            window.Show();
        }

        private async Task DownloadAndInstall(AppCastItem item)
        {
            IDownloadProgress progress = uiFactory.CreateDownloadProgress(item);
            var cancel = new CancellationTokenSource();
            string file = null;
            progress.DownloadProcessCompleted += (_, e) =>
            {
                if (!e.ShouldInstall)
                {
                    cancel.Cancel();
                    return;
                }

                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                CloseApplication?.Invoke(this, EventArgs.Empty);
            };
            progress.SetDownloadAndInstallButtonEnabled(false);
            progress.Show();

            try
            {
                file = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(item.DownloadLink).LocalPath));
                using HttpResponseMessage response = await Http.GetAsync(item.DownloadLink, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                response.EnsureSuccessStatusCode();
                long total = response.Content.Headers.ContentLength ?? item.DownloadSize;
                long received = 0;
                await using (Stream source = await response.Content.ReadAsStreamAsync(cancel.Token))
                await using (FileStream target = File.Create(file))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await source.ReadAsync(buffer, cancel.Token)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read), cancel.Token);
                        received += read;
                        int percent = total > 0 ? (int)(received * 100 / total) : 0;
                        progress.OnDownloadProgressChanged(this, new ItemDownloadProgressEventArgs(percent, received, total));
                    }
                }

                progress.FinishedDownloadingFile(received > 0 && (item.DownloadSize <= 0 || received == item.DownloadSize));
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                progress.DisplayErrorMessage(ex.Message);
            }
        }

        private static AppCastItem ReadItem(XElement item)
        {
            XElement enclosure = item.Element("enclosure");
            return new AppCastItem
            {
                Title = (string)item.Element("title"),
                Description = (string)item.Element("description"),
                Version = (string)item.Elements().FirstOrDefault(e => e.Name.LocalName == "version")
                    ?? (string)enclosure?.Attributes().FirstOrDefault(a => a.Name.LocalName == "version"),
                DownloadLink = (string)enclosure?.Attribute("url"),
                DownloadSize = long.TryParse((string)enclosure?.Attribute("length"), out long size) ? size : 0,
            };
        }
    }
}
