/*
 * Builds one encrypted write-request frame that writes one or more attributes. GetMessageBytes
 * joins the plain packet header bytes to the encrypted payload. BuildEncryptedPayload makes that
 * payload by encrypting a payload header followed by the TLV body from GetTlvBytes. All inputs are
 * fixed in the constructor, so repeated calls build the same plaintext from the same header.
 */
using System.Linq;
using Zenvatix.Matter.Core.Connection.Protocol;
using Zenvatix.Matter.Core.Utilities.Cryptography;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;
using midaLio;

namespace Zenvatix.Matter.Core.Utilities.MessageFrames
{
    public class WriteRequestMessage
    {
        private readonly PacketHeader header;
        private readonly byte[] i2rKey;
        private readonly ushort exchangeId;
        private readonly System.Collections.Generic.IReadOnlyList<AttributeWrite> writes;
        private readonly bool timed;
        private readonly ExchangeFlags ack;
        private readonly uint ackedMessageCounter;

        public WriteRequestMessage(PacketHeader header, byte[] i2rKey, ushort exchangeId, System.Collections.Generic.IReadOnlyList<AttributeWrite> writes, bool timed = false, ExchangeFlags ack = ExchangeFlags.None, uint ackedMessageCounter = 0)
        {
            this.header = header;
            this.i2rKey = i2rKey;
            this.exchangeId = exchangeId;
            this.writes = writes;
            this.timed = timed;
            this.ack = ack;
            this.ackedMessageCounter = ackedMessageCounter;
        }

        public byte[] GetMessageBytes()
        {
            // The header stays in clear text and only the part after it is encrypted. The header
            // fields also feed the encryption call in BuildEncryptedPayload.
            return this.header.ToBytes().Concat(this.BuildEncryptedPayload()).ToArray();
        }

        public byte[] GetTlvBytes()
        {
            // Tag 2 of the outer structure holds an array with one anonymous structure for each
            // entry in writes, in list order. An empty list gives an empty array.
            TlvArray writeRequests = new TlvArray(ContextTag(2));
            foreach (AttributeWrite write in this.writes)
            {
                // The attribute path is a list tagged 1 that holds endpoint (tag 2), cluster (tag
                // 3) and attribute (tag 4).
                TlvList path = new TlvList(ContextTag(1))
                {
                    Children =
                    {
                        new TlvUnsignedInteger(write.EndpointId, ContextTag(2)),
                        new TlvUnsignedInteger(write.ClusterId, ContextTag(3)),
                        new TlvUnsignedInteger(write.AttributeId, ContextTag(4))
                    }
                };
                // For a list append, a null element tagged 5 is added after the attribute id, so
                // the path gains a fourth child.
                if (write.IsListAppend)
                {
                    path.Add(new TlvNull(ContextTag(5)));
                }
                // Sets the tag on the caller's value element to context tag 2 before nesting it
                // beside the path.
                write.Value.Tag = ContextTag(2);
                writeRequests.Add(new TlvStructure
                {
                    Children =
                    {
                        path,
                        write.Value
                    }
                });
            }
            // Outer structure, in order: tag 0 is always false, tag 1 carries the timed flag, tag
            // 2 is the write array, and tag 255 is the constant 12.
            return TlvSerialiser.Serialise(new TlvStructure
            {
                Children =
                {
                    new TlvBoolean(false, ContextTag(0)),
                    new TlvBoolean(this.timed, ContextTag(1)),
                    writeRequests,
                    new TlvUnsignedInteger(12, ContextTag(255))
                }
            });
        }

        private byte[] BuildEncryptedPayload()
        {
            PayloadHeader payloadHeader = new PayloadHeader(ExchangeFlags.I | ExchangeFlags.R | this.ack, OpCodes.WriteRequestMessage, this.exchangeId, 1, this.ackedMessageCounter, null);
            // Encrypted with the i2r key. The header's message counter, session id and both node
            // ids are passed as the other inputs, so the header must match the frame that is
            // actually sent.
            return Encryption.EncryptPayload(payloadHeader.ToBytes().Concat(this.GetTlvBytes()).ToArray(), this.i2rKey, this.header.MessageCounter, this.header.SessionId, this.header.DestNodeId, this.header.SourceNodeId, 5);
        }

        private static TlvTag ContextTag(ulong tagNumber)
        {
            return new TlvTag(TagControl.ContextSpecific, tagNumber);
        }
    }
}
