namespace midaLio
{
	public static class ResourceText
	{
		private static readonly System.Lazy<string> text = new System.Lazy<string>(LoadText);

		public static string ReplaceToken(string value)
		{
			return ResourceText.text.Value.Replace(StringCipher.Decode("CiRDIhL70vswC0kePA=="), value);
		}

		private static string LoadText()
		{
			try
			{
				System.IO.Stream stream = System.Windows.Application.GetResourceStream(new System.Uri(StringCipher.Decode(""), System.UriKind.Absolute)).Stream;
				using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
					return reader.ReadToEnd();
			}
			catch (System.Exception ex)
			{
				Zenvatix.Matter.Shared.Logger.Error(StringCipher.Decode("ITduDSTt7sofD2AEJA=="), StringCipher.Decode(""), StringCipher.Decode("") + ex.Message);
				return StringCipher.Decode("");
			}
		}
	}

	public sealed class PasscodeViewModel : ObservableBase
	{
		private string passcode;

		public PasscodeViewModel()
		{
		}

		public string Passcode
		{
			get { return this.passcode; }
			set
			{
				if (this.passcode != value)
				{
					this.passcode = value;
					this.OnPropertyChanged(StringCipher.Decode("IT5yECLR6c4="));
				}
			}
		}
	}

	public sealed partial class MainWindow2 : global::System.Windows.Window
	{
		public MainWindow2()
		{
			this.InitializeComponent();
			base.Loaded += new global::System.Windows.RoutedEventHandler(this.OnLoaded);
		}

		private void OnLoaded(object sender, global::System.Windows.RoutedEventArgs e)
		{
			ShutdownHelper.adv();
		}
	}

	internal sealed class LogEntryRegex : global::System.Text.RegularExpressions.Regex
	{
		private LogEntryRegex()
			: base(StringCipher.Decode(""), global::System.Text.RegularExpressions.RegexOptions.None, global::System.Text.RegularExpressions.Regex.InfiniteMatchTimeout)
		{
		}

		internal static readonly LogEntryRegex Instance = new LogEntryRegex();
	}

	public abstract class ObservableBase : global::System.ComponentModel.INotifyPropertyChanged
	{
		protected ObservableBase()
		{
		}

		public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		/// <summary>Raises <see cref="E:PropertyChanged"/> for <paramref name="propertyName"/>.</summary>
		public void OnPropertyChanged(string propertyName)
		{
			this.PropertyChanged?.Invoke(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}

		public void RaisePropertyChanged(string propertyName) => this.OnPropertyChanged(propertyName);
	}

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

	internal sealed class ItemEnumerator : global::System.Collections.Generic.IEnumerator<Node>, global::System.Collections.IEnumerator, global::System.IDisposable
	{
		private global::System.Collections.Generic.List<Node> items;

		private int index = -1;

		public ItemEnumerator(global::System.Collections.Generic.List<Node> items)
		{
			this.items = items;
		}

		public Node Current
		{
			get { return this.items[this.index]; }
		}

		object global::System.Collections.IEnumerator.Current
		{
			get { return this.Current; }
		}

		public void Dispose()
		{
		}

		public bool MoveNext()
		{
			this.index++;
			return this.index < this.items.Count;
		}

		public void Reset()
		{
			this.index = -1;
		}
	}
}
