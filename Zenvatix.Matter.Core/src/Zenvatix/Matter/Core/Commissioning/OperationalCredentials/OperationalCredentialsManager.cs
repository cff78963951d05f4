using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Zenvatix.Matter.Core.Commissioning.DeviceAttestation;
using Zenvatix.Matter.Core.Commissioning.Pase.Status;
using Zenvatix.Matter.Core.Connection.Exchange;
using Zenvatix.Matter.Core.Connection.Protocol;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;
using Zenvatix.Matter.Shared;

namespace Zenvatix.Matter.Core.Commissioning.OperationalCredentials;

/// <summary>
/// Puts a device on this tool's fabric over its PASE session, through the Operational Credentials
/// cluster: the CSR request, this fabric's root, a NOC from the CSR, and AddNOC with the IPK.
/// </summary>
public class OperationalCredentialsManager : IDisposable
{
    // The test vendor id: the tool has no vendor id of its own to give as the NOC's administrator.
    private const ushort AdminVendorId = 0xFFF1;

    private readonly PaseResult _paseResult;
    private readonly DeviceCertificates _deviceCertificates;
    private Exchange _exchange;

    public OperationalCredentialsManager(PaseResult paseResult, DeviceCertificates deviceCertificates)
    {
        _paseResult = paseResult;
        _deviceCertificates = deviceCertificates;
    }

    /// <summary>The NOC made from the device's CSR, once GenerateNocAsync has made it.</summary>
    public NodeOperationalCertificate Noc { get; private set; }

    /// <summary>
    /// CSRRequest with a new nonce; gives the CSR (DER) from the NOCSR elements of the response.
    /// </summary>
    public async Task<byte[]> GetCsrAsync()
    {
        var response = await InvokeAsync(OperationalCredentialsClusterCommand.CsrRequest, new TlvOctetString(RandomNumberGenerator.GetBytes(32), Tag(0)));
        var elements = (ATlvContainer)TlvSerialiser.Deserialise(TlvConverter.ConvertToByteArray(response.GetResponseValue()));
        return TlvConverter.ConvertToByteArray(elements.GetTlvElement(1));
    }

    /// <summary>AddTrustedRootCertificate with this fabric's root, in its Matter form.</summary>
    public async Task AddTrustedRootAsync()
    {
        await InvokeAsync(OperationalCredentialsClusterCommand.AddTrustedRootCertificate, new TlvOctetString(Certificate.ToMatterTlv(RootCertificate.RootCert), Tag(0)));
    }

    /// <summary>Issues the device's NOC, for the key in its CSR, with the next node id.</summary>
    public Task<NodeOperationalCertificate> GenerateNocAsync(byte[] csr)
    {
        Noc = NocBuilder.BuildNoc(csr);
        Logger.Info(nameof(OperationalCredentialsManager), nameof(GenerateNocAsync), "NOC issued for node {0:X16}", Noc.NodeId);
        return Task.FromResult(Noc);
    }

    /// <summary>
    /// AddNOC: gives the device its NOC, the fabric's IPK and this tool as its administrator, which
    /// makes it a node of the operational network. Throws unless the NOCResponse status is OK.
    /// </summary>
    public async Task AddNocAsync()
    {
        var response = await InvokeAsync(
            OperationalCredentialsClusterCommand.AddNoc,
            new TlvOctetString(Noc.Bytes, Tag(0)),
            new TlvOctetString(CoreNodeCertificate.IPK, Tag(2)),
            new TlvUnsignedInteger(CoreNodeCertificate.CoreNodeId, Tag(3)),
            new TlvUnsignedInteger(AdminVendorId, Tag(4)));

        var status = (NodeOperationalCertStatus)TlvConverter.ConvertToUint(response.GetResponseValue());
        if (status != NodeOperationalCertStatus.Ok)
        {
            throw new InvalidOperationException($"The device refused its NOC: {status}.");
        }
    }

    public void Dispose()
    {
        _exchange?.Dispose();
    }

    // One command on its own exchange: the request, the answer, and the acknowledgement of it.
    private async Task<InvokeRequestResponse> InvokeAsync(OperationalCredentialsClusterCommand command, params ATlvElement[] fields)
    {
        var structure = new TlvStructure(Tag(1));
        structure.Children.AddRange(fields);

        _exchange = _deviceCertificates.ExchangeManager.CreateExchange(_deviceCertificates.Connection);
        byte[] request = MessageBuilder.BuildInvokeRequest(_paseResult, _exchange, Cluster.OperationalCredentials, (byte)command, structure);
        MessageFrame response = await _exchange.SendRequestAsync(request)
            ?? throw new TimeoutException($"The device did not answer {command}.");

        byte[] ack = MessageBuilder.BuildAck(_exchange, _paseResult.SessionId, BitConverter.ToUInt32(response.MessageCounter, 0), 0, 0, _paseResult.EncryptionKeys.I2rKey);
        await _exchange.SendRequestAsync(ack, OpCodes.AckNoData);
        return new InvokeRequestResponse(response, _paseResult.EncryptionKeys.R2iKey);
    }

    private static TlvTag Tag(ulong number) => new TlvTag(TagControl.ContextSpecific, number);
}
