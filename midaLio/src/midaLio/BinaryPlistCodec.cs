/*
 * Converts between binary property list bytes and a DeviceMapWrapper tree of Node objects. Decode
 * checks the eight-byte header, reads the 32-byte trailer at the end of the buffer, then starts at
 * the top object and recurses through dictionaries and arrays via ReadIntoObject, using the offset
 * table to find each object. Encode goes the other way: BuildRefOffsetTable collects each distinct
 * node into a list whose index becomes its object reference. WriteObjectTable writes those objects
 * and records where each starts, and then the offset table and the trailer follow. Reference and
 * offset widths come from the object count and the offset-table position, so a small tree uses
 * one-byte references.
 */
namespace midaLio;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Zenvatix.Matter.Core.Commissioning;



/// <summary>
/// Holds no state between calls; the working data for one call lives in the Trailer or the
/// ObjectEntry list created inside Decode or Encode.
/// </summary>
internal static class BinaryPlistCodec
{
    // Dates are stored as seconds since this point in time
    private static readonly DateTime referenceDate = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    // "bplist00"
    private static readonly byte[] headerMagicNumber = new byte[] { 98, 112, 108, 105, 115, 116, 48, 48 };

    /// <summary>
    /// The buffer must hold at least the header plus a full trailer, and its first eight bytes must
    /// match the magic, before any offset is read. The top object must decode to a ConfigNode, so a
    /// root that is an array or a scalar throws instead of returning.
    /// </summary>
    public static DeviceMapWrapper Decode(byte[] bplistBytes)
    {
        // Check the header first, then read the trailer.
        if (bplistBytes.Length < headerMagicNumber.Length + 32)
        {
            throw new InvalidDataException("File is not bplist");
        }
        for (int i = 0; i < headerMagicNumber.Length; i++)
        {
            if (bplistBytes[i] != headerMagicNumber[i])
            {
                throw new InvalidDataException("File is not bplist");
            }
        }
        // Read trailer
        var trailer = new Trailer(bplistBytes, bplistBytes.Length - 32);
        ConfigNode rootObject = ReadIntoObject(bplistBytes, trailer, trailer.TopObject)
            as ConfigNode
            ?? throw new InvalidDataException("File does not have root dictionary");
        return new DeviceMapWrapper(rootObject);
    }

    // Gets a number from a big-endian/network-order byte array
    private static long GetNumber(byte[] buffer, long offset, int numberOfBytes)
    {
        // Bytes are read most significant first, e.g. 0x01 0x02 with two bytes gives 0x0102 = 258;
        // eight bytes with the top bit set give a negative long.
        long result = 0;
        for (int i = 0; i < numberOfBytes; i++)
        {
            result <<= 8; // One more byte...
            result += buffer[offset + i]; // ...of value
        }
        return result;
    }

    // Reads the integer object that holds a length of 15 or more and moves past it
    private static int ReadLength(byte[] buffer, ref long offset)
    {
        // The marker's high nibble must be 1 (integer), and its low nibble is the log2 of the byte
        // count: 0x11 followed by 0x00 0x14 reads two bytes, returns 20 and advances offset by 3.
        if (buffer[offset] >> 4 != 1)
        {
            throw new InvalidDataException("Expected an integer length object");
        }
        int numberOfBytes = 1 << (buffer[offset] & 0x0F);
        offset += 1;
        int result = (int)GetNumber(buffer, offset, numberOfBytes);
        offset += numberOfBytes;
        return result;
    }

