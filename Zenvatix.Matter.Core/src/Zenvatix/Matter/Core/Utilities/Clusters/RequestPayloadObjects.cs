using midaLio;

namespace Zenvatix.Matter.Core.Utilities.Clusters;

/// <summary>
/// Command ids of the Access Control cluster.
/// </summary>
public enum AccessControlClusterCommand : byte
{
    ReviewFabricRestrictions = 0x00,
    ReviewFabricRestrictionsResponse = 0x01,
}

public enum AccessControlClusterAttribute : byte
{
    /// <summary>
    /// The enum is byte-based, so the 0x0000 forms are truncated to one byte. Ids must stay at or
    /// below 0xFF.
    /// </summary>
    ACL = 0x0000,
    Extension = 0x0001,
    SubjectsPerAcessControlEntry = 0x0002,
    TargetsPerAccessControlEntry = 0x0003,
    AccessControlEntriesPerFabric = 0x0004,
    CommissioningARL = 0x0005,
    ARL = 0x0006,
}

/// <summary>
/// Command ids of the General Commissioning cluster. Each request is followed by its response id.
/// </summary>
public enum GeneralCommissioningClusterCommand : byte
{
    ArmFailSafe = 0x00,
    ArmFailSafeResponse = 0x01,
    SetRegulatoryConfig = 0x02,
    SetRegulatoryConfigResponse = 0x03,
    CommissioningComplete = 0x04,
    CommisioningCompleteResponse = 0x05,
    SetTcAcknowledgements = 0x06,
    SetTcAckowledgementsResponse = 0x07,
}

/// <summary>
/// Attribute ids of the General Commissioning cluster.
/// </summary>
public enum GeneralCommissioningClusterAttribute : byte
{
    Breadcrumb = 0x0000,
    BasicCommissioningInfo = 0x0001,
    RegulatoryConfig = 0x0002,
    LocationCapability = 0x0003,
    SupportsConcurrentConnection = 0x0004,
    TcAcceptedVersion = 0x0005,
    TcMinRequiredVersion = 0x0006,
    TcAcknowledgements = 0x0007,
    TcAcknowledgementsRequired = 0x0008,
    TcUpdateDeadline = 0x0009,
}

/// <summary>
/// Values are implicit and count up from 0, so the order of members is the wire encoding.
/// </summary>
public enum GeneralCommissioningError : byte
{
    Ok,
    ValueOutsideRange,
    InvalidAuthentication,
    NoFailSafe,
    BusyWithOtherAdmin,
    RequiredTcNotAccepted,
    TcAcknowledgementsNotReceived,
    TcMinVersionNotMet
}

/// <summary>
/// Implicit values 0, 1 and 2. Do not reorder.
/// </summary>
public enum RegulatoryLocationType : byte
{
    Indoor,
    Outdoor,
    IndoorOutdoor
}

/// <summary>
/// Command ids are implicit, from 0 to 8. Inserting or reordering a member shifts every later id.
/// </summary>
public enum NetworkCommissioningClusterCommand : byte
{
    ScanNetworks,
    ScanNetworksResponse,
    AddOrUpdateWiFiNetwork,
    AddOrUpdateThreadNetwork,
    RemoveNetwork,
    NetworkConfigResponse,
    ConnectNetwork,
    ConnectNetworkResponse,
    ReorderNetwork
}

/// <summary>
/// Attribute ids of the Network Commissioning cluster.
/// </summary>
public enum NetworkCommissioningClusterAttribute : byte
{
    MaxNetworks = 0x0000,
    Networks = 0x0001,
    ScanMaxTimeSeconds = 0x0002,
    ConnectMaxTimeSeconds = 0x0003,
    InterfaceEnabled = 0x0004,
    LastNetworkingStatus = 0x0005,
    LastNetworkId = 0x0006,
    LastConnectErrorValue = 0x0007,
    SupportedWiFiBands = 0x0008,
    SupportedThreadFeatures = 0x0009,
    ThreadVersion = 0x000A,
}

/// <summary>
/// Values 7 and 8 are skipped on purpose. Keep the explicit numbers when adding members.
/// </summary>
public enum NodeOperationalCertStatus : byte
{
    Ok = 0,
    InvalidPublicKey = 1,
    InvalidNodeOpId = 2,
    InvalidNoc = 3,
    MissingCsr = 4,
    TableFull = 5,
    InvalidAdminSubject = 6,
    FabricConflict = 9,
    LabelConflict = 10,
    InvalidFabricIndex = 11
}

