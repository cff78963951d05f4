/*
 * Commissions a Matter device over Bluetooth LE. The device is validated, opened with a PASE
 * session over BLE, checked for a matching network commissioning endpoint, armed with a fail-safe
 * and given network credentials. It is then found on IP, either through the still-open BLE session
 * or through the caller's resolver. A CASE session is opened with the device over IP,
 * commissioning is completed and the device's endpoints are read. A CommissioningContext carries
 * the PASE result, exchange manager, connection, NOC and CASE result between steps and is disposed
 * at the end. InstallNocOverBleAsync runs only the BLE session stage, and
 * ResolveOperationalNodeAsync polls for the device's address during the main flow.
 */
using Zenvatix.Matter.Core.Ble;
using Zenvatix.Matter.Core.Commissioning.Case.Status;
using Zenvatix.Matter.Core.Commissioning.DeviceAttestation;
using Zenvatix.Matter.Core.Commissioning.GeneralCommissioning;
using Zenvatix.Matter.Core.Commissioning.Identity;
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
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using midaLio;

namespace Zenvatix.Matter.Core.Commissioning
{
    /// <summary>
    /// A Class for comissioning.
    /// </summary>
    public partial class CommissionManager : ICommissionManager, IDisposable
    {
        /// <summary>
        /// Each attempt calls the lambda again, so every retry starts a new
        /// SessionManager.EstablishPaseSessionAsync call with the same address, port and setup
        /// code.
        /// </summary>
        private static async Task<PaseResult> EstablishPaseSessionAsync(ExchangeManager exchangeManager, IConnection connection, IPAddress address, ushort port, string setupCode)
        {
            return await AsyncRetry.RetryAsync(
                () => SessionManager.EstablishPaseSessionAsync(exchangeManager, connection, address, port, setupCode),
                "CASE handshake",
                4,
                500
            );
        }

