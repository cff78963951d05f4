/*
 * Code-behind for a file transfer dialog that copies PasswordBox text into its
 * FileTransferDialogViewModel and accepts the dialog on click.
 */
using System.Windows;
using System.Windows.Controls;
using Zenvatix.Apps.ZenvatixCommissioningTool.ViewModels;

namespace Zenvatix.Apps.ZenvatixCommissioningTool.Views
{
    /// <summary>
    /// Interaction logic for FileTransferDialog.xaml
    /// </summary>
    public partial class FileTransferDialog
    {
        public FileTransferDialog()
        {
            InitializeComponent();
        }

        // For old SecureString bindings
        private void PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext != null)
                ((FileTransferDialogViewModel)DataContext).Password = ((PasswordBox)sender).Password;
        }

        private void OnClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to true closes the window and makes ShowDialog return true; it
            // throws if the window was not shown modally.
            DialogResult = true;
        }
    }
}
