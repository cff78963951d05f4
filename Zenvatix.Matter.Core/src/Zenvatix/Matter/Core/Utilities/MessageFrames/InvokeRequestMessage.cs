/*
 * Builds one outgoing invoke-request frame: the plain packet header bytes followed by an encrypted
 * block. That block is a payload header plus a TLV body naming the endpoint, cluster and command.
 * The constructor copies the counter, session and node ids out of the header. GetTlvBytes builds
 * the body, GetEncryptedPayloadBytes prefixes and encrypts it, and GetMessageBytes joins the two
 * parts. Nothing is cached, so each call re-serialises and re-encrypts.
 */
using System.Linq;
using Zenvatix.Matter.Core.Connection.Protocol;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.Cryptography;
using Zenvatix.Matter.Core.Utilities.MessageFrames.InformationBlocks;
using Zenvatix.Matter.Core.Utilities.Serialisation;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Utilities.MessageFrames;

public class InvokeRequestMessage
{
    private readonly PacketHeader _packetHeader;

    private readonly byte[] _key;

    private readonly Cluster _cluster;

    private readonly byte _commandId;

    private readonly ATlvContainer _commandFields;

    private readonly uint _packetCounter;

    private readonly ushort _sessionId;

    private readonly ushort _exchangeId;

    private readonly ushort _endpoint;

    private readonly ulong _destNodeId;

    private readonly ulong _sourceNodeId;

    private readonly bool _timed;


    private readonly ExchangeFlags _ack;

    private readonly uint _ackedMessageCounter;

    /// <summary>
    /// Counter, session id and node ids are copied here, but the header bytes are produced from the
    /// header on each GetMessageBytes call. The two agree only if the header is left unchanged
    /// after construction.
    /// </summary>
    public InvokeRequestMessage(PacketHeader header, byte[] i2rKey, Cluster cluster, byte commandId, ushort exchangeId, ATlvContainer commandFields, ushort endpoint = 0, bool timed = false, ExchangeFlags ack = ExchangeFlags.None, uint ackedMessageCounter = 0)
    {
        _packetHeader = header;
        _key = i2rKey;
        _cluster = cluster;
        _commandId = commandId;
        _commandFields = commandFields;
        _packetCounter = header.MessageCounter;
        _sessionId = header.SessionId;
        _exchangeId = exchangeId;
        _endpoint = endpoint;
        _destNodeId = header.DestNodeId;
        _sourceNodeId = header.SourceNodeId;
        _timed = timed;
        _ack = ack;
        _ackedMessageCounter = ackedMessageCounter;
    }

    public byte[] GetMessageBytes()
    {
        return GetPacketHeaderBytes().Concat(GetEncryptedPayloadBytes()).ToArray();
    }

    public byte[] GetTlvBytes()
    {
        // Tag 0 is a fixed false and tag 1 the timed setting. Tag 2 is an array holding a single
        // command entry, and tag 255 carries the fixed value 12.
        TlvStructure obj = new TlvStructure
        {
            Children =
                    {
                        new TlvBoolean(false, new TlvTag(TagControl.ContextSpecific, 0uL)),
                        new TlvBoolean(_timed, new TlvTag(TagControl.ContextSpecific, 1uL)),
                        new TlvArray(new TlvTag(TagControl.ContextSpecific, 2uL))
                        {
                            Children =
                            {
                                new TlvStructure
                                {
                                    // The path list holds the endpoint, the cluster cut to 16 bits
                                    // and the command id under tags 0 to 2; the command fields
                                    // follow with whatever tag they already carry.
                                    Children =
                                    {
                                        new TlvList(new TlvTag(TagControl.ContextSpecific, 0uL)) { Children = { new TlvUnsignedInteger(_endpoint, new TlvTag(TagControl.ContextSpecific, 0uL)), new TlvUnsignedInteger((ushort)_cluster, new TlvTag(TagControl.ContextSpecific, 1uL)), new TlvUnsignedInteger(_commandId, new TlvTag(TagControl.ContextSpecific, 2uL)) } },
                                        _commandFields
                                    }
                                }
                            }
                        },
                        new TlvUnsignedInteger(12uL, new TlvTag(TagControl.ContextSpecific, 255uL))
                    }
        };
        return TlvSerialiser.Serialise(obj);
    }

    public byte[] GetEncryptedPayloadBytes()
    {
        PayloadHeader payloadHeader = new PayloadHeader(ExchangeFlags.I | _ack, OpCodes.InvokeRequestMessage, _exchangeId, 1, _ackedMessageCounter, null);
        // Payload header and TLV body are encrypted together, using the same counter, session and
        // node ids that were copied from the packet header.
        return Encryption.EncryptPayload(payloadHeader.ToBytes().Concat(GetTlvBytes()).ToArray(), _key, _packetCounter, _sessionId, _destNodeId, _sourceNodeId, 5);
    }

    private byte[] GetPacketHeaderBytes()
    {
        return _packetHeader.ToBytes();
    }
}
