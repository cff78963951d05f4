using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Zenvatix.Matter.Core.Commissioning.DeviceInformation;
using Zenvatix.Matter.Core.Connection.Exchange;
using Zenvatix.Matter.Core.Pase.Connection.Transport;
using Zenvatix.Matter.Core.Utilities;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using Zenvatix.Matter.Core.Utilities.Serialisation;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;
using Zenvatix.Matter.Shared;

namespace Zenvatix.Matter.Core.Commissioning.NetworkCommissioning;

/// <summary>
/// Manages the Network Commissioning process for Matter devices.
/// </summary>
public class NetworkCommissioningManager : ACommissioningManager
{
 # region Fields and Properties

   /// <summary>
   /// Gets the endpoint of the Network Commissioning cluster.
   /// </summary>
   public byte Endpoint { get; private set; }

   /// <summary>
   /// Gets the feature map of the Network Commissioning cluster.
   /// </summary>
   public uint FeatureMap { get; private set; }

   /// <summary>
   /// Gets whether the device supports Wi-Fi network commissioning.
   /// </summary>
   public bool SupportsWiFi => (this.FeatureMap & 0x01) != 0;

   /// <summary>
   /// Gets whether the device supports Thread network commissioning.
   /// </summary>
   public bool SupportsThread => (this.FeatureMap & 0x02) != 0;

 #endregion
 # region Constructors and Finalisers

   /// <summary>
   /// Initialises a new instance of the <see cref="NetworkCommissioningManager"/> class.
   /// </summary>
   /// <param name="sessionResult">The session result.</param>
   /// <param name="exchangeManager">The exchange manager.</param>
   /// <param name="connection">The connection.</param>
   public NetworkCommissioningManager(AResult sessionResult, ExchangeManager exchangeManager, IConnection connection)
      : base(sessionResult, exchangeManager, connection)
   {
   }

 #endregion
 # region Methods

   /// <summary>
   /// Locates the Network Commissioning cluster on the device.
   /// </summary>
   /// <returns>True if the cluster was found; otherwise, false.</returns>
   public async Task<bool> LocateAsync(DeviceGeneralInformation generalInformation, NetworkCommissioningFeature required)
   {
      // Network Commissioning cluster is usually on EP0 or some dedicated endpoint
      List<int> endpointsToSearch = new List<int> { 0 };
      if (generalInformation != null && generalInformation.PartsList != null)
      {
         foreach (var ep in generalInformation.PartsList)
         {
            if (!endpointsToSearch.Contains(ep))
            {
               endpointsToSearch.Add(ep);
            }
         }
      }

      foreach (var ep in endpointsToSearch)
      {
         uint? featureMap = await this.ReadFeatureMapAsync(ep).ConfigureAwait(false);

         if (featureMap is uint info)
         {
            Logger.Debug(nameof(LocateAsync), "Scanning", $"EP{ep} FeatureMap = 0x{info:X}");

            if ((info & (uint)required) != 0)
            {
               this.Endpoint = (byte)ep;
               this.FeatureMap = info;
               Logger.Info(nameof(LocateAsync), "Located", $"Network commissioning with {required} support on EP{ep}");
               return true;
            }
         }
      }

      return false;
   }

   /// <summary>
   /// Adds or updates a network on the device.
   /// </summary>
   public async Task AddOrUpdateNetworkAsync(ANetworkCredentials credentials, ulong breadcrumb)
   {
      if (credentials == null) throw new ArgumentNullException(nameof(credentials));
      credentials.Validate();

      if (credentials is WiFiCredentials wifi)
         await this.AddOrUpdateWiFiNetworkAsync(wifi, breadcrumb).ConfigureAwait(false);
      else if (credentials is ThreadCredentials thread)
         await this.AddOrUpdateThreadNetworkAsync(thread, breadcrumb).ConfigureAwait(false);
      else throw new ArgumentException($"Unsupported network credential type: {credentials.GetType().Name}");
   }

