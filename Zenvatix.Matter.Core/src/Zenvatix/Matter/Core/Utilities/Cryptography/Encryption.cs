using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.Linq;

namespace Zenvatix.Matter.Core.Utilities.Cryptography
{
    /// <summary>
    /// Encrypt payload data using AES keys using the Counter with CBC-MAC (CCM) algorithm
    /// </summary>
    internal static class Encryption
    {
        private const int TAG_LENGTH_BITS = 128;

        internal static byte[] EncryptPayload(byte[] payload, byte[] i2rKey, uint messageCounterParam, ushort sessionIdParam, ulong destinationNodeId = 0, ulong sourceNodeId = 0, byte messageFlags = 0x05)
        {
            if (payload == null)
            {
                throw new ArgumentNullException(nameof(payload));
            }

            if (i2rKey == null)
            {
                throw new ArgumentNullException(nameof(i2rKey));
            }

            byte[] securityFlags = new byte[1];

            // The counter is always written little-endian, whatever the host byte order.
            byte[] messageCounter = BitConverter.GetBytes(messageCounterParam);
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(messageCounter);
            }

            byte[] nodeId = new byte[8];
            if (sourceNodeId != 0)
            {
                // Little-endian, as in the message header. A zero ID leaves 8 zero bytes.
                nodeId = BitConverter.GetBytes(sourceNodeId);
            }

            // The nonce is 1 + 4 + 8 = 13 bytes, within the 7 to 13 bytes that CCM allows.
            byte[] nonceInput = securityFlags.Concat(messageCounter).Concat(nodeId).ToArray();

            byte[] sessionId = BitConverter.GetBytes(sessionIdParam);
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(sessionId);
            }

            byte[] destinationNode = new byte[8];
            if (destinationNodeId != 0)
            {
                destinationNode = BitConverter.GetBytes(destinationNodeId);
            }

            // The header is 24 bytes: flags 1, session 2, security 1, counter 4, source 8 and
            // destination 8. It is authenticated but not encrypted, so the peer must rebuild the
            // same bytes.
            byte[] packetHeader = new byte[] { messageFlags }.Concat(sessionId).Concat(securityFlags).Concat(messageCounter).Concat(nodeId).Concat(destinationNode).ToArray();

            return EncryptData(i2rKey, payload, nonceInput, packetHeader);
        }

        /// <summary>
        /// Encrypt a byte-array of data with AES CCM exchanged using key, nonce and additional
        /// authentication data
        /// </summary>
        /// <param name="key"></param>
        /// <param name="data"></param>
        /// <param name="nonce"></param>
        /// <param name="additional"></param>
        /// <returns></returns>
        internal static byte[] EncryptData(byte[] key, byte[] data, byte[] nonce, byte[] additional)
        {
            // Use AES encryption with CCM blockcipher which achieves authenticated encryption
            var cipher = new CcmBlockCipher(new AesEngine());
            // The 128-bit tag adds 16 bytes to the output.
            var param = new AeadParameters(new KeyParameter(key), TAG_LENGTH_BITS, nonce, additional);
            cipher.Init(forEncryption: true, param);

            // The output is the data length plus 16 tag bytes. A 10-byte payload gives 26 bytes.
            var cipherData = new byte[cipher.GetOutputSize(data.Length)];
            int len = cipher.ProcessBytes(data, 0, data.Length, cipherData, 0);
            cipher.DoFinal(cipherData, len);

            return cipherData;
        }
    }
}
