/*
 * Each reader looks up the child with GetTlvElement, which gives null for an absent tag, and turns
 * any exception from the converter, including one from a null container, into the fallback.
 */
using System;

namespace Zenvatix.Matter.Core.Utilities.Serialisation.Tlv
{
    /// <summary>
    /// TLV readers that swallow missing tags and type mismatches and return a fallback value instead.
    /// </summary>
    public static class TlvSafeReader
    {
        public static string TryReadString(ATlvContainer container, ulong tag, string fallback = null)
        {
            try
            {
                var tlv = container.GetTlvElement(tag);
                // An absent tag is handled directly here, while a present element of another class
                // still reaches the catch.
                return tlv == null ? fallback : TlvConverter.ConvertToString(tlv);
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        public static string TryReadUtf8FromOctetString(ATlvContainer container, ulong tag, string fallback = "(unreadable)")
        {
            try
            {
                // Encoding.UTF8 replaces invalid byte sequences rather than throwing, so only an
                // absent tag, another element class or a null Value gives the fallback.
                return System.Text.Encoding.UTF8.GetString(TlvConverter.ConvertToByteArray(container.GetTlvElement(tag)));
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        public static ushort TryReadUshort(ATlvContainer container, ulong tag, ushort fallback = 0)
        {
            try
            {
                return TlvConverter.ConvertToUshort(container.GetTlvElement(tag));
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        public static byte TryReadByte(ATlvContainer container, ulong tag, byte fallback = 0)
        {
            try
            {
                // Keeps the low byte, so 300 reads as 44, unless checked arithmetic turns the
                // overflow into the fallback.
                return (byte)TlvConverter.ConvertToUint(container.GetTlvElement(tag));
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        public static int TryReadSignedByte(ATlvContainer container, ulong tag, int fallback = 0)
        {
            try
            {
                // An unsigned 200 is reinterpreted as -56 and 255 as -1, while a signed element
                // fails the unsigned cast and reaches the catch.
                return (sbyte)(byte)TlvConverter.ConvertToUint(container.GetTlvElement(tag));
            }
            catch (Exception)
            {
                // The signed retry returns the full int without narrowing it to sbyte, so -300
                // stays -300.
                try
                {
                    // Some devices encode the value as a signed integer.
                    return TlvConverter.ConvertToInt(container.GetTlvElement(tag));
                }
                catch (Exception)
                {
                    return fallback;
                }
            }
        }
    }
}
