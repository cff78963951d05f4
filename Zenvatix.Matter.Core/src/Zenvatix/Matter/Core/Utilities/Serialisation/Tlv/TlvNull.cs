namespace Zenvatix.Matter.Core.Utilities.Serialisation.Tlv
{
    /// <summary>
    /// Represents a null value. Can only be used with an anonymous tag. No value ontainer required.
    /// </summary>
    public class TlvNull : ATlvElement
    {
        /// <summary>
        /// Default constructor for a null tlv. Cannot contain a value, just a type and tag.
        /// </summary>
        public TlvNull(TlvTag tag = null) : 
            base(TlvType.Null, tag ?? new TlvTag(TagControl.Anonymous, 0))
        { }
    }
}
