// ReSharper disable IdentifierTypo
// ReSharper disable InconsistentNaming

namespace Zenvatix.Matter.Core.Utilities.Serialisation.Tlv
{
    /// <summary>
    /// Each method casts the element to its expected class with as, so a null element or one of
    /// another class yields null, and reading Value then throws NullReferenceException, which
    /// TlvSafeReader catches.
    /// </summary>
    public static class TlvConverter
    {
        public static ushort ConvertToUshort(ATlvElement tlv)
        {
            // In an unchecked context the cast keeps only the low 16 bits, so 65536 reads as 0.
            return (ushort)(tlv as TlvUnsignedInteger).Value;
        }

        public static uint ConvertToUint(ATlvElement tlv)
        {
            return  (uint)(tlv as TlvUnsignedInteger).Value;
        }

        public static ulong ConvertToUlong(ATlvElement tlv)
        {
            return  (tlv as TlvUnsignedInteger).Value;
        }

        public static bool ConvertToBool(ATlvElement tlv)
        {
            return (tlv as TlvBoolean).Value;
        }
        
        public static int ConvertToInt(ATlvElement tlv)
        {
            // Narrows the long to int, keeping the low 32 bits in an unchecked context for values
            // outside the int range.
            return (int)(tlv as TlvSignedInteger).Value;
        }
        
        public static long ConvertToLong(ATlvElement tlv)
        {
            return (tlv as TlvSignedInteger).Value;
        }

        public static byte[] ConvertToByteArray(ATlvElement tlv)
        {
            return (tlv as TlvOctetString).Value;
        }

        public static string ConvertToString(ATlvElement tlv)
        {
            return (tlv as TlvUtf8String).Value;
        }

        public static double ConvertToDouble(ATlvElement tlv)
        {
            return (tlv as TlvFloat).Value;
        }
    }
}
