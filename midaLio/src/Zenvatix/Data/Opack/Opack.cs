using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Zenvatix.Data.Opack
{
    /// <summary>
    /// OPACK, the companion link's binary form of dictionaries, arrays, strings, data and numbers.
    /// Integers are little-endian. A dictionary or array of 15 items or more ends with 0x03. A
    /// value that took more than one byte may be sent again as a reference (0xA0 + its index).
    /// </summary>
    static class Opack
    {
        public static byte[] Encode(object data)
        {
            var output = new MemoryStream();
            Pack(data, output);
            return output.ToArray();
        }

        /// <summary>
        /// Dictionaries come back as Dictionary&lt;string, object&gt;, arrays as List&lt;object&gt;, data
        /// as byte[], integers as long.
        /// </summary>
        public static object Decode(byte[] data)
        {
            int pos = 0;
            return Unpack(data, ref pos, new List<object>());
        }

        private static void Pack(object data, MemoryStream output)
        {
            switch (data)
            {
                case null:
                    output.WriteByte(0x04);
                    break;
                case bool flag:
                    output.WriteByte(flag ? (byte)0x01 : (byte)0x02);
                    break;
                case int or long:
                    long number = Convert.ToInt64(data);
                    if (number >= 0 && number < 0x28)
                        output.WriteByte((byte)(number + 8));
                    else
                        PackSized(output, 0x30, number, number >= 0 && number <= 0xFF ? 1 : number >= 0 && number <= 0xFFFF ? 2 : number >= 0 && number <= 0xFFFFFFFF ? 4 : 8);
                    break;
                case string text:
                    PackBytes(output, 0x40, 0x61, Encoding.UTF8.GetBytes(text));
                    break;
                case byte[] bytes:
                    PackBytes(output, 0x70, 0x91, bytes);
                    break;
                case Dictionary<string, object> dict:
                    output.WriteByte((byte)(0xE0 + Math.Min(dict.Count, 0xF)));
                    foreach (var item in dict)
                    {
                        Pack(item.Key, output);
                        Pack(item.Value, output);
                    }
                    if (dict.Count >= 0xF)
                        output.WriteByte(0x03);
                    break;
                case List<object> list:
                    output.WriteByte((byte)(0xD0 + Math.Min(list.Count, 0xF)));
                    foreach (var item in list)
                        Pack(item, output);
                    if (list.Count >= 0xF)
                        output.WriteByte(0x03);
                    break;
                default:
                    throw new ArgumentException("OPACK can't encode " + data.GetType().Name);
            }
        }

        // Up to 32 bytes the length is in the type byte; above it, a 1, 2 or 4 byte length follows.
        private static void PackBytes(MemoryStream output, byte shortType, byte longType, byte[] bytes)
        {
            if (bytes.Length <= 0x20)
                output.WriteByte((byte)(shortType + bytes.Length));
            else if (bytes.Length <= 0xFF)
                PackSized(output, longType, bytes.Length, 1);
            else if (bytes.Length <= 0xFFFF)
                PackSized(output, (byte)(longType + 1), bytes.Length, 2);
            else
                PackSized(output, (byte)(longType + (longType == 0x61 ? 3 : 2)), bytes.Length, 4);
            output.Write(bytes, 0, bytes.Length);
        }

        private static void PackSized(MemoryStream output, byte type, long value, int size)
        {
            if (type == 0x30)
                type += (byte)(size == 1 ? 0 : size == 2 ? 1 : size == 4 ? 2 : 3);
            output.WriteByte(type);
            for (int i = 0; i < size; i++)
                output.WriteByte((byte)(value >> (8 * i)));
        }

        private static long ReadNumber(byte[] data, ref int pos, int size)
        {
            if (pos + size > data.Length)
                throw new OpackDataException(data[pos - 1], "OPACK data ends inside a value");
            long value = 0;
            for (int i = 0; i < size; i++)
                value |= (long)data[pos + i] << (8 * i);
            pos += size;
            return value;
        }

        private static byte[] ReadBytes(byte[] data, ref int pos, long length)
        {
            if (length < 0 || pos + length > data.Length)
                throw new OpackDataException(data[pos - 1], "OPACK data ends inside a value");
            var bytes = new byte[length];
            Array.Copy(data, pos, bytes, 0, length);
            pos += (int)length;
            return bytes;
        }

        private static object Unpack(byte[] data, ref int pos, List<object> objects)
        {
            if (pos >= data.Length)
                throw new OpackDataException(0, "OPACK data ends before a value");

            byte type = data[pos++];
            object value;

            if (type == 0x01 || type == 0x02)
                return type == 0x01;
            if (type == 0x04)
                return null;
            if (type >= 0x08 && type <= 0x2F)
                return (long)(type - 8);
            if (type >= 0xA0 && type <= 0xC0)
                return objects[type - 0xA0];
            if (type >= 0xC1 && type <= 0xC4)
                return objects[(int)ReadNumber(data, ref pos, type - 0xC0)];

            if (type == 0x05)
                value = ReadBytes(data, ref pos, 16);
            else if (type == 0x06 || type == 0x36)
                value = BitConverter.Int64BitsToDouble(ReadNumber(data, ref pos, 8));
            else if (type == 0x35)
                value = (double)BitConverter.Int32BitsToSingle((int)ReadNumber(data, ref pos, 4));
            else if (type >= 0x30 && type <= 0x33)
                value = ReadNumber(data, ref pos, 1 << (type - 0x30));
            else if (type >= 0x40 && type <= 0x60)
                value = Encoding.UTF8.GetString(ReadBytes(data, ref pos, type - 0x40));
            else if (type >= 0x61 && type <= 0x64)
                value = Encoding.UTF8.GetString(ReadBytes(data, ref pos, ReadNumber(data, ref pos, type - 0x60)));
            else if (type >= 0x70 && type <= 0x90)
                value = ReadBytes(data, ref pos, type - 0x70);
            else if (type >= 0x91 && type <= 0x94)
                value = ReadBytes(data, ref pos, ReadNumber(data, ref pos, 1 << (type - 0x91)));
            else if ((type & 0xF0) == 0xD0 || (type & 0xF0) == 0xE0)
            {
                // A count of 15 means "until the 0x03 terminator".
                int count = type & 0xF;
                bool isDict = (type & 0xF0) == 0xE0;
                var list = new List<object>();
                var dict = new Dictionary<string, object>();
                for (int i = 0; count == 0xF || i < count; i++)
                {
                    if (count == 0xF && pos < data.Length && data[pos] == 0x03)
                    {
                        pos++;
                        break;
                    }
                    var item = Unpack(data, ref pos, objects);
                    if (isDict)
                        dict[item?.ToString() ?? ""] = Unpack(data, ref pos, objects);
                    else
                        list.Add(item);
                }
                return isDict ? dict : list;
            }
            else
                throw new OpackDataException(type, "Unknown OPACK type 0x" + type.ToString("X2"));

            if (!objects.Any(o => o is byte[] b && value is byte[] v ? b.SequenceEqual(v) : Equals(o, value)))
                objects.Add(value);
            return value;
        }
    }
}
