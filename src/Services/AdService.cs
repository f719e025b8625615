/*
 * Fetches an ad configuration and ad images over HTTP through one shared client with a 10-second
 * timeout and a fixed user agent. Both public methods catch every exception and report failure as
 * null, so callers must treat null as "nothing to show" without being able to tell network, status
 * or parsing errors apart.
 */
using System.Net.Http;
using System.Text.Json;

namespace TorrentClient.Services
{
    public class AdService
    {
        private readonly string _adsUrl;

        private readonly HttpClient _httpClient;

        public AdService(string adsUrl = "https://ads.example/ads.json")
        {
            _adsUrl = adsUrl;

            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(10)
            };

            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("ValnoNix Ad Service");
        }

        public async Task<AdConfiguration?> LoadAdsAsync()
        {
            try
            {
                var json = await _httpClient.GetStringAsync(_adsUrl);

                // Property names match regardless of case, and a body holding the JSON literal
                // null also yields null here.
                return JsonSerializer.Deserialize<AdConfiguration>(
                    json,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
            }
            catch
            {
                return null;
            }
        }

        public async Task<byte[]?> DownloadImageAsync(string url)
        {
            try
            {
                if (!IsValidHttpUrl(url))
                {
                    return null;
                }

                // Only the headers are awaited, so the declared size can be checked before the
                // body is read.
                using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                // A non-success status throws, which lands in the catch and returns null.
                response.EnsureSuccessStatusCode();

                // Declared bodies above 5,242,880 bytes (5 × 1024 × 1024) are refused.
                if (response.Content.Headers.ContentLength is long contentLength && contentLength > 5_242_880)
                {
                    return null;
                }

                return await response.Content.ReadAsByteArrayAsync();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts only absolute URIs whose scheme is http or https; relative paths and other
        /// schemes fail.
        /// </summary>
        private static bool IsValidHttpUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                   (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
        }
    }
}
