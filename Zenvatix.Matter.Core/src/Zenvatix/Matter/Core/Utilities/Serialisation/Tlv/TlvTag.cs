namespace Zenvatix.Matter.Core.Utilities.Serialisation.Tlv
{
    /// <summary>
    /// The tag of a TLV element: its form (the tag control) and its number. Profile tags keep their
    /// number as read from the wire, little-endian.
    /// </summary>
    public class TlvTag
    {
        public TlvTag(TagControl control, ulong tag)
        {
            Control = control;
            Identifier = tag;
        }

        /// <summary>The form of the tag, the upper 3 bits of the control octet.</summary>
        public TagControl Control { get; }

        /// <summary>The tag number; 0 for an anonymous tag.</summary>
        public ulong Identifier { get; }
    }
}
