using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Midalio.Tests.Tlv
{
    public class TlvSerialiserTests
    {
        private static TlvTag Context(ulong tag) => new TlvTag(TagControl.ContextSpecific, tag);

        [Fact]
        public void NestedStructureSurvivesSerialiseAndParse()
        {
            var tree = new TlvStructure
            {
                Children =
                {
                    new TlvUnsignedInteger(300, Context(0)),
                    new TlvSignedInteger(-5, Context(1)),
                    new TlvUtf8String("Hi", Context(2)),
                    new TlvOctetString(new byte[] { 1, 2, 3 }, Context(3)),
                    new TlvArray(Context(4)) { Children = { new TlvBoolean(true), new TlvNull() } },
                    new TlvList(Context(5)) { Children = { new TlvFloat(1.5, Context(6)), new TlvUnsignedInteger(ulong.MaxValue, Context(7)) } }
                }
            };

            var parsed = (ATlvContainer)TlvSerialiser.Deserialise(TlvSerialiser.Serialise(tree));

            Assert.Equal(300u, TlvConverter.ConvertToUint(parsed.GetTlvElement(0)));
            Assert.Equal(-5, TlvConverter.ConvertToInt(parsed.GetTlvElement(1)));
            Assert.Equal("Hi", TlvConverter.ConvertToString(parsed.GetTlvElement(2)));
            Assert.Equal(new byte[] { 1, 2, 3 }, TlvConverter.ConvertToByteArray(parsed.GetTlvElement(3)));
            var array = (TlvArray)parsed.GetTlvElement(4);
            Assert.True(TlvConverter.ConvertToBool(array[0]));
            Assert.IsType<TlvNull>(array[1]);
            var list = (TlvList)parsed.GetTlvElement(5);
            Assert.Equal(1.5, TlvConverter.ConvertToDouble(list.GetTlvElement(6)));
            Assert.Equal(ulong.MaxValue, TlvConverter.ConvertToUlong(list.GetTlvElement(7)));
            Assert.Equal(1.5, TlvConverter.ConvertToDouble(parsed["0b8=5/6"])); // a tag path after its prefix
        }

        [Fact]
        public void WritesTheMatterLayoutWithTheShortestWidths()
        {
            var tree = new TlvStructure { Children = { new TlvUnsignedInteger(10000, Context(0)), new TlvSignedInteger(-2, Context(1)), new TlvBoolean(false) } };

            Assert.Equal(new byte[] { 0x15, 0x25, 0x00, 0x10, 0x27, 0x20, 0x01, 0xFE, 0x08, 0x18 }, TlvSerialiser.Serialise(tree));
        }

        [Fact]
        public void ReadsProfileTagsSinglePrecisionFloatsAndWideLengths()
        {
            // Structure { common-profile tag 0x12345 (4 bytes): float 2.5f, implicit-profile tag 7: string of 2-byte length "ab" }
            byte[] bytes = { 0x15, 0x6A, 0x45, 0x23, 0x01, 0x00, 0x00, 0x00, 0x20, 0x40, 0x8D, 0x07, 0x00, 0x02, 0x00, 0x61, 0x62, 0x18 };

            var parsed = (ATlvContainer)TlvSerialiser.Deserialise(bytes);

            Assert.Equal(2.5, TlvConverter.ConvertToDouble(parsed.GetTlvElement(0x12345)));
            Assert.Equal(TagControl.ImplicitProfile, parsed[1].Tag.Control);
            Assert.Equal("ab", TlvSafeReader.TryReadString(parsed, 7));
        }
    }
}
