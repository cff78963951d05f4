/*
 * Runs single commissioning steps for the manager: sending network credentials, reading
 * attestation certificates, handling the attestation verdict, listing endpoints, swapping a
 * link-local address for a routable one, and reading root device types. Several methods read the
 * instance fields caseResult, exchangeManager and transportConnection, so a CASE session must
 * already be set up before they run. An attestation failure goes to ContinueAfterAttestationAsync
 * for a decision. Declining reverts the fail-safe and throws; accepting re-arms the fail-safe and
 * commissioning continues.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using midaLio;
using Zenvatix.Matter.Core.Commissioning.Case;
using Zenvatix.Matter.Core.Commissioning.Case.Status;
using Zenvatix.Matter.Core.Commissioning.DeviceAttestation;
using Zenvatix.Matter.Core.Commissioning.DeviceInformation;
using Zenvatix.Matter.Core.Commissioning.GeneralCommissioning;
using Zenvatix.Matter.Core.Commissioning.NetworkCommissioning;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Core.Commissioning.Pase;
using Zenvatix.Matter.Core.Commissioning.Pase.Status;
using Zenvatix.Matter.Core.Connection;
using Zenvatix.Matter.Core.Connection.Exchange;
using Zenvatix.Matter.Core.Discovery;
using Zenvatix.Matter.Core.Pase.Connection.Transport;
using Zenvatix.Matter.Core.Utilities;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.Cryptography;
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;
using Zenvatix.Matter.Shared;

namespace Zenvatix.Matter.Core.Commissioning;

using StringDecoder = midaLio.StringDecoder;

public partial class CommissionManager : ICommissionManager, IDisposable
{
    #region Connection Management

    /// <summary>
    /// When shouldConnect is true, any failure from ConnectNetworkAsync reaches the caller.
    /// Otherwise a BTP connection is first flagged with ExpectDisconnect, and only
    /// NetworkCommissioningException is rethrown; any other exception is logged and this step still
    /// completes.
    /// </summary>
    private static async Task ApplyNetworkCredentialsAsync(CommissioningContext context,
        NetworkCommissioningManager networkCommissioningManager, ANetworkCredentials credentials, bool shouldConnect)
    {
        if (shouldConnect)
        {
            await networkCommissioningManager.ConnectNetworkAsync(credentials, 3)
                .ConfigureAwait(false);
            return;
        }

        if (context.Connection is BtpConnection btpConnection)
            btpConnection.ExpectDisconnect = true;

        try
        {
            await networkCommissioningManager.ConnectNetworkAsync(credentials, 3)
                .ConfigureAwait(false);
        }
        catch (NetworkCommissioningException)
        {
            // Network commissioning errors are real step failures, so they are rethrown with their
            // stack and are not caught by the general handler below.
            throw;
        }
        catch (Exception ex)
        {
            Logger.Info(nameof(CommissionManager), nameof(ApplyNetworkCredentialsAsync),
                "ApplyNetworkCredentialsAsync Exception: " + ex.Message);
        }
    }

    #endregion

    #region Certificate Phase

    private async Task<DeviceCertificates> ReadDeviceCertificatesAsync()
    {
        return await AsyncRetry.RetryAsync(ReadAttestationCertificatesAsync, StringDecoder.Decode("pdE="), 4, 500);
    }

    #endregion

    #region Attestation

    private async Task<AttestationVerdict> AttestDeviceAsync(
        PaseResult paseResult, DeviceGeneralInformation deviceInfo,
        DeviceCertificates certs, GeneralCommissioningManager gcManager)
    {
        // The evidence ties the certificates to the attestation challenge taken from the PASE
        // session keys and to the vendor and product IDs the device reported, so the verifier
        // checks them together.
        var evidence = certs.ToEvidence(
            paseResult.EncryptionKeys.DeviceAttestationChallenge,
            deviceInfo.VendorId, deviceInfo.ProductId);
        var verdict = await new DeviceAttestationVerifier(
            AttestationTrustStore).VerifyAsync(evidence).ConfigureAwait(false);

        if (verdict.Status == DeviceAttestationStatus.Verified)
        {
            Logger.Info(nameof(CommissionManager), nameof(AttestDeviceAsync),
                "Device attestation verified");
            return verdict;
        }

        // A missing trust store returns at once, with no warning progress and no callback
        // decision, so commissioning goes on without verification.
        if (verdict.Result == AttestationResult.NoTrustStore)
        {
            Logger.Warning(nameof(CommissionManager), nameof(AttestDeviceAsync),
                "Skipping device attestation (no attestation trust store configured)");
            return verdict;
        }

        Logger.Warning(nameof(CommissionManager), nameof(AttestDeviceAsync),
            $"Device attestation failed: {verdict.Result}" +
            (verdict.IsDevelopment ? " (development device)" : string.Empty));

        // Any other failure is reported to progress listeners with the verdict message before the
        // caller is asked whether to continue.
        RaiseProgress(CommissioningStep.AttestationWarning, verdict.Message);

        // If the caller declines, the fail-safe is reverted before the exception is thrown, and
        // the exception carries the verdict.
        var proceed = await ContinueAfterAttestationAsync(verdict, gcManager).ConfigureAwait(false);
        if (!proceed)
        {
            await gcManager.RevertFailSafeAsync().ConfigureAwait(false);
            throw new AttestationDeclinedException(verdict);
        }

        Logger.Warning(nameof(CommissionManager), nameof(AttestDeviceAsync),
            $"Overriding device attestation failure ({verdict.Result})");
        // The fail-safe is armed again after the decision, and progress then returns to the
        // Attestation step with an empty message.
        await gcManager.ArmFailSafeAsync(60, 1).ConfigureAwait(false);
        RaiseProgress(CommissioningStep.Attestation, "");

        return verdict;
    }

    #endregion

    #region Endpoints

    private async Task<List<EndpointInfo>> ListEndpointsAsync(DeviceGeneralInformation deviceInfo)
    {
        // The lambda reads the instance fields on each attempt, so every retry uses the session
        // objects current at that moment.
        return await AsyncRetry.RetryAsync(
            () => CollectEndpointsAsync(deviceInfo, caseResult, exchangeManager, transportConnection),
            StringDecoder.Decode("pNs="), 4, 500);
    }

    #endregion

    #region Operational Discovery

    /// <summary>
    /// Operational Connect
    /// (if required)
    /// </summary>
    private async Task<IPAddress> ResolveLinkLocalAddressAsync(IPAddress nodeAddress)
    {
        // Addresses that are not IPv6 link-local are returned unchanged, and no discovery is done.
        if (!nodeAddress.IsIPv6LinkLocal)
            return nodeAddress;

        try
        {
            var addresses = await DiscoverAddressesAsync(caseResult, true, exchangeManager, transportConnection);
            var ipv6 = SelectPreferredAddress(addresses);
            // A null result or another link-local address counts as no improvement. For example,
            // if discovery finds only fe80:: addresses, the original address is kept.
            if (ipv6 == null || ipv6.IsIPv6LinkLocal)
            {
                Logger.Warning(nameof(CommissionManager), nameof(ResolveLinkLocalAddressAsync),
                    $"Operational discovery returned no usable global IPv6 ({nodeAddress}); " +
                    $"falling back to link-local.");
                return nodeAddress;
            }

            Logger.Info(nameof(CommissionManager), nameof(ResolveLinkLocalAddressAsync),
                $"Operational discovery returned {addresses.Count} address(es); " +
                $"using {ipv6} for CASE (was {nodeAddress}).");
            return ipv6;
        }
        catch (Exception ex)
        {
            // Any discovery exception is logged and swallowed, so this method always returns an
            // address.
            Logger.Warning(nameof(CommissionManager), nameof(ResolveLinkLocalAddressAsync),
                $"Operational discovery failed for {nodeAddress}: {ex.Message}; falling back to link-local.");
            return nodeAddress;
        }
    }

    #endregion

    #region Initial Device Queries

    private async Task<List<ushort>> QueryRootDeviceTypesAsync(CaseResult caseResult,
        ExchangeManager exchangeManager, IConnection connection, int endpoint)
    {
        var deviceTypes = new List<ushort>();
        // Reads attribute 0 of the Descriptor cluster on the given endpoint. If the report data is
        // not a TlvArray, an empty list is returned and DeviceTypes is left unchanged.
        var deviceTypeReport = await MessageSender.SendStandardReadRequestAsync(
            caseResult, exchangeManager, connection, endpoint,
            Cluster.Descriptor, 0u, true);
        if (!(deviceTypeReport.Data is TlvArray deviceTypeList))
            return deviceTypes;
        foreach (var dt in deviceTypeList.Children)
        {
            // Each entry is cast to TlvStructure and its element 0 is converted to ushort. A child
            // that is not a structure throws InvalidCastException.
            var deviceType = TlvConverter.ConvertToUshort(((TlvStructure)dt).GetTlvElement(0));
            deviceTypes.Add(deviceType);
            // Each value is also added to the shared DeviceTypes collection. Nothing here clears
            // that collection, so values build up across calls.
            DeviceTypes.Add(deviceType);
        }

        return deviceTypes;
    }

    #endregion
}
