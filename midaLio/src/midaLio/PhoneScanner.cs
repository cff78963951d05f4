/*
 * Handles pairing a phone through a ProvisioningServer. The public constructor builds a QR code
 * image for the URL, registers for the server's connected notification and starts a 20-second
 * timer that sets a timeout status if no connection has arrived. The static OnPropertyChanged
 * factory instead builds an instance that carries only a problem message, with no server, timer or
 * commands. Two commands copy the URL or a firewall command line to the clipboard, and Dispose
 * unhooks the timer and handler and disposes the server.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Zenvatix.Matter.Core.Commissioning;
using Zenvatix.Matter.Shared;

namespace midaLio
{
	public sealed class PhoneScanner : ObservableBase, IDisposable
	{
		private readonly ProvisioningServer server;

		private readonly DispatcherTimer timer;

		private string status;

		private bool disposed;

		private readonly string url;

		private readonly ImageSource pairingCode;

		private readonly string problem;

		private readonly ICommand copyUrlCommand;

		private readonly ICommand copyFirewallCommand;

		public string Url
		{
			get
			{
				return this.url;
			}
		}

		public ImageSource PairingCode
		{
			get
			{
				return this.pairingCode;
			}
		}

		public string Problem
		{
			get
			{
				return this.problem;
			}
		}

		public bool IsAvailable
		{
			get
			{
				return this.Problem == null;
			}
		}

		public bool HasProblem
		{
			get
			{
				return this.Problem != null;
			}
		}

		public ICommand CopyUrlCommand
		{
			get
			{
				return this.copyUrlCommand;
			}
		}

		public ICommand CopyFirewallCommandCommand
		{
			get
			{
				return this.copyFirewallCommand;
			}
		}

		public PhoneScanner(ProvisioningServer server, string url)
		{
			this.server = server;
			this.url = url;
			this.pairingCode = QrCodeFactory.CreateImage(url);
			this.status = StringCipher.Decode("");
			this.copyUrlCommand = new RelayCommand(new Action<object>(this.CopyUrl), null);
			this.copyFirewallCommand = new RelayCommand(new Action<object>(this.CopyFirewallCommand), null);
			this.server.AddConnected(new EventHandler(this.OnConnected));
			this.timer = new DispatcherTimer
			{
				Interval = TimeSpan.FromSeconds(20.0)
			};
			// The handler stops the timer on its first tick, so the timeout fires at most once.
			this.timer.Tick += this.OnTimeout;
			this.timer.Start();
		}

		/// <summary>
		/// Server, timer, QR image, URL and both commands stay null here, and Status starts as the
		/// problem text.
		/// </summary>
		private PhoneScanner(string problem)
		{
			this.problem = problem;
			this.status = problem;
		}

		public static PhoneScanner OnPropertyChanged(string problem)
		{
			return new PhoneScanner(problem);
		}

		public string Status
		{
			get
			{
				return this.status;
			}
			private set
			{
				// Change notification is raised only when the text actually changes under ordinal
				// comparison.
				if (string.Equals(this.status, value, StringComparison.Ordinal))
				{
					return;
				}
				this.status = value;
				base.OnPropertyChanged(StringCipher.Decode("IitgFzTN"));
			}
		}

		public string FirewallCommand
		{
			get
			{
				return StringCipher.Decode("") + Environment.ProcessPath + StringCipher.Decode("");
			}
		}

		private void OnConnected(object sender, EventArgs e)
		{
			// Stopping here keeps a later tick from replacing the connected status.
			this.timer.Stop();
			this.Status = StringCipher.Decode("");
		}

		private void OnTimeout(object sender, EventArgs e)
		{
			this.timer.Stop();
			// The status changes only if the server still reports no connection when the tick
			// fires.
			if (!this.server.IsConnected())
			{
				this.Status = StringCipher.Decode("KDB0EWHO5cQfOiELIM2txR4rIQAu0OPOEitkB2HH6N9f");
			}
		}

		private static void CopyToClipboard(string text)
		{
			// Failures from the clipboard or the toast are caught and logged as a warning, not
			// rethrown.
			try
			{
				Clipboard.SetText(text);
				ToastNotifier.ShowSuccess(StringCipher.Decode("MjBxCiTard8ef3ULJJ7uxxgvYwwgzOk="), null);
			}
			catch (Exception ex)
			{
				Logger.Warning(StringCipher.Decode(""), StringCipher.Decode(""), StringCipher.Decode("") + ex.Message, Array.Empty<object>());
			}
		}

		public void Dispose()
		{
			// The flag makes repeated calls do nothing.
			if (this.disposed)
			{
				return;
			}
			this.disposed = true;
			// A problem-only instance has no server or timer, so there is nothing more to release.
			if (this.server == null)
			{
				return;
			}
			this.timer.Stop();
			this.timer.Tick -= this.OnTimeout;
			this.server.RemoveConnected(new EventHandler(this.OnConnected));
			// The scanner disposes the server along with itself, so the server cannot be reused
			// afterwards.
			this.server.Dispose();
		}

		private void CopyUrl(object parameter)
		{
			PhoneScanner.CopyToClipboard(this.Url);
		}

		private void CopyFirewallCommand(object parameter)
		{
			PhoneScanner.CopyToClipboard(this.FirewallCommand);
		}
	}
}
