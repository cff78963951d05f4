using System;
using System.Linq;
using System.Text;
using Zenvatix.Matter.Shared;

namespace Zenvatix.Matter.Core.Utilities.MessageFrames
{
    /// <summary>
    /// 4.4.3 Message Frame
    //This subsection specifies details of the Matter message frame. A Matter message frame consists of three sections:
    // The Message Header which uniquely identifies a Matter message
    // The Message Payload which contains the payload of a Matter message
    // The Message Footer which contains a Message Integrity Check (MIC).
    /// </summary>
    public class MessageFrame
    {
        public MessageFlags MessageFlag { get; private set; }

        public byte[] SessionId { get; private set; }

        public SecurityFlags SecurityFlag { get; private set; }

        public byte[] MessageCounter { get; private set; }

        public byte[] SourceNodeId { get; private set; }

        public byte[] DestinationNodeId { get; private set; }

        public byte[] MessageExtensions { get; private set; }

        public MessagePayload Payload { get; private set; }

        public byte[] MessageIntegrityCheck { get; private set; }

        public MessageFrame(byte[] data)
        {
            var cursor = 0;

            Span<byte> span = data.AsSpan();
            MessageFlag = (MessageFlags)data[0];
            cursor++;

            SessionId = span.Slice(1,2).ToArray();
            cursor += 2;

            SecurityFlag = (SecurityFlags)data[3];
            cursor++;

            MessageCounter = span.Slice(4, 4).ToArray();
            cursor += 4;

            if ((MessageFlag & MessageFlags.S) == MessageFlags.S)//mask to only check for the single bit and compare for equality
            {
                SourceNodeId = span.Slice(cursor, 8).ToArray();
                cursor += 8;
            }
            //destNodeId is either 8 or 2 bytes
            if ((MessageFlag & MessageFlags.DSIZ8) == MessageFlags.DSIZ8)
            {
                DestinationNodeId = span.Slice(cursor, 8).ToArray();
                cursor += 8;
            }
            if ((MessageFlag & MessageFlags.DSIZ2) == MessageFlags.DSIZ2)
            {
                DestinationNodeId = span.Slice(cursor, 2).ToArray();
                cursor += 2;
            }

            if ((SecurityFlag & SecurityFlags.MX) == SecurityFlags.MX)//mask to only check for the single bit and compare for equality
            {
                //2 byte length of the message extensions
                var mxLength = span.Slice(cursor, 2).ToArray();
                cursor += 2;

                var extLength = BitConverter.ToUInt16(mxLength, 0);
                MessageExtensions = span.Slice(cursor, extLength).ToArray();
                cursor += extLength;
            }
            Payload = new MessagePayload(span.Slice(cursor).ToArray());
        }

        public string PrintMessageFrame()
        {
            var msgFrameInfo = new StringBuilder();
            var lineCount = 0;
            msgFrameInfo.AppendLine(string.Format("-----START OF MESSAGE FRAME----- ", lineCount++));
            msgFrameInfo.AppendLine(string.Format("Line {0}: Message Flag: {1} - {2}", lineCount++, MessageFlag, (byte)MessageFlag));
            msgFrameInfo.AppendLine(string.Format("Line {0}: SessionId: {1}", lineCount++, BitConverter.ToString(SessionId)));
            msgFrameInfo.AppendLine(string.Format("Line {0}: Security Flag: {1} - {2}", lineCount++, SecurityFlag, (byte)SecurityFlag));
            msgFrameInfo.AppendLine(string.Format("Line {0}: Message Counter: {1}", lineCount++, BitConverter.ToString(MessageCounter)));
            msgFrameInfo.AppendLine(string.Format("Line {0}: Source Node Id: {1}", lineCount++, SourceNodeId == null ? "" : BitConverter.ToString(SourceNodeId)));
            msgFrameInfo.AppendLine(string.Format("Line {0}: Destination Node Id: {1}", lineCount++, DestinationNodeId == null ? "" : BitConverter.ToString(DestinationNodeId)));
            msgFrameInfo.AppendLine(string.Format("Line {0}: Message Extensions: {1}", lineCount++, MessageExtensions == null ? "" : BitConverter.ToString(MessageExtensions)));
            msgFrameInfo.AppendLine(string.Format("-----END OF MESSAGE FRAME----- ", lineCount++));
            var logFormat = msgFrameInfo.ToString();
            Logger.Debug("MESSAGEFRAME", "PrintMessageFrame", logFormat);
            return logFormat;
        }
    }
}
