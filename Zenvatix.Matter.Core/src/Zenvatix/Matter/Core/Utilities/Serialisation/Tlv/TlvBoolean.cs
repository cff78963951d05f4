namespace Zenvatix.Matter.Core.Utilities.Serialisation.Tlv
{
    /// <summary>
    /// Encodes a TLV bool.
    /// </summary>
    public class TlvBoolean : ATlvPrimitive<bool>
    {
        /// <summary>
        /// Construts a TLV bool with default tag and assigns the value.
        /// </summary>
        public TlvBoolean(bool value, TlvTag tag = null) : 
            base(value, TlvType.Boolean, tag ?? new TlvTag(TagControl.Anonymous, 0))
        {}
    }
}