        /// <summary>
        /// The steps must run in this order, because each one uses context state set by an earlier
        /// one: PaseResult before endpoint lookup, Noc before node resolution, and the IP
        /// connection before CASE.
        /// </summary>
        public async Task<CommissionedDevice> CommissionOverBleAsync(IBlePeripheral peripheral, string passcode, ANetworkCredentials networkCredentials, OperationalNodeResolver operationalNodeResolver)
        {
            if(peripheral == null)
            {
                throw new ArgumentNullException(nameof(peripheral));
            }

            if (networkCredentials == null)
            {
                throw new ArgumentNullException(nameof(networkCredentials));
            }

            if(operationalNodeResolver == null)
            {
                throw new ArgumentNullException(nameof(operationalNodeResolver));
            }

            // This runs before the try block, so invalid credentials throw without raising a
            // Failed progress event and without any fail-safe revert.
            networkCredentials.Validate();
            // This stays null until the BLE session succeeds, and the catch block uses that to
            // skip the fail-safe revert when PASE never opened.
            GeneralCommissioningManager commissioningManager = null;
            CommissioningContext session = new CommissioningContext();
            // This becomes true once the BLE transports are released. After that, the fail-safe is
            // not reverted, because the BLE link it would travel over is gone.
            bool sessionEstablished = false;

            try
            {
                // Step 1: BLE PASE Handshake
                BleSessionResult bleSession = await ProcessBleSessionAsync(session, peripheral, passcode).ConfigureAwait(false);
                // This assignment is what allows the catch block to revert the fail-safe from this
                // point on.
                commissioningManager = bleSession.GetGeneralManager();

            // Step 1.5: Find the right endpoint
            NetworkCommissioningManager networkCommissioningManager = new NetworkCommissioningManager(session.PaseResult, session.ExchangeManager, session.Connection);

            // When no endpoint supports the required feature, the feature the device does offer is
            // read so the exception can report both the expected and the actual value.
            if (!await networkCommissioningManager.LocateAsync(session.GeneralInformation, networkCredentials.RequiredFeature).ConfigureAwait(false))
            {
                NetworkCommissioningFeature expectedFeature = networkCredentials.RequiredFeature;
                NetworkCommissioningFeature actualFeature = await NetworkRoutineAsync(session).ConfigureAwait(false);

                throw new UnsupportedNetworkTypeException(expectedFeature, actualFeature);
            }

            // Step 2: Arm Fail-Safe
            await commissioningManager.ArmFailSafeAsync(180, 3ul).ConfigureAwait(false);

            // Step 3: Send Network Details
            RaiseProgress(CommissioningStep.OperationalSession, $"{Strings.ConfiguringNetworkOnTheDevice}{networkCredentials.Description}");
            // The network is added only after the fail-safe armed just above, so a later failure
            // can be rolled back by RevertFailSafeAsync.
            await networkCommissioningManager.AddOrUpdateNetworkAsync(networkCredentials, 3ul).ConfigureAwait(false);

            // Step 3.5 Check for concurrent connections support
            bool supportsCaseWithConnection = session.GeneralInformation.SupportsConcurrent;

            // Step 4: Location Operational Certificates
            RaiseProgress(CommissioningStep.OperationalSession, $"{Strings.RetrievingOperationalCertificatesFromTheController}{networkCredentials.Description}");

            await ApplyNetworkCredentialsAsync(session, networkCommissioningManager, networkCredentials, supportsCaseWithConnection).ConfigureAwait(false);

            // Step 5: Switch to IP Comms (except new firmware - supportsCaseWithConnection)
            if (!supportsCaseWithConnection)
            {
                // A device without concurrent connection support loses the BLE link here. This
                // skips the BLE-based address lookup below and leaves only the caller's resolver.
                session.ReleaseTransports();
                sessionEstablished = true;
            }

            // Step 6: Locate the operational certificate once the controller has joined the network.
            RaiseProgress(CommissioningStep.OperationalSession, Strings.LocatingOperationalCertificate);
            OperationalNode operationalNode = null;

            if (!sessionEstablished)
            {
                // This lookup needs the PASE connection, so it only runs when the BLE transport is
                // still held. If it returns null, the resolver below is tried.
                operationalNode = await ResolveOperationalNodeAsync(session).ConfigureAwait(false);
            }

            if (operationalNode == null)
            {
                // The resolver gets the node ID from the NOC and a value of 90000. For example,
                // with no concurrent support the flow goes from the release above straight to this
                // call.
                operationalNode = await operationalNodeResolver(session.Noc.NodeId, 90000).ConfigureAwait(false);
            }

            if (operationalNode == null || operationalNode.IpAddress == null)
            {
                // Both a missing node and a node without an IP address end commissioning here.
                throw CreateNetworkException(supportsCaseWithConnection, networkCredentials);
            }
            
            Logger.Info(Strings.OperationalSession, Strings.OperationalCertificateLocated, String.Format(Strings.FoundDiscoveredOperationalNode, operationalNode));

            // Step 7: Run CASE with the returned IP Address and Port
            // BT connection is still alive for new FW
            if (!sessionEstablished)
            {
                ///reverting to the IP connection.
                if (session.Connection != null)
                {
                    // With concurrent support, the BLE connection stays open through address
                    // lookup and is closed here, just before the switch to IP.
                    await session.Connection.DisconnectAsync().ConfigureAwait(false);
                }
                session.ReleaseTransports();
                sessionEstablished = true;
            }

            RaiseProgress(CommissioningStep.OperationalSession, "");
            // This replaces the context's connection with one to the resolved address and port, so
            // the CASE handshake below runs over IP.
            session.UseTransport(ConnectionManager.CreateConnection(operationalNode.IpAddress, operationalNode.Port), CommissioningTransport.Ip);
            session.CaseResult = await SessionManager.EstablishCaseSessionAsync(session.ExchangeManager, session.Connection, operationalNode.IpAddress, operationalNode.Port, session.Noc).ConfigureAwait(false);

            if (session.CaseResult == null)
            {
                // This exception reaches the catch block, which reports Failed. No revert happens
                // there, because the transports were already switched.
                throw new Exception(Strings.EstablishCaseFailed);
            }

            // Final Step: All complete
            RaiseProgress(CommissioningStep.Finalising, "");
            // A new GeneralCommissioningManager is built on the CASE result, so
            // CommissioningComplete is sent over the operational session rather than PASE.
            await new GeneralCommissioningManager(session.CaseResult, session.ExchangeManager, session.Connection).CommissioningCompleteAsync().ConfigureAwait(false);

            // Step 8: Read Descriptor and Endpoint cluster lists from the device
            RaiseProgress(CommissioningStep.ReadingEndpoints, "");
            List<EndpointInfo> endpoints = await ReadEndpointsAsync(session).ConfigureAwait(false);

            // Step 9: Log BLE Commissioning Complete
            RaiseProgress(CommissioningStep.Complete, "");
            Logger.Info(Strings.CommissionManager, Strings.CommissioningComplete, string.Format(Strings.CommissioningCompleteLog, session.Noc.NodeId, networkCredentials.Description, operationalNode.IpAddress, endpoints.Count));

            // Return the commissioned device
            return new CommissionedDevice(session.GeneralInformation, session.Certificates, session.Attestation, session.CaseResult, operationalNode.IpAddress, endpoints);
        }
            catch (Exception e)
            {
                // Progress reports the failure first, then the exception is rethrown unchanged
                // with throw.
                RaiseProgress(CommissioningStep.Failed, e.Message);

                if (commissioningManager != null && !sessionEstablished)
                {
                    // The revert is attempted only while PASE exists and the BLE link is still
                    // held.
                    await commissioningManager.RevertFailSafeAsync().ConfigureAwait(false);
                }

                throw;
            }
            finally
            {
                // This disposes the context on both success and failure.
                session?.Dispose();
            }
        }

