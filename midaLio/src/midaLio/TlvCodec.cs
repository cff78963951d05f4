/*
 * Reads and writes tag-length-value records with a one-byte tag and a one-byte length, held as
 * Packet objects with Kind as the tag, Payload as the bytes and Sequence as the payload length.
 * Parsing joins all records that share a tag into one Packet, and encoding splits each payload
 * into chunks of at most 255 bytes under repeated tags, so a long payload survives a round trip.
 * Lookups use the first Packet with a matching Kind.
 */
using System;
using System.Collections.Generic;

namespace midaLio
{
    internal static class TlvCodec
    {
        /// <summary>
        /// Which byte the parser expects next; after a value it goes back to Tag.
        /// </summary>
        private enum ParseState
        {
            Tag,
            Length,
            Value
        }

        /// <summary>
        /// Reads byte index of the tag's payload, bounded by Sequence; a missing tag or an index
        /// past the end returns 0, which cannot be told apart from a stored zero byte.
        /// </summary>
        public static byte GetValueByte(List<Packet> records, int tag, int index)
        {
            Packet record = records.Find(r => r.Kind == tag);
            if (record != null && index < record.Sequence)
            {
                return record.Payload[index];
            }

            return 0;
        }

        /// <summary>
        /// Returns the stored Payload array itself, so changes to it alter the Packet; null when no
        /// record has the tag.
        /// </summary>
        public static byte[] FindValue(List<Packet> records, int tag)
        {
            Packet record = records.Find(r => r.Kind == tag);
            if (record != null)
            {
                return record.Payload;
            }

            return null;
        }

        /// <summary>
        /// Example: 01 02 AA BB 01 01 CC yields one Packet with Kind 1, Payload AA BB CC and
        /// Sequence 3, because the second tag-1 record is appended to the first.
        /// </summary>
        public static List<Packet> ParseRecords(byte[] data)
        {
            var state = ParseState.Tag;
            var records = new List<Packet>();
            int tag = 0;
            int length = 0;

            // The Tag and Length states each consume one byte and continue, so reaching the code
            // after the switch means index is the first value byte.
            for (int index = 0; index < data.Length; index++)
            {
                switch (state)
                {
                    case ParseState.Tag:
                        tag = data[index];
                        state = ParseState.Length;
                        continue;
                    case ParseState.Length:
                        length = data[index];
                        state = ParseState.Value;
                        continue;
                }

                // A record claiming more bytes than remain ends parsing; it and anything after it
                // are discarded, while earlier records are kept.
                if (length > data.Length - index)
                {
                    break;
                }

                Packet record = records.Find(r => r.Kind == tag);
                if (record == null)
                {
                    record = new Packet { Kind = tag, Sequence = length, Payload = new byte[length] };
                    Array.Copy(data, index, record.Payload, 0, length);
                    records.Add(record);
                }
                else
                {
                    byte[] merged = new byte[record.Payload.Length + length];
                    Array.Copy(record.Payload, 0, merged, 0, record.Payload.Length);
                    Array.Copy(data, index, merged, record.Payload.Length, length);
                    record.Sequence += length;
                    record.Payload = merged;
                }

                // The loop's own index++ adds one more, so index lands on the next tag; with
                // length 0 it steps back one, and that same byte is read as the next tag.
                index += length - 1;
                state = ParseState.Tag;
            }

            return records;
        }

        /// <summary>
        /// The first pass sizes the output: each full 255-byte chunk costs 257 bytes and a
        /// remainder r costs r + 2, so a 300-byte payload takes 257 + 47 = 304 bytes and an empty
        /// payload takes none.
        /// </summary>
        public static byte[] EncodeRecords(List<Packet> records)
        {
            int size = 0;
            foreach (Packet record in records)
            {
                int remainder = record.Payload.Length % 255;
                size += remainder > 0 ? remainder + 2 : 0;
                size += record.Payload.Length / 255 * 257;
            }

            byte[] output = new byte[size];
            int position = 0;
            foreach (Packet record in records)
            {
                int offset = 0;
                int fullChunks = record.Payload.Length / 255;
                int remaining = record.Payload.Length % 255;
                for (; fullChunks > 0; fullChunks--)
                {
                    output[position++] = (byte)record.Kind;
                    output[position++] = 255;
                    Array.Copy(record.Payload, offset, output, position, 255);
                    offset += 255;
                    position += 255;
                }

                // A payload whose length is an exact multiple of 255 ends with a full chunk and
                // gets no trailing record.
                if (remaining > 0)
                {
                    output[position++] = (byte)record.Kind;
                    output[position++] = (byte)remaining;
                    Array.Copy(record.Payload, offset, output, position, remaining);
                    position += remaining;
                }
            }

            return output;
        }
    }
}