/// <summary>
/// Attribute ids are implicit, from 0 to 5, so their position sets their value.
/// </summary>
public enum OperationalCredentialsClusterAttribute : byte
{
    Nocs,
    Fabrics,
    SupportedFabrics,
    CommissionedFabrics,
    TrustedRootCertificates,
    CurrentFabricIndex
}

/// <summary>
/// Command ids are implicit, from 0 to 11. Inserting a member renumbers everything after it.
/// </summary>
public enum OperationalCredentialsClusterCommand : byte
{
    AttestationRequest,
    AttestationResponse,
    CertificateChainRequest,
    CertificateChainResponse,
    CsrRequest,
    CsrResponse,
    AddNoc,
    UpdateNoc,
    NocResponse,
    UpdateFabricLabel,
    RemoveFabric,
    AddTrustedRootCertificate
}

/// <summary>
/// Implicit values 0, 1 and 2.
/// </summary>
public enum AdministratorCommissioningClusterAttribute : byte
{
    WindowStatus,
    AdminFabricIndex,
    AdminVendorId
}

/// <summary>
/// Implicit command ids 0, 1 and 2. Order matters.
/// </summary>
public enum AdministratorCommissioningClusterCommand : byte
{
    OpenCommissioningWindow,
    OpenBasicCommissioningWindow,
    RevokeCommissioning
}

/// <summary>
/// Context tags of the fields in a ConnectNetworkResponse structure.
/// </summary>
public enum ConnectNetworkResponseField : byte
{
    NetworkingStatus = 0x00,
    DebugText = 0x01,
    ErrorValue = 0x02
}

/// <summary>
/// This type indicates the result of the network connection attempt.
/// </summary>
public enum NetworkCommissioningStatus : byte
{
    /// <summary>
    /// Values are fixed codes. Zero means success.
    /// </summary>
    Success = 0,
    OutOfRange = 1,
    BoundsExceeded = 2,
    NetworkIdNotFound = 3,
    DuplicateNetworkId = 4,
    NetworkNotFound = 5,
    RegulatoryError = 6,
    AuthFailure = 7,
    UnsupportedSecurity = 8,
    OtherConnectionFailure = 9,
    Ipv6Failed = 10,
    IpBindFailed = 11,
    UnknownError = 12
}

/// <summary>
/// Context tags of the fields in a NetworkConfigResponse structure.
/// </summary>
public enum NetworkConfigResponseField : byte
{
    NetworkingStatus = 0x00,
    DebugText = 0x01,
    NetworkIndex = 0x02
}

/// <summary>
/// Context tags of the fields in a network info entry.
/// </summary>
public enum NetworkCommissioningNetworkInfoField : byte
{
    NetworkId = 0x00,
    Connected = 0x01
}

/// <summary>
/// Bit flags, so they can be combined with OR. For example, Wi-Fi plus Thread is 0x3.
/// </summary>
public enum NetworkCommissioningFeature : uint
{
    WiFiNetworkInterface = 0x1,
    ThreadNetworkInterface = 0x2,
    EthernetNetworkInterface = 0x4,
    PerDeviceCredentials = 0x8
}

/// <summary>
/// General Diagnostics Cluster
/// </summary>
public enum GeneralDiagnosticsClusterCommand : byte
{
    /// <summary>
    /// The ids start at 0, and the members after it count up from there: TimeSnapshot is 0x01 and
    /// PayloadTestResponse is 0x04.
    /// </summary>
    TestEventTrigger = 0x00,
    TimeSnapshot,
    TimeSnapshotResponse,
    PayloadTestRequest,
    PayloadTestResponse,
}

public enum GeneralDiagnosticsClusterAttribute : byte
{
    /// <summary>
    /// Attribute ids of the General Diagnostics cluster.
    /// </summary>
    NetworkInterfaces = 0x0000,
    RebootCount = 0x0001,
    UpTime = 0x0002,
    TotalOperationalHours = 0x0003,
    BootReason = 0x0004,
    ActiveHardwareFaults = 0x0005,
    ActiveRadioFaults = 0x0006,
    ActiveNetworkFaults = 0x0007,
    TestEventTriggersEnabled = 0x0008,
    DoNotUse = 0x0009,
}

