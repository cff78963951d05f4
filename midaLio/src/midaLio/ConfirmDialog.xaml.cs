/*
 * A WPF window whose close button ends the dialog with a true result.
 */
using System.Windows;

namespace midaLio
{
    public sealed partial class ConfirmDialog : Window
    {
        public ConfirmDialog()
        {
            InitializeComponent();
        }

        void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened by ShowDialog, which then returns true.
            DialogResult = true;
        }
    }
}
