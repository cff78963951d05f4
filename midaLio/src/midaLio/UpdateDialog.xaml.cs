/*
 * Acts as NetSparkle's checking-for-updates window: the interface's Show and Close map onto the
 * WPF window's own methods, and every close raises UpdatesUIClosing.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace midaLio
{
    /// <summary>
    /// Interaction logic for UpdateDialog.xaml
    /// </summary>
    public sealed partial class UpdateDialog : Window, NetSparkleUpdater.Interfaces.ICheckingForUpdates
    {
        public UpdateDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fired when user quits the update UI
        /// </summary>
        public event EventHandler UpdatesUIClosing;


        #region Events

        /// <summary>
        /// UpdatesUIClosing fires before the base handler raises Closing, so it is raised even when
        /// a Closing handler then cancels the close.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            UpdatesUIClosing?.Invoke(this, System.EventArgs.Empty);
            base.OnClosing(e);
        }

        #endregion Events

        #region INTERFACE IMPLIMENTATION

        /// <summary>
        /// Forwards to Window.Show, which opens the window without blocking the caller.
        /// </summary>
        void NetSparkleUpdater.Interfaces.ICheckingForUpdates.Show()
        {
            this.Show();
        }

        /// <summary>
        /// Goes through Window.Close, so OnClosing runs and UpdatesUIClosing is raised.
        /// </summary>
        void NetSparkleUpdater.Interfaces.ICheckingForUpdates.Close()
        {
            this.Close();
        }

        #endregion INTERFACE IMPLIMENTATION
    }

}
