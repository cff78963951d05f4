namespace Zenvatix.Matter.Core.Utilities.Serialisation.Tlv
{
    /// <summary>
    /// Encodes a TLV unsigned integer of 1, 2, 4 or 8 bytes.
    /// </summary>
    public class TlvUnsignedInteger : ATlvPrimitive<ulong>
    {
        public TlvUnsignedInteger(ulong value, TlvTag tag = null) :
            base(value, TlvType.UnsignedInt, tag ?? new TlvTag(TagControl.Anonymous, 0))
        {}
    }
}
