using System;
using System.Security.Cryptography;

namespace Zenvatix.Matter.Core.Cryptography
{
    /// <summary>
    /// An implementation of the AES encryption algorithm that allows for stream 
    /// based encryption and decryption to take place
    /// </summary>
    internal class AesCtr : IDisposable
    {
        private const int AES_BLOCK_SIZE = 16;
        private const int COUNTER_START_INDEX = 15;
        private readonly Aes _aes;
        // Acts as IV
        private readonly byte[] _counter;
        // Holds the encrypted counter for reuse
        private readonly byte[] _keystream;
        private int _keystreamUsed;

        // Constructor to initialise AES-CTR with key and nonce
        public AesCtr(byte[] key, byte[] nonce)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            if (nonce == null)
            {
                throw new ArgumentNullException(nameof(nonce));
            }

            _aes = Aes.Create();
            _aes.Key = key;
            // ECB without padding only ever encrypts one 16-byte counter block at a time. The
            // counter mode itself is built by hand in EncryptDecrypt.
            _aes.Mode = CipherMode.ECB;
            _aes.Padding = PaddingMode.None;

            _counter = new byte[AES_BLOCK_SIZE];
            // Initialise counter with nonce
            Array.Copy(nonce, 0, _counter, 0, Math.Min(nonce.Length, AES_BLOCK_SIZE));
            _keystream = new byte[AES_BLOCK_SIZE];
            // Starting at 16 marks the keystream as used up, so the first byte processed makes
            // block one.
            _keystreamUsed = AES_BLOCK_SIZE;
        }

        /// <summary>
        /// Encrypt or decrypt a byte array value using AES-CTR in linear time with respect to size of the input
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public Span<byte> EncryptDecrypt(Span<byte> data)
        {
            // Data is changed in place, and the returned span is the same memory. The keystream
            // position carries over between calls, so successive calls continue one stream.
            for (int i = 0; i < data.Length; i++)
            {
                if (_keystreamUsed >= AES_BLOCK_SIZE)
                {
                    GenerateKeystream();
                    _keystreamUsed = 0;
                }

                data[i] ^= _keystream[_keystreamUsed++];
            }

            return data;
        }

        /// <summary>
        /// Clear cryptographic information from memory
        /// </summary>
        public void Dispose()
        {
            _aes?.Dispose();
            Array.Clear(_counter, 0, _counter.Length);
            Array.Clear(_keystream, 0, _keystream.Length);
        }

        // Generates the next block of the keystream
        private void GenerateKeystream()
        {
            // This function creates a hash to xor against the message block
            // by encrypting the counter with AES, i.e AES(K, counter)
            using (ICryptoTransform encryptor = _aes.CreateEncryptor())
            {
                encryptor.TransformBlock(_counter, 0, AES_BLOCK_SIZE, _keystream, 0);
            }

            // The counter advances only after its block is encrypted, so the first keystream block
            // comes from the nonce-initialised counter itself.
            IncrementCounter();
        }

        // Increment the counter by one
        // This is used to stream the encrypted data in 16-byte blocks
        private void IncrementCounter()
        {
            // This is a big-endian increment: index 15 is the least significant byte, and the
            // carry moves left while a byte wraps to zero. For example, ..00 FF becomes ..01 00.
            for (int i = COUNTER_START_INDEX; i >= 0; i--)
            {
                if (++_counter[i] != 0)
                {
                    break;
                }
            }
        }
    }
}
