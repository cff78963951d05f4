/*
 * Backs a pairing view. The public constructor builds a QR image from the URL, passes
 * OnSessionActivity to the session's f, and starts a 20-second timer. Session activity stops the
 * timer and sets one status; a tick sets another unless abt returns true. The static
 * RaisePropertyChanged factory makes a problem-only instance with no session, timer or commands.
 * The copy commands put the URL or a firewall command line on the clipboard. Dispose hands the
 * handler to R, detaches the timer and disposes the session once.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Zenvatix.Matter.Shared;
using midaLio;

public sealed class PairingViewModel : ObservableBase, IDisposable {
  private readonly V0 pairingSession;
  private readonly DispatcherTimer statusTimer;
  private string status;
  private bool disposed;
  private readonly string url;
  private readonly ImageSource pairingCode;
  private readonly string problem;
  private readonly ICommand copyUrlCommand;
  private readonly ICommand copyFirewallCommandCommand;

  public PairingViewModel(V0 session, string url) {
    this.pairingSession = session;
    this.url = url;
    this.pairingCode = QrCodeImage.CreateQrCode(url);
    this.status = StringDecoder.Decode("/YJ9LhOnp6DMjGZ6A6a18oqTfDUUrCIADA==");
    this.copyUrlCommand = new RelayCommand(new Action<object>(CopyUrl), null);
    this.copyFirewallCommandCommand = new RelayCommand(new Action<object>(CopyFirewallCommand), null);
    this.pairingSession.f(new EventHandler(OnSessionActivity));
    // The tick handler stops the timer, so the timeout status is set at most once.
    this.statusTimer = new DispatcherTimer() {
      Interval = TimeSpan.FromSeconds(20.0)
    };
    this.statusTimer.Tick += new EventHandler(this.OnStatusTimerTick);
    this.statusTimer.Start();
  }

  /// <summary>
  /// Only problem and status are set here, leaving Url, PairingCode, the commands, the session and
  /// the timer null. That is why Dispose returns early when there is no session.
  /// </summary>
  private PairingViewModel(string problem) {
    this.problem = problem;
    this.status = problem;
  }

  public string Url => this.url;

  public ImageSource PairingCode => this.pairingCode;

  public string Problem => this.problem;

  public bool IsAvailable => Problem == null;

  public bool HasProblem => Problem != null;

  public ICommand CopyUrlCommand => this.copyUrlCommand;

  public ICommand CopyFirewallCommandCommand => this.copyFirewallCommandCommand;

  /// <summary>
  /// The new modifier hides the base RaisePropertyChanged inside this class, so the Status setter
  /// has to call base.RaisePropertyChanged to notify.
  /// </summary>
  public static new PairingViewModel RaisePropertyChanged(string problem) => new PairingViewModel(problem);

  public string Status {
    get => this.status;
    private set {
      if (this.status == value) {
        return;
      }
      this.status = value;
      base.RaisePropertyChanged(StringDecoder.Decode("UZhLMQi476PgvFYtL7G9ocmhKw=="));
    }
  }

  /// <summary>
  /// Places the running executable's path between two fixed strings. A null ProcessPath
  /// concatenates as empty.
  /// </summary>
  public string FirewallCommand =>
    StringDecoder.Decode("oA14KBupgi3uzy6l4LuPh9aL7SevXV8ZzM8m") +
    Environment.ProcessPath +
    StringDecoder.Decode("oA1lX/4otz3VjH+lrrW2vMTM7Q==");

  /// <summary>
  /// Stopping the timer first keeps a later tick from overwriting this status.
  /// </summary>
  private void OnSessionActivity(object sender, EventArgs e) {
    this.statusTimer.Stop();
    this.Status = StringDecoder.Decode(
      "+ot7NB/po+/EjXE5DqykroqzfDUOpqfyy5N8ehvppOXcinc/Xbrg0fjDdzUerO4=");
  }

  private void OnStatusTimerTick(object sender, EventArgs e) {
    this.statusTimer.Stop();
    // When abt returns true, the status is left unchanged.
    if (this.pairingSession.abt()) {
      return;
    }
    this.Status = StringDecoder.Decode("b8wsXFe3gPNhZzQnNjI9GEs4DmxcKO8PU08iCHQ=");
  }

  /// <summary>
  /// Clipboard.SetText can throw when the clipboard is unavailable. The failure is logged as a
  /// warning with the exception message and not rethrown, so the copy commands do not throw to the
  /// view.
  /// </summary>
  private static void CopyToClipboard(string text) {
    try {
      Clipboard.SetText(text);
      ToastNotifier.ShowSuccess(StringDecoder.Decode("bMEcWnrhiOJwf2cWGyOvXj0pRV9GIA09qmt9lA=="), null);
    } catch (Exception ex) {
      Logger.Warning(
        StringDecoder.Decode("bMEIX1ugpMlfeW56Gw=="),
        StringDecoder.Decode("Wo4sTCSmt/BdYmcMEg=="),
        StringDecoder.Decode(
          "6YxhNh7pru/ew2MoE72loN6MNC4SrODjxopkOBWosuSQww==") +
        ex.Message);
    }
  }

  /// <summary>
  /// The flag makes repeat calls do nothing. A problem instance stops after setting it because it
  /// has no session or timer.
  /// </summary>
  public void Dispose() {
    if (this.disposed) {
      return;
    }
    this.disposed = true;
    if (this.pairingSession == null) {
      return;
    }
    this.statusTimer.Stop();
    this.statusTimer.Tick -= new EventHandler(this.OnStatusTimerTick);
    this.pairingSession.R(new EventHandler(this.OnSessionActivity));
    this.pairingSession.Dispose();
  }

  private void CopyUrl(object parameter) => CopyToClipboard(Url);

  private void CopyFirewallCommand(object parameter) => CopyToClipboard(FirewallCommand);
}
