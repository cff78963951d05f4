using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvatix.Matter.Core.Utilities.MessageFrames;

namespace Zenvatix.Matter.Core.Utilities.Cryptography
{
    /// <summary>
    /// Opens a received message frame sealed with AES-CCM: the counterpart of Encryption.EncryptPayload.
    /// </summary>
    public static class Decryption
    {
        private const int TAG_LENGTH_BITS = 128;

        /// <summary>
        /// Returns the plain payload header and application payload of the frame. The nonce takes the
        /// frame's source node ID when the header holds one, else the given sender node ID (little-endian)
        /// in a commissioned session and the unspecified node ID (0) otherwise. The message header, as it
        /// came on the wire, is the additional data. Throws InvalidCipherTextException when the key or
        /// any authenticated byte is wrong.
        /// </summary>
        public static byte[] DecryptPayload(MessageFrame frame, byte[] key, bool commissioned, byte[] nodeIdBytes)
        {
            byte[] sourceNodeId = frame.SourceNodeId ?? (commissioned ? nodeIdBytes : new byte[8]);
            byte[] nonce = new[] { (byte)frame.SecurityFlag }.Concat(frame.MessageCounter).Concat(sourceNodeId).ToArray();

            var header = new List<byte> { (byte)frame.MessageFlag };
            header.AddRange(frame.SessionId);
            header.Add((byte)frame.SecurityFlag);
            header.AddRange(frame.MessageCounter);
            header.AddRange(frame.SourceNodeId ?? Array.Empty<byte>());
            header.AddRange(frame.DestinationNodeId ?? Array.Empty<byte>());
            if (frame.MessageExtensions != null)
            {
                header.AddRange(BitConverter.GetBytes((ushort)frame.MessageExtensions.Length));
                header.AddRange(frame.MessageExtensions);
            }

            var cipher = new CcmBlockCipher(new AesEngine());
            cipher.Init(false, new AeadParameters(new KeyParameter(key), TAG_LENGTH_BITS, nonce, header.ToArray()));
            byte[] sealedBytes = frame.Payload.FullPayloadBytes;
            byte[] plain = new byte[cipher.GetOutputSize(sealedBytes.Length)];
            int length = cipher.ProcessBytes(sealedBytes, 0, sealedBytes.Length, plain, 0);
            cipher.DoFinal(plain, length);
            return plain;
        }
    }
}
