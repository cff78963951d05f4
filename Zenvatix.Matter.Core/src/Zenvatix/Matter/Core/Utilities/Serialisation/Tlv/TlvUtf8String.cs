namespace Zenvatix.Matter.Core.Utilities.Serialisation.Tlv
{
    /// <summary>
    /// Encodes a TLV UTF-8 string.
    /// </summary>
    public class TlvUtf8String : ATlvPrimitive<string>
    {
        public TlvUtf8String(string value, TlvTag tag = null) :
            base(value, TlvType.Utf8String, tag ?? new TlvTag(TagControl.Anonymous, 0))
        {}
    }
}
