/*
 * Seals a payload with AES-CCM through BouncyCastle, and the output is the ciphertext followed by
 * a 128-bit tag. SealWithHeader builds the nonce from a zero byte, the message counter and the
 * source node id. It builds the associated data from the message flags, session id, a
 * security-flags byte, the counter and both node ids. Encrypt then runs one CCM pass with the
 * given key.
 */
using System;
using System.Linq;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

internal static class CcmCipher
{
    internal static byte[] SealWithHeader(byte[] payload, byte[] key, uint messageCounter, ushort sessionId, ulong destinationNodeId, ulong sourceNodeId, byte messageFlags)
    {
        if (payload == null)
            throw new ArgumentNullException(midaLio.StringDecoder.Decode(""));
        if (key == null)
            throw new ArgumentNullException(midaLio.StringDecoder.Decode("iKB8REcg"));
        byte[] counterBytes, sourceBytes;
        // The security-flags byte stays zero and is placed in the associated data between the
        // session id and the counter.
        byte[] securityFlags = new byte[1];
        counterBytes = BitConverter.GetBytes(messageCounter);
        if (!BitConverter.IsLittleEndian)
            Array.Reverse(counterBytes);
        sourceBytes = new byte[8];
        if (sourceNodeId != 0UL)
            sourceBytes = BitConverter.GetBytes(sourceNodeId);
        byte[] sessionBytes, destinationBytes;
        // The nonce is 1 + 4 + 8 = 13 bytes.
        byte[] nonce = new byte[1].Concat(counterBytes).Concat(sourceBytes).ToArray();
        sessionBytes = BitConverter.GetBytes(sessionId);
        if (!BitConverter.IsLittleEndian)
            Array.Reverse(sessionBytes);
        destinationBytes = new byte[8];
        if (destinationNodeId != 0UL)
            destinationBytes = BitConverter.GetBytes(destinationNodeId);
        // The associated data is 1 + 2 + 1 + 4 + 8 + 8 = 24 bytes, in this exact order.
        byte[] additionalData = new byte[] { messageFlags }.Concat(sessionBytes).Concat(securityFlags).Concat(counterBytes).Concat(sourceBytes).Concat(destinationBytes).ToArray();
        return CcmCipher.Encrypt(key, payload, nonce, additionalData);
    }
    internal static byte[] Encrypt(byte[] key, byte[] data, byte[] nonce, byte[] associatedData)
    {
        CcmBlockCipher cipher = new CcmBlockCipher(new AesEngine());
        AeadParameters parameters = new AeadParameters(new KeyParameter(key), 128, nonce, associatedData);
        cipher.Init(true, parameters);
        // When encrypting, the output size is the input length plus 16 tag bytes; for example, a
        // 10-byte payload yields 26 bytes.
        byte[] output = new byte[cipher.GetOutputSize(data.Length)];
        int length = cipher.ProcessBytes(data, 0, data.Length, output, 0);
        cipher.DoFinal(output, length);
        return output;
    }        
}
