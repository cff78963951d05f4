/*
 * Converts between bytes and text in groups. Each group of up to three bytes becomes a fixed
 * number of characters, taken from the table by group size. Encode reads each group as a
 * little-endian integer and writes base-38 digits, least significant first. Decode reverses this,
 * group by group, and rejects wrong group lengths, unknown characters and values too large for the
 * group's bytes. TryDecode wraps Decode and turns its exceptions into a false result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using midaLio;

namespace Zenvatix.Matter.Core.Utilities.Onboarding
{
    public static class Base38
    {
        /// <summary>
        /// Characters produced for a group of 1, 2 or 3 bytes. GetByteCount uses the same table in
        /// reverse.
        /// </summary>
        private static readonly int[] EncodedLengths = new int[]
        {
            2,
            4,
            5
        };

        public static byte[] Decode(string encoded)
        {
            if (encoded == null)
            {
                throw new ArgumentNullException(StringDecoder.Decode("ChKU4g1xo7dgwLlM1OW+U/49"));
            }
            List<byte> result = new List<byte>();
            // Reads five characters at a time. Only the last group may be shorter, and its length
            // must be 2 or 4, or it is rejected.
            for (int i = 0; i < encoded.Length; i += 5)
            {
                int chunkLength = Math.Min(5, encoded.Length - i);
                int byteCount = Base38.GetByteCount(chunkLength);
                if (byteCount < 0)
                {
                    throw new FormatException(string.Format(StringDecoder.Decode("1Zn55Dd35hSai8LnMEiedX167rGKt7CiS4qLdwG1k2o6vscq8mtDvQ=="), chunkLength));
                }
                long value = 0L;
                int position = chunkLength;
                // Walks the group from its last character to its first. The position of each
                // character in the decoded alphabet is its digit, so the digit written last
                // becomes the most significant one.
                while (position > 0)
                {
                    char character = encoded[i + position - 1];
                    int digit = StringDecoder.Decode("T8QL+XvMpqYUM+YIGgexYkOy").IndexOf(character);
                    if (digit < 0)
                    {
                        throw new FormatException(string.Format(StringDecoder.Decode("nD9gDkzOQEqFSLkttN/t4EUeKb8aRoM8dKtQWQMwvVmk"), character));
                    }
                    value = value * 38L + (long)digit;
                    position--;
                }
                // Emits the value little-endian. Any value left over means the group encodes more
                // than byteCount bytes. For example, a 2-character group can hold up to 1443, but
                // one byte holds only up to 255.
                for (int j = 0; j < byteCount; j++)
                {
                    result.Add((byte)value);
                    value >>= 8;
                }
                if (value != 0L)
                {
                    throw new FormatException(string.Format(StringDecoder.Decode("+sWIrsaamlkMBFnZdLKprJifTf8FPcYbVZ9qI55JxQ3KlQq00AOshdCXQHYqTUHGhrFHFCQedc8tcl/ZRg=="), chunkLength, byteCount));
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Catches ArgumentException, which covers a null input, and FormatException. Both leave
        /// decoded null and return false. An empty string decodes to an empty array and returns
        /// true.
        /// </summary>
        public static bool TryDecode(string encoded, out byte[] decoded)
        {
            bool result;
            try
            {
                decoded = Base38.Decode(encoded);
                result = true;
            }
            catch (ArgumentException)
            {
                decoded = null;
                result = false;
            }
            catch (FormatException)
            {
                decoded = null;
                result = false;
            }
            return result;
        }

        public static string Encode(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(StringDecoder.Decode("g+t6alE="));
            }
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < bytes.Length; i += 3)
            {
                int chunkSize = Math.Min(3, bytes.Length - i);
                long value = 0L;
                // Builds the value from the group's last byte down to its first, so the first byte
                // is least significant. For example, bytes 0x01 and 0x02 give 513, which becomes
                // the digits 19, 13, 0 and 0.
                for (int j = chunkSize - 1; j >= 0; j--)
                {
                    value = (value << 8 | (long)((ulong)bytes[i + j]));
                }
                int digitCount = Base38.EncodedLengths[chunkSize - 1];
                // Always writes the full digit count for the group, padding with digit zero, so
                // Decode can tell the group size from the text length.
                for (int k = 0; k < digitCount; k++)
                {
                    text.Append(StringDecoder.Decode("s6R3JjksYMfz")[(int)(value % 38L)]);
                    value /= 38L;
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// Returns 1 to 3 for the lengths in EncodedLengths, and -1 for any other length.
        /// </summary>
        private static int GetByteCount(int encodedLength)
        {
            for (int i = 1; i <= 3; i++)
            {
                if (Base38.EncodedLengths[i - 1] == encodedLength)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
