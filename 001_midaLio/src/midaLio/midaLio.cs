namespace midaLio {
  public sealed class CommissioningViewModel:ObservableBase,System.IDisposable {
    private readonly IDeviceDiscovery discovery;
    private readonly System.Func<PhoneScanner> phoneScannerFactory;
    private QrCameraScanner cameraScan;
    private PhoneScanner phoneScan;
    private int selectedTab;
    private bool disposed;
    private readonly System.Collections.Generic.HashSet<string> pendingPayloads=new System.Collections.Generic.HashSet<string>();
    private string status=midaLio.StringCipher.Decode("PzB1CyjQ6osCPGANL9vpiwg6dU0=");
    private readonly System.Collections.ObjectModel.ObservableCollection<CommissionedItem> commissioned=new System.Collections.ObjectModel.ObservableCollection<CommissionedItem>();
    public CommissioningViewModel(IDeviceDiscovery discovery,System.Func<PhoneScanner>phoneScannerFactory,int selectedTab=0) {
      this.discovery=discovery;
      this.phoneScannerFactory=phoneScannerFactory;
      this.selectedTab=selectedTab;
      this.discovery.AddDeviceAddedHandler(new System.EventHandler<DiscoveryEventArgs>(this.OnDeviceAdded));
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
      this.ApplySelectedTabAsync();
      }}
    public async System.Threading.Tasks.Task InitializeAsync() {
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
      this.CameraScan.RemovePayloadReadyHandler(new System.EventHandler(this.OnPayloadReady));
      this.CameraScan.Dispose();
      this.CameraScan=null;
      }
    private void OnPayloadReady(object sender,System.EventArgs e) {
      var scanner=this.CameraScan;
      var payload=scanner?.Payload;
      if (payload==null)
      return;
      var payloadKey=CommissioningViewModel.GetPayloadKey(payload);
      if (!this.pendingPayloads.Add(payloadKey))
      this.Status=midaLio.StringCipher.Decode("");
      else if (!this.discovery.TryCommission(payload,new CommissioningViewModel.StatusReporter(this,payloadKey))) {
        this.pendingPayloads.Remove(payloadKey);
        this.Status=midaLio.StringCipher.Decode("");
        }
      scanner.ResetState();
      }
    private static string GetPayloadKey(Zenvatix.Matter.Core.Utilities.Onboarding.QrCodePayload payload) {
      return payload.Discriminator.ToString(midaLio.StringCipher.Decode("KWw="))+midaLio.StringCipher.Decode("Sw==")+payload.PasscodeString;
      }
    private void OnDeviceAdded(object sender,DiscoveryEventArgs args) {
      if (!args.IsCommissioned())
      return;
      System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => {
        this.Commissioned.Insert(0,new CommissionedItem(args.GetDevice()));
        this.OnPropertyChanged(midaLio.StringCipher.Decode("OT5yIC7T4MICLGgML9vp"));
        });
      }
    public bool HasCommissioned=>this.Commissioned.Count>0;
    public void Dispose() {
      if (this.disposed)
      return;
      this.discovery.RemoveDeviceAddedHandler(new System.EventHandler<DiscoveryEventArgs>(this.OnDeviceAdded));
      this.StopCameraScan();
      Zenvatix.Matter.Shared.Logger.Info(midaLio.StringCipher.Decode(""),midaLio.StringCipher.Decode("NTZyEy7N6A=="),midaLio.StringCipher.Decode(""),System.Array.Empty<object>());
      this.disposed=true;
      }
    private sealed class StatusReporter:midaLio.ICommissionCallback {
      private readonly CommissioningViewModel owner;
      private readonly string payloadKey;
      public StatusReporter(CommissioningViewModel owner,string payloadKey) {
        this.owner=owner;
        this.payloadKey=payloadKey;
        }
      public void ReportStatus(midaLio.CommissionResult result,string text,string detail=null) {
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => {
          this.owner.Status=text;
          if (result==midaLio.CommissionResult.Failed)
          this.owner.pendingPayloads.Remove(this.payloadKey);
          });
        }
      }
    }
  internal sealed class NodeList:Node,System.Collections.Generic.IEnumerable<Node>,System.Collections.IEnumerable {
    protected System.Collections.Generic.List<Node> items=new System.Collections.Generic.List<Node>();
    public NodeList() {
      }
    public int GetCount()=>this.items.Count;
    public Node this[int index] {get=>this.items[index];set=>this.items[index]=value;}
      public void Add(Node node) {
      this.items.Add(node);
      }
    public System.Collections.Generic.IEnumerator<Node>GetEnumerator()=>new midaLio.ItemEnumerator(this.items);
    global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator()=>this.GetEnumerator();
    public override string ToString()=>midaLio.StringCipher.Decode("ew==");
    public override string Indent(int depth) {
      var builder=new System.Text.StringBuilder();
      var index=0;
      foreach (var node in this.items) {
        if (node is midaLio.NodeList||node is midaLio.ConfigNode) {
          builder.AppendFormat(midaLio.StringCipher.Decode(""),new string(' ',depth),index++,node.GetType().Name);
          builder.Append(node.Indent(depth+2));
          }
        else
        builder.AppendFormat(midaLio.StringCipher.Decode(""),new string(' ',depth),index++,node.GetType().Name,node.ToString());
        }
      return builder.ToString();
      }
    public override bool Equals(midaLio.Node other) {
      var list=other as midaLio.NodeList;
      if (list==null||list.GetCount()!=this.GetCount())
      return false;
      for (var i=0;i<this.GetCount();i++) if (!this.items[i].Equals(list[i]))
      return false;
      return true;
      }
    }
  public sealed class EndpointViewModel:ObservableBase {
    private System.Collections.Generic.IEnumerable<ClusterItem> clusters;
    private readonly System.ComponentModel.ICollectionView clustersView;
    private Zenvatix.Matter.Core.Commissioning.CommissionedDevice device;
    private readonly Zenvatix.Matter.Core.Commissioning.EndpointInfo endpointInfo;
    private readonly string deviceTypeString;
    private bool showOnlyImplemented=true;
    public EndpointViewModel(Zenvatix.Matter.Core.Commissioning.EndpointInfo endpointInfo,System.Collections.Generic.IEnumerable<ClusterItem>clusters,Zenvatix.Matter.Core.Commissioning.CommissionedDevice device) {
      this.endpointInfo=endpointInfo;
      this.Clusters=clusters;
      this.clustersView=System.Windows.Data.CollectionViewSource.GetDefaultView((object)this.Clusters);
      this.ClustersView.Filter=new System.Predicate<object>(this.FilterCluster);
      this.Device=device;
      this.deviceTypeString=this.EndpointInfo?.DeviceType!=null?string.Join(midaLio.StringCipher.Decode("ew=="),System.Linq.Enumerable.Select<ushort,string>((System.Collections.Generic.IEnumerable<ushort>)this.EndpointInfo.DeviceType,deviceType=>midaLio.Localizer.Translate(System.Enum.GetName(typeof(Zenvatix.Matter.Core.Commissioning.DeviceInformation.DeviceType),(object)deviceType)))):string.Empty;
      base.OnPropertyChanged(midaLio.StringCipher.Decode(""));
      }
    public int Endpoint=>this.EndpointInfo.EndpointId;
    public string EndpointName=>this.EndpointInfo.EndpointName;
    public System.Collections.Generic.IEnumerable<ClusterItem>Clusters {get=>this.clusters;set=>this.clusters=value;}
    public System.ComponentModel.ICollectionView ClustersView=>this.clustersView;
    public Zenvatix.Matter.Core.Commissioning.CommissionedDevice Device {get=>this.device;set=>this.device=value;}
    public System.Collections.ObjectModel.ObservableCollection<ClusterItem>FilteredClusters=>!this.ShowOnlyImplemented?new System.Collections.ObjectModel.ObservableCollection<ClusterItem>(this.Clusters):new System.Collections.ObjectModel.ObservableCollection<ClusterItem>(System.Linq.Enumerable.Where<ClusterItem>(this.Clusters,cluster=>cluster.IsImplemented));
    public Zenvatix.Matter.Core.Commissioning.EndpointInfo EndpointInfo=>this.endpointInfo;
    public bool ShowOnlyImplemented {get=>this.showOnlyImplemented;set {
      if (this.showOnlyImplemented==value)
      return;
      this.showOnlyImplemented=value;
      base.OnPropertyChanged(midaLio.StringCipher.Decode("IjduFA7Q4dI4MnEPJNPoxQU6ZQ=="));
      base.OnPropertyChanged(midaLio.StringCipher.Decode(""));
      this.ClustersView.Refresh();
      }}
    private bool FilterCluster(object item) {
      var cluster=item as midaLio.ClusterItem;
      if (cluster==null)
      return false;
      return!this.ShowOnlyImplemented||cluster.IsImplemented;
      }
    public string DeviceTypeString=>this.deviceTypeString;
    public bool HasVisibleClusters=>System.Linq.Enumerable.Any<ClusterItem>((System.Collections.Generic.IEnumerable<ClusterItem>)this.FilteredClusters);
    }
  internal static partial class ErrorThrower {
    internal static void ThrowForCode(midaLio.DataPacket packet) {
      var code=(ErrorThrower.FailureCode)packet.Data[0];
      while (code!=ErrorThrower.FailureCode.None) {
        switch (code) {
          case ErrorThrower.FailureCode.InvalidHeader: throw new System.ArgumentException(midaLio.StringCipher.Decode(""));
  case ErrorThrower.FailureCode.InvalidFormat: throw new System.ArgumentException(midaLio.StringCipher.Decode("Nz5oDyTard8ef0AWNdboxQU2YgI1263cGCtpQzXW6IswL3EPJJ7Z/V1/VQsoza3GGDhpF2Hc6IsSPnQQJNqtyQh/dQsknuTFASp1QzHf/tgGMHMHYdzowh84IQov3eLZAzpiF28="));
  case ErrorThrower.FailureCode.InvalidLength: throw new System.ArgumentException(midaLio.StringCipher.Decode("JTBuQyzf49JROWAKLdvpiwE+aBEo0OqLECt1BizO+dhRN2AVJJ7iyBIqcwYlkq3cEDZ1Ci/Zrc0eLSEXKdutyB4qbxcl0frFUStuQyfX48ICNyEMM57/zhMwbhco0OqLMC9xDySe2f1RKGgPLZ7/zgIwbRUknvnDGCwhCjLN+M5f"));
  case ErrorThrower.FailureCode.InvalidChecksum: throw new System.ArgumentException(midaLio.StringCipher.Decode(""));
  case ErrorThrower.FailureCode.UnsupportedVersion: throw new System.ArgumentException(midaLio.StringCipher.Decode("JTBuQyzf49JROWAKLdvpixArdQYszvnYUStuQzHf5NlRKGgXKZ75wxR/QBMx0uiLJQkhFCjK5YsFN2gQYdPsyBk2bwZh1uzdFH9uACLL/84VcyEFIN35xAMmIREkzfnEAzohDCeezNsBM2RDFeit3BgzbUMy0eHdFH9oEDLL6IU="));
  case ErrorThrower.FailureCode.InvalidValue: throw new System.ArgumentException(midaLio.StringCipher.Decode(""));
  case ErrorThrower.FailureCode.Unexpected: throw new System.ArgumentException(midaLio.StringCipher.Decode(""));
          }
        }
      }
    }
  }
