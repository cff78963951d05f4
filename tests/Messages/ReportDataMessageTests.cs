using Zenvatix.Matter.Core.Connection.Protocol;
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Midalio.Tests.Messages
{
    public class ReportDataMessageTests
    {
        private const ulong Device = 0x0A0B0C0D;
        private static readonly byte[] Key = Enumerable.Range(100, 16).Select(i => (byte)i).ToArray();

        private static TlvTag Context(ulong tag) => new TlvTag(TagControl.ContextSpecific, tag);

        /// <summary>A Report Data message as a device sends it: sealed with the R2I key, from its node ID.</summary>
        private static ReportDataMessage Receive(bool moreChunks, params ATlvElement[] attributeReports)
        {
            var reports = new TlvArray(Context(1));
            reports.Children.AddRange(attributeReports);
            var body = new TlvStructure { Children = { reports, new TlvBoolean(moreChunks, Context(3)), new TlvUnsignedInteger(12, Context(255)) } };
            byte[] plain = new PayloadHeader(ExchangeFlags.R, OpCodes.ReportDataMessage, 4, 1).ToBytes().Concat(TlvSerialiser.Serialise(body)).ToArray();
            byte[] message = new PacketHeader(MessageFlags.S | MessageFlags.DSIZ8, 2, 40, 1, Device).ToBytes()
                .Concat(plain.SecureChannelEncrypt(Key, 40, 2, 1, Device, 5)).ToArray();
            return new ReportDataMessage(new MessageFrame(message), Key, true, Device);
        }

        private static TlvList Path(bool append, ulong tag = 1)
        {
            var path = new TlvList(Context(tag)) { Children = { new TlvUnsignedInteger(0, Context(2)), new TlvUnsignedInteger(0x1D, Context(3)), new TlvUnsignedInteger(1, Context(4)) } };
            if (append) path.Add(new TlvNull(Context(5)));
            return path;
        }

        private static TlvStructure Data(bool append, ATlvElement value)
        {
            value.Tag = Context(2);
            return new TlvStructure { Children = { new TlvStructure(Context(1)) { Children = { new TlvUnsignedInteger(3, Context(0)), Path(append), value } } } };
        }

        [Fact]
        public void ChunkedListReportsMergeIntoOneList()
        {
            var first = Receive(true, Data(false, new TlvArray { Children = { new TlvUnsignedInteger(0x28) } }));
            var second = Receive(false, Data(true, new TlvUnsignedInteger(0x1D)), Data(true, new TlvUnsignedInteger(0x30)));

            Assert.True(first.ChunkedMessage);
            Assert.False(second.ChunkedMessage);
            first.MergeAttributeReports(first.AttributeReports.Concat(second.AttributeReports).ToList());

            var merged = Assert.Single(first.AttributeReports);
            Assert.Equal((0x1Du, 1u, 3u), (merged.ClusterId, merged.AttributeId, merged.DataVersion.Value));
            Assert.Equal(new ulong[] { 0x28, 0x1D, 0x30 }, ((TlvArray)first.Data).Children.Select(TlvConverter.ConvertToUlong));
        }

        [Fact]
        public void AttributeStatusIsReadAsAStatusResponse()
        {
            var status = new TlvStructure(Context(1)) { Children = { new TlvUnsignedInteger(0x86, Context(0)) } };
            var report = Receive(false, new TlvStructure { Children = { new TlvStructure(Context(0)) { Children = { Path(false, 0), status } } } });

            Assert.True(report.IsStatusResponse);
            Assert.Equal(0x86u, TlvConverter.ConvertToUint(report.Data));
            Assert.Equal(0x86, Assert.Single(report.AttributeReports).Status);
        }
    }
}
