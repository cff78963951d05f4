using System.Windows;

namespace midaLio
{
    /// <summary>
    /// The dialog that moves the Matter configuration to a new processor MAC address.
    /// </summary>
    public sealed partial class ProcMacWindow : Window
    {
        public ProcMacWindow()
        {
            InitializeComponent();
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
