/*
 * Holds fixed byte lengths and two helpers that size their output buffers from those lengths and
 * pass the actual work to SessionCipher block routines.
 */
using System;
using Zenvatix.Matter.Core.Noise;
using Zenvatix.Matter.Core.Utilities;

namespace midaLio
{
	internal static class KeyConstants
	{
		public static byte[] Sign(byte[] message, byte[] key)
		{
			byte[] signature = new byte[KeyConstants.BlockLength];
			// Only the key length is checked. The message may be any length, including empty, and
			// its whole length is passed on.
			if (key.Length != KeyConstants.PublicKeyLength)
			{
				throw new ArgumentException(StringCipher.Decode("IS1oFSDK6IsaOnhDKM2txR4rIQwnnu7EAy1kADWe4c4fOHUL"));
			}
			SessionCipher.EncryptBlock(signature, 0, message, 0, message.Length, key, 0);
			return signature;
		}

		public static byte[] DerivePublicKey(byte[] seed)
		{
			// The output is SeedLength (32) bytes and the scratch buffer is PublicKeyLength (64)
			// bytes. The seed's length is not checked here.
			byte[] publicKey = new byte[KeyConstants.SeedLength];
			byte[] keyPair = new byte[KeyConstants.PublicKeyLength];
			SessionCipher.DecryptBlock(publicKey, 0, keyPair, 0, seed, 0);
			return publicKey;
		}

		public static readonly int SeedLength = 32;

		public static readonly int BlockLength = 64;

		public static readonly int PublicKeyLength = 64;

		public static readonly int HashLength = 32;

		public static readonly int SharedSecretLength = 32;
	}
}
