/*
 * Drives the Bluetooth LE leg of commissioning. It opens a BTP link, runs a PASE handshake over
 * it, reads device information, sets the regulatory configuration, reads certificates and attests
 * the device, then installs operational credentials and checks that the device's fabric count
 * rose. Each step stores its result on the CommissioningContext, and later steps read those values
 * back (PaseResult, GeneralInformation, Certificates), so the steps must run in this order. Helper
 * methods read basic information and a bridged device label. Another helper reads endpoints over
 * an established CASE session with retries and falls back to an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Zenvatix.Matter.Core.Ble;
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
using Zenvatix.Matter.Shared;
using midaLio;

namespace Zenvatix.Matter.Core.Commissioning
{
    /// <summary>
    /// Orchestrates the end-to-end Matter commissioning lifecycle.
    /// </summary>
    public partial class CommissionManager : ICommissionManager, IDisposable
    {
        /// <summary>
        /// Opens the Bluetooth LE transport, establishes PASE and provisions the device
        /// up to the operational credentials.
        /// </summary>
        /// <param name="context">Commissioning context that receives the session results.</param>
        /// <param name="blePeripheral">BLE peripheral discovered and connected by the platform layer.</param>
        /// <param name="passcode">Setup passcode used for the PASE handshake.</param>
        /// <returns>The general commissioning manager together with the fabric counts before and after.</returns>
        private async Task<BleSessionResult> ProcessBleSessionAsync(
            CommissioningContext context,
            IBlePeripheral blePeripheral,
            string passcode)
        {
            // --- Layer 1: BLE transport + PASE handshake ---
            var btpConnection = new BtpConnection(blePeripheral);
            // If opening fails, the BTP connection is disposed here and the exception rethrown;
            // only this open step disposes it within this method.
            try
            {
                this.RaiseProgress(CommissioningStep.Connecting, "");
                await btpConnection.OpenAsync(30000).ConfigureAwait(false);
            }
            catch (Exception)
            {
                btpConnection.Dispose();
                throw;
            }

            // Registers the BTP connection as the context's transport; the PASE call below reads
            // context.ExchangeManager and context.Connection, so this must come first.
            context.UseTransport(btpConnection, CommissioningTransport.Ble);

            this.RaiseProgress(CommissioningStep.SecureSession, "");

            // Over BLE there is no IP peer, so IPAddress.None and port 0 are passed where an
            // address and port would go.
            context.PaseResult = await SessionManager.EstablishPaseSessionAsync(
                context.ExchangeManager,
                context.Connection,
                IPAddress.None,
                0,
                passcode)
                .ConfigureAwait(false);

            // A null result means no session came out of the handshake; every later step needs
            // PaseResult, so the method stops here with MME-901.
            if (context.PaseResult == null)
            {
                throw new Exception("MME-901: PASE error or PASE not being established (BLE path)");
            }

            // --- Layer 2: General Commissioning over BTP ---
            var generalCommissioningManager = new GeneralCommissioningManager(
                context.PaseResult,
                context.ExchangeManager,
                context.Connection);

            // The result object carries the general commissioning manager back to the caller,
            // along with the fabric counts read before and after.
            var sessionResult = new BleSessionResult();
            sessionResult.SetGeneralManager(generalCommissioningManager);

            // 4. Device Information
            this.RaiseProgress(CommissioningStep.DeviceInformation, "");
            context.GeneralInformation = await this.ReadGeneralInfoAsync(context).ConfigureAwait(false);

            // Records the CommissionedFabrics value read before any NOC is added, as the baseline
            // for the check at the end.
            sessionResult.SetFabricCountBefore(context.GeneralInformation.CommissionedFabrics);

            this.RaiseProgress(CommissioningStep.DeviceInformation, "Device information received");

            // Runs after device information is read and before attestation; the location enum is
            // cast to ulong for the call.
            await generalCommissioningManager.SetRegulatoryConfigAsync(
                "XX",
                (ulong)RegulatoryLocationType.IndoorOutdoor)
                .ConfigureAwait(false);

            // 5. Attestation
            this.RaiseProgress(CommissioningStep.Attestation, "");
            // Certificates are stored on the context before attestation because
            // CreateOperationalCredentialsAsync later builds its manager from
            // context.Certificates.
            context.Certificates = await this.ReadCertificatesAsync(context).ConfigureAwait(false);

            context.Attestation = await this.AttestDeviceAsync(
                    context.PaseResult,
                    context.GeneralInformation,
                    context.Certificates,
                    generalCommissioningManager)
                .ConfigureAwait(false);

            // 6. Operational Credentials
            this.RaiseProgress(CommissioningStep.Credentials, "");
            // Depends on context.PaseResult and context.Certificates, both set above.
            var operationalCredentials = await this.CreateOperationalCredentialsAsync(context).ConfigureAwait(false);

            context.Noc = operationalCredentials.Noc;
            context.FabricId = operationalCredentials.FabricId;

            // 7. Fabric count after adding the NOC
            sessionResult.SetFabricCountAfter(await this.ReadCommissionedFabricsAsync(context).ConfigureAwait(false));

            // Verify fabric count increased
            if (sessionResult.GetFabricCountAfter() <= sessionResult.GetFabricCountBefore())
            {
                // The count must strictly grow: with 1 before and 1 after, this throws with "(1)";
                // with 2 after, the result is returned.
                throw new Exception(string.Format(
                    "Failed to add a commissioned fabric to the device ({0})",
                    sessionResult.GetFabricCountAfter()));
            }

            return sessionResult;
        }

        /// <summary>
        /// Builds from the instance fields rather than from a context, and returns the same
        /// DeviceGeneralInformation object once its retriever has filled it.
        /// </summary>
        private async Task<DeviceGeneralInformation> ReadBasicInfoAsync()
        {
            var generalInformationManager = new DeviceGeneralInformation(
                this.paseResult,
                this.exchangeManager,
                this.transportConnection);

            await generalInformationManager.DeviceGeneralInformationRetriever();
            return generalInformationManager;
        }

        /// <summary>
        /// Reads attribute 0x05 of the Bridged Device Basic Information cluster
        /// on the given endpoint via a standard read request.
        /// </summary>
        public async Task<string> GetDeviceLabel(CaseResult caseResult, ExchangeManager exchangeManager, IConnection connection, int endpointId)
        {
            // Reads attribute 5 through the CASE session; the final true is the flag that
            // ReadEndpointsAsync passes by name as commissioned.
            var reportData = await MessageSender.SendStandardReadRequestAsync(
                caseResult,
                exchangeManager,
                connection,
                endpointId,
                Cluster.BridgedDeviceBasicInformation,
                5u,
                true);

            // The report's TLV element is decoded to a string and returned as the label.
            return Utilities.Serialisation.Tlv.TlvConverter.ConvertToString(reportData.Data);
        }

        /// <summary>
        /// Requests the device's CSR, installs this fabric's root and gives the device its NOC.
        /// </summary>
        private async Task<(NodeOperationalCertificate Noc, ulong FabricId)> CreateOperationalCredentialsAsync(CommissioningContext context)
        {
            // The manager is built from the PASE session and the certificates, and it is disposed
            // in the finally block whether the steps succeed or throw.
            var operationalCredentialsManager = new OperationalCredentialsManager(context.PaseResult, context.Certificates);
            try
            {
                // The order matters: the CSR is fetched first, the trusted root is installed, and
                // only then is the NOC generated from the CSR and added.
                var csr = await operationalCredentialsManager.GetCsrAsync().ConfigureAwait(false);
                await operationalCredentialsManager.AddTrustedRootAsync().ConfigureAwait(false);
                var noc = await operationalCredentialsManager.GenerateNocAsync(csr).ConfigureAwait(false);
                await operationalCredentialsManager.AddNocAsync().ConfigureAwait(false);
                // The fabric ID is read as a big-endian 64-bit value from the first eight bytes of
                // CoreNodeCertificate.FabricIdBytes; for example, bytes 00 00 00 00 00 00 01 2C
                // give 300. Fewer than eight bytes makes this throw.
                return (noc, System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(CoreNodeCertificate.FabricIdBytes));
            }
            finally
            {
                operationalCredentialsManager.Dispose();
            }
        }

        private async Task<List<EndpointInfo>> ReadEndpointsAsync(CommissioningContext context)
        {
            try
            {
                // The whole read runs inside AsyncRetry with the label "GetSupportDeviceEndpoints"
                // and the arguments 2 and 500; the warning below speaks of 2 tries.
                return await AsyncRetry.RetryAsync<List<EndpointInfo>>(async () =>
                {
                    // Reads the Descriptor ServerList on endpoint 0 over the CASE session, so
                    // context.CaseResult must already be set.
                    var serverListReport = await MessageSender.SendStandardReadRequestAsync(
                        context.CaseResult,
                        context.ExchangeManager,
                        context.Connection,
                        0,
                        Cluster.Descriptor,
                        (uint)DescriptorAttributes.ServerList,
                        commissioned: true).ConfigureAwait(false);

                    var tlvElements = serverListReport.Data;

                    // Decode the TLV array of cluster IDs
                    var tlvArray = (Utilities.Serialisation.Tlv.ATlvContainer)tlvElements;
                    // The cast above throws if Data is not a TLV container, which fails this
                    // attempt; otherwise each child is converted to a uint and then to a Cluster.
                    var clusters = tlvArray.Children
                                     .Select(element => (Cluster)Utilities.Serialisation.Tlv.TlvConverter.ConvertToUint(element))
                                     .ToList();

                    var deviceServerSideClusterIDsString = clusters
                        .Select(cluster => string.Format("{0:X4}", (uint)cluster)).ToList();

                    // The list returned comes from CollectEndpointsAsync, which uses the context's
                    // general information and CASE session.
                    return await CollectEndpointsAsync(context.GeneralInformation, context.CaseResult, context.ExchangeManager, context.Connection).ConfigureAwait(false);
                }, "GetSupportDeviceEndpoints", 2, 500).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Once every attempt has failed, the code logs MME-904 and returns an empty list,
                // so the caller gets no endpoints instead of an exception.
                Logger.Warning("CommissionMgr", "MME-904", "MME-904: GetSupportDeviceEndpoints get Endpoint Ids didn't succeed after connection required in all tries 2: " + ex.Message);
                return new List<EndpointInfo>();
            }
        }
    }
}
