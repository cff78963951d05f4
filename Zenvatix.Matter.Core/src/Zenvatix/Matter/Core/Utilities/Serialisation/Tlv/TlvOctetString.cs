namespace Zenvatix.Matter.Core.Utilities.Serialisation.Tlv
{
    /// <summary>
    /// May be used to represent raw data, for instance public keys. Allows for arrays of up to 2^64 bytes.
    /// </summary>
    public class TlvOctetString : ATlvPrimitive<byte[]>
    {
        public TlvOctetString(byte[] value, TlvTag tag = null) : 
            base(value, TlvType.OctetString, tag ?? new TlvTag(TagControl.Anonymous, 0))
        {}
    }
}