    // Parses a plist object and its children.
    private static Node? ReadIntoObject(byte[] bplistBytes, Trailer trailer, long objectRef)
    {
        // Rejects references outside the object table before they are used to index the offset
        // table.
        if (objectRef < 0 || objectRef >= trailer.ObjectCount)
        {
            throw new ArgumentOutOfRangeException(nameof(objectRef));
        }
        // OpenRefs holds only the references on the current path. A reference that reappears while
        // still open means a cycle, but one shared by two siblings still decodes, because it is
        // removed once finished.
        if (!trailer.OpenRefs.Add(objectRef))
        {
            throw new InvalidDataException("Object contains a reference to itself");
        }
        // Each offset-table entry is OffsetIntSize bytes wide: with the table at 100 and size 2,
        // reference 3 reads bytes 106 and 107.
        long offset = GetNumber(bplistBytes, trailer.OffsetTableOffset + objectRef * trailer.OffsetIntSize, trailer.OffsetIntSize);
        Node? result = null;
        // The high nibble of the marker byte selects the type, and the low nibble is a length or
        // size code.
        var objectType = (MarkerKind)(bplistBytes[offset] >> 4);
        int objectLength = bplistBytes[offset] & 0x0F;
        switch (objectType)
        {
            case MarkerKind.NullBoolFill:
                // 0x00 is null, 0x08 false and 0x09 true; any other low nibble leaves the result
                // null.
                if (objectLength == 0)
                {
                    result = new NullNode();
                }
                else if (objectLength == 8 || objectLength == 9)
                {
                    result = new ValueNode<bool>(objectLength == 8);
                }
                break;
            // Dictionaries are stored as two reference arrays, keys first, then values.
            case MarkerKind.Dict:
            {
                var dict = new ConfigNode();
                result = dict;
                long refsOffset = offset + 1;
                // A low nibble of 15 means the real count follows as an integer object, and
                // ReadLength moves refsOffset past it to the first reference.
                if (objectLength == 15)
                {
                    objectLength = ReadLength(bplistBytes, ref refsOffset);
                }
                for (int i = 0; i < objectLength; i++)
                {
                    long keyRef = GetNumber(bplistBytes, refsOffset + i * trailer.ObjectRefSize, trailer.ObjectRefSize);
                    var key = ReadIntoObject(bplistBytes, trailer, keyRef) as ValueNode<string>;
                    // The values array starts objectLength references after the keys: with two
                    // entries and one-byte references, the keys are at +0 and +1 and the values at
                    // +2 and +3.
                    long valueRef = GetNumber(bplistBytes, refsOffset + (i + objectLength) * trailer.ObjectRefSize, trailer.ObjectRefSize);
                    Node? value = ReadIntoObject(bplistBytes, trailer, valueRef);
                    // Every key has to decode to a string; values may be null.
                    dict[key!.GetValue()] = value;
                }
                break;
            }
            case MarkerKind.StringA:
            {
                long stringOffset = offset + 1;
                if (objectLength == 15)
                {
                    objectLength = ReadLength(bplistBytes, ref stringOffset);
                }
                result = new ValueNode<string>(Encoding.ASCII.GetString(bplistBytes, (int)stringOffset, objectLength));
                break;
            }
            // UTF-16BE string, the length is a count of characters
            case MarkerKind.StringU:
            {
                long stringOffset = offset + 1;
                if (objectLength == 15)
                {
                    objectLength = ReadLength(bplistBytes, ref stringOffset);
                }
                // The length counts UTF-16 characters, so twice as many bytes are read.
                result = new ValueNode<string>(Encoding.BigEndianUnicode.GetString(bplistBytes, (int)stringOffset, objectLength * 2));
                break;
            }
            case MarkerKind.Uid:
                // The low nibble is the byte count minus one, so 0x80 reads a single byte.
                result = new UidNode(bplistBytes, offset + 1, objectLength + 1);
                break;
            case MarkerKind.Int:
                // The low nibble is an exponent: 0x12 reads 1 << 2 = 4 bytes.
                result = new ValueNode<int>((int)GetNumber(bplistBytes, offset + 1, 1 << objectLength));
                break;
            case MarkerKind.Real:
                // Only 8-byte reals (2^3) are read. They are stored big-endian, so on
                // little-endian hosts the copy is reversed before BitConverter reads it.
                if (objectLength == 3)
                {
                    // Reverse a copy, so the input stays as given
                    byte[] realBytes = bplistBytes[(int)(offset + 1)..(int)(offset + 9)];
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(realBytes);
                    }
                    result = new ValueNode<double>(BitConverter.ToDouble(realBytes, 0));
                }
                else
                {
                    throw new NotSupportedException("Only 8 byte reals are supported");
                }
                break;
            case MarkerKind.Array:
            {
                long refsOffset = offset + 1;
                if (objectLength == 15)
                {
                    objectLength = ReadLength(bplistBytes, ref refsOffset);
                }
                var list = new NodeList();
                result = list;
                for (int i = 0; i < objectLength; i++)
                {
                    long childRef = GetNumber(bplistBytes, refsOffset + i * trailer.ObjectRefSize, trailer.ObjectRefSize);
                    Node? child = ReadIntoObject(bplistBytes, trailer, childRef);
                    list.Add(child);
                }
                break;
            }
            case MarkerKind.Data:
            {
                long dataOffset = offset + 1;
                if (objectLength == 15)
                {
                    objectLength = ReadLength(bplistBytes, ref dataOffset);
                }
                result = new DataNode(bplistBytes, dataOffset, objectLength);
                break;
            }
            // Dates are stored as doubles counting seconds from the reference date
            case MarkerKind.Date:
                // A stored value of 60.0 gives 2001-01-01 00:01:00 UTC; sizes other than 8 bytes
                // leave the result null.
                if (objectLength == 3)
                {
                    byte[] dateBytes = bplistBytes[(int)(offset + 1)..(int)(offset + 9)];
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(dateBytes);
                    }
                    result = new ValueNode<DateTime>(referenceDate.AddSeconds(BitConverter.ToDouble(dateBytes, 0)));
                }
                break;
            // Set and any marker kind without a case above are rejected.
            default:
                throw new NotSupportedException("Type " + objectType.ToString());
        }
        // Removed only after all children are read, so the open set tracks the current path.
        trailer.OpenRefs.Remove(objectRef);
        return result;
    }

    /// <summary>
    /// The root is added to the table first, which places it at index 0 as the trailer states. The
    /// header is written first so that each recorded offset is an absolute position in the output.
    /// </summary>
    public static byte[] Encode(DeviceMapWrapper plist)
    {
        using var stream = new MemoryStream();
        stream.Write(headerMagicNumber);

        var offsetTable = new List<ObjectEntry>();
        
        BuildRefOffsetTable(offsetTable, plist.GetStore());

        // The reference width comes from the object count: 300 objects need two-byte references.
        int objRefRequiredBytes = GetRequiredByteCount((long)offsetTable.Count);
        WriteObjectTable(stream, offsetTable, objRefRequiredBytes);

        // The offset table starts right after the last object, and this position is larger than
        // every object offset, so a width chosen for it fits all of them.
        long offsetTableOffsetOffset = stream.Position;
        int offsetTableOffsetBytes = GetRequiredByteCount(offsetTableOffsetOffset);
        WriteOffsetTable(stream, offsetTable, offsetTableOffsetBytes);
        WriteTrailer(stream, offsetTableOffsetBytes, objRefRequiredBytes,
                     offsetTable.Count, offsetTableOffsetOffset);
        var result = new byte[stream.Length];
        // GetBuffer exposes the whole internal buffer, which can be longer than what was written,
        // so only Length bytes are copied.
        Array.Copy(stream.GetBuffer(), result, stream.Length);
        return result;
    }

    /// <summary>
    /// Counts bytes by shifting right eight bits at a time: 255 gives 1 and 256 gives 2.
    /// </summary>
    private static int GetRequiredByteCount(long number)
    {
        if (number == 0)
        {
            return 1; // Must take one byte to store zero
        }

        int result = 0;
        while (number > 0)
        {
            number >>= 8;
            result += 1;
        }
        return result;
    }

    // Returns an exponent in the range 0 - 3, specifying a
    // required byte count of between 1 and 2^3 (8).
    private static int GetRequiredPow2ByteCount(long number)
    {
        // An int passed in is sign-extended, so a negative value sets these high bits and is
        // written as eight bytes; 70000 hits the next mask and gets four.
        if ((number & unchecked((long)0xFFFFFFFF00000000)) != 0)
        {
            return 3; // Requires eight bytes, the max
        }
        if ((number & 0xFFFF0000L) != 0)
        {
            return 2; // At least 4 bytes required
        }
        if ((number & 0xFF00L) != 0)
        {
            return 1; // At least two...
        }
        return 0; // One byte is enough
    }

    // Adds every distinct object once; dictionary keys come before dictionary values.
    private static void BuildRefOffsetTable(List<ObjectEntry> result, Node node)
    {
        // A node equal to one already listed is not added again, and its children are not walked
        // again. Keys are wrapped in fresh ValueNode<string> objects here and looked up the same
        // way in WriteObject, so both steps depend on the same Equals.
        if (FindEntry(result, node) == -1)
        {
            result.Add(new ObjectEntry(node));
            // Keys go in before values in the same key order that WriteObject later uses to emit
            // references.
            if (node is ConfigNode)
            {
                var dictNode = node as ConfigNode;
                List<string> keys = dictNode!.GetKeys();
                foreach (string key in keys)
                {
                    BuildRefOffsetTable(result, new ValueNode<string>(key));
                }
                foreach (string key in keys)
                {
                    BuildRefOffsetTable(result, dictNode[key]);
                }
            }
            else if (node is NodeList)
            {
                foreach (Node child in (node as NodeList)!)
                {
                    BuildRefOffsetTable(result, child);
                }
            }
        }
    }

    /// <summary>
    /// A linear scan that returns the first equal entry, or -1; it is called once per reference, so
    /// writing time grows with the table size.
    /// </summary>
    private static int FindEntry(List<ObjectEntry> offsetTable, Node node)
    {
        int index = 0;
        foreach (ObjectEntry entry in offsetTable)
        {
            if (entry.Value.Equals(node))
            {
                return index;
            }
            index++;
        }
        return -1;
    }

    // Write out our objects, remembering where each one starts
    private static void WriteObjectTable(MemoryStream stream, List<ObjectEntry> offsetTable, int objRefRequiredBytes)
    {
        foreach (ObjectEntry offsetTableEntry in offsetTable)
        {
            // The start is recorded before writing, because WriteOffsetTable later copies it out
            // for this entry.
            offsetTableEntry.Offset = stream.Position;
            WriteObject(stream, offsetTable, offsetTableEntry.Value, objRefRequiredBytes);
        }
    }

    private static void WriteObject(MemoryStream stream, List<ObjectEntry> offsetTable, Node node, int objRefRequiredBytes)
    {
        if (node is ConfigNode)
        {
            var plistDict = (ConfigNode)node;
            // Dictionaries get marker 0xD_. At 15 or more entries the nibble is 15 and an integer
            // object follows: 20 entries write 0xDF, then 0x10 0x14.
            int lengthMarker = plistDict.GetCount() < 15 ? plistDict.GetCount() : 15;
            stream.WriteByte((byte)(0xD0 + lengthMarker));
            if (plistDict.GetCount() >= 15)
            {
                WriteObject(stream, offsetTable, new ValueNode<int>(plistDict.GetCount()), objRefRequiredBytes);
            }
            List<string> keys = plistDict.GetKeys();
            foreach (string key in keys)
            {
                // References are table indices written at the common width, so every key and value
                // must already be in the table.
                int foundPos = FindEntry(offsetTable, new ValueNode<string>(key));
                WriteInt(stream, foundPos, objRefRequiredBytes);
            }
            foreach (string key in keys)
            {
                int foundPos = FindEntry(offsetTable, plistDict[key]);
                WriteInt(stream, foundPos, objRefRequiredBytes);
            }
        }
        else
        {
            if (node is NodeList)
            {
                var plistArrayNode = (NodeList)node;
                int lengthMarker = plistArrayNode.GetCount() < 15 ? plistArrayNode.GetCount() : 15;
                stream.WriteByte((byte)(0xA0 + lengthMarker));
                if (plistArrayNode.GetCount() >= 15)
                {
                    WriteObject(stream, offsetTable, new ValueNode<int>(plistArrayNode.GetCount()), objRefRequiredBytes);
                }
                for (int i = 0; i < plistArrayNode.GetCount(); i++)
                {
                    int foundPos = FindEntry(offsetTable, plistArrayNode[i]);
                    WriteInt(stream, foundPos, objRefRequiredBytes);
                }
                return;
            }
            if (node is ValueNode<string>)
            {
                string text = ((ValueNode<string>)node).GetValue();
                // Text beyond ASCII is stored as UTF-16BE; either way the length is a count of characters
                bool isAscii = Encoding.UTF8.GetByteCount(text) == text.Length;
                int size = text.Length;
                int lengthMarker = size < 15 ? size : 15;
                stream.WriteByte((byte)((isAscii ? 0x50 : 0x60) + lengthMarker));
                if (size >= 15)
                {
                    WriteObject(stream, offsetTable, new ValueNode<int>(size), objRefRequiredBytes);
                }
                stream.Write(isAscii ? Encoding.ASCII.GetBytes(text) : Encoding.BigEndianUnicode.GetBytes(text));
                return;
            }
            if (node is ValueNode<int>)
            {
                int number = ((ValueNode<int>)node).GetValue();
                int exponent = GetRequiredPow2ByteCount(number);
                // The exponent goes into the marker's low nibble, and the value is written in 1 <<
                // exponent bytes, matching the Int case of ReadIntoObject.
                int size = 1 << exponent;
                stream.WriteByte((byte)(0x10 + exponent));
                WriteInt(stream, number, size);
                return;
            }
            if (node is UidNode)
            {
                byte[] bytes = ((UidNode)node).GetBytes();
                // Stores the byte count minus one in the nibble, the inverse of the Uid case in
                // ReadIntoObject.
                int requiredBytes = bytes.Length - 1;
                stream.WriteByte((byte)(0x80 + requiredBytes));
                stream.Write(bytes);
                return;
            }
            if (node is DataNode)
            {
                byte[] bytes = ((DataNode)node).GetBytes();
                int size = bytes.Length;
                int lengthMarker = size < 15 ? size : 15;
                stream.WriteByte((byte)(0x40 + lengthMarker));
                if (size >= 15)
                {
                    WriteObject(stream, offsetTable, new ValueNode<int>(size), objRefRequiredBytes);
                }
                stream.Write(bytes);
                return;
            }
            // Node types not matched above are rejected here rather than written.
            throw new NotSupportedException("Type " + node.GetType().FullName);
        }
    }

    // Writes a number in big-endian order using the given number of bytes
    private static void WriteInt(MemoryStream stream, long number, int numberOfBytes)
    {
        // Writes the low numberOfBytes bytes, most significant first: 258 in two bytes gives 0x01
        // 0x02, and higher bits are dropped.
        for (int i = 0; i < numberOfBytes; i++)
        {
            stream.WriteByte((byte)(number >> (numberOfBytes - 1 - i) * 8));
        }
    }

    private static void WriteOffsetTable(MemoryStream stream, List<ObjectEntry> objectOffsetTable, int offsetTableOffsetBytes)
    {
        // Entries come out in table order, so position i in the offset table belongs to reference
        // i.
        foreach (ObjectEntry offsetTableEntry in objectOffsetTable)
        {
            WriteInt(stream, offsetTableEntry.Offset, offsetTableOffsetBytes);
        }
    }

    private static void WriteTrailer(MemoryStream stream, int offsetTableOffsetSize,
                                     int objectRefSize, int numOfObjects, long offsetTableOffset)
    {
        // The 32-byte layout matches the positions the Trailer constructor reads: offset width at
        // byte 6, reference width at 7, count at 8 to 15, top object at 16 to 23 and offset-table
        // position at 24 to 31.
        WriteInt(stream, 0, 5); // Five bytes of zero-padding
        stream.WriteByte(0x00); // Sort version
        stream.WriteByte((byte)offsetTableOffsetSize);
        stream.WriteByte((byte)objectRefSize);
        WriteInt(stream, numOfObjects, 8);
        WriteInt(stream, 0, 8); // Root value is always in the 0th slot of the object table
        WriteInt(stream, offsetTableOffset, 8);
    }

    /// <summary>
    /// Offset stays unset until WriteObjectTable reaches the entry, and it must be filled before
    /// WriteOffsetTable runs.
    /// </summary>
    private sealed class ObjectEntry
    {
        public Node Value;
        public long Offset;

        public ObjectEntry(Node value)
        {
            this.Value = value;
        }
    }

    /// <summary>
    /// Each Decode call creates its own Trailer, so OpenRefs starts empty for every file.
    /// </summary>
    private sealed class Trailer
    {
        public int OffsetIntSize;
        public int ObjectRefSize;
        public long ObjectCount;
        public long TopObject;
        public long OffsetTableOffset;
        // Objects currently being read, from the root down to the current one
        public readonly HashSet<long> OpenRefs = new HashSet<long>();

        public Trailer(byte[] bplistBytes, long trailerOffset)
        {
            this.OffsetIntSize = (int)GetNumber(bplistBytes, trailerOffset + 6, 1);
            this.ObjectRefSize = (int)GetNumber(bplistBytes, trailerOffset + 7, 1);
            this.ObjectCount = GetNumber(bplistBytes, trailerOffset + 8, 8);
            this.TopObject = GetNumber(bplistBytes, trailerOffset + 16, 8);
            this.OffsetTableOffset = GetNumber(bplistBytes, trailerOffset + 24, 8);
        }
    }

    /// <summary>
    /// Each value is the high nibble of a marker byte; Set is listed but ReadIntoObject has no case
    /// for it.
    /// </summary>
    private enum MarkerKind : int
    {
        NullBoolFill = 0,
        Int = 1,
        Real = 2,
        Date = 3,
        Data = 4,
        StringA = 5,
        StringU = 6,
        Uid = 8,
        Array = 10,
        Set = 12,
        Dict = 13,
    }
}
