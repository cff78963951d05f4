using System;
using System.Collections.Generic;
using System.Text;

namespace Zenvatix.Matter.Core.Utilities.Onboarding
{
	/// <summary>
	/// Base 38 encoding/decoding.
	/// 
	/// Given 38 valid characters, encodes groups of up to 3 bytes (or fraction)
	/// into up to 5 characters.
	/// </summary>
	public static partial class Base38
	{
		/// <summary>
		/// The 38 characters of the Matter onboarding alphabet, in the order of their values.
		/// </summary>
		private const string BASE38_CHARS = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-.";

		/// <summary>
		/// Number of characters required to encode each group of bytes.
		/// </summary>
		private static readonly int[] CHARS_PER_GROUP = new int[] { 2, 4, 5 };

		/// <summary>
		/// Decodes a base38 string into bytes.
		/// </summary>
		/// <param name="encoded"></param>
		/// <returns></returns>
		public static byte[] Decode(string encoded)
		{
			if (encoded == null)
			{
				throw new ArgumentNullException(nameof(encoded));
			}

			List<byte> decoded = new List<byte>();

			/**
			* Every input character must map to a different code, either a digit or alphabetic (0-9A-Z).
			*
			* While decoding, input bytes are grouped in 2, 4, or 5 chars which decode to 1, 2, or 3 bytes,
			* respectively.
			*/
			for (int i = 0; i < encoded.Length; i += CHARS_PER_GROUP[2])
			{
				// Number of input bytes in this group.
				int charsInGroup = Math.Min(CHARS_PER_GROUP[2], encoded.Length - i);

				int bytesInGroup = HandleGroupSize(charsInGroup);
				if (bytesInGroup < 0)
				{
					throw new FormatException($"Unexpected: could not extract num bytes from {charsInGroup}.");
				}

				long groupValue = 0;
				for (int j = charsInGroup; j > 0; --j)
				{
					char c = encoded[i + j - 1];
					int value = BASE38_CHARS.IndexOf(c);
					if (value < 0)
					{
						throw new FormatException($"Unexpected: unknown character '{c}'.");
					}

					groupValue = groupValue * 38 + value;
				}

				// Pull out 'bytesInGroup' number of bytes.
				for (int j = 0; j < bytesInGroup; ++j)
				{
					decoded.Add((byte)groupValue);
					groupValue >>= 8;
				}

				if (groupValue != 0)
				{
					throw new FormatException($"Unexpected: {charsInGroup} characters shouldn't decode to {bytesInGroup} bytes.");
				}
			}

			return decoded.ToArray();
		}

		/// <summary>
		/// Attempts to decode a base38 string into bytes.
		/// </summary>
		/// <param name="encoded"></param>
		/// <param name="decoded"></param>
		/// <returns></returns>
		public static bool TryDecode(string encoded, out byte[] decoded)
		{
			try
			{
				decoded = Decode(encoded);
				return true;
			}
			catch (ArgumentException)
			{
				decoded = null;
				return false;
			}
			catch (FormatException)
			{
				decoded = null;
				return false;
			}
		}

		/// <summary>
		/// Encodes bytes into a base38 string.
		/// </summary>
		/// <param name="bytes"></param>
		/// <returns></returns>
		public static string Encode(byte[] bytes)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException(nameof(bytes));
			}

			StringBuilder encoded = new StringBuilder();

			/**
			* Input bytes are grouped in 3, 2, or 1 bytes which encode to 5, 4 or 2 chars, respectively.
			* In each case, 'CHARS_PER_GROUP[bytesInGroup - 1]' will be output chars.
			*/
			for (int i = 0; i < bytes.Length; i += 3)
			{
				// Number of input bytes in this group.
				int bytesInGroup = Math.Min(3, bytes.Length - i);

				// Accumulate and encode all bytes in order they are present.
				long groupValue = 0;
				for (int j = bytesInGroup - 1; j >= 0; --j)
				{
					groupValue = (groupValue << 8) | bytes[i + j];
				}

				int charsInGroup = CHARS_PER_GROUP[bytesInGroup - 1];
				for (int j = 0; j < charsInGroup; ++j)
				{
					encoded.Append(BASE38_CHARS[(int)(groupValue % 38)]);
					groupValue /= 38;
				}
			}
			return encoded.ToString();
		}

		/// <summary>
		/// Determines number of bytes.
		/// </summary>
		/// <param name="charsInGroup">Number of characters in the group.</param>
		/// <returns></returns>
		private static int HandleGroupSize(int charsInGroup)
		{
			for (int i = 1; i <= 3; i++)
			{
				if (CHARS_PER_GROUP[i - 1] == charsInGroup)
				{
					return i;
				}
			}

			return -1;
		}
	}
}
