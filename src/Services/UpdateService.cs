/*
 * Checks a JSON manifest for a newer version and downloads the installer it names.
 * CheckForUpdateAsync fetches and parses the manifest into UpdateInfo and returns it only when the
 * version is strictly newer and the download URL is absolute HTTPS; every failure becomes null.
 * DownloadUpdateAsync then streams that installer into a per-user folder, reporting percentage
 * progress, and checks its SHA-256 when the manifest gives one, deleting the file and throwing on
 * a mismatch. Both share one static HttpClient set up once in the static constructor.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorrentClient.Services
{
    /// <summary>
    /// Manifest shape; JSON names match case-insensitively, Sha256 is an optional hex digest, and
    /// IsMandatory is not read by this service.
    /// </summary>
    public sealed class UpdateInfo
    {
        public string Version { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public string ReleaseNotes { get; set; } = string.Empty;
        public string? Sha256 { get; set; }
        public bool IsMandatory { get; set; }
    }

    public sealed class UpdateService
    {
        // Discovery endpoint. Update downloads are only accepted over HTTPS.
        private readonly string _updateUrl;

        private static readonly System.Net.Http.HttpClient Http;
        private static readonly JsonSerializerOptions JsonOptions;

        /// <summary>
        /// One shared client for all instances; the two-minute pooled connection lifetime makes
        /// connections reopen periodically, and the ten-second Timeout applies to requests sent
        /// through it.
        /// </summary>
        static UpdateService()
        {
            Http = new System.Net.Http.HttpClient(new System.Net.Http.SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(2)
            })
            {
                Timeout = TimeSpan.FromSeconds(10)
            };

            JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

            // Every request carries this User-Agent and a no-cache directive.
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("AllTorrent-UpdateChecker/1.0");
            Http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true
            };
        }

        /// <summary>
        /// Callers may pass another manifest URL; it is stored as given.
        /// </summary>
        public UpdateService(string updateUrl = "https://updates.example/update.json")
        {
            _updateUrl = updateUrl;
        }

        public async Task<UpdateInfo?> CheckForUpdateAsync(string currentVersion, CancellationToken cancellationToken = default)
        {
            try
            {
                // The Unix-seconds value makes each request URL unique to get past caches; it is
                // appended with '?', so the manifest URL is expected to carry no query of its own.
                string requestUrl = _updateUrl + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                using System.Net.Http.HttpResponseMessage response = await Http.GetAsync(requestUrl, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                string json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                var info = JsonSerializer.Deserialize<UpdateInfo>(json, JsonOptions);
                // A manifest without a Version is treated as no update.
                if (info == null || string.IsNullOrWhiteSpace(info.Version))
                {
                    return null;
                }

                // If either version fails to parse the result is null rather than an assumed
                // update.
                if (!TryParseNormalizedVersion(currentVersion, out var cur) ||
                    !TryParseNormalizedVersion(info.Version, out var latest))
                {
                    return null;
                }

                // Only strictly newer versions pass; note that Version treats "2.0.0" as newer
                // than "2.0", because an unspecified build part compares lower than 0.
                if (latest <= cur)
                {
                    return null;
                }

                // A relative or non-HTTPS download URL rejects the whole manifest.
                if (!Uri.TryCreate(info.DownloadUrl, UriKind.Absolute, out var downloadUri) || downloadUri.Scheme != Uri.UriSchemeHttps)
                {
                    return null;
                }

                return info;
            }
            catch (Exception)
            {
                // Every exception, cancellation included, becomes null, so callers cannot tell "no
                // update" from a failed check.
                return null;
            }
        }

        public async Task<string?> DownloadUpdateAsync(
            UpdateInfo update,
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Checked again because this method accepts any UpdateInfo, not only one returned by
            // CheckForUpdateAsync.
            if (!Uri.TryCreate(update.DownloadUrl, UriKind.Absolute, out var downloadUri) ||
                downloadUri.Scheme != Uri.UriSchemeHttps)
            {
                return null;
            }

            var localFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AllTorrent",
                "Updates");

            Directory.CreateDirectory(localFolder);

            // The name is the last URL path segment; a URL ending in '/' falls back to a name
            // built from the version, and FileMode.Create overwrites an existing file with the
            // same name.
            var fileName = Path.GetFileName(downloadUri.AbsolutePath);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = $"AllTorrent-{update.Version}-Setup.exe";
            }

            string targetPath = Path.Combine(localFolder, fileName);

            // ResponseHeadersRead streams the body instead of buffering it; unlike the check
            // method, HTTP and IO errors propagate to the caller here.
            using var response = await Http.GetAsync(downloadUri, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var totalBytes = response.Content.Headers.ContentLength;

            await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var output = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;

                while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    received += read;

                    // Progress is reported only when Content-Length is known and positive, e.g.
                    // 40,960 of 163,840 bytes gives 25.
                    if (totalBytes.HasValue && totalBytes.Value > 0)
                    {
                        progress?.Report((double)received / totalBytes.Value * 100.0);
                    }
                }
            }

            // The file is hashed only after the output stream has closed; Convert.ToHexString
            // yields uppercase hex, hence the case-insensitive compare, and a blank Sha256 skips
            // verification.
            if (!string.IsNullOrWhiteSpace(update.Sha256))
            {
                await using var stream = File.OpenRead(targetPath);
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
                if (!hash.Equals(update.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // Closed first, because a file still open for reading cannot be deleted on
                    // Windows.
                    await stream.DisposeAsync().ConfigureAwait(false);
                    try { File.Delete(targetPath); } catch { }
                    throw new InvalidDataException("Downloaded update failed SHA-256 integrity verification.");
                }
            }

            return targetPath;
        }

        private static bool TryParseNormalizedVersion(string raw, out Version version)
        {
            // Accept "v2.0.1", "2.0.1", "2.0.1-beta" → System.Version requires pure numeric.
            var trimmed = raw.Trim().TrimStart('v', 'V');
            // Only a dash after the first character cuts a suffix, so "v2.0.1-beta" becomes
            // "2.0.1"; Version.TryParse then needs two to four numeric parts, so "2" alone fails.
            int dash = trimmed.IndexOf('-');
            if (dash > 0)
            {
                trimmed = trimmed[..dash];
            }
            return Version.TryParse(trimmed, out version!);
        }
    }
}
