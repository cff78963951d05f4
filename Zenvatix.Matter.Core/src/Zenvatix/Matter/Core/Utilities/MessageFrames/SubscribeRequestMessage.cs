/*
 * Builds an encrypted subscribe request frame. Endpoint-to-cluster pairs become TLV attribute and
 * event paths. The TLV is prefixed with a payload header for the subscribe opcode and encrypted
 * with the initiator-to-responder key, and the packet header bytes are placed in front. The
 * counter, session and node ids used by the encryption are copied from the same header whose bytes
 * lead the frame. GetMessageBytes drives the whole chain, calling the header and payload builders
 * in that order.
 */
using System.Collections.Generic;
using Zenvatix.Matter.Core.Connection.Protocol;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;
using Zenvatix.Matter.Shared;
using System.Linq;

namespace Zenvatix.Matter.Core.Utilities.MessageFrames
{
	/// <summary>
	/// 
	/// </summary>
	public class SubscribeRequestMessage
	{
		/// <summary>
		/// 
		/// </summary>
		public const ushort DEFAULT_MAX_INTERVAL = 300;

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
		private readonly Dictionary<ushort, Cluster[]> endpoints;

		/// <summary>
		/// 
		/// </summary>
		private readonly ushort maxIntervalCeiling;

		/// <summary>
		/// 
		/// </summary>
		/// <param name="header"></param>
		/// <param name="i2rKey"></param>
		/// <param name="exchangeId"></param>
		/// <param name="endpoints"></param>
		/// <param name="ack"></param>
		/// <param name="maxIntervalCeiling"></param>
		public SubscribeRequestMessage(
			PacketHeader header, byte[] i2rKey, ushort exchangeId,
			Dictionary<ushort, Cluster[]> endpoints, ExchangeFlags ack = ExchangeFlags.None, ushort maxIntervalCeiling = DEFAULT_MAX_INTERVAL)
		{
			this.packetHeader = header;
			this.i2rKey = i2rKey;

			// Counter, session and node ids are copied out of the header once, here;
			// GetEncryptedPayloadBytes uses these copies, while GetHeaderBytes serialises
			// packetHeader itself.
			this.messageCounter = header.MessageCounter;
			this.sessionId = header.SessionId;
			this.exchangeId = exchangeId;
			this.destNodeId = header.DestNodeId;
			this.sourceNodeId = header.SourceNodeId;
			this.ack = ack;
			this.endpoints = endpoints;
			// Sent as the MaxIntervalCeiling field; it is 300 unless the caller passes another
			// value.
			this.maxIntervalCeiling = maxIntervalCeiling;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public byte[] GetMessageBytes()
		{
			List<byte> messageBytes = new List<byte>();

			// The header bytes are not passed to the encryption and go first, then the encrypted
			// payload; both are rebuilt on every call.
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
			const int ATTRIBUTE_REQUESTS_TAG = 3;
			const int EVENT_REQUESTS_TAG = 4;
			const int ATTRIBUTE_PATH_ENDPOINT_TAG = 2;
			const int ATTRIBUTE_PATH_CLUSTER_TAG = 3;
			const int EVENT_PATH_ENDPOINT_TAG = 1;
			const int EVENT_PATH_URGENT_TAG = 4;

			TlvArray attributeRequests = new TlvArray(new TlvTag(TagControl.ContextSpecific, ATTRIBUTE_REQUESTS_TAG)); // AttributePathIBs (context 3)
			TlvArray eventRequests = new TlvArray(new TlvTag(TagControl.ContextSpecific, EVENT_REQUESTS_TAG)); // EventPathIBs (context 4)

			// Each (endpoint, cluster) pair adds one attribute path and one event path. An empty
			// dictionary, or an endpoint with an empty cluster array, adds nothing, and both
			// arrays are still encoded, just empty. Example: {1: [A, B]} gives attribute paths (1,
			// A) and (1, B) and two event paths for endpoint 1.
			foreach (var endpoint in endpoints)
			{
				foreach (Cluster cluster in endpoint.Value)
				{
					Logger.Debug("ENDPOINT", "//Add pairs of cluster:attributes on the endpoint.", string.Format("endpoint {0}, cluster {1}", endpoint.Key, cluster));

					// The attribute path carries endpoint and cluster tags only, with no attribute
					// tag.
					attributeRequests.Add(new TlvList
					{
						Children =
						{
							new TlvUnsignedInteger(endpoint.Key, new TlvTag(TagControl.ContextSpecific, ATTRIBUTE_PATH_ENDPOINT_TAG)), // Endpoint
							new TlvUnsignedInteger((ushort)cluster, new TlvTag(TagControl.ContextSpecific, ATTRIBUTE_PATH_CLUSTER_TAG)), // Cluster
						}
					});
					
					// The event path carries the endpoint and the urgent flag but no cluster, so
					// its contents do not change with the cluster being visited.
					eventRequests.Add(new TlvList
					{
						Children =
						{
							new TlvUnsignedInteger(endpoint.Key, new TlvTag(TagControl.ContextSpecific, EVENT_PATH_ENDPOINT_TAG)), // Endpoint
							new TlvBoolean(true, new TlvTag(TagControl.ContextSpecific, EVENT_PATH_URGENT_TAG)), // Urgent
						}
					});
				}
			}

			// Fields are added in ascending context-tag order 0, 1, 2, 3, 4, 5, 7, 255. The data
			// version filter array always holds one fixed entry, whatever endpoints were given.
			TlvStructure structure = new TlvStructure
			{
				Children =
				{
					new TlvBoolean(false, new TlvTag(TagControl.ContextSpecific, 0)), // KeepSubscriptions
					new TlvUnsignedInteger(1, new TlvTag(TagControl.ContextSpecific, 1)), // SRevisionRequested
					new TlvUnsignedInteger(maxIntervalCeiling, new TlvTag(TagControl.ContextSpecific, 2)), // MaxIntervalCeiling
					attributeRequests,
					eventRequests,
					new TlvArray(new TlvTag(TagControl.ContextSpecific, 5))
					{
						// DataVersionFilters
						Children =
						{
							// DataVersionFilterIB
							new TlvStructure
							{
								Children =
								{
									new TlvUnsignedInteger(1, new TlvTag(TagControl.ContextSpecific, 1)), // DataVersionRequested
								}
							},
						}
					},
					new TlvBoolean(true, new TlvTag(TagControl.ContextSpecific, 7)), // IsPeerSubscription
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
				ExchangeFlags.I | ack, OpCodes.SubscribeRequestMessage, exchangeId, 1, 0, null);

			// The payload header and TLV are joined before encryption so both are encrypted
			// together, using the counter, session id and node ids captured at construction.
			return payloadHeader.ToBytes().Concat(GetTlvBytes()).ToArray().SecureChannelEncrypt(i2rKey, messageCounter, sessionId, destNodeId, sourceNodeId, 5);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		private byte[] GetHeaderBytes() => packetHeader.ToBytes();
	}
}
