/*
 * Holds the bytes that follow a message frame's header and, once DecodePayload is called, splits
 * them into the payload header fields and the application payload. The constructor only stores the
 * bytes and empties the arrays, and nothing is parsed until DecodePayload runs. DecodePayload may
 * be given other bytes than the stored ones, such as a decrypted form. After decoding, the opcode
 * decides the result: a StatusReport for status responses, nothing for check-ins, and otherwise a
 * TLV container in PayloadStructure. PrintPayloadInfo renders the decoded fields as text and logs
 * them at debug level.
 */
using System;
using System.Linq;
using System.Text;
using Zenvatix.Matter.Core.Connection.Protocol;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;
using Zenvatix.Matter.Shared;

namespace Zenvatix.Matter.Core.Utilities.MessageFrames
{
	/// <summary>
	/// 4.12.1 Payload Header Definition
	///     4.12.1 Payload Header Fields
	///     4.12.1.1 Exchange Flags
	///     4.12.1.2 Secured Extensions
	///     4.12.1.3 Exchange ID
	///     4.12.1.4 Protocol ID
	///     4.12.1.5 Protocol Opcode
	///     4.12.1.6 Acknowledged Message Counter
	/// </summary>
	public class MessagePayload
    {
        /// <summary>
        /// 4.12.1.1 Exchange Flags
        /// Flags that specify metadata about a Matter message exchange.
        /// </summary>
        private ExchangeFlags ExchangeFlag;

        /// <summary>
        /// 4.12.1.3 Exchange ID
        /// Identifier for a Matter message exchange.
        /// </summary>
        public byte[] ExchangeId;

        /// <summary>
        /// 4.12.1.4
        /// Identifier for a Matter protocol.
        /// </summary>
        private byte[] ProtocolId;

        /// <summary>
        /// Holds the two bytes after the exchange id, or after the extra two-byte field that is
        /// read when the V flag is set.
        /// </summary>
        private byte[] ProtocolBytes;

        /// <summary>
        /// 4.12.1.2 Secured Extensions
        /// </summary>
        private byte[] SecuredExtensions;

        /// <summary>
        /// 4.12.1.5 Protocol Opcode
        /// Message Type in Matter specification
        /// </summary>
        public byte ProtocolOpcode { get; private set; }
        
        /// <summary>
        /// 4.12.1.6
        /// Message Counter that is being acknowledged
        /// </summary>
        private byte[] AckMessageCounter;

        public byte[] PayloadBytes { get; private set; }

        public byte[] FullPayloadBytes { get; private set; }

        public StatusReport StatusReport { get; private set; }

        public ATlvContainer PayloadStructure { get; private set; }

        /// <summary>
        /// Until DecodePayload runs, StatusReport and PayloadStructure are null. AckMessageCounter
        /// and SecuredExtensions stay null unless decoding finds their flags set.
        /// </summary>
        public MessagePayload(byte[] payload)
        {
            FullPayloadBytes = payload;
            ExchangeId = Array.Empty<byte>();
            ProtocolId = Array.Empty<byte>();
            PayloadBytes = Array.Empty<byte>();
            ProtocolBytes = Array.Empty<byte>();
        }

