namespace Zenvatix.Matter.Core.Utilities.Serialisation.Tlv
{
    /// <summary>
    /// Encodes a TLV float.
    /// </summary>
    public class TlvFloat : ATlvPrimitive<double>
    {
        /// <summary>
        /// Construts a TLV float with default tag and assigns the value.
        /// </summary>
        public TlvFloat(double value, TlvTag tag = null) : 
            base(value, TlvType.Float, tag ?? new TlvTag(TagControl.Anonymous, 0))
        {}
    }
}
