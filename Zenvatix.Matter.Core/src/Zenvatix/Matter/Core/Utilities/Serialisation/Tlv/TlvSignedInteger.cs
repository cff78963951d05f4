namespace Zenvatix.Matter.Core.Utilities.Serialisation.Tlv
{
    /// <summary>
    /// Encodes a TLV signed integer of 1, 2, 4 or 8 bytes.
    /// </summary>
    public class TlvSignedInteger : ATlvPrimitive<long>
    {
        public TlvSignedInteger(long value, TlvTag tag = null) :
            base(value, TlvType.SignedInt, tag ?? new TlvTag(TagControl.Anonymous, 0))
        {}
    }
}
