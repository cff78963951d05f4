/*
 * Key derivation helpers. DeriveKeys expands a secret into 48 bytes of key material with
 * HKDF-SHA256, and Pbkdf2 stretches a key through repeated HMAC-SHA256 rounds, one 32-byte block
 * at a time.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Zenvatix.Matter.Core.Utilities.Cryptography;

namespace midaLio
{
		internal static class KeyDerivation
		{
			/// <summary>
			/// The info string is ASCII-encoded, and all 48 output bytes are handed to
			/// EncryptionKeys.
			/// </summary>
			public static EncryptionKeys DeriveKeys(byte[] secret, byte[] salt, string info)
			{
				byte[] bytes = Encoding.ASCII.GetBytes(info);
				HkdfBytesGenerator hkdfBytesGenerator = new HkdfBytesGenerator(new Sha256Digest());
				hkdfBytesGenerator.Init(new HkdfParameters(secret, salt, bytes));
				byte[] keys = new byte[48];
				hkdfBytesGenerator.GenerateBytes(keys, 0, 48);
				return new EncryptionKeys(keys);
			}

			internal static byte[] Pbkdf2(byte[] key, byte[] salt, uint iterations, int lengthInBits)
			{
				// Each block is one 32-byte HMAC output; for 640 bits the output is 80 bytes,
				// which needs 3 blocks. Bits beyond a multiple of 8 are dropped.
				int blockCount = (int)Math.Ceiling((double)lengthInBits / 256.0);
				byte[] output = new byte[lengthInBits / 8];
				for (int i = 1; i <= blockCount; i++)
				{
					byte[] blockIndex = new byte[4];
					System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(blockIndex, (uint)i);
					Span<byte> block = new byte[32];
					// The first HMAC input is the salt followed by the big-endian block index.
					// Each later round hashes the previous output, and every output is XORed into
					// the block. With zero iterations the block stays all zeros.
					byte[] u = salt.Concat(blockIndex).ToArray<byte>();
					for (int j = 1; j <= iterations; j++)
					{
						using (HMACSHA256 hmacsha = new HMACSHA256(key))
						{
							u = hmacsha.ComputeHash(u);
						}
						block = ByteArrayHelpers.XorInPlace(block, new ReadOnlySpan<byte>(u));
					}
					// The last block is cut to fit: in the 80-byte case, block 3 starts at offset
					// 64 and copies 16 bytes.
					int offset = (i - 1) * 32;
					int length = Math.Min(32, output.Length - offset);
					block.Slice(0, length).CopyTo(output.AsSpan(offset, length));
				}
				return output;
			}
		}
}