        /// <summary>
        /// Opens BTP and PASE and gives the device this fabric's operational credentials, without
        /// its network credentials.
        /// </summary>
        public async Task<BleCommissioningResult> InstallNocOverBleAsync(IBlePeripheral peripheral, string passcode)
        {
            // There are no argument checks here, unlike the full BLE flow. The context is disposed
            // after the result is built.
            var context = new CommissioningContext();
            try
            {
                await ProcessBleSessionAsync(context, peripheral, passcode).ConfigureAwait(false);
                // ProcessBleSessionAsync fills Noc and FabricId on the context. The return value
                // is computed before the finally block disposes the context.
                return new BleCommissioningResult(context.Noc.NodeId, context.FabricId);
            }
            finally
            {
                context.Dispose();
            }
        }

        /// <summary>
        /// This polls through the open PASE session for the device's operational address. The
        /// deadline is 45 s and rounds are 3 s apart, so there are at most about 15 rounds plus
        /// lookup time. Returning null lets the caller fall back to its resolver.
        /// </summary>
        private async Task<OperationalNode> ResolveOperationalNodeAsync(CommissioningContext context)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(45000d);

            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    List<IPAddress> addresses = await DiscoverAddressesAsync(context.PaseResult, false, context.ExchangeManager, context.Connection).ConfigureAwait(false);
                    // A null result, meaning no usable address in this round, leads to the delay
                    // and another round.
                    IPAddress address = SelectPreferredAddress(addresses);

                    if (address != null)
                    {
                        Logger.Info(Strings.CommissionManager, "Operational address found", string.Format("Found {0} address(es), using {1}", addresses.Count, address));
                        // The port is always Constants.MATTER_PORT. The instance name is derived
                        // from the NOC node ID.
                        return new OperationalNode
                        {
                            IpAddress = address,
                            Port = Constants.MATTER_PORT,
                            InstanceName = OperationalIdentity.ExpectedInstanceName(context.Noc.NodeId)
                        };
                    }

                    Logger.Debug(Strings.CommissionManager, "Operational address not found", string.Format("No usable address among {0} address(es)", addresses.Count));
                }
                catch (Exception ex)
                {
                    Logger.Debug(Strings.CommissionManager, "Operational address lookup failed", "Address lookup failed: " + ex.Message);
                    // Any lookup exception ends polling at once, without retrying, so the caller
                    // falls back to its resolver.
                    return null;
                }

                // The delay only follows a round that found no usable address.
                await Task.Delay(3000).ConfigureAwait(false);
            }

            return null;
        }

        /// <summary>
        /// This builds DeviceCertificates from the instance's PASE result, exchange manager,
        /// transport connection and responder session ID, then fetches the certificates into it and
        /// returns it.
        /// </summary>
        private async Task<DeviceCertificates> ReadAttestationCertificatesAsync()
        {
            DeviceCertificates deviceCertificates = new DeviceCertificates(paseResult, exchangeManager, transportConnection, responderSessionId);
            await deviceCertificates.GetDeviceCertificates();
            return deviceCertificates;
        }
    }
}
