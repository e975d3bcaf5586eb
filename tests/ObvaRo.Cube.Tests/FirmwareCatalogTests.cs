/*
 * Tests FirmwareCatalog's release lookup and download against a local release feed, and checks
 * what it returns when nothing answers. The static constructor points OBVARO_RELEASES_URL at a
 * loopback port chosen once, so both tests share that address. MakeFeed fills a temp folder with
 * one subfolder per tag, and ReleaseFeedStandIn serves that folder on the port for the length of
 * its using block. The feed-down test opens no feed on the port, so its lookup has no server to
 * reach.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using ObvaRo.Cube.StandIns;
using ObvaRo.SimHub.CubeDeviceExtension;
using Xunit;

namespace ObvaRo.Cube.Tests
{
    public class FirmwareCatalogTests
    {
        // The feed address is read once per process, so every test here uses this one port.
        private static readonly int Port = FreePort();

        static FirmwareCatalogTests()
        {
            // Port already holds its value here because static field initializers run before the
            // static constructor body.
            Environment.SetEnvironmentVariable("OBVARO_RELEASES_URL", $"http://127.0.0.1:{Port}/releases");
        }

        /// <summary>
        /// Binding to port 0 makes the OS pick a free loopback port; the listener is stopped so
        /// that the feed can bind the same port later.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string MakeFeed()
        {
            // A fresh Guid in the folder name keeps separate runs from sharing or overwriting each
            // other's feed.
            string folder = Path.Combine(Path.GetTempPath(), "cube_feed_" + Guid.NewGuid().ToString("N"));
            // Each asset's content is its own "tag/name" string, so a downloaded file shows
            // exactly which asset was served.
            void Asset(string tag, string name) =>
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, tag)).FullName, name), tag + "/" + name);
            // The assets mix both models, a non-firmware notes.txt and a beta tag with no "v"
            // prefix, so the lookups below must filter by model and beta status.
            Asset("v0.36", "cube_astra_v0.36.bin");
            Asset("v0.36", "cube_phoenix_v0.36.bin");
            Asset("v0.38", "cube_phoenix_v0.38.bin");
            Asset("v0.40", "cube_astra_v0.40.bin");
            Asset("v0.40", "notes.txt");
            Asset("0.41-beta1", "cube_astra_0.41-beta1.bin");
            return folder;
        }

        [Fact]
        public async Task GetLatest_PicksNewestForModel_AndDownloads()
        {
            string folder = MakeFeed();
            using (new ReleaseFeedStandIn(folder, Port))
            {
                var stable = await FirmwareCatalog.GetLatestAsync("Astra", includeBeta: false);
                Assert.Equal(("v0.40", 40, false), (stable.Tag, stable.VersionInt, stable.IsBeta));

                var beta = await FirmwareCatalog.GetLatestAsync("Astra", includeBeta: true);
                Assert.Equal(("0.41-beta1", 41, true), (beta.Tag, beta.VersionInt, beta.IsBeta));

                // Phoenix has no beta asset, so even with betas included its newest release is
                // v0.38.
                var phoenix = await FirmwareCatalog.GetLatestAsync("Phoenix", includeBeta: true);
                Assert.Equal("cube_phoenix_v0.38.bin", phoenix.AssetName);

                // No asset carries an "unknown" model name, so the lookup gives null rather than
                // throwing.
                Assert.Null(await FirmwareCatalog.GetLatestAsync("Unknown", includeBeta: true));

                string file = await FirmwareCatalog.DownloadAsync(stable, _ => { });
                Assert.Equal("v0.40/cube_astra_v0.40.bin", File.ReadAllText(file));
                File.Delete(file);

                // The feed has no v9.99 folder, so the request fails and the HttpRequestException
                // message must carry the 404 status.
                var missing = new FirmwareReleaseInfo { AssetName = "gone.bin", AssetUrl = $"http://127.0.0.1:{Port}/download/v9.99/gone.bin" };
                var error = await Assert.ThrowsAsync<HttpRequestException>(() => FirmwareCatalog.DownloadAsync(missing, _ => { }));
                Assert.Contains("404", error.Message);
            }
            // The folder is removed only after the using block has disposed the feed that serves
            // it.
            Directory.Delete(folder, true);
        }

        [Fact]
        public async Task GetLatest_FeedDown_IsNull()
        {
            Assert.Null(await FirmwareCatalog.GetLatestAsync("Astra", includeBeta: true));
        }
    }
}
