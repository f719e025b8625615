/*
 * Checks that TorrentPersistenceService saves a list of torrents to a JSON file and reads it back
 * unchanged, and that a missing or unreadable file loads as an empty list. Each test gets its own
 * temporary directory, which is deleted with its contents on dispose.
 */
using System.Text.Json;
using TorrentClient.Models;
using TorrentClient.Services;
using Xunit;

namespace TorrentClient.Tests
{
    public sealed class TorrentPersistenceServiceTests : IDisposable
    {
        private readonly string _file = Path.Combine(Directory.CreateTempSubdirectory("torrentlist-").FullName, "torrents.json");

        public void Dispose() => Directory.Delete(Path.GetDirectoryName(_file)!, true);

        [Fact]
        public async Task SavedTorrents_ComeBackThroughANewInstance()
        {
            var torrents = new List<SavedTorrent>
            {
                new() { Name = "Show", Source = "magnet:?xt=urn:btih:0123456789abcdef0123456789abcdef01234567", DownloadPath = "/downloads", Type = "magnet", Priority = 2, WasRunning = true, DownloadLimit = 1000, UploadLimit = 500, SequentialDownload = true, SelectedFiles = { "Show/e1.mkv", "Show/e2.mkv" } },
                new() { Name = "Album", Source = "/torrents/album.torrent", DownloadPath = "/music", Type = "torrent", Priority = 0 }
            };

            // Separate instances for saving and loading make the round trip go through the file,
            // not through in-memory state.
            await new TorrentPersistenceService(_file).SaveAsync(torrents);
            var loaded = await new TorrentPersistenceService(_file).LoadAsync();

            // Comparing the JSON of both lists checks every serialized property, including
            // SelectedFiles, without relying on an equality implementation on SavedTorrent.
            Assert.Equal(JsonSerializer.Serialize(torrents), JsonSerializer.Serialize(loaded));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("[{\"Name\": ")]
        public async Task MissingOrBrokenFile_LoadsAsAnEmptyList(string? content)
        {
            if (content != null)
                File.WriteAllText(_file, content);

            Assert.Empty(await new TorrentPersistenceService(_file).LoadAsync());
        }
    }
}
