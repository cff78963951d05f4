using System;
using System.Collections.Generic;
using System.Text;

namespace Zenvatix.Matter.Core.Utilities.Serialisation.Tlv
{
    /// <summary>
    /// Writes and reads Matter TLV: each element is a control octet (tag control in the upper 3 bits,
    /// element type in the lower 5), then its tag, its length and its value, all little-endian.
    /// Containers end with an end-of-container octet.
    /// </summary>
    public static class TlvSerialiser
    {
        private const byte EndOfContainer = 0x18;

        /// <summary>The tag length in bytes for each of the 8 tag control values.</summary>
        private static readonly int[] TagLengths = { 0, 1, 2, 4, 2, 4, 6, 8 };

        private static readonly TagControl[] TagControls =
        {
            TagControl.Anonymous, TagControl.ContextSpecific, TagControl.CommonProfile, TagControl.CommonProfile,
            TagControl.ImplicitProfile, TagControl.ImplicitProfile, TagControl.FullyQualified, TagControl.FullyQualified
        };

        public static byte[] Serialise(ATlvElement element)
        {
            var output = new List<byte>();
            Write(output, element);
            return output.ToArray();
        }

        /// <summary>
        /// Reads the first element (with all its children) from the bytes.
        /// </summary>
        public static ATlvElement Deserialise(byte[] bytes)
        {
            int position = 0;
            return Read(bytes, ref position);
        }

        private static void Write(List<byte> output, ATlvElement element)
        {
            int control = GetTagControl(element.Tag);
            int start = output.Count;
            output.Add(0);
            WriteLittleEndian(output, element.Tag.Identifier, TagLengths[control]);

            int type;
            switch (element)
            {
                case TlvUnsignedInteger unsigned:
                    type = 0x04 + WriteInteger(output, unsigned.Value, unsigned.Value <= byte.MaxValue ? 0 : unsigned.Value <= ushort.MaxValue ? 1 : unsigned.Value <= uint.MaxValue ? 2 : 3);
                    break;
                case TlvSignedInteger signed:
                    type = WriteInteger(output, (ulong)signed.Value, signed.Value is >= sbyte.MinValue and <= sbyte.MaxValue ? 0 : signed.Value is >= short.MinValue and <= short.MaxValue ? 1 : signed.Value is >= int.MinValue and <= int.MaxValue ? 2 : 3);
                    break;
                case TlvBoolean boolean:
                    type = boolean.Value ? 0x09 : 0x08;
                    break;
                case TlvFloat number:
                    type = 0x0B;
                    WriteLittleEndian(output, (ulong)BitConverter.DoubleToInt64Bits(number.Value), 8);
                    break;
                case TlvUtf8String text:
                    type = 0x0C + WriteBytes(output, Encoding.UTF8.GetBytes(text.Value ?? string.Empty));
                    break;
                case TlvOctetString octets:
                    type = 0x10 + WriteBytes(output, octets.Value ?? Array.Empty<byte>());
                    break;
                case TlvNull:
                    type = 0x14;
                    break;
                case ATlvContainer container:
                    type = container.Type == TlvType.Structure ? 0x15 : container.Type == TlvType.Array ? 0x16 : 0x17;
                    foreach (ATlvElement child in container.Children)
                    {
                        Write(output, child);
                    }
                    output.Add(EndOfContainer);
                    break;
                default:
                    throw new NotSupportedException($"Cannot serialise TLV element {element.GetType().Name}.");
            }
            output[start] = (byte)(control << 5 | type);
        }

        private static ATlvElement Read(byte[] bytes, ref int position)
        {
            int control = bytes[position] >> 5;
            int type = bytes[position] & 0x1F;
            position++;
            var tag = new TlvTag(TagControls[control], ReadLittleEndian(bytes, ref position, TagLengths[control]));

            switch (type)
            {
                case <= 0x03:
                    int shift = 64 - (8 << type);
                    return new TlvSignedInteger((long)(ReadLittleEndian(bytes, ref position, 1 << type) << shift) >> shift, tag);
                case <= 0x07:
                    return new TlvUnsignedInteger(ReadLittleEndian(bytes, ref position, 1 << (type - 0x04)), tag);
                case 0x08:
                case 0x09:
                    return new TlvBoolean(type == 0x09, tag);
                case 0x0A:
                    return new TlvFloat(BitConverter.Int32BitsToSingle((int)ReadLittleEndian(bytes, ref position, 4)), tag);
                case 0x0B:
                    return new TlvFloat(BitConverter.Int64BitsToDouble((long)ReadLittleEndian(bytes, ref position, 8)), tag);
                case <= 0x0F:
                    return new TlvUtf8String(Encoding.UTF8.GetString(ReadBytes(bytes, ref position, type - 0x0C)), tag);
                case <= 0x13:
                    return new TlvOctetString(ReadBytes(bytes, ref position, type - 0x10), tag);
                case 0x14:
                    return new TlvNull(tag);
                case <= 0x17:
                    ATlvContainer container = type == 0x15 ? new TlvStructure(tag) : type == 0x16 ? new TlvArray(tag) : new TlvList(tag);
                    while (bytes[position] != EndOfContainer)
                    {
                        container.Add(Read(bytes, ref position));
                    }
                    position++;
                    return container;
                default:
                    throw new FormatException($"Unexpected TLV element type 0x{type:X2} at offset {position - 1}.");
            }
        }

        /// <summary>
        /// The 3-bit tag control for a tag: profile tags take their short form when the number fits.
        /// </summary>
        private static int GetTagControl(TlvTag tag)
        {
            switch (tag.Control)
            {
                case TagControl.ContextSpecific: return 1;
                case TagControl.CommonProfile: return tag.Identifier > ushort.MaxValue ? 3 : 2;
                case TagControl.ImplicitProfile: return tag.Identifier > ushort.MaxValue ? 5 : 4;
                case TagControl.FullyQualified: return tag.Identifier > 0xFFFFFFFFFFFFUL ? 7 : 6;
                default: return 0;
            }
        }

        /// <summary>Writes 1, 2, 4 or 8 bytes for the size code 0 to 3 and returns the size code.</summary>
        private static int WriteInteger(List<byte> output, ulong value, int sizeCode)
        {
            WriteLittleEndian(output, value, 1 << sizeCode);
            return sizeCode;
        }

        /// <summary>Writes the length and the bytes, and returns the size code of the length.</summary>
        private static int WriteBytes(List<byte> output, byte[] value)
        {
            ulong length = (ulong)value.Length;
            int sizeCode = WriteInteger(output, length, length <= byte.MaxValue ? 0 : length <= ushort.MaxValue ? 1 : 2);
            output.AddRange(value);
            return sizeCode;
        }

        private static byte[] ReadBytes(byte[] bytes, ref int position, int sizeCode)
        {
            int length = (int)ReadLittleEndian(bytes, ref position, 1 << sizeCode);
            byte[] value = bytes.AsSpan(position, length).ToArray();
            position += length;
            return value;
        }

        private static void WriteLittleEndian(List<byte> output, ulong value, int length)
        {
            for (int i = 0; i < length; i++)
            {
                output.Add((byte)(value >> (8 * i)));
            }
        }

        private static ulong ReadLittleEndian(byte[] bytes, ref int position, int length)
        {
            ulong value = 0;
            for (int i = 0; i < length; i++)
            {
                value |= (ulong)bytes[position + i] << (8 * i);
            }
            position += length;
            return value;
        }
    }
}
