/*
 * WPF window that reports an update download for NetSparkleUpdater through IDownloadProgress,
 * showing a progress bar, a status label and an action button. Interface calls can come from any
 * thread, so each one routes its UI work through RunOnUiThread. The user's decision goes out
 * through DownloadProcessCompleted: the action button signals install, while the cancel button and
 * closing the window both signal no install. Two flags coordinate this: completionRaised stops a
 * second event, and isClosing stops the window from calling Close again once it is already
 * closing.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;

namespace midaLio
{
    public sealed partial class DownloadProgressWindow : Window, IDownloadProgress
    {
        /// <summary>
        /// Set by the first Complete call; later clicks or the closing handler then raise nothing,
        /// so subscribers see at most one result.
        /// </summary>
        private bool completionRaised;
        /// <summary>
        /// Set at the start of OnClosing, so neither Complete nor the interface Close calls
        /// base.Close while the window is already in its closing sequence.
        /// </summary>
        private bool isClosing;

        public DownloadProgressWindow(string actionButtonText)
        {
            InitializeComponent();
            actionButton.Content = actionButtonText;
        }

        public event DownloadInstallEventHandler DownloadProcessCompleted;

        /// <summary>
        /// Explicit interface implementations, so the updater's Show and Close go through the UI
        /// thread while code holding the Window type still reaches Window.Show and Window.Close
        /// directly.
        /// </summary>
        void IDownloadProgress.Show()
        {
            RunOnUiThread(base.Show);
        }

        /// <summary>
        /// Does nothing when OnClosing is already running, for example after the user closed the
        /// window.
        /// </summary>
        void IDownloadProgress.Close()
        {
            RunOnUiThread(CloseIfNotClosing);
        }

        public void SetDownloadAndInstallButtonEnabled(bool shouldBeEnabled)
        {
            RunOnUiThread(() => actionButton.IsEnabled = shouldBeEnabled);
        }

        /// <summary>
        /// Copies the percentage to the bar and builds the label from the received and total sizes
        /// in megabytes plus the percentage, joined by decoded separators.
        /// </summary>
        public void OnDownloadProgressChanged(object sender, ItemDownloadProgressEventArgs args)
        {
            RunOnUiThread(() =>
            {
                progressBar.Value = args.ProgressPercentage;
                statusLabel.Content = $"{FormatMegabytes(args.BytesReceived)}{StringDecoder.Decode("ioxyeg==")}{FormatMegabytes(args.TotalBytesToReceive)}{StringDecoder.Decode("iss=")}{args.ProgressPercentage}{StringDecoder.Decode("j8o=")}";
            });
        }

        /// <summary>
        /// Fills the bar to its maximum whatever the result; the action button is enabled only for
        /// a valid file, so an invalid download cannot be installed from this window.
        /// </summary>
        public void FinishedDownloadingFile(bool isDownloadedFileValid)
        {
            RunOnUiThread(() =>
            {
                progressBar.Value = progressBar.Maximum;
                statusLabel.Content = isDownloadedFileValid
                    ? StringDecoder.Decode("")
                    : StringDecoder.Decode("/otxeh6mt+7GjHU+Wqqv9caHNDQVveDiz8NiPwigpunPhzo=");
                actionButton.IsEnabled = isDownloadedFileValid;
            });
        }

        /// <summary>
        /// Looks up the bar's brush by a decoded resource key, and FindResource throws when that
        /// key is missing. Always returns true once the UI work has run, since RunOnUiThread waits
        /// for it.
        /// </summary>
        public bool DisplayErrorMessage(string errorMessage)
        {
            RunOnUiThread(() =>
            {
                progressBar.Foreground = (Brush)FindResource(StringDecoder.Decode(""));
                statusLabel.Content = errorMessage;
                actionButton.IsEnabled = false;
            });
            return true;
        }

        /// <summary>
        /// Divides by 1024 twice as a double, so 5,242,880 bytes becomes 5.0, then applies a
        /// decoded format string and appends a decoded suffix.
        /// </summary>
        private static string FormatMegabytes(long bytes)
        {
            return (bytes / 1024d / 1024d).ToString(StringDecoder.Decode("ms0k")) + StringDecoder.Decode("iq5W");
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            Complete(true, true);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Complete(false, true);
        }

        /// <summary>
        /// isClosing is set before Complete, so no nested Close happens; the event reports no
        /// install unless a button already completed the process.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            isClosing = true;
            Complete(false, false);
            base.OnClosing(e);
        }

        /// <summary>
        /// Raises DownloadProcessCompleted with shouldInstall on the first call only, then closes
        /// the window when asked and when it is not already closing.
        /// </summary>
        private void Complete(bool shouldInstall, bool closeWindow)
        {
            if (completionRaised)
            {
                return;
            }

            completionRaised = true;
            DownloadProcessCompleted?.Invoke(this, new DownloadInstallEventArgs(shouldInstall));
            if (closeWindow && !isClosing)
            {
                base.Close();
            }
        }

        /// <summary>
        /// Runs action immediately on the dispatcher's own thread; from any other thread
        /// Dispatcher.Invoke runs it synchronously, blocking the caller until it finishes.
        /// </summary>
        private void RunOnUiThread(Action action)
        {
            if (Dispatcher.CheckAccess())
            {
                action();
                return;
            }

            Dispatcher.Invoke(action);
        }

        private void CloseIfNotClosing()
        {
            if (!isClosing)
            {
                base.Close();
            }
        }
    }
}
