using System;
using System.Windows;
using System.Windows.Controls;

namespace midaLio
{
    public sealed partial class ConnectionPromptWindow : System.Windows.Window
    {
        public ConnectionPromptWindow()
        {
            InitializeComponent();
        }

        private void OnPasswordChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            if (base.DataContext != null)
                ((ConnectionPromptModel)base.DataContext).Password = ((System.Windows.Controls.PasswordBox)sender).Password;
        }

        private void OnOkClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            base.DialogResult = true;
        }
    }
}
