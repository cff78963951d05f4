/*
 * Converts between flat byte streams of type, length and value triplets and lists of TlvItem.
 * Decode walks the bytes with a three-state machine and appends every repeat of a type onto the
 * first item of that type, so values sent in chunks come back whole. Encode does the reverse,
 * cutting each value into chunks of at most 255 bytes. GetByte and GetByteArray then read decoded
 * items by type, taking the first match.
 */
using System;
using System.Collections.Generic;

namespace Zenvatix.Data.TLV
{
    /// <summary>
    /// Container is basically a list of TLV basics, indexed by Type
    /// </summary>
    static class Tlv8
    {
        /// <summary>
        /// Returns 0x00 both when the type is absent and when offset is not below the item's
        /// Length, so a stored zero cannot be told apart from a miss.
        /// </summary>
        public static byte GetByte(List<TlvItem> col, int key, int offset = 0)
        {
            var itm = col.Find(i => i.Type == key);
            if (itm != null && offset < itm.Length)
                return itm.Value[offset];

            return 0x00;
        }

        /// <summary>
        /// Hands back the item's own array rather than a copy, or null when the type is absent.
        /// </summary>
        public static byte[] GetByteArray(List<TlvItem> col, int key)
        {
            var itm = col.Find(i => i.Type == key);
            if (itm != null)
                return itm.Value;
            return null;
        }

        public static List<TlvItem> Decode(byte[] data)
        {
            var state = DecodeState.Type;
            var output = new List<TlvItem>();
            int type = 0;
            int length = 0;
            for (int i = 0; i < data.Length; i++) {
                switch (state) {
                    case DecodeState.Type:
                        type = data[i];
                        state = DecodeState.Length;
                        break;
                    case DecodeState.Length:
                        length = data[i];
                        state = DecodeState.Value;
                        break;
                    case DecodeState.Value:
                        // A declared length longer than the bytes left ends decoding, returning
                        // only the items completed so far.
                        if (length > data.Length - i)
                            return output;
                        var tlv = output.Find(ii => ii.Type == type);
                        if (tlv == null) {
                            tlv = new TlvItem { Type = type, Length = length };
                            tlv.Value = new byte[length];
                            Array.Copy(data, i, tlv.Value, 0, length);
                            output.Add(tlv);
                        }
                        else {
                            // combine
                            var extValue = new byte[tlv.Value.Length + length];
                            Array.Copy(tlv.Value, 0, extValue, 0, tlv.Value.Length);
                            Array.Copy(data, i, extValue, tlv.Value.Length, length);
                            tlv.Length += length;
                            tlv.Value = extValue;
                        }
                        // Skips past the value, and the loop's own increment supplies the last
                        // step. For length 0 this leaves i unchanged, so the same byte is read
                        // again as the next type.
                        i += length - 1;
                        state = DecodeState.Type;
                        break;
                }
            }

            // a zero-length item at the very end has no value byte to reach the Value state
            if (state == DecodeState.Value && length == 0 && output.Find(ii => ii.Type == type) == null)
                output.Add(new TlvItem { Type = type, Length = 0, Value = new byte[0] });

            return output;
        }

        public static byte[] Encode(List<TlvItem> items)
        {
            int size = 0;
            foreach (var itm in items) {
                // Sizing example: a 600-byte value is two full 257-byte chunks plus a 90-byte
                // remainder with two header bytes, 606 in all. A 255-byte value needs no remainder
                // chunk.
                int left = itm.Value.Length % 255;
                size += (left > 0) ? left + 2 : 0; // empty data not encoded
                size += (itm.Value.Length / 255) * 257;
            }

            var data = new byte[size];
            int offset = 0;
            foreach (var itm in items) {
                int ptr = 0;
                int ext = itm.Value.Length / 255;
                int left = itm.Value.Length % 255;

                while (ext > 0) {
                    // Full chunks carry length 0xff, and the type is cut to its low byte.
                    data[offset++] = (byte)itm.Type;
                    data[offset++] = 0xff;
                    Array.Copy(itm.Value, ptr, data, offset, 255);
                    ptr += 255;
                    offset += 255;
                    ext--;
                }

                if (left > 0) {
                    data[offset++] = (byte)itm.Type;
                    data[offset++] = (byte)left;
                    Array.Copy(itm.Value, ptr, data, offset, left);
                    offset += left;
                }
            }

            return data;
        }

        enum DecodeState { Type, Length, Value };
    }

    class TlvItem
    {
        public int Type;
        public int Length;
        public byte[] Value;

        /// <summary>
        /// Prints the type in hex, the length as four decimal digits, then each value byte in hex.
        /// </summary>
        public override string ToString()
        {
            string result = string.Format("Type: 0x{0:X2}, ({1:D4}):", Type, Length);
            foreach (var b in Value) {
                result += string.Format(" 0x{0:X2}", b);
            }

            return result;
        }
    }
}
