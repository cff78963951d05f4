using System;
using System.Linq;
using Zenvatix.Matter.Core.Connection.Exchange;
using Zenvatix.Matter.Core.Connection.Protocol;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.Cryptography;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Utilities.MessageFrames
{
    /// <summary>
    /// Builds the messages that an exchange sends, each with the exchange's next message counter.
    /// A secured message carries both node IDs (0 in a PASE session), the header that
    /// Encryption.EncryptPayload authenticates.
    /// </summary>
    public static class MessageBuilder
    {
        private const MessageFlags SecuredFlags = MessageFlags.S | MessageFlags.DSIZ8;

        public static byte[] BuildReadRequest(AResult result, Exchange exchange, Cluster cluster, uint attribute, ushort endpoint, ulong sourceNodeId, ulong destinationNodeId)
        {
            var header = new PacketHeader(SecuredFlags, result.SessionId, exchange.GetNextMessageCounter(), destinationNodeId, sourceNodeId);
            return new ReadRequestMessage(header, result.EncryptionKeys.I2rKey, cluster, attribute, exchange.ExchangeId, (byte)endpoint).GetMessageBytes();
        }

        public static byte[] BuildInvokeRequest(AResult result, Exchange exchange, Cluster cluster, byte commandId, TlvStructure tlvBytes, ushort endpoint = 0, ulong sourceNodeId = 0, ulong destinationNodeId = 0)
        {
            var header = new PacketHeader(SecuredFlags, result.SessionId, exchange.GetNextMessageCounter(), destinationNodeId, sourceNodeId);
            return new InvokeRequestMessage(header, result.EncryptionKeys.I2rKey, cluster, commandId, exchange.ExchangeId, tlvBytes, endpoint).GetMessageBytes();
        }

        /// <summary>
        /// The Interaction Model status response (Success) that acknowledges the given frame, such as a
        /// report chunk, and asks for the next.
        /// </summary>
        public static byte[] BuildStatusReport(AResult result, Exchange exchange, MessageFrame frame, ulong sourceNodeId, ulong destinationNodeId, ExchangeFlags flags)
        {
            byte[] status = TlvSerialiser.Serialise(new TlvStructure
            {
                Children =
                {
                    new TlvUnsignedInteger(0, new TlvTag(TagControl.ContextSpecific, 0)),
                    new TlvUnsignedInteger(12, new TlvTag(TagControl.ContextSpecific, 255)),
                }
            });
            var payloadHeader = new PayloadHeader(flags | ExchangeFlags.A, OpCodes.StatusResponseMessage, exchange.ExchangeId, 1, BitConverter.ToUInt32(frame.MessageCounter, 0));
            return Seal(payloadHeader.ToBytes().Concat(status).ToArray(), result.SessionId, exchange, sourceNodeId, destinationNodeId, result.EncryptionKeys.I2rKey);
        }

        /// <summary>
        /// A standalone acknowledgement of the given message counter; unsecured when no key is given.
        /// </summary>
        public static byte[] BuildAck(Exchange exchange, ushort sessionId, uint ackedMessageCounter, ulong sourceNodeId, ulong destinationNodeId, byte[] encryptionKey)
        {
            var payloadHeader = new PayloadHeader(ExchangeFlags.I | ExchangeFlags.A, OpCodes.AckNoData, exchange.ExchangeId, 0, ackedMessageCounter);
            return Seal(payloadHeader.ToBytes(), sessionId, exchange, sourceNodeId, destinationNodeId, encryptionKey);
        }

        private static byte[] Seal(byte[] payload, ushort sessionId, Exchange exchange, ulong sourceNodeId, ulong destinationNodeId, byte[] key)
        {
            uint counter = exchange.GetNextMessageCounter();
            if (key == null)
            {
                var flags = (sourceNodeId != 0 ? MessageFlags.S : MessageFlags.None) | (destinationNodeId != 0 ? MessageFlags.DSIZ8 : MessageFlags.None);
                return new PacketHeader(flags, sessionId, counter, destinationNodeId, sourceNodeId).ToBytes().Concat(payload).ToArray();
            }
            var header = new PacketHeader(SecuredFlags, sessionId, counter, destinationNodeId, sourceNodeId);
            return header.ToBytes().Concat(Encryption.EncryptPayload(payload, key, counter, sessionId, destinationNodeId, sourceNodeId, (byte)SecuredFlags)).ToArray();
        }
    }
}
