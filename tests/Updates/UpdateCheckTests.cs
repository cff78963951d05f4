using System.Net;
using System.Net.Sockets;
using System.Text;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;

namespace Midalio.Tests.Updates
{
    public class UpdateCheckTests
    {
        [Fact]
        public async Task CheckOffersTheReleasesNewerThanTheRunningOneNewestFirst()
        {
            UpdateInfo info = await CheckAgainstFeed(Feed("1.6", "2.0.1", "1.5", "0.9"), new Version(1, 5));

            Assert.Equal(UpdateStatus.UpdateAvailable, info.Status);
            Assert.Equal(["2.0.1", "1.6"], info.Updates.Select(item => item.Version));
            Assert.Equal("http://127.0.0.1/setup-2.0.1.exe", info.Updates[0].DownloadLink);
        }

        [Fact]
        public async Task CheckFindsNoUpdateWhenTheFeedHoldsNothingNewer()
        {
            UpdateInfo info = await CheckAgainstFeed(Feed("1.5"), new Version(1, 5));

            Assert.Equal(UpdateStatus.UpdateNotAvailable, info.Status);
            Assert.Empty(info.Updates);
        }

        [Fact]
        public async Task MalformedFeedLeavesTheCheckUndetermined()
        {
            UpdateInfo info = await CheckAgainstFeed("<rss><channel><item>", new Version(1, 5));

            Assert.Equal(UpdateStatus.CouldNotDetermine, info.Status);
        }

        private static string Feed(params string[] versions) =>
            "<rss xmlns:sparkle=\"urn:sparkle\"><channel>" + string.Concat(versions.Select(v =>
                $"<item><title>{v}</title><enclosure url=\"http://127.0.0.1/setup-{v}.exe\" sparkle:version=\"{v}\" length=\"1\"/></item>")) +
            "</channel></rss>";

        /// <summary>Serves the feed once on a loopback port chosen by the OS and runs the update check against it.</summary>
        private static async Task<UpdateInfo> CheckAgainstFeed(string feed, Version running)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task serve = Task.Run(async () =>
            {
                HttpListenerContext context = await listener.GetContextAsync();
                byte[] body = Encoding.UTF8.GetBytes(feed);
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            });

            UpdateInfo info = await new SparkleUpdater($"http://127.0.0.1:{port}/appcast.xml", running, null).CheckForUpdatesAsync();
            await serve.WaitAsync(TimeSpan.FromSeconds(10));
            return info;
        }
    }
}