/// <summary>
/// Attribute ids of the Descriptor cluster.
/// </summary>
public enum DescriptorAttributes : byte
{
    DeviceTypeList = 0x00,
    ServerList = 0x01,
    ClientList = 0x02,
    PartsList = 0x03,
    TagList = 0x04,
}

/// <summary>
/// Command ids of the Diagnostic Logs cluster.
/// </summary>
public enum DiagnosticLogsCluster : byte
{
    RetrieveLogsRequest = 0x00,
    RetrieveLogsResponse = 0x01,
}

/// <summary>
/// Attribute ids of the Basic Information cluster, from 0x00 to 0x16.
/// </summary>
public enum BasicInformationClusterAttribute : byte
{
    DataModelRevision = 0x00,
    VendorName = 0x01,
    VendorId = 0x02,
    ProductName = 0x03,
    ProductId = 0x04,
    NodeLabel = 0x05,
    Location = 0x06,
    HardwareVersion = 0x07,
    HardwareVersionString = 0x08,
    SoftwareVersion = 0x09,
    SoftwareVersionString = 0x0A,
    ManufacturingDate = 0x0B,
    PartNumber = 0x0C,
    ProductUrl = 0x0D,
    ProductLabel = 0x0E,
    SerialNumber = 0x0F,
    LocalConfigDisabled = 0x10,
    Reachable = 0x11,
    UniqueId = 0x12,
    CapabilityMinima = 0x13,
    ProductAppearance = 0x14,
    SpecificationVersion = 0x15,
    MaxPathsPerInvoke = 0x16,
}

/// <summary>
/// The underlying type is int, so ids larger than a byte fit. Comments give the client/server role
/// of each cluster.
/// </summary>
public enum Cluster // Cluster IDs and client/server matching statements - Matter_v1.3 Document #23 - Client Cluster Design
{
    /// <summary>
    /// Zero is the default when no cluster is known.
    /// </summary>
    Unknown = 0x00,

