/*
 * Presents one list row for either a discovered device or a commissioned entry, and each
 * constructor fills exactly one of the two sources. Almost every property branches on which source
 * is present. A commissioned row subscribes to the entry's PropertyChanged and re-raises
 * notifications for the row properties derived from it, so Dispose must be called to detach. Name
 * and Detail are assembled from device type codes, looked up by enum name and translated.
 */
using midaLio;
using System.ComponentModel;
using Core = Zenvatix.Matter.Core.Commissioning;

public sealed class DeviceRow : ObservableBase, IDisposable {
  /// <summary>
  /// At most one of these two readonly fields is non-null, which is why IsCommissioned can simply
  /// test commissionedDevice.
  /// </summary>
  private readonly Zenvatix.Matter.Core.Discovery.Models.DiscoveredDevice discoveredDevice;
  private readonly CommissionedEntry commissionedDevice;
  private bool isBeingCommissioned;

  /// <summary>
  /// A null argument throws, so a discovered row always has a device while commissionedDevice stays
  /// null.
  /// </summary>
  public DeviceRow(Zenvatix.Matter.Core.Discovery.Models.DiscoveredDevice device) =>
    discoveredDevice = device ?? throw new ArgumentNullException(StringDecoder.Decode("zA=="));

  public DeviceRow(CommissionedEntry device) {
    commissionedDevice = device ?? throw new ArgumentNullException(StringDecoder.Decode("zoZiMxms"));
    // The entry holds a reference to this row through the subscription until Dispose removes it.
    commissionedDevice.PropertyChanged += OnDevicePropertyChanged;
  }

  public object Model => commissionedDevice ?? (object)discoveredDevice;

  /// <summary>
  /// Discovered rows key on the mDNS device name and commissioned rows on the node ID, each behind
  /// its own fixed prefix.
  /// </summary>
  public string Key =>
    commissionedDevice == null
      ? StringDecoder.Decode("p9twLRW67Z7V") + discoveredDevice.DeviceName
      : $"{StringDecoder.Decode("p9tyOQ==")}{commissionedDevice.Device.NodeId}";

  public bool IsBeingCommissioned {
    get => isBeingCommissioned;
    set {
      // Returning early on an unchanged value keeps the three notifications below from firing
      // needlessly.
      if (isBeingCommissioned == value) {
        return;
      }
      isBeingCommissioned = value;
      RaisePropertyChanged(StringDecoder.Decode("UqjMxIt76azseE0djeaUoaLGif0="));
      RaisePropertyChanged(StringDecoder.Decode("UqjMxIt76azseE0djeaUoaLGife81cc/mknj8Q=="));
      RaisePropertyChanged(StringDecoder.Decode("UqjMxIt76azseE0djeaUoaLGife80dv/lkl/8g=="));
    }
  }

  /// <summary>
  /// A commissioned entry reports Commissioned whatever the flag says. Otherwise the flag decides:
  /// true gives Commissioning, false gives Commissionable.
  /// </summary>
  public CommissioningState Status {
    get {
      return commissionedDevice != null
        ? CommissioningState.Commissioned
        : (!IsBeingCommissioned
            ? CommissioningState.Commissionable
            : CommissioningState.Commissioning);
    }
  }

  public bool IsCommissioned => commissionedDevice != null;

  public bool ShowCommissionAction => !IsCommissioned;

  public bool ShowRemoveAction => IsCommissioned;

  /// <summary>
  /// True only for a discovered row that is not currently being commissioned.
  /// </summary>
  public bool CanCommission =>
    ShowCommissionAction && !IsBeingCommissioned;

  public bool ShowDeviceId => IsCommissioned;

  public bool ShowDeviceIdPlaceholder => !IsCommissioned;

  public string DeviceIdPlaceholder => StringDecoder.Decode("SGOA");

  /// <summary>
  /// Reads 0 for discovered rows, and the setter ignores writes on them.
  /// </summary>
  public ushort CrestronDeviceId {
    get => commissionedDevice?.CrestronDeviceId ?? (ushort)0;
    set {
      if (commissionedDevice == null) {
        return;
      }
      commissionedDevice.CrestronDeviceId = value;
    }
  }

