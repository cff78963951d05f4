using Org.BouncyCastle.Crypto;
using Zenvatix.Matter.Core.Connection.Protocol;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.Cryptography;
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Midalio.Tests.Messages
{
    public class MessageFrameTests
    {
        private const ulong Source = 0x0102030405060708;
        private const ulong Destination = 0x1122334455667788;
        private static readonly byte[] Key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();

        private static PacketHeader Header() => new PacketHeader(MessageFlags.S | MessageFlags.DSIZ8, 0x1234, 7, Destination, Source);

        private static MessagePayload Open(byte[] message, byte[] key)
        {
            var frame = new MessageFrame(message);
            frame.Payload.DecodePayload(Decryption.DecryptPayload(frame, key, true, BitConverter.GetBytes(Source)));
            return frame.Payload;
        }

        [Fact]
        public void SealedMessageOpensWithItsKeyAndIsRefusedWithAnother()
        {
            byte[] message = new TimedRequestMessage(Header(), Key, 0x55).GetMessageBytes();

            Assert.Equal(new byte[] { 0x05, 0x34, 0x12, 0x00, 0x07, 0x00, 0x00, 0x00 }, message[..8]);
            Assert.Equal(BitConverter.GetBytes(Source), message[8..16]);
            Assert.Equal(BitConverter.GetBytes(Destination), message[16..24]);
            var payload = Open(message, Key);
            Assert.Equal((byte)OpCodes.TimedRequest, payload.ProtocolOpcode);
            Assert.Equal(10000u, TlvConverter.ConvertToUint(payload.PayloadStructure.GetTlvElement(0)));
            Assert.Throws<InvalidCipherTextException>(() => Open(message, new byte[16]));
            var plain = new MessageFrame(new TimedRequestMessage(Header(), Key, 0x55).GetFullBytes()).Payload; // the same, unsealed
            plain.DecodePayload(plain.FullPayloadBytes);
            Assert.Equal((byte)OpCodes.TimedRequest, plain.ProtocolOpcode);
        }

        [Fact]
        public void InteractionModelRequestsCarryTheirOpcodeAndRevision()
        {
            var requests = new Dictionary<OpCodes, byte[]>
            {
                [OpCodes.ReadRequestMessage] = new ReadRequestMessage(Header(), Key, Cluster.BasicInformation, 1, 1).GetMessageBytes(),
                [OpCodes.InvokeRequestMessage] = new InvokeRequestMessage(Header(), Key, Cluster.BasicInformation, 0, 1, new TlvStructure(new TlvTag(TagControl.ContextSpecific, 1))).GetMessageBytes(),
                [OpCodes.WriteRequestMessage] = new WriteRequestMessage(Header(), Key, 1, new[] { new AttributeWrite(0, 0x28, 5, new TlvUtf8String("Hall")) }).GetMessageBytes(),
                [OpCodes.TimedRequest] = new TimedRequestMessage(Header(), Key, 1).GetMessageBytes(),
                [OpCodes.SubscribeRequestMessage] = new SubscribeRequestMessage(Header(), Key, 1, new Dictionary<ushort, Cluster[]> { [0] = new[] { Cluster.BasicInformation } }).GetMessageBytes(),
            };

            foreach (var request in requests)
            {
                var payload = Open(request.Value, Key);
                Assert.Equal((byte)request.Key, payload.ProtocolOpcode);
                Assert.Equal(12u, TlvConverter.ConvertToUint(payload.PayloadStructure.GetTlvElement(255)));
            }
        }

        [Fact]
        public void StatusReportSurvivesTheWireInTheMatterLayout()
        {
            byte[] report = new StatusReport(GeneralCode.Failure, 1, 2).ToBytes();
            byte[] message = new PacketHeader(MessageFlags.None, 0, 9).ToBytes()
                .Concat(new PayloadHeader(ExchangeFlags.I, OpCodes.StatusResponse, 3).ToBytes()).Concat(report).ToArray();

            var frame = new MessageFrame(message);
            frame.Payload.DecodePayload(frame.Payload.FullPayloadBytes);

            Assert.Equal(new byte[] { 1, 0, 1, 0, 0, 0, 2, 0 }, report);
            Assert.Equal(GeneralCode.Failure, frame.Payload.StatusReport.GeneralCodeEnum);
            Assert.Equal(1, frame.Payload.StatusReport.ProtocolId);
            Assert.Equal(2, frame.Payload.StatusReport.ProtocolCode);
        }
    }
}
