using Zenvatix.Matter.Core.Utilities.Cryptography;
using Zenvatix.Matter.Shared;

namespace Zenvatix.Matter.Core.Utilities
{
    /// <summary>
    /// An established secure session (PASE or CASE): its id, keys and peer.
    /// </summary>
    public abstract class AResult
    {
        protected AResult(ushort sessionId, EncryptionKeys encryptionKeys)
        {
            SessionId = sessionId;
            EncryptionKeys = encryptionKeys;
        }

        public ushort SessionId { get; }

        public EncryptionKeys EncryptionKeys { get; }

        /// <summary>
        /// The peer's operational node id; 0 until a CASE session names it.
        /// </summary>
        public ulong DestinationNodeId { get; protected set; }

        /// <summary>
        /// The DNS-SD service under which the peer is found once it is on the network.
        /// </summary>
        public string MatterScope() => Constants.MATTER_SERVICE_TYPE;
    }
}
