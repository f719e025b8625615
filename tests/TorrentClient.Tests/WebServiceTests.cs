/*
 * Tests UpdateService and AdService against a local TestHttpServer whose handler, built by
 * ServeJson, answers every request with one fixed JSON body; each test disposes its own server.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using TorrentClient.Services;
using Xunit;

namespace TorrentClient.Tests
{
    public sealed class WebServiceTests
    {
        /// <summary>
        /// Returns a handler that marks the response as JSON and writes the given text as UTF-8
        /// bytes.
        /// </summary>
        private static Action<HttpListenerContext> ServeJson(string json) => context =>
        {
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(json));
        };

        /// <summary>
        /// Each failing case changes one thing from the offered case: a version equal to the
        /// current 1.5.0, or a plain http download.
        /// </summary>
        [Theory]
        [InlineData("2.0.0", "https://downloads.example/setup.exe", true)]
        [InlineData("1.5.0", "https://downloads.example/setup.exe", false)]
        [InlineData("2.0.0", "http://downloads.example/setup.exe", false)]
        public async Task UpdateCheck_OffersOnlyANewerVersionWithAnHttpsDownload(string version, string downloadUrl, bool offered)
        {
            using var server = new TestHttpServer(ServeJson(JsonSerializer.Serialize(new { version, downloadUrl })));

            var update = await new UpdateService(server.Url + "update.json").CheckForUpdateAsync("1.5.0");

            // With no offer, either update or its Version is null, so comparing to null covers
            // both.
            Assert.Equal(offered ? version : null, update?.Version);
        }

        [Fact]
        public async Task Ads_AreReadFromTheServedConfiguration_AndImagesFetchedOnlyOverHttp()
        {
            const string json = """{"top":{"enabled":true,"type":"image","content":"https://ads.example/banner.png","clickUrl":"https://ads.example/offer"}}""";
            using var server = new TestHttpServer(ServeJson(json));
            var ads = new AdService(server.Url + "ads.json");

            var top = (await ads.LoadAdsAsync())?.Top;

            Assert.Equal(("image", "https://ads.example/banner.png", "https://ads.example/offer"), (top?.Type, top?.Content, top?.ClickUrl));
            // The server answers every path with the JSON, so the downloaded image bytes must
            // equal those bytes.
            Assert.Equal(Encoding.UTF8.GetBytes(json), await ads.DownloadImageAsync(server.Url + "banner.png"));
            // A non-HTTP scheme must yield null.
            Assert.Null(await ads.DownloadImageAsync("ftp://127.0.0.1/banner.png"));
        }
    }
}
