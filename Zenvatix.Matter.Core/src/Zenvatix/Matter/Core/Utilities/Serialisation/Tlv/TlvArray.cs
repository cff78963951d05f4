namespace Zenvatix.Matter.Core.Utilities.Serialisation.Tlv
{
    /// <summary>
    /// A container of values without identifiers. Can contain nested containers and other element types. Does not
    /// allow anon tags.
    /// </summary>
    public class TlvArray : ATlvContainer
    {
        public TlvArray() : this(null)
        {}

        public TlvArray(TlvTag tag = null) : base(TlvType.Array, tag ?? new TlvTag(TagControl.Anonymous, 0))
        {
            // Ref: https://github.com/project-chip/connectedhomeip/blob/master/src/lib/core/TLV.h
        }
    }
}
