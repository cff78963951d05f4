/*
 * Reads device data over secure sessions and surveys a device's network interfaces over BLE as
 * part of CommissionManager. The read helpers send standard read requests through MessageSender
 * and return the TLV data, either as a container or converted to uint. Two wrappers run
 * ReadBasicInfoAsync and IsCommissioningCompleteAsync through AsyncRetry.
 * ManageNetworkCommissioningSurveyAsync opens a BTP connection, establishes PASE, reads general
 * information, then queries Wi-Fi and Thread network status into one NetworkCommissioningSurvey.
 * Nested finally blocks revert the fail-safe before the context is disposed.
 * IsCommissioningCompleteAsync uses the instance fields caseResult, exchangeManager and
 * transportConnection, so a CASE session must already be set up.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using midaLio;
using Zenvatix.Matter.Shared;
using Zenvatix.Matter.Core.Utilities;
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Pase.Connection.Transport;
using Zenvatix.Matter.Core.Pase.Connection.Management;
using Zenvatix.Matter.Core.Connection.Exchange;
using Zenvatix.Matter.Core.Commissioning.DeviceInformation;
using Zenvatix.Matter.Core.Commissioning.GeneralCommissioning;
using Zenvatix.Matter.Core.Commissioning.NetworkCommissioning;
using Zenvatix.Matter.Core.Commissioning.DeviceAttestation;
using Zenvatix.Matter.Core.Commissioning.Case.Status;
using Zenvatix.Matter.Core.Ble;

namespace Zenvatix.Matter.Core.Commissioning
{
    using StringDecoder = midaLio.StringDecoder;

    /// <summary>
    /// Manages the commissioning process of a Matter device.
    /// </summary>
    public partial class CommissionManager : ICommissionManager, IDisposable
    {

        // READ STANDARD MESSAGE FOR DEVICE INFO

        private async Task<ATlvContainer> ReadServerListAsync(CaseResult caseResult, ExchangeManager exchangeManager,
                                            IConnection connection, int endpointId)
        {

            // Reads attribute 1 of the Descriptor cluster on the given endpoint over the CASE
            // session, passing true as the last argument, where the PASE read of fabrics below
            // passes commissioned:false.
            var report = await MessageSender.SendStandardReadRequestAsync(caseResult, exchangeManager, connection, endpointId, Cluster.Descriptor, 1, true);
            // A null or non-container payload fails the pattern match, so callers get null and
            // must handle it.
            if (!(report.Data is ATlvContainer root))
                return null;

            // An empty container is still returned; it only logs a warning with the endpoint, and
            // the payload info is null when no deserialised frame exists.
            if (root.Children.Count == 0)
            {
                Logger.Warning(StringDecoder.Decode(""),
                    StringDecoder.Decode(""),
                    StringDecoder.Decode(""),
                    endpointId,
                    report.DeserialisedMessageFrame?.Payload.PrintPayloadInfo());
            }


            return root;
        }

        /// <summary>
        /// Reads attribute 3 of OperationalCredentials on endpoint 0 over the PASE session, with
        /// commissioned set to false.
        /// </summary>
        public async Task<uint> ReadCommissionedFabricsAsync(CommissioningContext context)

        {
            var reportDataMessage = await MessageSender.SendStandardReadRequestAsync(context.PaseResult,
                                            context.ExchangeManager, context.Connection, 0,
                                            Cluster.OperationalCredentials,
                                            3, commissioned:false).ConfigureAwait(false);

            // The result is whatever TlvConverter yields from the raw report data.
            return TlvConverter.ConvertToUint(reportDataMessage.Data);

        }


        private async Task<DeviceCertificates> GetTheCertificateChainsAsync(CommissioningContext context)
        {
            // Uses the PASE result together with the context's session id; the returned object
            // holds whatever GetDeviceCertificates fetched.
            var certs = new DeviceCertificates(context.PaseResult, context.ExchangeManager, context.Connection, context.SessionId);
            await certs.GetDeviceCertificates();

            return certs;
        }


        // DEVICE INFO WITH RETRIES
        private async Task<DeviceGeneralInformation> ReadDeviceInfoAsync()
        {
            // Passes ReadBasicInfoAsync to AsyncRetry with the arguments 4 and 500.
            return await AsyncRetry.RetryAsync<DeviceGeneralInformation>(ReadBasicInfoAsync, StringDecoder.Decode("pds="), 4, 500);
        }


        // COMMISSIONING COMPLETE CHECK WITH RETRIES
        private async Task<bool> VerifyDeviceAsync()
        {
            // IsCommissioningCompleteAsync returns true whenever it does not throw, so a false
            // result here can only come from AsyncRetry.
            return await AsyncRetry.RetryAsync<bool>(IsCommissioningCompleteAsync, StringDecoder.Decode("otE="), 4, 500);
        }


        /// <summary>Sends CommissioningComplete over the CASE session; the device answers with an error otherwise.</summary>
        private async Task<bool> IsCommissioningCompleteAsync()
        {
            // Any device error surfaces as an exception from CommissioningCompleteAsync, which is
            // what the retry wrapper reacts to.
            await new GeneralCommissioningManager(caseResult, exchangeManager, transportConnection).CommissioningCompleteAsync().ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Holds a general manager and two fabric counts behind get and set methods with no checks;
        /// the defaults are null and 0.
        /// </summary>
        private sealed class BleSessionResult
        {
            private GeneralCommissioningManager GeneralManager;
            private uint FabricCountBefore;
            private uint FabricCountAfter;

            public GeneralCommissioningManager GetGeneralManager()
            {
                return GeneralManager;
            }

            public void SetGeneralManager(GeneralCommissioningManager generalManager)
            {
                GeneralManager = generalManager;
            }

            public uint GetFabricCountBefore()
            {
                return FabricCountBefore;
            }

            public void SetFabricCountBefore(uint fabricCountBefore)
            {
                FabricCountBefore = fabricCountBefore;
            }

            public uint GetFabricCountAfter()
            {
                return FabricCountAfter;
            }

            public void SetFabricCountAfter(uint fabricCountAfter)
            {
                FabricCountAfter = fabricCountAfter;
            }
        }


        // STEP 4: NetworkCommissioningManager
        // Survey network interfaces (Wi-Fi, Thread)
        public async Task<NetworkCommissioningSurvey> ManageNetworkCommissioningSurveyAsync(IBlePeripheral blePeripheral, string passcode, 
            string wiFiSsid)
        {
            // This check runs before the context is created, so nothing needs disposing when it
            // throws.
            if (blePeripheral == null) throw new ArgumentNullException(StringDecoder.Decode(""));  // NEED BLE PERIPHERAL FOR BTP CONNECTION

            // The context is created outside the try, so the outer finally disposes it on every
            // later path.
            var setupContext = new CommissioningContext();

            try
            {
                var btpConnection = new BtpConnection(blePeripheral);

                try
                {
                    // The connection has not yet been handed to the context, so it is disposed
                    // here on failure; the bare throw keeps the original stack trace.
                    await btpConnection.OpenAsync(30000).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    btpConnection.Dispose();
                    throw;          // Throw going forward
                }

                // From here only setupContext is disposed, so the connection is not disposed
                // separately.
                setupContext.UseTransport(btpConnection, CommissioningTransport.Ble);
                // Declared outside the inner try so the finally can tell whether PASE succeeded
                // and the fail-safe should be reverted.
                GeneralCommissioningManager generalManager = null;

                try
                {
                    // IPAddress.None and port 0 are passed because the session runs over the BTP
                    // connection and not over an IP address.
                    setupContext.PaseResult = await
                    SessionManager.EstablishPaseSessionAsync(
                    setupContext.ExchangeManager,
                    setupContext.Connection,
                    IPAddress.None,
                    0,
                    passcode).ConfigureAwait(false);
                    

                    // Check Pase is validity
                    if (setupContext.PaseResult == null)
                        throw new Exception(StringDecoder.Decode(""));


                    // Build general
                    generalManager = new GeneralCommissioningManager(setupContext.PaseResult,
                    setupContext.ExchangeManager, setupContext.Connection);


                    // The survey's communication type, concurrency flag and parts list all come
                    // from this read.
                    setupContext.GeneralInformation = await ReadGeneralInfoAsync(setupContext).ConfigureAwait(false);

                    // Survey 
                    var survey = new NetworkCommissioningSurvey
                    {

                        InferredCommunicationType = setupContext.GeneralInformation.CommunicationType,
                        SupportsConcurrentConnection = setupContext.GeneralInformation.SupportsConcurrent,
                        PartsList = setupContext.GeneralInformation.PartsList,

                    };
                    // Wi-Fi and Thread use separate manager instances, so each FeatureMap read
                    // afterwards reflects only its own status query.
                    var networkManager = new NetworkCommissioningManager(setupContext.PaseResult,
                    setupContext.ExchangeManager, setupContext.Connection);

                    // Wi-Fi 
                    survey.WiFiEndpoint = await ReadNetworkStatusAsync(networkManager, setupContext,
                        NetworkCommissioningFeature.WiFiNetworkInterface).ConfigureAwait(false);
                    // With no Wi-Fi endpoint the feature map is 0.
                    survey.WiFiFeatureMap = (survey.WiFiEndpoint != null) ? networkManager.FeatureMap : 0x00;


                    // Max networks and configured networks are read only when a Wi-Fi endpoint
                    // exists, and failures in these reads propagate, unlike the scan.
                    if (survey.WiFiEndpoint != null)
                    {

                        uint maxNetworks = await networkManager.ReadMaxNetworksAsync().ConfigureAwait(false);

                        survey.MaxNetworks = maxNetworks;
                        List<string> configuredNetworks = await networkManager.ReadConfiguredNetworksAsync().ConfigureAwait(false);

                        survey.ConfiguredNetworks = configuredNetworks;


                        // WI-FI SCAN ERROR IS THROWN OFF HERE
                        try
                        {

                            // Scans for the given SSID, passing 1 as the second argument.
                            var scanResults = await networkManager.ScanWiFiNetworksAsync(wiFiSsid, 1).ConfigureAwait(false);


                            survey.ScanResults = scanResults;
                        }
                        catch (Exception sx)
                        {
                            // On failure ScanResults stays unset, and the survey still goes on to
                            // the Thread query.
                            survey.ScanError = sx.Message;     // Record error without throwing
                        }
                    }
                                        
                    // Thread
                    var networkManagerThread = new NetworkCommissioningManager(setupContext.PaseResult,
                    setupContext.ExchangeManager, setupContext.Connection);
                    // The Thread query runs whether or not the Wi-Fi part found an endpoint or a
                    // scan error.
                    survey.ThreadEndpoint = await ReadNetworkStatusAsync(networkManagerThread, setupContext,
                        NetworkCommissioningFeature.ThreadNetworkInterface).ConfigureAwait(false);
                    // With no Thread endpoint the feature map is 0.
                    survey.ThreadFeatureMap = (survey.ThreadEndpoint != null) ? networkManagerThread.FeatureMap : 0x00;

                    
                    return survey;
                }

                finally
                {
                    // Runs after a return or an exception once PASE has succeeded; if the revert
                    // itself throws, that exception replaces any earlier one.
                    if (generalManager != null)
                        await generalManager.RevertFailSafeAsync().ConfigureAwait(false);
                }

            } finally { setupContext.Dispose();  }
        }

    }
}
