/*
 * Drives one device from first contact to a commissioned state over a single transport connection.
 * It establishes PASE, sets the regulatory configuration, reads general information and
 * certificates, attests the device, then requests a CSR and installs the trusted root and NOC.
 * After that it establishes CASE, sends commissioning complete, tries session key approval and
 * enumerates endpoints. The fields exchangeManager, transportConnection, paseResult and caseResult
 * are filled in this order, and each later step reads what the earlier ones stored. Progress goes
 * out through the ProgressUpdate delegate, and a rejected attestation reverts the fail-safe over
 * the PASE session.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Zenvatix.Matter.Core.Ble;
using Zenvatix.Matter.Core.Commissioning.Case;
using Zenvatix.Matter.Core.Commissioning.Case.Status;
using Zenvatix.Matter.Core.Commissioning.DeviceAttestation;
using Zenvatix.Matter.Core.Commissioning.DeviceInformation;
using Zenvatix.Matter.Core.Commissioning.GeneralCommissioning;
using Zenvatix.Matter.Core.Commissioning.NetworkCommissioning;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Core.Commissioning.SessionKeyApproval;
using Zenvatix.Matter.Core.Commissioning.Pase.Status;
using Zenvatix.Matter.Core.Commissioning.Pase;
using Zenvatix.Matter.Core.Connection.Exchange;
using Zenvatix.Matter.Core.Pase.Connection.Management;
using Org.BouncyCastle.Crypto.Parameters;
using Zenvatix.Matter.Core.Pase.Connection.Transport;
using Zenvatix.Matter.Core.Pase.Messages;
using Zenvatix.Matter.Core.Utilities;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;
using Zenvatix.Matter.Shared;
using static Zenvatix.Matter.Core.Commissioning.DeviceInformation.DeviceGeneralInformation;
using static Zenvatix.Matter.Core.Commissioning.Pase.Status.PaseResult;
using static Zenvatix.Matter.Core.Utilities.Serialisation.Tlv.TlvConverter;
using static Zenvatix.Matter.Shared.Logger;

namespace Zenvatix.Matter.Core.Commissioning {
    using StringDecoder = midaLio.StringDecoder;

    /// <summary>
    /// Orchestrates the complete Matter commissioning process:
    /// 1. PASE (Password Authenticated Session Establishment) for encrypted commissioning channel
    /// 2. Device attestation
    /// 3. Operational credentials (Node ID assignment)
    /// 4. CASE (Certificate Authenticated Session Establishment)
    /// 5. Commissioning complete
    /// </summary>
    public partial class CommissionManager : ICommissionManager, IDisposable {
        public IAttestationTrustStore AttestationTrustStore;

        /// <summary>
        /// Consulted only for a verdict whose status is Unverified; a false answer aborts
        /// commissioning, and when this is null an unverified device is accepted.
        /// </summary>
        public Func<AttestationVerdict, Task<bool>> ConfirmUnverifiedDevice;

        /// <summary>
        /// Created once per instance and shared by the PASE, CASE and session key approval steps;
        /// disposed in Dispose.
        /// </summary>
        readonly ExchangeManager exchangeManager;
        /// <summary>
        /// Set by CommissionDeviceAsync and used by every PASE and CASE exchange; it is disposed
        /// after endpoint enumeration and again, through a null-conditional call, in Dispose.
        /// </summary>
        IConnection transportConnection;
        ushort responderSessionId;
        /// <summary>
        /// Session that GeneralCommissioningManager, OperationalCredentialsManager and
        /// RunCleanupAsync build on, so the revert in RunCleanupAsync runs over this PASE session.
        /// </summary>
        PaseResult paseResult;
        /// <summary>
        /// Supplies the session index to release, the node ID and the encryption keys copied into
        /// the returned OperationalDevice.
        /// </summary>
        CaseResult caseResult;

        /// <summary>
        /// Invoked with a step and an optional description; DeviceInfo, Attestation and
        /// CaseHandshake are raised twice, first with null and then with a detail text.
        /// </summary>
        public CommissioningProgress ProgressUpdate;
        public List<Product> Products = [];
        public List<ushort> DeviceTypes = [];

        public CommissionManager() {
            exchangeManager = new ExchangeManager();
        }

        static string resourceLabel = "Clusters/AccessControl.xml";

        #region Unified Commissioning Method

        /// <summary>
        /// Performs the complete Matter commissioning process
        /// </summary>
        /// <param name="ipAddress">IP address of the device</param>
        /// <param name="port">Port of the device</param>
        /// <param name="passcode">Pairing code or passcode for PASE authentication</param>
        /// <returns>Commissioned device with operational credentials</returns>
        public async Task<CommissionedDevice> CommissionDeviceAsync(IPAddress ipAddress, ushort port,
            string passcode
        ) {
            // Phase 1: PASE Commissioning

            ProgressUpdate?.Invoke(CommissioningStep.PaseHandshake, null);
            // Each call opens a new connection and stores it in the field, where all later steps
            // and Dispose find it.
            transportConnection = ConnectionManager.CreateConnection(ipAddress, port);
            // Establish PASE commissioning session
            paseResult = await EstablishPaseSessionAsync(exchangeManager, transportConnection, ipAddress, port, passcode);

            // The context carries the PASE session for the reads done over PASE: general
            // information, device certificates and the attestation signer certificate.
            var context = new CommissioningContext(paseResult, exchangeManager, transportConnection);

            ProgressUpdate?.Invoke(CommissioningStep.DeviceInfo, null);
            var generalCommissioning = new GeneralCommissioningManager(paseResult, exchangeManager, transportConnection);
            // Regulatory configuration is sent over PASE, with the IndoorOutdoor location type,
            // before any general information is read.
            await generalCommissioning.SetRegulatoryConfigAsync("XX", (ulong)RegulatoryLocationType.IndoorOutdoor);
            var general = await ReadGeneralInfoAsync(context);

            ProgressUpdate?.Invoke(CommissioningStep.Attestation, null);
            var deviceCertificates = await ReadCertificatesAsync(context);

            ProgressUpdate?.Invoke(CommissioningStep.OperationalCredentials, null);
            // The same credentials manager serves the CSR, root and NOC steps and is disposed once
            // the NOC is added.
            var operationalCredentialsManager = await InitOperationalCredentialsAsync(deviceCertificates);

            // Certification test: verify the operational certificate chains to a trusted Matter root store,
            // at device attestation so the verdict is known before the session is finalised.
            var attestationVerdict = await AttestDeviceAsync(paseResult, general, deviceCertificates,
                generalCommissioning);

            // Only a NoTrustStore result goes through ContinueAfterAttestationAsync; any other
            // result continues directly. A false answer reverts the fail-safe and returns a failed
            // device without throwing, while a Rogue status throws from inside the helper.
            if (attestationVerdict.Result == AttestationResult.NoTrustStore && !await ContinueAfterAttestationAsync(attestationVerdict, generalCommissioning)) {
                await RunCleanupAsync();
                return new CommissionedDevice {
                    Success = false,
                    Error = CommissioningVerdictSummary.RejectAbortMessage,
                };
            }

            ProgressUpdate?.Invoke(CommissioningStep.ComplyingPolicy, null);

            // Request CSR
            RaiseProgress(CommissioningStep.OperationalCsrRequest, null);
            // The CSR obtained here is the input to GenerateNocAsync below, so this request must
            // come first.
            var csr = await operationalCredentialsManager.GetCsrAsync();

            // Install roots
            ProgressUpdate?.Invoke(CommissioningStep.InstallRoot, null);
            // The trusted root is installed before the NOC is generated and added.
            await operationalCredentialsManager.AddTrustedRootAsync();

            // Populate attestation signer certificate
            ProgressUpdate?.Invoke(CommissioningStep.PopulateAttestationSignerCertificate, null);
            // Read over PASE while that session is still in use; its RawData becomes the
            // attestation certificate of the result.
            var deviceAttestationSignerCertificate = await context.PopulateAttestationSignerCertificateOverPaseAsync();

            // Install NOC
            ProgressUpdate?.Invoke(CommissioningStep.InstallNOC, null);
            // The NOC is generated from the device CSR; this certificate object is kept for the
            // CASE handshake and for the public key in the result.
            var operationalCertificate = await operationalCredentialsManager.GenerateNocAsync(csr);
            await operationalCredentialsManager.AddNocAsync();
            // Disposed right after the NOC is added, so the manager must not be used past this
            // point.
            operationalCredentialsManager.Dispose();

            // Phase 2: CASE Session Establishment
            ProgressUpdate?.Invoke(CommissioningStep.CaseHandshake, null);

            // CASE runs on the same exchange manager and connection as PASE, authenticated with
            // the freshly generated operational certificate.
            caseResult = await EstablishCaseSessionAsync(ipAddress, port, operationalCertificate);

            // Phase 3: Commissioning Completion (using CASE session)
            ProgressUpdate?.Invoke(CommissioningStep.CompletingCommissioning, null);

            // Commissioning complete is sent over the CASE session.
            await CompleteCommissioningAsync(generalCommissioning);

            // Phase 4: Session Key Approval (optional - lightweight PASE session to approve session keys)
            ProgressUpdate?.Invoke(CommissioningStep.ApprovingSessionKeys, null);

            // Starts as true so that an exception during approval leaves commissioning approved;
            // only an explicit false result changes the outcome.
            bool approved = true;
            try {
                var skaMgr = new SessionKeyApprovalManager();
                approved = await skaMgr.ApproveSessionKeysAsync(exchangeManager, ipAddress, port, passcode);
            } catch (Exception skaEx) {
                // SessionKeyApproval is optional; default to approved on error
                Error(nameof(CommissionManager), nameof(CommissionDeviceAsync), ErrorTextExceptionFilter(skaEx));
            }

            // Get endpoint information (using CASE session)
            ProgressUpdate?.Invoke(CommissioningStep.EnumeratingEndpoints, null);
            // With approval refused no endpoints are read, and the result's Error is left empty.
            var endpoints = approved ? await CollectEndpointsAsync(general, caseResult, exchangeManager, transportConnection) : [];

            ProgressUpdate?.Invoke(CommissioningStep.Finalizing, null);

            // Release the CASE session before building the result (it was only needed for the
            // exchanges above); the next command re-establishes CASE on demand.
            try {
                // A failure while releasing the CASE session or disposing the connection is only
                // logged at debug level and does not fail commissioning.
                SessionManager.ReleaseSession(caseResult.SessionIndex);
                transportConnection?.Dispose();
            } catch (Exception releaseEx) {
                Debug(nameof(CommissionManager), nameof(CommissionDeviceAsync), ErrorTextExceptionFilter(releaseEx));
            }

            var attestationCertificate = deviceAttestationSignerCertificate.RawData;

            ProgressUpdate?.Invoke(CommissioningStep.Done, null);
            // The fabric ID is read as a big-endian 64-bit value, and the operational public key
            // is taken in uncompressed EC point form, which relies on the certificate key being an
            // EC key. For Error, an approved device with an Unverified verdict and message M gets
            // string.Format(Strings.CredentialsNotVerified, M), any other approved verdict gets
            // its message as it is, and an unapproved one gets an empty string.
            return new CommissionedDevice {
                Success = true,
                OperationalDevice = new OperationalDevice(
                    ipAddress,
                    port,
                    endpoints,
                    caseResult.NodeId,
                    System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(CoreNodeCertificate.FabricIdBytes),
                    caseResult.SharedSecret,
                    false,
                    caseResult.EncryptionKeys.I2rKey,
                    caseResult.EncryptionKeys.R2iKey,
                    caseResult.EncryptionKeys.DeviceAttestationChallenge,
                    ((ECPublicKeyParameters)operationalCertificate.X509.GetPublicKey()).Q.GetEncoded(false),
                    attestationCertificate,
                    general
                    ),
                Error = approved
                    ? attestationVerdict.Status == DeviceAttestationStatus.Unverified
                          ? string.Format(Strings.CredentialsNotVerified, attestationVerdict.Message)
                          : attestationVerdict.Message
                    : "",
            };
        }

        #endregion

        #region Commissioning

        /// <summary>
        /// Both branches build the message from the credential description and 90. Concurrent
        /// support yields a plain Exception, and otherwise a NonConcurrentRevertException carrying
        /// 180, with 180 also formatted into its message.
        /// </summary>
        Exception CreateNetworkException(bool supportsConcurrentConnection, ANetworkCredentials credentials) {
            string message = string.Format(StringDecoder.Decode(""), credentials.Description, 90);
            if (supportsConcurrentConnection) {
                return new Exception(message + StringDecoder.Decode(""));
            }
            return new NonConcurrentRevertException(180, message + StringDecoder.Decode("") + string.Format(StringDecoder.Decode(""), (ushort)180));
        }

        /// <summary>
        /// Reads element 1 as a bool, and any exception, such as a missing element or an
        /// unconvertible type, makes the flag count as enabled.
        /// </summary>
        static bool IsFlagEnabled(ATlvContainer container) {
            try {
                return ConvertToBool(container.GetTlvElement(1ul));
            } catch (Exception) {
                return true;
            }
        }

        /// <summary>
        /// Adds only 4- or 16-byte entries, which map to IPv4 and IPv6 addresses, and skips any
        /// other length or null. A missing or non-container tag returns quietly, and an exception
        /// is logged at debug level and stops the loop, keeping the addresses already added.
        /// </summary>
        static void AppendAddresses(ATlvContainer container, ulong tag, List<IPAddress> addresses) {
            try {
                var list = container.GetTlvElement(tag) as ATlvContainer;
                if (list == null) {
                    return;
                }
                foreach (ATlvElement element in list.Children) {
                    byte[] bytes = ConvertToByteArray(element);
                    if (bytes != null && (bytes.Length == 4 || bytes.Length == 16)) {
                        addresses.Add(new IPAddress(bytes));
                    }
                }
            } catch (Exception ex) {
                Debug(StringDecoder.Decode(""), StringDecoder.Decode(""), string.Format(StringDecoder.Decode(""), tag, ex.Message));
            }
        }

        static IPAddress SelectPreferredAddress(List<IPAddress> addresses) {
            IPAddress linkLocal = null;
            foreach (var address in addresses) {
                if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && address.IsIPv6LinkLocal) {
                    if (linkLocal == null) {
                        linkLocal = address;
                    }
                } else {
                    return address;
                }
            }
            return linkLocal;
        }

        async Task<DeviceGeneralInformation> ReadGeneralInfoAsync(CommissioningContext context) {
            var general = await context.ReadGeneralInformationOverPaseAsync();

            // Raises DeviceInfo a second time, now with the product name as description.
            RaiseProgress(CommissioningStep.DeviceInfo, general.ProductName);

            return general;
        }

        async Task<DeviceCertificates> ReadCertificatesAsync(CommissioningContext context) {
            var deviceCertificates = await context.GetDeviceCertificateAsync();

            // The description is "vendor PAI" when a PAI certificate was returned, and
            // Strings.NetworkOperationalTerminated otherwise.
            RaiseProgress(CommissioningStep.Attestation, deviceCertificates.PAI != null ? "vendor PAI" : Strings.NetworkOperationalTerminated);
            return deviceCertificates;
        }

        /// <summary>
        /// A Rogue status reverts the fail-safe itself and then throws, so the caller's own revert
        /// and failed result are never reached. A status other than Unverified, or Unverified with
        /// no callback set, returns true.
        /// </summary>
        async Task<bool> ContinueAfterAttestationAsync(AttestationVerdict verdict, GeneralCommissioningManager generalCommissioning) {
            if (verdict.Status == DeviceAttestationStatus.Rogue) {
                await RunCleanupAsync();
                throw new Exception(CommissioningVerdictSummary.RejectAbortMessage);
            }
            if (verdict.Status != DeviceAttestationStatus.Unverified || ConfirmUnverifiedDevice == null) {
                return true;
            }
            return await ConfirmUnverifiedDevice(verdict);
        }

        async Task<OperationalCredentialsManager> InitOperationalCredentialsAsync(DeviceCertificates deviceCertificates) {
            // The description is the certificates' hash code as eight hex digits; a hash of 255
            // gives "0x000000FF".
            RaiseProgress(CommissioningStep.AssigningAddress, $"0x{deviceCertificates.GetHashCode():X8}");

            return new OperationalCredentialsManager(paseResult, deviceCertificates);
        }

        async Task<CaseResult> EstablishCaseSessionAsync(IPAddress ipAddress, ushort port, NodeOperationalCertificate operationalCertificate) {
            var result = await SessionManager.EstablishCaseSessionAsync(exchangeManager, transportConnection, ipAddress, port, operationalCertificate);
            // The CaseHandshake progress carries the result's ToString text.
            RaiseProgress(CommissioningStep.CaseHandshake, result.ToString());
            return result;
        }

        async Task CompleteCommissioningAsync(GeneralCommissioningManager generalCommissioning) {
            // Send the result of CASE session establishment. This is to update the administrator information in attribute module.
            await new GeneralCommissioningManager(caseResult, exchangeManager, transportConnection).CommissioningCompleteAsync();
        }

        void RaiseProgress(CommissioningStep step, string description = null) {
            ProgressUpdate?.Invoke(step, description);
        }

        /// <summary>
        /// Releases the commissioning exchange manager and its session reference (owned by PASE).
        /// Called after CASE session establishment is complete.
        /// </summary>
        void DisposeExchangeManager() {
            // Releases the connection from SessionManager before disposing the exchange manager
            // and transport, and any exception is logged instead of thrown.
            try {
                SessionManager.ReleaseConnection(transportConnection);
                exchangeManager?.Dispose();
                transportConnection?.Dispose();
            } catch (Exception ex) {
                Debug(nameof(CommissionManager), nameof(DisposeExchangeManager), ErrorTextExceptionFilter(ex));
            }
        }

        /// <summary>
        /// Reverts the fail-safe over the PASE session, so that the device drops what this run gave it.
        /// </summary>
        Task RunCleanupAsync() => new GeneralCommissioningManager(paseResult, exchangeManager, transportConnection).RevertFailSafeAsync();

        /// <summary>
        /// Uses the innermost exception's message, so wrapped exceptions report their underlying
        /// cause.
        /// </summary>
        static string ErrorTextExceptionFilter(Exception ex) => ex.GetBaseException().Message;

        /// <summary>
        /// Same release and dispose order as DisposeExchangeManager, but without a try block, so
        /// any exception here reaches the caller.
        /// </summary>
        public void Dispose() {
            SessionManager.ReleaseConnection(transportConnection);
            exchangeManager?.Dispose();
            transportConnection?.Dispose();
        }

        #endregion
    }
}
