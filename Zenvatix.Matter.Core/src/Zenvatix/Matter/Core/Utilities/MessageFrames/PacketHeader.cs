/*
 * Carries the fields of an outgoing message header as numbers and serialises them with ToBytes.
 * The constructor turns null extension and integrity arrays into empty ones, so readers need no
 * null checks. ToBytes writes the fixed fields and then adds node ids according to the S and DSIZ8
 * bits of the message flags.
 */
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using Zenvatix.Matter.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Zenvatix.Matter.Core.Utilities.MessageFrames
{
	public class PacketHeader
    {
        /// <summary>
        /// 4.5.1.1
        /// </summary>
        public MessageFlags MessageFlag { get; }

        /// <summary>
        /// 4.5.1.2
        /// </summary>
        public ushort SessionId { get; }

        /// <summary>
        /// 4.5.1.4
        /// </summary>
        public uint MessageCounter { get; }

        public ulong SourceNodeId { get; }

        public ulong DestNodeId { get; }

        public byte[] MessageExtensions { get; }

        public byte[] MessageIntegrityCheck { get; }

        public PacketHeader(MessageFlags messageFlags, ushort sessionId, uint messageCounter,
            ulong destNodeId = 0, ulong sourceNodeId = 0, byte[] messageExtensions = null, byte[] messageIntegrityCheck = null)
        {
            MessageFlag = messageFlags;
            SessionId = sessionId;
            MessageCounter = messageCounter;
            SourceNodeId = sourceNodeId;
            DestNodeId = destNodeId;
            MessageExtensions = messageExtensions == null ? Array.Empty<byte>() : messageExtensions;
            MessageIntegrityCheck = messageIntegrityCheck == null ? Array.Empty<byte>() : messageIntegrityCheck;
        }

        public byte[] ToBytes()
        {
            var messageBytes = new List<byte>
            {
                (byte)MessageFlag
            };
            // BitConverter writes in host byte order, so on little-endian hosts the session id
            // goes low byte first. The same holds for the counter and node ids below.
            var protoBytes = BitConverter.GetBytes(SessionId);
            messageBytes.AddRange(protoBytes);
            // The security flags byte is always written as zero here.
            messageBytes.Add(0);
            var counterBytes = BitConverter.GetBytes(MessageCounter).ToArray();
            messageBytes.AddRange(counterBytes);
            if ((MessageFlag & MessageFlags.S) == MessageFlags.S)
            {
                var sourceNodeId = BitConverter.GetBytes(SourceNodeId);
                messageBytes.AddRange(sourceNodeId);
            }
            if ((MessageFlag & MessageFlags.DSIZ8) == MessageFlags.DSIZ8)
            {
                var destNodeId = BitConverter.GetBytes(DestNodeId);
                messageBytes.AddRange(destNodeId);
            }
            return messageBytes.ToArray();
        }
    }
}
