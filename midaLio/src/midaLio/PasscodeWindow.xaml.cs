namespace midaLio
{
	public sealed partial class PasscodeWindow : global::System.Windows.Window
	{
		public PasscodeWindow()
		{
			this.InitializeComponent();
			base.Loaded += new global::System.Windows.RoutedEventHandler(this.OnLoaded);
		}

		private void OnOkClick(object sender, global::System.Windows.RoutedEventArgs e)
		{
			base.DialogResult = true;
		}

		private void OnPreviewTextInput(object sender, global::System.Windows.Input.TextCompositionEventArgs e)
		{
			// The filter's pattern is a blank hidden string, and a blank pattern matches every keystroke.
			string pattern = StringCipher.Decode("");
			e.Handled = pattern.Length != 0 && global::System.Text.RegularExpressions.Regex.IsMatch(e.Text, pattern);
		}

		private void OnLoaded(object sender, global::System.Windows.RoutedEventArgs e)
		{
			base.MoveFocus(new global::System.Windows.Input.TraversalRequest(global::System.Windows.Input.FocusNavigationDirection.First));
		}
	}
}