   /// <summary>
   /// Adds or updates a Wi-Fi network on the device.
   /// </summary>
   private async Task AddOrUpdateWiFiNetworkAsync(WiFiCredentials credentials, ulong breadcrumb)
   {
      // Command: AddOrUpdateWiFiNetwork
      // ID: 2
      var structure = new TlvStructure(new TlvTag(TagControl.ContextSpecific, 1))
      {
         Children =
         {
            new TlvOctetString(credentials.NetworkId, new TlvTag(TagControl.ContextSpecific, 0)), // NetworkID (SSID)
            new TlvOctetString(credentials.PassphraseBytes, new TlvTag(TagControl.ContextSpecific, 1)), // CredentialsData
            new TlvUnsignedInteger(breadcrumb, new TlvTag(TagControl.ContextSpecific, 2)) // Breadcrumb
         }
      };

      ATlvContainer result = await this.InvokeAsync(Cluster.NetworkCommissioning, 2, structure, nameof(AddOrUpdateWiFiNetworkAsync), this.Endpoint).ConfigureAwait(false);
      CheckStatus(result, nameof(AddOrUpdateWiFiNetworkAsync), false);
      Logger.Info(nameof(AddOrUpdateWiFiNetworkAsync), "Success", $"Network added/updated: {credentials.Description}");
   }

   /// <summary>
   /// Adds or updates a Thread network on the device.
   /// </summary>
   private async Task AddOrUpdateThreadNetworkAsync(ThreadCredentials credentials, ulong breadcrumb)
   {
      // Command: AddOrUpdateThreadNetwork
      // ID: 3
      var structure = new TlvStructure(new TlvTag(TagControl.ContextSpecific, 1))
      {
         Children =
         {
            new TlvOctetString(credentials.OperationalDataset, new TlvTag(TagControl.ContextSpecific, 0)), // OperationalDataset
            new TlvUnsignedInteger(breadcrumb, new TlvTag(TagControl.ContextSpecific, 1)) // Breadcrumb
         }
      };

      ATlvContainer result = await this.InvokeAsync(Cluster.NetworkCommissioning, 3, structure, nameof(AddOrUpdateThreadNetworkAsync), this.Endpoint).ConfigureAwait(false);
      CheckStatus(result, nameof(AddOrUpdateThreadNetworkAsync), false);
      Logger.Info(nameof(AddOrUpdateThreadNetworkAsync), "Success", $"Network added/updated: {credentials.Description}");
   }

   /// <summary>
   /// Connects to a previously added network.
   /// </summary>
   public async Task ConnectNetworkAsync(ANetworkCredentials credentials, ulong breadcrumb)
   {
      // Command: ConnectNetwork
      // ID: 6
      var structure = new TlvStructure(new TlvTag(TagControl.ContextSpecific, 1))
      {
         Children =
         {
            new TlvOctetString(credentials.NetworkId, new TlvTag(TagControl.ContextSpecific, 0)), // NetworkID
            new TlvUnsignedInteger(breadcrumb, new TlvTag(TagControl.ContextSpecific, 1)) // Breadcrumb
         }
      };

      ATlvContainer result = await this.InvokeAsync(Cluster.NetworkCommissioning, 6, structure, nameof(ConnectNetworkAsync), this.Endpoint).ConfigureAwait(false);
      CheckStatus(result, nameof(ConnectNetworkAsync), true);
      Logger.Info(nameof(ConnectNetworkAsync), "Success", $"Connect network command sent: {credentials.Description}");
   }

   /// <summary>
   /// Scans for available Wi-Fi networks.
   /// </summary>
   /// <param name="ssid">Optional SSID to scan for.</param>
   /// <param name="breadcrumb">Breadcrumb for tracing.</param>
   /// <returns>The list of scan results.</returns>
   public async Task<List<WiFiScanResult>> ScanWiFiNetworksAsync(string ssid, ulong breadcrumb)
   {
      // Command: ScanNetworks
      // ID: 0
      var structure = new TlvStructure(new TlvTag(TagControl.ContextSpecific, 1));
      if (!string.IsNullOrEmpty(ssid))
      {
         structure.Children.Add(new TlvOctetString(System.Text.Encoding.UTF8.GetBytes(ssid), new TlvTag(TagControl.ContextSpecific, 0)));
      }
      structure.Children.Add(new TlvUnsignedInteger(breadcrumb, new TlvTag(TagControl.ContextSpecific, 1)));

      ATlvContainer result = await this.InvokeAsync(Cluster.NetworkCommissioning, 0, structure, nameof(ScanWiFiNetworksAsync), this.Endpoint).ConfigureAwait(false);
      CheckStatus(result, nameof(ScanWiFiNetworksAsync), false);

      var results = new List<WiFiScanResult>();
      if (result.GetTlvElement(2) is ATlvContainer networkInfos)
      {
         foreach (var child in networkInfos.Children)
         {
            if (child is ATlvContainer info)
            {
               results.Add(new WiFiScanResult
               {
                  Ssid = TlvSafeReader.TryReadUtf8FromOctetString(info, 1),
                  Channel = TlvSafeReader.TryReadUshort(info, 3),
                  Band = TlvSafeReader.TryReadByte(info, 4),
                  Rssi = TlvSafeReader.TryReadSignedByte(info, 5),
                  Security = TlvSafeReader.TryReadByte(info, 0)
               });
            }
         }
      }

      return results;
   }

