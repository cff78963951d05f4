using System.Windows;

namespace midaLio
{
    /// <summary>
    /// The dialog that edits a commissioned device's name and Crestron device ID.
    /// </summary>
    public sealed partial class PasscodeDialog : Window
    {
        public PasscodeDialog()
        {
            InitializeComponent();
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
