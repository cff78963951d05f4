/*
 * Turns QR codes read by the camera into pairing requests and shows their progress. A camera
 * payload is reduced to a key made from its discriminator and passcode, which blocks repeat
 * submissions, and then goes into the discovery queue with a per-request StatusReporter. That
 * reporter pushes status text back on the UI dispatcher. Successful results from the queue add
 * entries to the commissioned list. Tab 0 runs the camera and any other tab stops it, while the
 * phone scanner is created lazily and kept.
 */
namespace midaLio {
  public sealed class CommissioningViewModel:ObservableBase,System.IDisposable {
    private readonly PairingRequestQueue discovery;
    private readonly System.Func<PhoneScanner> phoneScannerFactory;
    private QrCameraScanner cameraScan;
    private PhoneScanner phoneScan;
    private int selectedTab;
    private bool disposed;
    /// <summary>
    /// Keys of requests in flight or already paired; a key leaves only when enqueueing is refused
    /// or its reporter sees Failed, so a code that succeeded stays blocked.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> pendingPayloads=new System.Collections.Generic.HashSet<string>();
    private string status=midaLio.StringCipher.Decode("PzB1CyjQ6osCPGANL9vpiwg6dU0=");
    private readonly System.Collections.ObjectModel.ObservableCollection<CommissionedItem> commissioned=new System.Collections.ObjectModel.ObservableCollection<CommissionedItem>();
    public CommissioningViewModel(PairingRequestQueue discovery,System.Func<PhoneScanner>phoneScannerFactory,int selectedTab=0) {
      this.discovery=discovery;
      this.phoneScannerFactory=phoneScannerFactory;
      this.selectedTab=selectedTab;
      this.discovery.SubscribeResult(new System.EventHandler<OperationResult>(this.OnDeviceAdded));
      }
    public System.Collections.ObjectModel.ObservableCollection<CommissionedItem>Commissioned=>this.commissioned;
    public QrCameraScanner CameraScan {get=>cameraScan;private set {
      cameraScan=value;
      base.OnPropertyChanged(midaLio.StringCipher.Decode(""));
      }}
    public PhoneScanner PhoneScan {get=>phoneScan;private set {
      phoneScan=value;
      base.OnPropertyChanged(midaLio.StringCipher.Decode("ITduDSTt7sof"));
      }}
    public string Status {get=>this.status;private set {
      if (this.status==value)
      return;
      this.status=value;
      base.OnPropertyChanged(midaLio.StringCipher.Decode("IitgFzTN"));
      }}
    public int SelectedTab {get=>this.selectedTab;set {
      if (this.selectedTab==value)
      return;
      this.selectedTab=value;
      base.OnPropertyChanged(midaLio.StringCipher.Decode(""));
      // The returned task is not awaited, so the setter returns before the camera has started.
      this.ApplySelectedTabAsync();
      }}
    public async System.Threading.Tasks.Task InitializeAsync() {
      // Unlike ApplySelectedTabAsync, any nonzero tab here creates the phone scanner, not only tab
      // 1.
      if (this.selectedTab==0)
      await this.StartCameraScanAsync();
      else if (this.PhoneScan==null)
      this.PhoneScan=this.phoneScannerFactory();
      }
    private async System.Threading.Tasks.Task ApplySelectedTabAsync() {
      if (this.selectedTab==0)
      await this.StartCameraScanAsync();
      else {
        this.StopCameraScan();
        if (this.selectedTab==1&&this.PhoneScan==null)
        this.PhoneScan=this.phoneScannerFactory();
        }
      }
    private async System.Threading.Tasks.Task StartCameraScanAsync() {
      // Starting again while a scanner exists does nothing. The handler is attached and CameraScan
      // is set before capture begins, so OnPayloadReady can already find the scanner.
      if (this.CameraScan==null) {
        var scanner=new midaLio.QrCameraScanner();
        scanner.AddPayloadReadyHandler(new System.EventHandler(this.OnPayloadReady));
        this.CameraScan=scanner;
        await scanner.StartCaptureAsync();
        }
      }
    private void StopCameraScan() {
      if (this.CameraScan==null)
      return;
      // A new delegate for the same instance and method compares equal, so this detaches the
      // handler added in StartCameraScanAsync.
      this.CameraScan.RemovePayloadReadyHandler(new System.EventHandler(this.OnPayloadReady));
      this.CameraScan.Dispose();
      this.CameraScan=null;
      }
    private void OnPayloadReady(object sender,System.EventArgs e) {
      // If the camera was stopped before the event arrives, CameraScan is null and the event is
      // ignored.
      var scanner=this.CameraScan;
      var payload=scanner?.Payload;
      if (payload==null)
      return;
      var payloadKey=CommissioningViewModel.GetPayloadKey(payload);
      if (!this.pendingPayloads.Add(payloadKey))
      this.Status=midaLio.StringCipher.Decode("");
      else if (!this.discovery.TryEnqueue(payload,new CommissioningViewModel.StatusReporter(this,payloadKey))) {
        this.pendingPayloads.Remove(payloadKey);
        this.Status=midaLio.StringCipher.Decode("");
        }
      // Runs for both the duplicate and the enqueue paths, so the scanner is ready for the next
      // code either way.
      scanner.ResetState();
      }
    private static string GetPayloadKey(Zenvatix.Matter.Core.Utilities.Onboarding.QrCodePayload payload) {
      // Two scans with the same discriminator and passcode give the same key, however else their
      // payloads differ.
      return payload.Discriminator.ToString(midaLio.StringCipher.Decode("KWw="))+midaLio.StringCipher.Decode("Sw==")+payload.PasscodeString;
      }
    private void OnDeviceAdded(object sender,OperationResult args) {
      if (!args.IsSuccess())
      return;
      // The list is changed only on the dispatcher. With no current Application the update is
      // silently dropped.
      System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => {
        // Index 0 keeps the newest device first.
        this.Commissioned.Insert(0,new CommissionedItem(args.GetDetail()));
        this.OnPropertyChanged(midaLio.StringCipher.Decode("OT5yIC7T4MICLGgML9vp"));
        });
      }
    public bool HasCommissioned=>this.Commissioned.Count>0;
    public void Dispose() {
      // The flag makes repeated calls harmless. It is set only after cleanup and logging finish.
      if (this.disposed)
      return;
      this.discovery.UnsubscribeResult(new System.EventHandler<OperationResult>(this.OnDeviceAdded));
      this.StopCameraScan();
      Zenvatix.Matter.Shared.Logger.Info(midaLio.StringCipher.Decode(""),midaLio.StringCipher.Decode("NTZyEy7N6A=="),midaLio.StringCipher.Decode(""),System.Array.Empty<object>());
      this.disposed=true;
      }
    /// <summary>
    /// One instance per enqueued payload, so a failure releases only its own key.
    /// </summary>
    private sealed class StatusReporter:IDeviceStatusListener {
      private readonly CommissioningViewModel owner;
      private readonly string payloadKey;
      public StatusReporter(CommissioningViewModel owner,string payloadKey) {
        this.owner=owner;
        this.payloadKey=payloadKey;
        }
      public void OnStatusChanged(DeviceStatus result,string text,string detail=null) {
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => {
          this.owner.Status=text;
          // Removing the key lets the same code be scanned and tried again.
          if (result==DeviceStatus.Failed)
          this.owner.pendingPayloads.Remove(this.payloadKey);
          });
        }
      }
    }
  public sealed record CommissionedItem(string Name);
  }
