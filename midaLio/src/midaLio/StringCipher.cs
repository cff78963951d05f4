namespace midaLio
{
	internal static class StringCipher
	{
		private static readonly byte[] key;

		static StringCipher()
		{
			long seed = -6084998333464486031L;

			StringCipher.key = new byte[8];
			for (int i = 0; i < StringCipher.key.Length; i++)
			{
				StringCipher.key[i] = (byte)seed;
				seed >>= 8;
			}
		}

		public static string Decode(string encoded)
		{
			byte[] bytes = global::System.Convert.FromBase64String(encoded);
			for (int i = 0; i < bytes.Length; i++)
			{
				bytes[i] ^= key[i & 7];
			}

			return global::System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
		}
	}
}
