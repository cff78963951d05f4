using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using midaLio;
using Zenvatix.Protocol.CompanionLink;
using Zenvatix.Utility;

namespace Midalio.Tests.AppleTv
{
    public class PairingTests
    {
        [Fact]
        public void PairSetupWithTheRightPinKeepsTheAppleTvsIdentifierAndKey()
        {
            using var appleTv = new FakeAppleTv.FakeAppleTv("1234");
            var manifest = NewManifest();

            var pairing = Pair(appleTv, "1234", manifest);

            Assert.Equal(CLinkPair.PairState.Success, pairing.PairingState);
            Assert.Equal(appleTv.Identifier, pairing.DeviceId);
            Assert.Equal(ByteUtils.ByteArrayToString(appleTv.PublicKey), pairing.RemotePublicKey);
            Assert.True(appleTv.PairedClients.ContainsKey(manifest.Client.Guid));
        }

        [Fact]
        public void PairSetupWithAWrongPinEndsWithTheAuthenticationError()
        {
            using var appleTv = new FakeAppleTv.FakeAppleTv("1234");

            var pairing = Pair(appleTv, "4321", NewManifest());

            Assert.Equal(CLinkPair.TlvResult.Authentication, pairing.LastResult);
            Assert.NotEqual(CLinkPair.PairState.Success, pairing.PairingState);
            Assert.Empty(appleTv.PairedClients);
        }

        [Fact]
        public void VerifyAfterPairingSucceedsAndFailsForAnAppleTvWithAnotherIdentity()
        {
            using var appleTv = new FakeAppleTv.FakeAppleTv("1234");
            using var another = new FakeAppleTv.FakeAppleTv("1234");
            var manifest = NewManifest();
            var pairing = Pair(appleTv, "1234", manifest);
            var anotherPairing = Pair(another, "1234", manifest);

            Assert.Equal(CLinkVerify.VerifyState.Success, Verify(appleTv, manifest, pairing.DeviceId, pairing.RemotePublicKey).VerifyingState);
            Assert.Equal(CLinkVerify.VerifyState.BadIdentifier, Verify(another, manifest, pairing.DeviceId, pairing.RemotePublicKey).VerifyingState);
            // its own identifier, but the key kept is the first Apple TV's: its signature doesn't verify
            Assert.Equal(CLinkVerify.VerifyState.BadIdentifier, Verify(another, manifest, anotherPairing.DeviceId, pairing.RemotePublicKey).VerifyingState);
        }

        private static SystemConfig NewManifest()
        {
            var manifest = new SystemConfig();
            manifest.Client.Guid = Guid.NewGuid().ToString();
            manifest.Client.PrivateKey = ByteUtils.ByteArrayToString(RandomNumberGenerator.GetBytes(32));
            return manifest;
        }

        // As AppleTvDevice answers the Apple TV's frames: the PIN at M3, then M5, until it stops.
        private static CLinkPair Pair(FakeAppleTv.FakeAppleTv appleTv, string pin, SystemConfig manifest)
        {
            var pairing = new CLinkPair(manifest);
            Exchange(appleTv.Port, pairing.BuildNextMessage(), payload =>
            {
                pairing.ProcessMessage(payload);
                if (pairing.LastResult != CLinkPair.TlvResult.Success)
                    return null;
                if (pairing.PairingState == CLinkPair.PairState.M3)
                    pairing.Pin = pin;
                return pairing.PairingState is CLinkPair.PairState.M3 or CLinkPair.PairState.M5 ? pairing.BuildNextMessage() : null;
            });
            return pairing;
        }

        private static CLinkVerify Verify(FakeAppleTv.FakeAppleTv appleTv, SystemConfig manifest, string appleTvId, string appleTvPublicKey)
        {
            var verifying = new CLinkVerify(manifest.Client.Guid, ByteUtils.StringToByteArray(manifest.Client.PrivateKey), appleTvId,
                ByteUtils.StringToByteArray(appleTvPublicKey));
            Exchange(appleTv.Port, verifying.BuildNextMessage(), payload =>
            {
                verifying.ProcessMessage(payload);
                return verifying.VerifyingState == CLinkVerify.VerifyState.M3 ? verifying.BuildNextMessage() : null;
            });
            return verifying;
        }

        private static void Exchange(int port, byte[] first, Func<byte[], byte[]> reply)
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            var stream = client.GetStream();
            stream.ReadTimeout = 10000;
            bool done = false;
            var packet = new CLinkPacket
            {
                MessageHandler = frame =>
                {
                    var next = reply(CLinkPacket.GetPayload(frame));
                    if (next == null)
                        done = true;
                    else
                        stream.Write(next);
                }
            };
            stream.Write(first);
            var buffer = new byte[2000];
            int count;
            while (!done && (count = stream.Read(buffer, 0, buffer.Length)) > 0)
                packet.ConsumePacketData(buffer, count);
        }
    }
}
