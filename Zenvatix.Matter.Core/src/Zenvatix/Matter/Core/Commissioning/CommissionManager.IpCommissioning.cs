/*
 * Commissions a device reachable over IP through a fixed sequence: open a transport connection,
 * run PASE with the passcode, read device information and certificates, attest the device,
 * provision operational credentials, run cleanup, open a CASE session using the new NOC, verify
 * the device, then read endpoints and resolve a routable address. A progress step is raised before
 * each stage, and any failure raises a Failed step carrying a message. The connection, PASE
 * result, responder session id and CASE result are kept in instance fields as the sequence
 * advances. The remaining helpers probe network commissioning features, collect interface
 * addresses from General Diagnostics and build endpoint descriptions from each endpoint's server
 * cluster list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Zenvatix.Matter.Core.Commissioning.Case.Status;
using Zenvatix.Matter.Core.Commissioning.DeviceAttestation;
using Zenvatix.Matter.Core.Commissioning.DeviceInformation;
using Zenvatix.Matter.Core.Commissioning.GeneralCommissioning;
using Zenvatix.Matter.Core.Commissioning.NetworkCommissioning;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Core.Commissioning.Pase.Status;
using Zenvatix.Matter.Core.Connection.Exchange;
using Zenvatix.Matter.Core.Pase.Connection.Management;
using Zenvatix.Matter.Core.Pase.Connection.Transport;
using Zenvatix.Matter.Core.Utilities;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;
using Zenvatix.Matter.Shared;

namespace Zenvatix.Matter.Core.Commissioning
{
    /// <summary>
    /// Manages the commissioning of a IP-connected Matter device — establishes a PASE/CASE secure session,
    /// reads device information, validates attestation, provisions operational credentials,
    /// and finally reads the device endpoints.
    /// </summary>
    public partial class CommissionManager : ICommissionManager, IDisposable
    {
        #region Singular Connection Commissioning

        /// <summary>
        /// Commissions the device using the connection provided.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="port"></param>
        /// <param name="passcode"></param>
        /// <returns></returns>
        public async Task<CommissionedDevice?> ConnectionCommissioningAsync(IPAddress address, ushort port, 
            string passcode)
        {
            // One try block covers every stage, so a failure at any point is reported through a
            // Failed progress step before it propagates.
            try
            {
                // Establishing Connection
                RaiseProgress(CommissioningStep.Connecting);
                // The connection is stored in a field rather than a local, and the same object is
                // passed to the PASE and general commissioning steps below.
                transportConnection = ConnectionManager.CreateConnection(address, port);
                if (transportConnection == null)
                    throw new Exception($"{nameof(CommissionManager)} connection not established with ({address}).");

                // Establishing Secure Session
                RaiseProgress(CommissioningStep.SecureSession);
                // A null result is treated as a failed pairing, and its responder session id is
                // kept in a field once it is known to be non-null.
                paseResult = await EstablishPaseSessionAsync(exchangeManager, transportConnection, address, port, passcode);

                // Validate Commissioning Results
                if (paseResult == null)
                    throw new Exception("PASE pairing unexpectedly ended.");

                // Store Responder Session Id
                responderSessionId = paseResult.ResponderSessionId;

                // Retrieving Device Information
                RaiseProgress(CommissioningStep.DeviceInformation);
                var generalInformation = await ReadDeviceInfoAsync();

                // A vendor and product pair is appended on every run, and nothing here checks
                // whether the pair is already present.
                Products.Add(new Product(generalInformation.VendorId, generalInformation.ProductId));

                // Device Attestation
                RaiseProgress(CommissioningStep.Attestation);
                var deviceCertificates = await ReadDeviceCertificatesAsync();

                // Handle Attestation Verdict
                var gcManager = new GeneralCommissioningManager(paseResult, exchangeManager, transportConnection);
                // A declined attestation arrives as an AttestationDeclinedException, which the
                // first catch handles.
                var attestationResult = await AttestDeviceAsync(paseResult, generalInformation,
                    deviceCertificates, gcManager);

                // Credentials Provisioning
                RaiseProgress(CommissioningStep.Credentials);
                var certificatesManager = await InitOperationalCredentialsAsync(deviceCertificates);

                // OperationalSession Establishment
                RaiseProgress(CommissioningStep.OperationalSession);
                // Cleanup runs after credentials are provisioned and before the CASE session is
                // opened, so the CASE step comes after it in order.
                await RunCleanupAsync();

                // Establishing Case Session 
                caseResult = await EstablishCaseSessionAsync(address, port, certificatesManager.Noc);

                // Validate Case Results
                if (caseResult == null)
                    throw new Exception($"{nameof(CommissionManager)} CASE session was not established.");

                // Finish Commissioning
                RaiseProgress(CommissioningStep.Finalising);

                // A failed verification returns null without throwing and without a Failed
                // progress step, so callers must check for null as well as catch exceptions.
                var isNetworkReady = await VerifyDeviceAsync();
                if (!isNetworkReady)
                    return null;

                // Reading Endpoints
                RaiseProgress(CommissioningStep.ReadingEndpoints);
                var endpointInfos = await ListEndpointsAsync(generalInformation);

                // Get Devices Routable Ip Address
                var ipAddress = await ResolveLinkLocalAddressAsync(address);
                // Complete is raised only after the endpoints are listed and the address is
                // resolved.
                RaiseProgress(CommissioningStep.Complete);
                Logger.Info(nameof(CommissionManager), nameof(ConnectionCommissioningAsync),
                    $"Device Commissioned: {certificatesManager.Noc.NodeId}, " +
                    $"IP: {ipAddress}, Endpoints: {endpointInfos.Count}");

                // Return Results
                return new CommissionedDevice(generalInformation, deviceCertificates, attestationResult, caseResult, ipAddress, endpointInfos);
            }

            #region Exceptions

            catch (AttestationDeclinedException adex)
            {
                // The verdict's message is reported, and the bare throw keeps the original
                // exception type and stack trace for the caller.
                RaiseProgress(CommissioningStep.Failed, adex.Verdict.Message);
                throw;
            }
            catch (Exception ex)
            {
                RaiseProgress(CommissioningStep.Failed, ex.Message);
                // Every other exception is wrapped in a plain Exception whose message contains the
                // original's ToString text; the original is not passed as the InnerException.
                throw new Exception($"{nameof(CommissionManager)} failed commissioning stack with exception ({ex}).");
            }

            #endregion
        }

        #endregion

        #region Routines

        /// <summary>
        /// Probes the Thread, Wi-Fi and Ethernet features in that order and ORs each one that is
        /// located into a flags value that starts at its default of zero; for example, if only
        /// Thread and Wi-Fi are located, the result is ThreadNetworkInterface |
        /// WiFiNetworkInterface.
        /// </summary>
        public async Task<NetworkCommissioningFeature> NetworkRoutineAsync(CommissioningContext context)
        {
            var feature = default(NetworkCommissioningFeature);
            var manager = new NetworkCommissioningManager(context.PaseResult, context.ExchangeManager, context.Connection);

            NetworkCommissioningFeature[] features =
            [
                NetworkCommissioningFeature.ThreadNetworkInterface,
                NetworkCommissioningFeature.WiFiNetworkInterface,
                NetworkCommissioningFeature.EthernetNetworkInterface
            ];

            foreach (var networkCommissioningFeature in features)
            {
                // ReadNetworkStatusAsync turns both a failed locate and any thrown exception into
                // null, so a failed probe counts as absent and the loop continues.
                var endpoint = await ReadNetworkStatusAsync(manager, context, networkCommissioningFeature).ConfigureAwait(false);
                if (endpoint is not null)
                    feature |= networkCommissioningFeature;
            }

            return feature;
        }

        #endregion

        #region Network Addresses

        /// <summary>
        /// Sends a read for General Diagnostics attribute 0 on endpoint 0 and gathers addresses
        /// from each enabled interface entry; a status response or non-container data produces an
        /// empty list instead of an exception.
        /// </summary>
        private static async Task<List<IPAddress>> DiscoverAddressesAsync(Zenvatix.Matter.Core.Utilities.AResult result,
            bool includeStatus, ExchangeManager exchanges, IConnection connection)
        {
            var addresses = new List<IPAddress>();

            // Read Network Interfaces From General Diagnostics
            var reportDataMessage = await MessageSender.SendStandardReadRequestAsync(result, exchanges, connection, 0,
                Cluster.GeneralDiagnostics, 0u, includeStatus).ConfigureAwait(false);

            if (reportDataMessage.IsStatusResponse)
                return addresses;

            if (!(reportDataMessage.Data is ATlvContainer interfaces))
                return addresses;

            foreach (var element in interfaces.Children)
            {
                // Children that are not containers, or whose flag check fails, add nothing.
                if (element is ATlvContainer networkInterface && IsFlagEnabled(networkInterface))
                {
                    // Values under tag 6 are appended before those under tag 5 for each interface,
                    // which sets the order of the returned list.
                    AppendAddresses(networkInterface, 6ul, addresses);
                    AppendAddresses(networkInterface, 5ul, addresses);
                }
            }

            return addresses;
        }

        #endregion

        #region Endpoints

        /// <summary>
        /// Reads endpoint 0 first, then each non-zero id in the parts list; the filter stops the
        /// root from being read twice, so a parts list of [0, 1, 2] leads to reads of 0, 1 and 2.
        /// DeviceTypes is cleared at the start of each call.
        /// </summary>
        private async Task<List<EndpointInfo>> CollectEndpointsAsync(DeviceGeneralInformation generalInformation,
            CaseResult caseResult, ExchangeManager exchanges, IConnection connection)
        {
            var endpoints = new List<EndpointInfo>();
            DeviceTypes.Clear();

            // Root Endpoint
            var rootEndpoint = await ReadEndpointInfoAsync(0, caseResult, exchanges, connection);
            // A missing root endpoint is skipped silently, while a missing parts-list endpoint
            // throws below.
            if (rootEndpoint != null)
                endpoints.Add(rootEndpoint);

            // Remaining Endpoints From Parts List
            foreach (var endpointId in generalInformation.PartsList.Where(part => part != 0))
            {
                var endpoint = await ReadEndpointInfoAsync(endpointId, caseResult, exchanges, connection);
                if (endpoint == null)
                    throw new Exception($"{nameof(CommissionManager)} failed reading endpoint ({endpointId}).");

                endpoints.Add(endpoint);
            }

            return endpoints;
        }

        /// <summary>
        /// One endpoint: its server clusters and device types from the Descriptor cluster, and the
        /// node label of a bridged device.
        /// </summary>
        private async Task<EndpointInfo> ReadEndpointInfoAsync(int endpointId, CaseResult caseResult, ExchangeManager exchanges, IConnection connection)
        {
            // A null server list means the endpoint cannot be described, and null is returned to
            // the caller.
            var servers = await ReadServerListAsync(caseResult, exchanges, connection, endpointId);
            if (servers == null)
                return null;

            // Each server list entry is converted to an unsigned integer and cast to Cluster.
            var clusters = servers.Children.Select(cluster => (Cluster)TlvConverter.ConvertToUint(cluster)).ToList();
            // The two awaits in the initializer run one after the other, and the label read
            // happens only for endpoints whose server list includes the bridged device cluster;
            // for example, endpoint 3 without that cluster is named "Endpoint 3".
            return new EndpointInfo
            {
                EndpointId = endpointId,
                EndpointName = clusters.Contains(Cluster.BridgedDeviceBasicInformation)
                    ? await GetDeviceLabel(caseResult, exchanges, connection, endpointId)
                    : $"Endpoint {endpointId}",
                DeviceType = await QueryRootDeviceTypesAsync(caseResult, exchanges, connection, endpointId),
                Clusters = clusters,
            };
        }

        #endregion

        #region Network Interface Feature

        /// <summary>
        /// Returns the manager's Endpoint only when LocateAsync succeeds for the given feature, and
        /// null when it fails or throws. Endpoint is read straight after the locate call because
        /// the same manager is reused for every feature.
        /// </summary>
        private static async Task<byte?> ReadNetworkStatusAsync(NetworkCommissioningManager manager, 
            CommissioningContext context, NetworkCommissioningFeature networkCommissioningFeature)
        {
            try
            {
                var isLocate = await manager.LocateAsync(context.GeneralInformation, networkCommissioningFeature).ConfigureAwait(false);
                return isLocate ? manager.Endpoint : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion
    }
}