  /// <summary>
  /// Falls back to true when there is no commissioned entry.
  /// </summary>
  public bool ValidCrestronDeviceId => commissionedDevice?.ValidCrestronDeviceId ?? true;

  /// <summary>
  /// The getter falls through discovered names for discovered rows, and the setter ignores writes
  /// on them.
  /// </summary>
  public string Name {
    get => commissionedDevice != null ? commissionedDevice.FriendlyName : this.GetDiscoveredName();
    set {
      if (commissionedDevice == null) {
        return;
      }
      commissionedDevice.FriendlyName = value;
    }
  }

  public string Detail => commissionedDevice != null ? this.BuildCommissionedDetail() : this.BuildDiscoveredDetail();

  /// <summary>
  /// Builds Detail again on every call.
  /// </summary>
  public bool HasDetail => !string.IsNullOrEmpty(Detail);

  public string MdnsIdentifier =>
    commissionedDevice == null ? discoveredDevice.DeviceName : commissionedDevice.Device.NodeMdnsIdentifier;

  public string IpAddress =>
    commissionedDevice == null ? discoveredDevice.IpAddress?.ToString() : commissionedDevice.IpAddress?.ToString();

  public bool ShowLicence => IsCommissioned;

  public string LicenceIcon => commissionedDevice?.LicenceIcon;

  public string LicenceToolTip => commissionedDevice?.LicenceToolTip;

  public bool LicenceConnectionFailed =>
    commissionedDevice?.LicenceConnectionFailed ?? false;

  /// <summary>
  /// This flag and the next are never both true, and both are false for discovered rows.
  /// </summary>
  public bool ShowLicenceIcon => ShowLicence && !LicenceConnectionFailed;

  public bool ShowLicenceUnknownIcon => ShowLicence && LicenceConnectionFailed;

  /// <summary>
  /// Joins the primary device type name and a transport label, skipping whichever is empty. With
  /// neither present it returns an empty string, so HasDetail becomes false.
  /// </summary>
  private string BuildCommissionedDetail() {
    var parts = new List<string>();
    var typeName = this.GetPrimaryDeviceTypeName();
    if (!string.IsNullOrEmpty(typeName)) {
      parts.Add(typeName);
    }
    var communicationType = commissionedDevice.Device.CommunicationType;
    if (!string.IsNullOrEmpty(communicationType)) {
      // A case-insensitive substring test picks the first label. Any other non-empty communication
      // type gets the second label.
      parts.Add(
        communicationType.Contains(StringDecoder.Decode("3otmPxut"), StringComparison.CurrentCultureIgnoreCase)
          ? StringDecoder.Decode("/otmPxut")
          : StringDecoder.Decode("/Yo5HBM="));
    }
    return string.Join(StringDecoder.Decode("iiGjeg=="), (IEnumerable<string>)parts);
  }

  /// <summary>
  /// Flattens the device types of all endpoint clusters, treating a null list as empty, and takes
  /// the first value that is not 22. FirstOrDefault yields 0 when none qualifies, and 0 maps to an
  /// empty name. For example, endpoints [22] and [256] give 256.
  /// </summary>
  private string GetPrimaryDeviceTypeName() {
    ushort deviceType;
    if (commissionedDevice.Device.EndpointClusters == null) {
      deviceType = 0;
    } else {
      deviceType = Enumerable.FirstOrDefault(
        Enumerable.SelectMany(
          commissionedDevice.Device.EndpointClusters,
          endpoint => (IEnumerable<ushort>)endpoint.DeviceType ?? new List<ushort>()),
        type => type != 22);
    }
    return deviceType != 0 ? GetDeviceTypeName(deviceType) : string.Empty;
  }

  /// <summary>
  /// Tries, in order: a display name that differs from the mDNS name, the instance name, the device
  /// type name, and finally a fixed fallback.
  /// </summary>
  private string GetDiscoveredName() {
    if (HasDistinctDisplayName()) {
      return discoveredDevice.DisplayName;
    }
    if (!string.IsNullOrWhiteSpace(discoveredDevice.DeviceInstanceName)) {
      return discoveredDevice.DeviceInstanceName;
    }
    var typeName = this.GetDiscoveredDeviceTypeName();
    return !string.IsNullOrEmpty(typeName) ? typeName : StringDecoder.Decode("oA==");
  }

