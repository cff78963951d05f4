namespace midaLio {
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
  }
