using Zenvatix.Matter.Core.Utilities.Cryptography;

namespace Zenvatix.Matter.Core.Utilities.MessageFrames
{
    /// <summary>
    /// Seals a payload header and application payload for a secure session, as the request messages send it.
    /// </summary>
    public static class SecureChannel
    {
        /// <summary>
        /// AES-CCM with the Matter nonce and the message header as additional data (see Encryption.EncryptPayload).
        /// </summary>
        public static byte[] SecureChannelEncrypt(this byte[] payload, byte[] key, uint messageCounter, ushort sessionId, ulong destNodeId, ulong sourceNodeId, byte messageFlags)
        {
            return Encryption.EncryptPayload(payload, key, messageCounter, sessionId, destNodeId, sourceNodeId, messageFlags);
        }
    }
}
