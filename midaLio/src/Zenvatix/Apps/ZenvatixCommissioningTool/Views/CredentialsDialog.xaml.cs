/*
 * Code-behind for a login dialog that pushes each PasswordBox change into its LoginCommandModel
 * and accepts the dialog on click.
 */
using System.Windows;
using System.Windows.Controls;
using midaLio;

namespace Zenvatix.Apps.ZenvatixCommissioningTool.Views
{
    /// <summary>
    /// Interaction logic for CredentialsDialog.xaml
    /// </summary>
    public partial class CredentialsDialog
    {
        public CredentialsDialog()
        {
            InitializeComponent();
        }

        // For old SecureString bindings
        private void PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Text typed before a data context is set is dropped, and any other context type makes
            // the cast throw.
            if (DataContext != null)
                ((LoginCommandModel)DataContext).Password = ((PasswordBox)sender).Password;
        }

        private void OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
		}
	}
}
