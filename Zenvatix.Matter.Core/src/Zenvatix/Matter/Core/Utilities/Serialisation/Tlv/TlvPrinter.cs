using System;
using System.Globalization;
using System.Text;

namespace Zenvatix.Matter.Core.Utilities.Serialisation.Tlv
{
    /// <summary>
    /// Prints a TLV tree as indented text, one element a line: tag, type and value.
    /// </summary>
    public static class TlvPrinter
    {
        public static string PrettyPrint(ATlvElement element, int indent)
        {
            var text = new StringBuilder();
            Print(text, element, indent);
            return text.ToString();
        }

        private static void Print(StringBuilder text, ATlvElement element, int indent)
        {
            text.Append(' ', indent * 2);
            if (element == null)
            {
                text.AppendLine("null");
                return;
            }
            if (element.Tag.Control != TagControl.Anonymous)
            {
                text.Append(element.Tag.Identifier).Append(": ");
            }
            text.Append(element.Type);

            if (element is ATlvContainer container)
            {
                text.AppendLine(" {");
                foreach (ATlvElement child in container.Children)
                {
                    Print(text, child, indent + 1);
                }
                text.Append(' ', indent * 2).AppendLine("}");
                return;
            }

            string value = element switch
            {
                TlvUnsignedInteger unsigned => unsigned.Value.ToString(CultureInfo.InvariantCulture),
                TlvSignedInteger signed => signed.Value.ToString(CultureInfo.InvariantCulture),
                TlvBoolean boolean => boolean.Value.ToString(),
                TlvFloat number => number.Value.ToString(CultureInfo.InvariantCulture),
                TlvUtf8String utf8 => $"\"{utf8.Value}\"",
                TlvOctetString octets => Convert.ToHexString(octets.Value ?? Array.Empty<byte>()),
                _ => null
            };
            if (value != null)
            {
                text.Append(" = ").Append(value);
            }
            text.AppendLine();
        }
    }
}