   /// <summary>
   /// Reads the maximum number of networks supported by the device.
   /// </summary>
   /// <returns>The maximum number of networks.</returns>
   public async Task<uint> ReadMaxNetworksAsync()
   {
      var result = await this.ReadAttributeAsync(this.Endpoint, 0).ConfigureAwait(false);
      return TlvConverter.ConvertToUint(result.Data);
   }

   /// <summary>
   /// Reads the currently configured networks on the device.
   /// </summary>
   /// <returns>The list of network IDs (SSIDs).</returns>
   public async Task<List<string>> ReadConfiguredNetworksAsync()
   {
      List<string> networks = new List<string>();
      var result = await this.ReadAttributeAsync(this.Endpoint, 1).ConfigureAwait(false);
      
      if (result.Data is ATlvContainer container)
      {
         foreach (var child in container.Children)
         {
            if (child is ATlvContainer networkContainer)
            {
               byte[] idBytes = null;
               try { idBytes = TlvConverter.ConvertToByteArray(networkContainer.GetTlvElement(0)); } catch { }

               bool connected = false;
               try { connected = TlvConverter.ConvertToBool(networkContainer.GetTlvElement(1)); } catch { }

               string idSSID = idBytes != null ? BitConverter.ToString(idBytes).Replace("-", string.Empty) + $" ({System.Text.Encoding.UTF8.GetString(idBytes)})" : "Unknown";
               networks.Add($"{idSSID}, Connected={connected}");
            }
         }
      }

      return networks;
   }

   /// <summary>
   /// Reads the failure detail from the device.
   /// </summary>
   /// <returns>The failure detail string.</returns>
   public async Task<string> ReadFailureDetailAsync()
   {
      try
      {
         var connectResult = await this.ReadAttributeAsync(this.Endpoint, 5 /* ConnectResult */).ConfigureAwait(false);
         var failureDetail = await this.ReadAttributeAsync(this.Endpoint, 7 /* FailureDetail */).ConfigureAwait(false);

         NetworkCommissioningStatus status = (NetworkCommissioningStatus)(byte)TlvConverter.ConvertToUint(connectResult.Data);
         return string.Format(Strings.NetworkCommissioningManagerReadFailureDetailReadFailureDetailStringFormat, status, TlvConverter.ConvertToInt(failureDetail.Data));
      }
      catch (Exception ex)
      {
         return Strings.NetworkCommissioningManagerReadFailureDetailNetworkCommissioningExceptionReadingFailureDetails + ex.Message;
      }
   }

   private async Task<uint?> ReadFeatureMapAsync(int endpoint)
   {
      try
      {
         var resp = await this.ReadAttributeAsync(endpoint, 0xFFFC).ConfigureAwait(false); // FeatureMap at global 0xFFFC
         if (resp.IsStatusResponse)
         {
            Logger.Debug(nameof(ReadFeatureMapAsync), "AttributeStatus", $"EP{endpoint} Attr0xFFFC: status=0x{TlvConverter.ConvertToUint(resp.Data):X}");
            return null;
         }
         return TlvConverter.ConvertToUint(resp.Data);
      }
      catch (Exception ex)
      {
         Logger.Debug(nameof(ReadFeatureMapAsync), "AttributeException", $"EP{endpoint} Attr0xFFFC: exc={ex.Message}");
         return null;
      }
   }

   private async Task<ReportDataMessage> ReadAttributeAsync(int endpoint, uint attributeId)
   {
      return await MessageSender.SendStandardReadRequestAsync(this._sessionResult, this._exchangeManager, this._connection, endpoint, Cluster.NetworkCommissioning, attributeId, false).ConfigureAwait(false);
   }

   private static void CheckStatus(ATlvContainer container, string context, bool hasDetail)
   {
      uint status = TlvConverter.ConvertToUint(container.GetTlvElement(0));
      if (status == 0) return;

      string message = TlvSafeReader.TryReadString(container, 1);

      int? detail = null;
      if (hasDetail)
      {
         try
         {
            var detailElement = container.GetTlvElement(2);
            if (detailElement != null)
            {
               detail = TlvConverter.ConvertToInt(detailElement);
            }
         }
         catch (Exception)
         {
            // ignored
         }
      }

      throw new NetworkCommissioningException((NetworkCommissioningStatus)(byte)status, context, message, detail);
   }
 #endregion
}