    Identify = 0x0003, // Server
    Groups = 0x0004, // Client - Each
    FiveCluster = 0x0005, // Client - For Each
    OnOff = 0x0006, // Client - Each
    LevelControl = 0x0008, // Client - Each
    Descriptor = 0x001D, // Client - All
    Binding = 0x001E, // Client - Any one needs
    AccessControl = 0x001F, // Server
    Actions = 0x0025, // Client - for commands
    BasicInformation = 0x0028, // Server
    OtaSoftwareUpdateProvider = 0x0029, // Client - for commands
    OtaSoftwareUpdateRequestor = 0x002A, // Server
    LocalisationConfiguration = 0x002B, // Client - for All
    TimeFormatLocalisation = 0x002C, // Client - for All
    UnitLocalisation = 0x002D, // Client - for All
    PowerSourceConfiguration = 0x002E, // Client - for All
    PowerSource = 0x002F, // Client - for All
    GeneralCommissioning = 0x0030, // Server
    NetworkCommissioning = 0x0031, // Server
    DiagnosticLogs = 0x0032, // Server
    GeneralDiagnostics = 0x0033, // Server
    SoftwareDiagnostics = 0x0034, // Server
    ThreadNetworkDiagnostics = 0x0035, // Client - Conditional
    WiFiNetworkDiagnostics = 0x0036, // Client - Conditional
    EthernetNetworkDiagnostics = 0x0037, // Client - Conditional
    TimeSynchronisation = 0x0038, // Client - for All
    BridgedDeviceBasicInformation = 0x0039, // Client - for All
    Switch = 0x003B, // Client - for All
    AdministratorCommissioning = 0x003C, // Server
    OperationalCredentials = 0x003E, // Server
    GroupkeyManagement = 0x003F, // Client - for All
    FixedLabel = 0x0040, // Client - for All
    UserLabel = 0x0041, // Client - for All
    ProxyConfiguration = 0x0042, // Client - for All
    ProxyDiscovery = 0x0043, // Client - for All
    ValidProxies = 0x0044, // Client - for All
    BooleanState = 0x0045, // Client - for All
    IcdManagement = 0x0046, // Client - for All
    OvenOperationalState = 0x0048, // Client - Conditional
    OvenMode = 0x0049, // Client - Conditional
    LaundryDryerControl = 0x004A, // Client - Conditional
    ModeSelect = 0x0050, // Client - for All
    LaundryWasherMode = 0x0051, // Client - Conditional
    RefrigeratorAndTemperatureControlledCabinetMode = 0x0052, // Client - Conditional
    LaundryWasherControls = 0x0053, // Client - Conditional
    RobotVacuumRunMode = 0x0054, // Client - Conditional
    RobotVacuumCleanMode = 0x0055, // Client - Conditional
    TemperatureControl = 0x0056, // Client - Conditional
    RefrigeratorAlarm = 0x0057, // Client - Conditional
    DishwasherMode = 0x0059, // Client - Conditional
    AirQualityMeasurement = 0x005B, // Client - Conditional
    SmokeAndCoAlarm = 0x005C, // Client - for All
    DishwasherAlarm = 0x005D, // Client - for All
    MicrowaveOvenMode = 0x005E, // Client - Conditional
    MicrowaveOvenControl = 0x005F, // Client - Conditional
    RobotVacuumOperationalState = 0x0061, // Client - Conditional
    SceneManagement = 0x0062, // Client - Conditional
    BooleanStateConfiguration = 0x0080, // Client - for All
    ValveConfigurationAndControl = 0x0081, // Client - Conditional
    ElectricalPowerMeasurement = 0x0090, // Client - for All
    ElectricalEnergyMeasurement = 0x0091, // Client - for All
    WaterHeaterManagement = 0x0094, // Client - Conditional
    Messages = 0x0097, // Client - Conditional
    DeviceEnergyManagement = 0x0098, // Client - Conditional
    EnergyEvse = 0x0099, // Client - Conditional
    EnergyPreference = 0x009B, // Client - for All
    PowerTopology = 0x009C, // Client - Conditional
    EnergyEvseMode = 0x009D, // Client - Conditional
    WaterHeaterMode = 0x009E, // Client - Conditional
    DeviceEnergyManagementMode = 0x009F, // Client - Conditional
    DoorLock = 0x0101, // Client - Conditional
    WindowCovering = 0x0102, // Client - Conditional
    ServiceArea = 0x0150, // Client - Conditional
    PumpConfigurationAndControl = 0x0200, // Client - Conditional
    Thermostat = 0x0201, // Client - Conditional
    FanControl = 0x0202, // Client - Conditional
    ThermostatUserInterfaceConfiguration = 0x0204, // Client - Conditional
    ColourControl = 0x0300, // Client - Conditional
    IlluminanceMeasurement = 0x0400, // Client - Conditional
    TemperatureMeasurement = 0x0402, // Client - Conditional
    PressureMeasurement = 0x0403, // Client - Conditional
    FlowMeasurement = 0x0404, // Client - Conditional
    RelativeHumidityMeasurement = 0x0405, // Client - Conditional
    OccupancySensing = 0x0406, // Client - Conditional
    WiFiNetworkManagement = 0x0451, // Client - Conditional
    ThreadBorderRouterManagement = 0x0452, // Client - Conditional
    ThreadNetworkDirectoryCluster = 0x0453, // Client - Conditional
    WakeOnLan = 0x0503, // Client - Conditional
    Channel = 0x0504, // Client - Conditional
    TargetNavigator = 0x0505, // Client - Conditional
    MediaPlayback = 0x0506, // Client - Conditional
    MediaInput = 0x0507, // Client - Conditional
    LowPower = 0x0508, // Client - for All
    KeypadInput = 0x0509, // Client - Conditional
    ContentLauncher = 0x050A, // Client - Conditional
    AudioOutput = 0x050B, // Client - Conditional
    ApplicationLauncher = 0x050C, // Client - Conditional
    ApplicationBasic = 0x050D, // Client - for All
    AccountLogin = 0x050E, // Client - Conditional
    ContentControl = 0x050F, // Client - Conditional
    ContentAppObserver = 0x0510, // Client - Conditional
    EcoSystemInformation = 0x0750, // Client - Conditional
    CommissionerControl = 0x0751, // Client - Conditional
    JointFabricDatastore = 0x0752, // Client - Conditional
    JointFabricPki = 0x0753, // Client - Conditional

    /// <summary>
    /// These two values lie outside the standard range used above.
    /// </summary>
    DiscoBall = 0x3456, // Manufacturer specific - Just for fun
    SuperDiscoBall = 0xBBCC, // Manufacturer specific - Just for fun
}
