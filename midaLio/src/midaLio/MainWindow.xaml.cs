namespace midaLio
{
	public sealed partial class MainWindow : global::System.Windows.Window
	{
		public MainWindow()
		{
			this.InitializeComponent();
			base.Loaded += new global::System.Windows.RoutedEventHandler(this.OnLoaded);
		}

		private void OnLoaded(object sender, global::System.Windows.RoutedEventArgs e)
		{
			AppUpdater.CheckForUpdatesQuietly();
		}
	}
}