  /// <summary>
  /// A display name equal to DeviceName counts as absent.
  /// </summary>
  private bool HasDistinctDisplayName() =>
    !string.IsNullOrWhiteSpace(discoveredDevice.DisplayName) && discoveredDevice.DisplayName != discoveredDevice.DeviceName;

  private string BuildDiscoveredDetail() {
    var parts = new List<string>();
    var typeName = this.GetDiscoveredDeviceTypeName();
    // The type name is left out when Name already uses it, which happens when it served as the
    // fallback name, so it never appears twice.
    if (!string.IsNullOrEmpty(typeName) && typeName != Name) {
      parts.Add(typeName);
    }
    // This label is always added, so a discovered row's detail is never empty.
    parts.Add(
      discoveredDevice.IsBluetooth
        ? StringDecoder.Decode("oA4qb6tkWMDjzoW371aICQ==")
        : StringDecoder.Decode("5IZgLRW7qw=="));
    return string.Join(StringDecoder.Decode("iiGjeg=="), parts);
  }

  /// <summary>
  /// Prefers the numeric MatterDeviceType. Otherwise it parses the DeviceType string, and a null,
  /// non-numeric, negative or above-65535 value gives an empty string.
  /// </summary>
  private string GetDiscoveredDeviceTypeName() {
    if (discoveredDevice.MatterDeviceType.HasValue) {
      return GetDeviceTypeName((ushort)discoveredDevice.MatterDeviceType.Value);
    }
    ushort deviceType;
    return !ushort.TryParse(discoveredDevice.DeviceType, out deviceType) ? string.Empty : GetDeviceTypeName(deviceType);
  }

  private static string GetDeviceTypeName(ushort deviceType) {
    // Enum.GetName returns null for a code with no named member, so unknown codes give an empty
    // string. A known member's name is used as the translation key.
    if (Enum.GetName(typeof(Core.DeviceInformation.DeviceType), deviceType) is { } name) {
      return Localizer.Translate(name);
    }
    return string.Empty;
  }

  /// <summary>
  /// Maps entry property names to row notifications and ignores any other name. The last branch
  /// fans either of two source properties out to five row notifications.
  /// </summary>
  private void OnDevicePropertyChanged(object sender, PropertyChangedEventArgs e) {
    var propertyName = e.PropertyName;
    if (propertyName == StringDecoder.Decode("wIp5Bg==")) {
      RaisePropertyChanged(StringDecoder.Decode("5IJ5Pw=="));
    } else if (propertyName == StringDecoder.Decode("xa9KYCak6KvQiXI=")) {
      RaisePropertyChanged(StringDecoder.Decode("WYxGKQO9688ybGImQA=="));
    } else if (propertyName == StringDecoder.Decode("y5Nhah66JQ==")) {
      RaisePropertyChanged(StringDecoder.Decode("wYt6Ej+ryaPD6GI?QA=="));
    } else if (propertyName == StringDecoder.Decode("yJ9gYQ==") || propertyName == StringDecoder.Decode("yZJied/7j9XfomA1sg==")) {
      RaisePropertyChanged(StringDecoder.Decode("wYt6Ej+ryaPD6GIiROuoo++8BCla8A=="));
      RaisePropertyChanged(StringDecoder.Decode("wYt6Ej+ryaPD6GItTxiy9b/Vy6I="));
      RaisePropertyChanged(StringDecoder.Decode("wYt6Ej+ryaPD6GImROqwoMXVygw4v7ZCMA=="));
      RaisePropertyChanged(StringDecoder.Decode("+Yt7LTago+XEgHETGaau"));
      RaisePropertyChanged(StringDecoder.Decode("+Yt7LTago+XEgHEPFKKu792NXTkVpw=="));
    }
  }

  /// <summary>
  /// Removing a delegate built from the same method and target detaches the handler added in the
  /// constructor. Discovered rows have nothing to detach, and a second call removes nothing
  /// further.
  /// </summary>
  public void Dispose() {
    if (commissionedDevice != null) {
      commissionedDevice.PropertyChanged -= new PropertyChangedEventHandler(OnDevicePropertyChanged);
    }
    GC.SuppressFinalize(this);
  }
}
