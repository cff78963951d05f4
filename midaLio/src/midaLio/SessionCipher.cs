/*
 * Transforms a data buffer in place with a 32-byte seed or a 64-byte key, deriving per-call
 * material through HashContext, KeySchedule and StreamCipher calls; EncryptBlock alters both
 * 32-byte halves of a 64-byte span.
 */
using System;
using System.Security.Cryptography;
using Zenvatix.Matter.Shared;

namespace midaLio
{
	internal static class SessionCipher
	{
		public static void DecryptBlock(byte[] data, int dataOffset, byte[] block, int blockOffset, byte[] seed, int seedOffset)
		{
			// The block needs 64 bytes from blockOffset: the seed fills the first 32 and the loop
			// fills the rest from data.
			Array.Copy(seed, seedOffset, block, blockOffset, 32);
			byte[] key = HashContext.zl(block, blockOffset, 32);
			KeySchedule.f(key, 0);
			CipherState sessionKey = default(CipherState);
			StreamCipher.f(out sessionKey, key, 0);
			StreamCipher.f(data, dataOffset, ref sessionKey);
			// Runs after the StreamCipher call, so it copies data's first 32 bytes as they stand
			// then.
			for (int i = 0; i < 32; i++)
			{
				block[blockOffset + 32 + i] = data[dataOffset + i];
			}
			SecureBuffer.f(key);
		}

		public static void EncryptBlock(byte[] data, int dataOffset, byte[] context, int contextOffset, int contextLength, byte[] key, int keyOffset)
		{
			HashContext hash = new HashContext();
			hash.f(key, keyOffset, 32);
			byte[] rootHash = hash.zj();
			KeySchedule.f(rootHash, 0);
			hash.f();
			// Reads bytes 32 to 63 of rootHash, so that hash output must be at least 64 bytes
			// long.
			hash.f(rootHash, 32, 32);
			hash.f(context, contextOffset, contextLength);
			byte[] streamKey = hash.zj();
			KeySchedule.f(streamKey);
			CipherState sessionKey = default(CipherState);
			StreamCipher.f(out sessionKey, streamKey, 0);
			StreamCipher.f(data, dataOffset, ref sessionKey);
			hash.f();
			hash.f(data, dataOffset, 32);
			// The key's second 32 bytes enter only this third hash; its first 32 started the
			// first.
			hash.f(key, keyOffset + 32, 32);
			hash.f(context, contextOffset, contextLength);
			byte[] salt = hash.zj();
			KeySchedule.f(salt);
			byte[] tag = new byte[32];
			// Data bytes 32 to 63 go through a scratch copy and are written back over the same
			// span.
			Array.Copy(data, dataOffset + 32, tag, 0, 32);
			KeySchedule.f(tag, salt, rootHash, streamKey);
			Array.Copy(tag, 0, data, dataOffset + 32, 32);
			SecureBuffer.f(tag);
		}
	}
}
