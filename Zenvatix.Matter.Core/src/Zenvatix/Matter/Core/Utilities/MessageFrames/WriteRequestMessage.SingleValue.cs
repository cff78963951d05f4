/*
 * Builds an encrypted write request frame that sets one attribute on one endpoint and cluster to a
 * 16-bit value. GetTlvBytes nests the attribute path and value in a single AttributeDataIB inside
 * the write-requests array. GetEncryptedPayloadBytes prefixes a payload header for the write
 * opcode and encrypts the result with the initiator-to-responder key. GetMessageBytes puts the
 * packet header bytes in front. Unlike the subscribe and timed frames, the payload header flags
 * are fixed, and the node ids are read from packetHeader at encryption time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvatix.Matter.Core.Connection.Protocol;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Utilities.MessageFrames
{
	/// <summary>
	/// 
	/// </summary>
	public class WriteRequestMessage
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
		private readonly Cluster cluster;

		/// <summary>
		/// 
		/// </summary>
		private readonly byte attribute;

		/// <summary>
		/// 
		/// </summary>
		private readonly ushort value;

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
		private readonly byte endpoint;

		/// <summary>
		/// 
		/// </summary>
		private readonly bool timed;

		/// <summary>
		/// 
		/// </summary>
		/// <param name="header"></param>
		/// <param name="i2rKey"></param>
		/// <param name="cluster"></param>
		/// <param name="attribute"></param>
		/// <param name="value"></param>
		/// <param name="exchangeId"></param>
		/// <param name="endpoint"></param>
		/// <param name="timed"></param>
		public WriteRequestMessage(PacketHeader header, byte[] i2rKey, Cluster cluster, byte attribute, ushort value, ushort exchangeId, byte endpoint = 0, bool timed = false)
		{
			this.packetHeader = header;
			this.i2rKey = i2rKey;

			this.cluster = cluster;
			this.attribute = attribute;
			this.value = value;
			// Only the counter and session id are copied here; destination and source node ids are
			// read from packetHeader when the payload is encrypted.
			this.messageCounter = header.MessageCounter;
			this.sessionId = header.SessionId;
			this.exchangeId = exchangeId;
			// endpoint is a byte defaulting to 0, so this constructor can only address endpoints 0
			// to 255.
			this.endpoint = endpoint;
			// timed only sets the timedRequest TLV flag; nothing else in this class changes with
			// it.
			this.timed = timed;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public byte[] GetMessageBytes()
		{
			List<byte> messageBytes = new List<byte>();

			// Header bytes first, then the encrypted payload, which is rebuilt on every call.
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
			// Example: endpoint 0, cluster C, attribute 7, value 100 gives one AttributeDataIB
			// with path {2: 0, 3: (ushort)C, 4: 7} and 100 under tag 2. suppressResponse is always
			// false, and timedRequest comes from the constructor.
			TlvStructure structure = new TlvStructure
			{
				Children =
				{
					new TlvBoolean(false, new TlvTag(TagControl.ContextSpecific, 0)), // suppressResponse
					new TlvBoolean(timed, new TlvTag(TagControl.ContextSpecific, 1)), // timedRequest
					new TlvArray(new TlvTag(TagControl.ContextSpecific, 2)) // WriteRequests
					{
						Children =
						{
							new TlvStructure // AttributeDataIB
							{
								Children =
								{
									new TlvList(new TlvTag(TagControl.ContextSpecific, 1)) // AttributePathIB
									{
										Children =
										{
											new TlvUnsignedInteger(endpoint, new TlvTag(TagControl.ContextSpecific, 2)), // Endpoint
											new TlvUnsignedInteger((ushort)cluster, new TlvTag(TagControl.ContextSpecific, 3)), // Cluster
											new TlvUnsignedInteger(attribute, new TlvTag(TagControl.ContextSpecific, 4)), // Attribute
										}
									},
									new TlvUnsignedInteger(value, new TlvTag(TagControl.ContextSpecific, 2)),
								}
							},
						}
					},
					new TlvUnsignedInteger(12, new TlvTag(TagControl.ContextSpecific, 255)),
				}
			};

			return TlvSerialiser.Serialise(structure);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		private byte[] GetEncryptedPayloadBytes()
		{
			// Flags are always I | R; this class takes no ack parameter.
			PayloadHeader payloadHeader = new PayloadHeader(
				ExchangeFlags.I | ExchangeFlags.R, OpCodes.WriteRequestMessage, exchangeId, 1, 0, null);

			// The payload header and TLV are encrypted together. The node ids come straight from
			// packetHeader at call time, while the counter and session id are the copies taken at
			// construction.
			return payloadHeader.ToBytes().Concat(GetTlvBytes()).ToArray().SecureChannelEncrypt(i2rKey, messageCounter, sessionId, packetHeader.DestNodeId, packetHeader.SourceNodeId, 5);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		private byte[] GetHeaderBytes() => packetHeader.ToBytes();
	}
}
