/*
 * Builds a timed request frame with a fixed TLV body, following the same
 * header-plus-encrypted-payload path as the subscribe frame. The payload header for the
 * TimedRequest opcode and the TLV are joined and encrypted with the initiator-to-responder key.
 * That encryption uses the counter, session and node ids copied from the packet header at
 * construction, and the result follows the header bytes. GetFullBytes assembles the same header
 * and payload without the encryption step.
 */
using System.Collections.Generic;
using System.Linq;
using Zenvatix.Matter.Core.Connection.Protocol;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Utilities.MessageFrames
{
	/// <summary>
	/// 
	/// </summary>
	public class TimedRequestMessage
	{
		/// <summary>
		/// 
		/// </summary>
		private readonly PacketHeader packetHeader;

		/// <summary>
		/// 
		/// </summary>
		private readonly byte[] i2rKey;

		/// <summary>
		/// 
		/// </summary>
		private readonly uint messageCounter;

		/// <summary>
		/// 
		/// </summary>
		private readonly ushort sessionId;

		/// <summary>
		/// 
		/// </summary>
		private readonly ushort exchangeId;

		/// <summary>
		/// 
		/// </summary>
		private readonly ulong destNodeId;

		/// <summary>
		/// 
		/// </summary>
		private readonly ulong sourceNodeId;

		/// <summary>
		/// 
		/// </summary>
		private readonly ExchangeFlags ack;

		/// <summary>
		/// 
		/// </summary>
		/// <param name="header"></param>
		/// <param name="i2rKey"></param>
		/// <param name="exchangeId"></param>
		/// <param name="ack"></param>
		public TimedRequestMessage(PacketHeader header, byte[] i2rKey, ushort exchangeId, ExchangeFlags ack = ExchangeFlags.None)
		{
			this.packetHeader = header;
			this.i2rKey = i2rKey;

			// These copies are used only by GetEncryptedPayloadBytes; GetFullBytes does not read
			// them.
			this.messageCounter = header.MessageCounter;
			this.sessionId = header.SessionId;
			this.exchangeId = exchangeId;
			this.destNodeId = header.DestNodeId;
			this.sourceNodeId = header.SourceNodeId;
			this.ack = ack;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public byte[] GetMessageBytes()
		{
			List<byte> messageBytes = new List<byte>();

			// Header bytes first, then the encrypted payload, which is rebuilt on each call.
			messageBytes.AddRange(GetHeaderBytes());
			messageBytes.AddRange(GetEncryptedPayloadBytes());

			return messageBytes.ToArray();
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public byte[] GetTlvBytes()
		{
			// The body takes no inputs: the timeout is the constant 10000, so every instance
			// yields the same TLV bytes.
			TlvStructure structure = new TlvStructure
			{
				Children =
				{
					new TlvUnsignedInteger(10000, new TlvTag(TagControl.ContextSpecific, 0)), // Timeout
					new TlvUnsignedInteger(12, new TlvTag(TagControl.ContextSpecific, 255)),
				}
			};

			return TlvSerialiser.Serialise(structure);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public byte[] GetEncryptedPayloadBytes()
		{
			PayloadHeader payloadHeader = new PayloadHeader(
				ExchangeFlags.I | ack, OpCodes.TimedRequest, exchangeId, 1, 0, null);

			return payloadHeader.ToBytes().Concat(GetTlvBytes()).ToArray().SecureChannelEncrypt(i2rKey, messageCounter, sessionId, destNodeId, sourceNodeId, 5);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public byte[] GetFullBytes()
		{
			PayloadHeader payloadHeader = new PayloadHeader(
				ExchangeFlags.I | ack, OpCodes.TimedRequest, exchangeId, 1, 0, null);

			// Same payload header and TLV as GetEncryptedPayloadBytes, but left in plain form
			// after the header; i2rKey and the copied counter, session and node ids play no part
			// here.
			byte[] payload = payloadHeader.ToBytes().Concat(GetTlvBytes()).ToArray();

			return GetHeaderBytes().Concat(payload).ToArray();
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		private byte[] GetHeaderBytes() => packetHeader.ToBytes();
	}
}