        public void DecodePayload(byte[] payload)
        {
            var cursor = 0;
            PayloadBytes = payload;
            Span<byte> s = payload.AsSpan();
            // The fixed layout is byte 0 for flags, byte 1 for the opcode and bytes 2-3 for the
            // exchange id. A payload shorter than four bytes makes the Span indexing or Slice
            // throw.
            ExchangeFlag = (ExchangeFlags)s[0];
            cursor++;

            ProtocolOpcode = s[1];
            cursor++;

            ExchangeId = s.Slice(2, 2).ToArray();
            cursor += 2;

            if ((ExchangeFlag & ExchangeFlags.V) == ExchangeFlags.V)
            {
                // Bytes 4-5 are stored in the reverse of their wire order, and cursor moves to 6.
                ProtocolId = s.Slice(4, 2).ToArray().Reverse().ToArray();
                cursor += 2;
            }
          
            // For example, with no V, A or SX flag these are bytes 4-5 and the application payload
            // starts at byte 6. With V set they are bytes 6-7.
            ProtocolBytes = s.Slice(cursor, 2).ToArray();
            cursor+=2;

            if ((ExchangeFlag & ExchangeFlags.A) == ExchangeFlags.A)
            {
                // With A set, four more bytes follow, so in the plain case above the application
                // payload would start at byte 10.
                AckMessageCounter = s.Slice(cursor, 4).ToArray();
                cursor += 4;
            }

            //get secured extensions
            if ((ExchangeFlag & ExchangeFlags.SX) == ExchangeFlags.SX)
            {
                //2 byte length of the message extensions
                var mxLength = s.Slice(cursor, 2).ToArray();
                cursor += 2;

                // The two-byte length is read in host byte order. A length that runs past the end
                // of the buffer makes Slice throw.
                var extLength=BitConverter.ToUInt16(mxLength, 0);
                SecuredExtensions = s.Slice(cursor, extLength).ToArray();
                cursor += extLength;
            }

            //get application payload bytes
            PayloadBytes = s.Slice(cursor).ToArray();

            // A status response is parsed into StatusReport and returns early, so PayloadStructure
            // is not set for it.
            if (ProtocolOpcode == (byte)OpCodes.StatusResponse)
            {
                StatusReport = new StatusReport(PayloadBytes);
                return;
            }
            // A check-in message leaves the application payload unparsed and both StatusReport and
            // PayloadStructure untouched.
            if (ProtocolOpcode == (byte)OpCodes.IcdCheckIn)
            {
                return;
            }

            if (PayloadBytes.Length!=0)
            {
                // The as-cast gives null when the deserialised root is not a container. An empty
                // payload skips deserialisation and leaves PayloadStructure as it was.
                PayloadStructure = TlvSerialiser.Deserialise(PayloadBytes) as ATlvContainer;
            }
        }

        public string PrintPayloadInfo()
        {
            var msgPayloadInfo = new StringBuilder();
            var lineCount = 0;
            msgPayloadInfo.AppendLine(string.Format("-----START OF PAYLOAD HEADER-----", lineCount++));
            msgPayloadInfo.AppendLine(string.Format("Line {0}: ExchangeFlag: {1}", lineCount++, ExchangeFlag));
            msgPayloadInfo.AppendLine(string.Format("Line {0}: ProtocolOpcode: {1}", lineCount++, ProtocolOpcode));
            msgPayloadInfo.AppendLine(string.Format("Line {0}: ExchangeId: {1}", lineCount++, BitConverter.ToString(ExchangeId)));

            // Optional fields are printed only when present. ProtocolId stays empty unless
            // decoding saw the V flag.
            if (ProtocolId != null && ProtocolId.Length != 0)
            {
                msgPayloadInfo.AppendLine(string.Format("Line {0}: ProtocolId: {1}", lineCount++, BitConverter.ToString(ProtocolId)));
            }
            msgPayloadInfo.AppendLine(string.Format("Line {0}: AckMessageCounter: {1}", lineCount++, BitConverter.ToString(ProtocolBytes)));

            if (AckMessageCounter != null && AckMessageCounter.Length != 0)
            {
                msgPayloadInfo.AppendLine(string.Format("Line {0}: AckMessageCounter: {1}", lineCount++, BitConverter.ToString(AckMessageCounter)));
            }
            if (SecuredExtensions != null && SecuredExtensions.Length != 0)
            {
                msgPayloadInfo.AppendLine(string.Format("Line {0}: SecuredExtensions: {1}", lineCount++, BitConverter.ToString(SecuredExtensions)));
            }
            msgPayloadInfo.AppendLine(string.Format("-----END OF PAYLOAD HEADER-----", lineCount++));

            var logFormat = msgPayloadInfo.ToString();
            Logger.Debug("MESSAGEPAYLOAD", "PrintPayloadInfo", logFormat);
            return logFormat;
        }
    }
}
