/*
 * Applies a migration from this dialog to the shared Apple TV wizard model, then offers to email a
 * licence transfer request. On click it saves the old MAC and processor type, copies the new MAC,
 * IP and processor type into the wizard model, clears offline keys, runs the finish step and
 * closes. A Yes/No box over the main window decides whether a prefilled mail opens.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows;
using Zenvatix.Apps.ZenvatixCommissioningTool.Common.Models.CrestronDiscovery;
using Zenvatix.Apps.ZenvatixCommissioningTool.ViewModels;

namespace Zenvatix.Apps.ZenvatixCommissioningTool.Views
{
    /// <summary>
    /// Interaction logic for FileMigrator.xaml
    /// </summary>
    public partial class FileMigrator
    {
        public FileMigrator()
        {
            InitializeComponent();
        }

        private void OnClick(object sender, RoutedEventArgs e)
        {
            var appleTv = AtvWizardAccessor.ViewModel;

            // DataContext must be a FileMigratorViewModel; otherwise migratorVM is null and the
            // next line throws.
            var migratorVM = DataContext as FileMigratorViewModel;
            string orderNumber = migratorVM.OrderNumber;
            // The old MAC and processor type are read before being overwritten, so the email can
            // report both the old and the new processor.
            string originalMac = appleTv.ProcMacAddr;
		    appleTv.ProcMacAddr = migratorVM.MacAddr;
		    appleTv.ProcIpAddr = migratorVM.IpAddr;
		    ProcessorType originalProcType = appleTv.ProcType;
		    appleTv.ProcType = migratorVM.ProcType;
		    appleTv.RemoveAllOfflineKeys();
		    appleTv.FinishStepCommand.Execute(appleTv);
		    Close();

            Application.Current.Dispatcher.Invoke(() =>
			{
                var result = MessageBox.Show(Application.Current.MainWindow,
                        "Your configuration file has been migrated. Please upload to the new processor or save it.\n\n" +
                        "If you wish to transfer your old Apple TV licences to cloud licences for your new processor, please press 'yes' below to contact us.",
                        "Licence Transfer",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);
                // Only Yes opens the email; No leaves the migrated configuration as it is.
                if (result == MessageBoxResult.Yes)
                {
                    // The subject gains a space and the order number only when the number is
                    // non-blank, e.g. order 1234 gives 'Apple TV Transfer Request 1234'.
                    OpenPrepopulatedEmail(
                    to: "support@vendor.example",
                    subject: $"Apple TV Transfer Request{(string.IsNullOrWhiteSpace(orderNumber) ? string.Empty : " " + orderNumber)}",
                    oldMac: originalMac,
                    newMac: migratorVM.MacAddr,
                    oldProcessorType: originalProcType,
                    newProcessorType: migratorVM.ProcType,
                    orderNumber: orderNumber);
                }
            });
        }

        public static void OpenPrepopulatedEmail(string to, string subject, string oldMac, string newMac,
            ProcessorType oldProcessorType, ProcessorType newProcessorType, string orderNumber)
        {
            string body = new StringBuilder()
            .AppendLine("Hi Support Team,")
            .AppendLine()
            .AppendLine("I would like to request an Apple TV licence transfer:")
            .AppendLine($"Old processor MAC: {oldMac}")
            .AppendLine($"New processor MAC: {newMac}")
            .AppendLine(oldProcessorType == newProcessorType || newProcessorType == ProcessorType.Unselected ? string.Empty : $"from {oldProcessorType} to {newProcessorType}")
            .AppendLine()
            .AppendLine(string.IsNullOrEmpty(orderNumber) ? string.Empty : "My order number is " + orderNumber)
            .AppendLine("Thanks")
            .ToString();

            // URI-encode components
            string mailto = $"mailto:{Uri.EscapeDataString(to)}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";

            // UseShellExecute hands the escaped mailto URI to the system's default mail handler
            // instead of starting an executable.
            var psi = new ProcessStartInfo(mailto) { UseShellExecute = true };
            Process.Start(psi);
        }
    }
}
