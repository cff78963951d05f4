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
			public static EncryptionKeys DeriveKeys(byte[] secret, byte[] salt, string info)
			{
				byte[] bytes = Encoding.ASCII.GetBytes(info);
				HkdfBytesGenerator hkdfBytesGenerator = new HkdfBytesGenerator(new Sha256Digest() as IDigest);
				hkdfBytesGenerator.Init(new HkdfParameters(secret, salt, bytes) as IDerivationParameters);
				byte[] array = new byte[48];
				hkdfBytesGenerator.GenerateBytes(array, 0, 48);
				return new EncryptionKeys(array);
			}

			internal static byte[] HkdfExpand(byte[] key, byte[] salt, uint iterations, int lengthInBits)
			{
				int num = (int)Math.Ceiling((double)lengthInBits / 256.0);
				byte[] array = new byte[lengthInBits / 8];
				for (int i = 1; i <= num; i++)
				{
					byte[] array2 = new byte[4];
					System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(array2, (uint)i);
					Span<byte> b = new byte[32];
					byte[] array3 = salt.Concat(array2).ToArray<byte>();
					for (int j = 1; j <= iterations; j++)
					{
						using (HMACSHA256 hmacsha = new HMACSHA256(key))
						{
							array3 = hmacsha.ComputeHash(array3);
						}
						b = ByteArrayHelpers.XorInPlace(b, new ReadOnlySpan<byte>(array3));
					}
					int num2 = (i - 1) * 32;
					int num3 = Math.Min(32, array.Length - num2);
					b.Slice(0, num3).CopyTo(array.AsSpan(num2, num3));
				}
				return array;
			}
		}
}
