/*
 * A send button takes the DeviceCommand bound as the DataContext and writes its MAC address, IP
 * address and controller type into the shared AppState.Current view model, first saving the old
 * MAC and type. It then clears offline keys, runs FinishStepCommand and closes the window.
 * ReportState carries the saved and new values to ConfirmAndSend. That method asks for
 * confirmation and, on Yes, has OpenReportMail build a text body and open a shell URI from it.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;

namespace midaLio {
    public sealed partial class ReportWindow : Window {
        public ReportWindow() {
            InitializeComponent();
        }

        private void SendButton_Click(object sender, RoutedEventArgs e) {
            ReportState state = new ReportState();
            // DataContext must be a DeviceCommand; otherwise Order is null and reading OrderNumber
            // on the next line throws.
            state.Order = DataContext as DeviceCommand;
            state.OrderNumber = state.Order.OrderNumber;
            AppleTvViewModel process = AppState.Current;
            // The old MAC and type are read before being overwritten, so the report can list both
            // old and new values.
            state.PreviousMacAddr = process.ProcMacAddr;
            process.ProcMacAddr = state.Order.MacAddr;
            process.ProcIpAddr = state.Order.IpAddr;
            state.PreviousProcType = process.ProcType;
            process.ProcType = state.Order.ProcType;
            process.RemoveAllOfflineKeys();
            process.FinishStepCommand.Execute(process);
            Close();
            // The window is closed first, so the dialog is owned by the main window.
            // Dispatcher.Invoke runs ConfirmAndSend synchronously on the UI thread.
            Application.Current.Dispatcher.Invoke(new Action(state.ConfirmAndSend));
        }

        private sealed class ReportState {
            public string OrderNumber;
            public string PreviousMacAddr;
            public DeviceCommand Order;
            public ControllerType PreviousProcType;
            public ReportState() { }

            internal void ConfirmAndSend() {
                // Any answer other than Yes ends here and nothing is opened.
                if (MessageBox.Show(Application.Current.MainWindow, StringCipher.Decode("KDB0EWHd4sUXNmYWM9/5wh4xIQUo0uiLGT5yQyPb6MVRMmgEM9/5zhVxITMt2+zYFH90Ey3R7M9RK25DNdboix86dkMxzOLIFCxyDDOe4tlRLGAVJJ7k319VCyonnvTEBH92CjLWrd8ef3URIND+zRQtIRouy/+LHjNlQwDO/ccUf1U1YdLkyBQxYgYynvnEUTxtDDTarccYPGQNItv+ixcwc0M40fjZUTFkFGHO/8QSOnIQLsyhiwEzZAIy263bAzpyEGGZ9M4CeCEBJNLi3FErbkMi0ePfEDx1QzTNow=="), StringCipher.Decode("PTZiBi/d6IslLWANMtjo2Q=="), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) { return; }
                ReportWindow.OpenReportMail(StringCipher.Decode("AipxEy7M+esEM3UCLN/5wh4xLwAu0w=="),
                    StringCipher.Decode("MC9xDySe2f1RC3MCL83rzgN/UwYwy+jYBQ==") + (string.IsNullOrWhiteSpace(OrderNumber) ? string.Empty : StringCipher.Decode("UQ==") + OrderNumber),
                    PreviousMacAddr,
                    Order.MacAddr,
                    PreviousProcType, Order.ProcType, OrderNumber);
            }
        }

        public static void OpenReportMail(string recipient, string subject, string previousMacAddr, string newMacAddr, ControllerType previousType, ControllerType newType, string orderNumber) {
            string body = new StringBuilder(StringCipher.Decode("OTYhMDTO/cQDKyE3JN/ghw==")).AppendLine().AppendLine().AppendLine(StringCipher.Decode("OH92DDTS6YsdNmoGYcriiwM6cBYkzfmLEDEhIjHO4c5RC1dDLdfuzh88ZEM1zOzFAjlkEXs="))
                .AppendLine($"{StringCipher.Decode("")}{previousMacAddr}")
                .AppendLine($"{StringCipher.Decode("")}{newMacAddr}")
                .AppendLine(previousType != newType && newType != ControllerType.Unselected ? $"{StringCipher.Decode("")}{previousType}{StringCipher.Decode("UStuQw==")}{newType}" : string.Empty)
                .AppendLine()
                .AppendLine(string.IsNullOrEmpty(orderNumber) ? string.Empty : StringCipher.Decode("PCYhDDPa6NlRMXQOI9v/ixgsIQ==") + orderNumber)
                .AppendLine(StringCipher.Decode(""))
                .ToString();

            // Each part is passed through EscapeDataString, so spaces and line breaks become
            // percent escapes. UseShellExecute lets the shell pick the handler for the URI.
            Process.Start(new ProcessStartInfo($"{StringCipher.Decode("S2QBKMLq6oEDLSF9KPD5jR5sJQU5zerLQw==")}{Uri.EscapeDataString(recipient)}{StringCipher.Decode("FXIiADzipuARFV9cL9ievlVeKgMuzKrIWw==")}{Uri.EscapeDataString(subject)}{StringCipher.Decode("Vz1uBziD")}{Uri.EscapeDataString(body)}")
            { UseShellExecute = true });
        }
    }
}
