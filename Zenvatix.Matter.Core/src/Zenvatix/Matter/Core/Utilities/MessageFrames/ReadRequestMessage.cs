/*
 * Builds one attribute read request as a byte message: a plain packet header followed by an
 * encrypted payload. GetTlvBytes encodes the endpoint, cluster and attribute as TLV.
 * GetPayloadBytes puts a payload header in front of that and encrypts the result with i2rKey,
 * using the counter, session id and node ids of the given PacketHeader. GetMessageBytes joins the
 * header bytes and the encrypted payload in that order.
 */
using Zenvatix.Matter.Core.Connection.Protocol;
using Zenvatix.Matter.Core.Utilities.Cryptography;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;
using System.Linq;

namespace Zenvatix.Matter.Core.Utilities.MessageFrames
{
	public class ReadRequestMessage
    {
        private readonly PacketHeader header;

        private readonly byte[] i2rKey;

        private readonly Cluster cluster;

        private readonly uint attribute;

        private readonly uint messageCounter;

        private readonly ushort sessionId;

        private readonly ushort exchangeId;

        private readonly byte endpoint;

        public ReadRequestMessage(PacketHeader header, byte[] i2rKey, Cluster cluster, uint attribute, ushort exchangeId, byte endpoint = 0)
        {
            this.header = header;
            this.i2rKey = i2rKey;
            this.cluster = cluster;
            this.attribute = attribute;
            // The counter and session id are copied from the header at construction, so the values
            // given to encryption match the header bytes that are sent.
            messageCounter = header.MessageCounter;
            sessionId = header.SessionId;
            this.exchangeId = exchangeId;
            this.endpoint = endpoint;
        }

        public byte[] GetMessageBytes()
        {
            return GetHeaderBytes().Concat(GetPayloadBytes()).ToArray();
        }

        public byte[] GetTlvBytes()
        {
            // The root structure has an array at tag 0 that holds one list with the endpoint at
            // tag 2, the cluster at tag 3 and the attribute at tag 4. After it come a boolean true
            // at tag 3 and the unsigned value 12 at tag 255.
            return TlvSerialiser.Serialise(new TlvStructure()
            {
                Children =
                {
                    new TlvArray(new TlvTag(TagControl.ContextSpecific,0))
                    {
                        Children =
                        {
                            new TlvList()
                            {
                                Children =
                                {
                                    new TlvUnsignedInteger(endpoint, new TlvTag(TagControl.ContextSpecific, 2)),
                                    new TlvUnsignedInteger((ushort)cluster, new TlvTag(TagControl.ContextSpecific, 3)),
                                    new TlvUnsignedInteger(attribute, new TlvTag(TagControl.ContextSpecific, 4))
                                }
                            }
                        }
                    },
                    new TlvBoolean(true, new TlvTag(TagControl.ContextSpecific, 3)),
                    new TlvUnsignedInteger(12ul, new TlvTag(TagControl.ContextSpecific, 255)),
                }
            });
        }

        private byte[] GetPayloadBytes()
        {
            var payloadHeader = new PayloadHeader(ExchangeFlags.I|ExchangeFlags.R, OpCodes.ReadRequestMessage, exchangeId, 1);

            // The TLV body follows the payload header inside the encrypted block, so only the
            // packet header bytes stay in plain form.
            return Encryption.EncryptPayload(payloadHeader.ToBytes().Concat(GetTlvBytes()).ToArray(),
                    i2rKey,
                    messageCounter, sessionId, header.DestNodeId, header.SourceNodeId, 5);
        }

        private byte[] GetHeaderBytes()
        {
            return header.ToBytes();
        }
    }
}
