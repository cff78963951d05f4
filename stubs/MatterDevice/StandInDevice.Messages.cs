// Stand-in for a Matter device (see StandInDevice.cs): the Matter messages it answers. Secured
// messages are opened with the session's I2R key and answered sealed with its R2I key; the
// Interaction Model requests are answered by opcode from the attribute table.
using Org.BouncyCastle.Crypto;
using Zenvatix.Matter.Core.Connection.Protocol;
using Zenvatix.Matter.Core.Utilities.Cryptography;
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace MatterDevice;

public partial class StandInDevice
{
    private readonly Dictionary<ushort, Session> sessions = new();
    private uint messageCounter = (uint)Random.Shared.Next();

    /// <summary>A secure session: the id the controller sends on, the id the device answers on, the keys.</summary>
    public record Session(ushort SessionId, ushort PeerSessionId, EncryptionKeys Keys, ulong NodeId = 0, ulong PeerNodeId = 0);

    /// <summary>Attribute values by (endpoint, cluster, attribute): integers, strings or booleans.</summary>
    public Dictionary<(ushort Endpoint, uint Cluster, uint Attribute), object> Attributes { get; } = new();

    public void AddSession(Session session) => sessions[session.SessionId] = session;

    private IEnumerable<byte[]> AnswerMatter(byte[] message)
    {
        var frame = new MessageFrame(message);
        if (BitConverter.ToUInt16(frame.SessionId, 0) == 0)
        {
            return AnswerUnsecured(frame);
        }
        if (!sessions.TryGetValue(BitConverter.ToUInt16(frame.SessionId, 0), out Session session))
        {
            return [];
        }
        // Opened as a device opens it: the nonce holds the session's peer node id (0 over PASE, the
        // initiator's NOC's over CASE), whatever the header carries. What doesn't open is dropped.
        byte[] sealedPayload = frame.Payload.FullPayloadBytes;
        byte[] nonce = [(byte)frame.SecurityFlag, .. frame.MessageCounter, .. BitConverter.GetBytes(session.PeerNodeId)];
        try
        {
            frame.Payload.DecodePayload(Ccm(false, session.Keys.I2rKey, nonce, message[..^sealedPayload.Length], sealedPayload));
        }
        catch (InvalidCipherTextException)
        {
            return [];
        }
        switch ((OpCodes)frame.Payload.ProtocolOpcode)
        {
            case OpCodes.ReadRequestMessage:
                return [Reply(session, frame, OpCodes.ReportDataMessage, Report(frame.Payload.PayloadStructure))];
            case OpCodes.InvokeRequestMessage:
                return [Reply(session, frame, OpCodes.InvokeRequestResponse, Invoke(session, frame.Payload.PayloadStructure))];
            default:
                return [];
        }
    }

    // ReportData: one AttributeReportIB, with the AttributeDataIB or, for an unknown attribute,
    // the AttributeStatusIB (UnsupportedAttribute).
    private TlvStructure Report(ATlvContainer readRequest)
    {
        var path = (ATlvContainer)((ATlvContainer)readRequest.GetTlvElement(0)).Children[0];
        ushort endpoint = TlvConverter.ConvertToUshort(path.GetTlvElement(2));
        uint cluster = TlvConverter.ConvertToUint(path.GetTlvElement(3));
        uint attribute = TlvConverter.ConvertToUint(path.GetTlvElement(4));
        TlvList Path(ulong tag) => new TlvList(Tag(tag))
        {
            Children = { new TlvUnsignedInteger(endpoint, Tag(2)), new TlvUnsignedInteger(cluster, Tag(3)), new TlvUnsignedInteger(attribute, Tag(4)) }
        };
        var report = new TlvStructure();
        if (Attributes.TryGetValue((endpoint, cluster, attribute), out object value))
        {
            report.Children.Add(new TlvStructure(Tag(1)) { Children = { new TlvUnsignedInteger(1, Tag(0)), Path(1), Element(value, Tag(2)) } });
        }
        else
        {
            var status = new TlvStructure(Tag(1)) { Children = { new TlvUnsignedInteger(0x86, Tag(0)) } };
            report.Children.Add(new TlvStructure(Tag(0)) { Children = { Path(0), status } });
        }
        return new TlvStructure
        {
            Children = { new TlvArray(Tag(1)) { Children = { report } }, new TlvBoolean(true, Tag(4)), new TlvUnsignedInteger(12, Tag(255)) }
        };
    }

    private static ATlvElement Element(object value, TlvTag tag) => value switch
    {
        string text => new TlvUtf8String(text, tag),
        bool flag => new TlvBoolean(flag, tag),
        Func<TlvTag, ATlvElement> make => make(tag),
        _ => new TlvUnsignedInteger(Convert.ToUInt64(value), tag),
    };

    private static TlvTag Tag(ulong number) => new TlvTag(TagControl.ContextSpecific, number);

    // The answer on the request's exchange, acknowledging it, sealed for the controller.
    private byte[] Reply(Session session, MessageFrame request, OpCodes opCode, TlvStructure body)
    {
        uint counter = messageCounter++;
        var payloadHeader = new PayloadHeader(ExchangeFlags.A | ExchangeFlags.R, opCode, BitConverter.ToUInt16(request.Payload.ExchangeId, 0), 1, BitConverter.ToUInt32(request.MessageCounter, 0));
        byte[] payload = [.. payloadHeader.ToBytes(), .. TlvSerialiser.Serialise(body)];
        var header = new PacketHeader(MessageFlags.S | MessageFlags.DSIZ8, session.PeerSessionId, counter, session.PeerNodeId, session.NodeId);
        return [.. header.ToBytes(), .. payload.SecureChannelEncrypt(session.Keys.R2iKey, counter, session.PeerSessionId, session.PeerNodeId, session.NodeId, 5)];
    }
}
