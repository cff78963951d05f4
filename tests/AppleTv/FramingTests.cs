using Zenvatix.Data.Opack;
using Zenvatix.Data.TLV;
using Zenvatix.Protocol.CompanionLink;

namespace Midalio.Tests.AppleTv
{
    public class FramingTests
    {
        [Fact]
        public void AFrameSplitInsideItsHeaderIsReadWhole()
        {
            var first = CLinkPacket.Encode(CLinkPacket.FrameType.PS_Next, new byte[] { 1, 2, 3 });
            var second = CLinkPacket.Encode(CLinkPacket.FrameType.PV_Next, new byte[300]);
            var stream = first.Concat(second).ToArray();
            var frames = new List<byte[]>();
            var packet = new CLinkPacket { MessageHandler = frames.Add };

            // The reads end inside the first frame's header, then inside the second's; the rest of
            // the receive buffer holds old bytes.
            var buffer = new byte[2000];
            foreach (var (start, end) in new[] { (0, 2), (2, first.Length + 1), (first.Length + 1, stream.Length) })
            {
                Array.Fill(buffer, (byte)0xFF);
                Array.Copy(stream, start, buffer, 0, end - start);
                packet.ConsumePacketData(buffer, end - start);
            }

            Assert.Equal(new[] { first, second }, frames);
        }

        [Fact]
        public void AZeroLengthItemAtTheEndOfTlv8IsKept()
        {
            var items = Tlv8.Decode(new byte[] { 0x06, 0x01, 0x02, 0x07, 0x00 });

            Assert.Equal(2, items.Count);
            Assert.Empty(Tlv8.GetByteArray(items, 0x07));
        }

        [Fact]
        public void AnOpackBackReferenceReadsTheEarlierValue()
        {
            // {"_pd": AA, "_x": <reference 1, the second value read>}
            var dict = (Dictionary<string, object>)Opack.Decode(new byte[] { 0xE2, 0x43, 0x5F, 0x70, 0x64, 0x71, 0xAA, 0x42, 0x5F, 0x78, 0xA1 });

            Assert.Equal(new byte[] { 0xAA }, dict["_pd"]);
            Assert.Equal(new byte[] { 0xAA }, dict["_x"]);
        }
    }
}
