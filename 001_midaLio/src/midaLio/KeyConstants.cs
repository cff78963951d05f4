using System;
using Zenvatix.Matter.Core.Noise;
using Zenvatix.Matter.Core.Utilities;

namespace midaLio
{
	internal static class KeyConstants
	{
		public static byte[] Sign(byte[] message, byte[] key)
		{
			byte[] array = new byte[KeyConstants.BlockLength];
			if (key.Length != KeyConstants.PublicKeyLength)
			{
				throw new ArgumentException(StringCipher.Decode("IS1oFSDK6IsaOnhDKM2txR4rIQwnnu7EAy1kADWe4c4fOHUL"));
			}
			SessionCipher.EncryptBlock(array, 0, message, 0, message.Length, key, 0);
			return array;
		}

		public static byte[] DerivePublicKey(byte[] seed)
		{
			byte[] array = new byte[KeyConstants.SeedLength];
			byte[] array2 = new byte[KeyConstants.PublicKeyLength];
			SessionCipher.DecryptBlock(array, 0, array2, 0, seed, 0);
			return array;
		}

		public static readonly int SeedLength = 32;

		public static readonly int BlockLength = 64;

		public static readonly int PublicKeyLength = 64;

		public static readonly int HashLength = 32;

		public static readonly int SharedSecretLength = 32;
	}
}
