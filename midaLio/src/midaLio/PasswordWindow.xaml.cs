/*
 * Code-behind for a password dialog with a masked PasswordBox and a plain TextBox, only one shown
 * at a time. The toggle copies the text into whichever control becomes visible, and GetPassword
 * reads the visible one. OK closes the dialog unless the data context is a
 * NetworkSelectionViewModel with a blank Ssid.
 */
using System.Windows;
using System.Windows.Controls; 
using System.Windows.Input;  

namespace midaLio
{
    public sealed partial class PasswordWindow : Window
    {
        /// <summary>
        /// False while the masked box is shown; it decides which control GetPassword reads.
        /// </summary>
        bool isPasswordVisible;
        public PasswordWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }
        public string GetPassword()
        {
            if (!isPasswordVisible)
            {
                return passwordBox.Password;
            }
            return passwordTextBox.Text;
        }
        public void SetPassword(string password)
        {
            // Null becomes an empty string. Only the masked box is written, so while the plain box
            // is visible GetPassword still returns the plain box's text.
            passwordBox.Password = password ?? string.Empty;
        }
        private void OnToggleClick(object sender, RoutedEventArgs e)
        {
            isPasswordVisible = !(isPasswordVisible);
            ToggleButton.Content = isPasswordVisible ? StringCipher.Decode("LyVzGQ==") : StringCipher.Decode("IjduFA==");
            if (isPasswordVisible)
            {
                passwordTextBox.Text = passwordBox.Password;
                passwordBox.Visibility = Visibility.Collapsed;
                passwordTextBox.Visibility = Visibility.Visible;
                passwordTextBox.Focus();
                // Puts the caret after the copied text.
                passwordTextBox.CaretIndex = passwordTextBox.Text.Length;
            }
            else
            {
                passwordBox.Password = passwordTextBox.Text;
                passwordTextBox.Visibility = Visibility.Collapsed;
                passwordBox.Visibility = Visibility.Visible;
                passwordBox.Focus();
            }
        }
        private void OnOkClick(object sender, RoutedEventArgs e) // OK handler
        {
            if (DataContext is NetworkSelectionViewModel context && string.IsNullOrWhiteSpace(context.Ssid))
            {
                // Do nothing: user must change / accept SSID
                return;
            }
            // Setting DialogResult closes a window that was opened with ShowDialog.
            this.DialogResult = true;
        }
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Moves keyboard focus to the next element in tab order once the window has loaded.
            MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }
    }
}
