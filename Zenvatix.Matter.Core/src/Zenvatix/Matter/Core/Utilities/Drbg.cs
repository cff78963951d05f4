/*
 * Deterministic byte generator built on HMAC-SHA-256, holding a 32-byte key and a 32-byte value.
 * Update mixes input into both, and Generate reads out blocks of HMAC(key, value). Generate calls
 * Update before returning, so the next call starts from new state. The same seed yields the same
 * output sequence.
 */
using System;
using System.Security.Cryptography;
using System.Linq;

namespace Zenvatix.Matter.Core.Utilities
{
    /// <summary>
    /// HMAC_DRBG (HMAC-SHA-256) implementation
    /// </summary>
    internal class Drbg
    {
        private byte[] _key;
        private byte[] _value;
        private const int BYTE_LENGTH = 32;

        public Drbg(byte[] seed)
        {
            _key = new byte[BYTE_LENGTH];
            _value = new byte[BYTE_LENGTH];

            // Starting state: the key is all zero bytes and the value is all 0x01 bytes.
            for (int i = 0; i < BYTE_LENGTH; i++)
            {
                _value[i] = 0x01;
            }

            Update(seed);
        }

        private void Update(byte[] data)
        {
            if (data == null)
            {
                data = Array.Empty<byte>();
            }

            var hmac = new HMACSHA256(_key);
            // The key becomes HMAC(key, value || 0x00 || data), then the value becomes HMAC(new
            // key, value). A second round using 0x01 runs only when data is non-empty.
            byte[] input = _value.Concat(new byte[] { 0x00 }).Concat(data).ToArray();
            _key = hmac.ComputeHash(input);

            // Recreate
            hmac = new HMACSHA256(_key);
            _value = hmac.ComputeHash(_value);

            if (data != null && data.Length != 0)
            {
                input = _value.Concat(new byte[] { 0x01 }).Concat(data).ToArray();
                _key = hmac.ComputeHash(input);

                // Recreate
                hmac = new HMACSHA256(_key);
                _value = hmac.ComputeHash(_value);
            }
        }

        public byte[] Generate(int numBytes, byte[] additionalInput = null)
        {
            if (additionalInput != null && additionalInput.Length != 0)
            {
                Update(additionalInput);
            }

            var hmac = new HMACSHA256(_key);
            byte[] result = new byte[numBytes];

            int bytes = 0;
            while (bytes < numBytes)
            {
                _value = hmac.ComputeHash(_value);
                // Each round yields 32 bytes. A request for 40 bytes takes two rounds, copying 32
                // bytes and then 8.
                int toCopy = Math.Min(_value.Length, numBytes - bytes);
                Array.Copy(_value, 0, result, bytes, toCopy);
                bytes += toCopy;
            }

            // This runs even when there is no additional input; null is treated as empty, which
            // gives one round.
            Update(additionalInput);
            return result;
        }
    }
}
