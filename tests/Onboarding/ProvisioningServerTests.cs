using System.Net;
using System.Net.Sockets;
using System.Text;
using midaLio;
using Newtonsoft.Json.Linq;
using StbImageWriteSharp;
using Zenvatix.Matter.Core.Utilities.Onboarding;
using ZXing;
using ZXing.Common;

namespace Midalio.Tests.Onboarding
{
    // The phone as the scanner: the phone's requests go to ProvisioningServer over loopback HTTP. The
    // routes' method and photo path are the server's own hidden strings, read through its decoder.
    public class ProvisioningServerTests
    {
        private static readonly string Get = StringCipher.Decode("NhpV");
        private static readonly string Post = StringCipher.Decode("IRBSNw==");
        private static readonly string PhotoPath = StringCipher.Decode("XixiAi8=");

        [Fact]
        public async Task PhotoOfAMatterQrCodeIsReadQueuedAndReported()
        {
            var queued = new TaskCompletionSource<QrCodePayload>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var queue = new PairingRequestQueue((payload, listener) =>
            {
                listener.OnStatusChanged(DeviceStatus.Commissioned, "Commissioned", null);
                queued.SetResult(payload);
                return Task.FromResult(OperationResult.Success("Commissioned", "Lamp"));
            });
            using var server = new ProvisioningServer(queue, new PageCredentials());
            Assert.True(server.IsListening());

            JObject answer = Body(await SendAsync(server, Post, PhotoPath, Photo(QrCodePayload.Encode(0xFFF1, 0x8000, SetupFlow.Standard, DiscoveryCapability.OnNetwork, 0xF00, 20202021))));
            QrCodePayload read = await queued.Task.WaitAsync(TimeSpan.FromSeconds(10));

            Assert.Equal(1, (int)answer["parseId"]);
            Assert.Equal((0xF00, "20202021"), (read.Discriminator, read.PasscodeString));
            Assert.Equal([DeviceStatus.Queued, DeviceStatus.Commissioned], await EventsAsync(server));
        }

        [Fact]
        public async Task PhotosThatNameNoDeviceToCommissionAreNotQueued()
        {
            int queued = 0;
            using var queue = new PairingRequestQueue((payload, listener) =>
            {
                queued++;
                return Task.FromResult(OperationResult.Failure("unexpected"));
            });
            using var server = new ProvisioningServer(queue, new PageCredentials());
            server.IsListening();

            await SendAsync(server, Post, PhotoPath, Photo(null));
            await SendAsync(server, Post, PhotoPath, Photo("https://127.0.0.1/not-a-device"));
            // A BLE device joins the page's Wi-Fi network, and none is chosen yet.
            JObject ble = Body(await SendAsync(server, Post, PhotoPath, Photo(QrCodePayload.Encode(0xFFF1, 0x8000, SetupFlow.Standard, DiscoveryCapability.Ble, 0xF00, 20202021))));

            Assert.Equal("ControllerUnavailable", (string)ble["status"]);
            Assert.Equal([DeviceStatus.NotRecognised, DeviceStatus.NotMatter], await EventsAsync(server));
            Assert.Equal(0, queued);
        }

        [Fact]
        public async Task WifiChoiceReachesThePageCredentialsWithinTheSessionOnly()
        {
            var page = new PageCredentials();
            using var queue = new PairingRequestQueue((payload, listener) => Task.FromResult(OperationResult.Failure("unexpected")));
            using var server = new ProvisioningServer(queue, page);
            server.IsListening();
            byte[] choice = Encoding.UTF8.GetBytes("{\"ssid\":\" Site \",\"passphrase\":\"secret\"}");

            string outside = await SendAsync(server, Post, "/wifi", choice, server.GetSessionPath() + "x");
            JObject tooLong = Body(await SendAsync(server, Post, "/wifi", Encoding.UTF8.GetBytes("{\"ssid\":\"" + new string('s', 33) + "\"}")));
            Assert.Null(page.Ssid);
            JObject answer = Body(await SendAsync(server, Post, "/wifi", choice));

            Assert.Contains(" 404", outside.Split("\r\n")[0]);
            Assert.False((bool)tooLong["accepted"]);
            Assert.Equal(("Site", "secret"), (page.Ssid, page.Passphrase));
            Assert.True((bool)answer["accepted"]);
            Assert.Equal("Site", (string)answer["selected"]);
        }

        private sealed class PageCredentials : IWifiProvider
        {
            public string Ssid { get; private set; }

            public string Passphrase { get; private set; }

            public string GetSsid() => Ssid;

            public bool HasCredentials() => Ssid != null;

            public void SetCredentials(string ssid, string passphrase) => (Ssid, Passphrase) = (ssid, passphrase);
        }

        // A JPEG photo of the QR code of the text, or of a blank label.
        private static byte[] Photo(string text)
        {
            var writer = new BarcodeWriterPixelData { Format = BarcodeFormat.QR_CODE, Options = new EncodingOptions { Width = 400, Height = 400 } };
            byte[] pixels = text == null ? Enumerable.Repeat((byte)255, 400 * 400 * 4).ToArray() : writer.Write(text).Pixels;
            var photo = new MemoryStream();
            new ImageWriter().WriteJpg(pixels, 400, 400, ColorComponents.RedGreenBlueAlpha, photo, 90);
            return photo.ToArray();
        }

        private static async Task<DeviceStatus[]> EventsAsync(ProvisioningServer server) =>
            Body(await SendAsync(server, Get, "/events?since=0"))["events"].Select(entry => (DeviceStatus)(int)entry["status"]).ToArray();

        private static async Task<string> SendAsync(ProvisioningServer server, string method, string path, byte[] body = null, string session = null)
        {
            body ??= [];
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, server.Port);
            NetworkStream stream = client.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"{method} {session ?? server.GetSessionPath()}{path} HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: {body.Length}\r\n\r\n"));
            await stream.WriteAsync(body);
            var answer = new MemoryStream();
            await stream.CopyToAsync(answer);
            return Encoding.UTF8.GetString(answer.ToArray());
        }

        private static JObject Body(string answer) => JObject.Parse(answer.Substring(answer.IndexOf("\r\n\r\n") + 4));
    }
}
