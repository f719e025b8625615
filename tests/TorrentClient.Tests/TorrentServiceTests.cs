/*
 * Runs a real TorrentService against temporary folders and generated torrents. The tests cover
 * seeding, partial downloads, duplicate adds, magnet metadata taken from the cache, invalid
 * magnets, rate limits and sequential streaming. xUnit creates a new instance per test, so each
 * test initializes its own service, then stops it and deletes its folder. State changes happen
 * asynchronously, so the tests poll with Until rather than checking at once.
 */
using System.Security.Cryptography;
using MonoTorrent;
using MonoTorrent.Client;
using TorrentClient.Models;
using TorrentClient.Services;
using Xunit;

namespace TorrentClient.Tests
{
    public sealed class TorrentServiceTests : IAsyncLifetime
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("torrentservice-").FullName;
        private readonly TorrentService _service = new();

        public Task InitializeAsync() => _service.InitializeAsync();

        public async Task DisposeAsync()
        {
            await _service.StopAsync();
            Directory.Delete(_dir, true);
        }

        [Fact]
        public async Task TorrentWithItsDataOnDisk_SeedsAtFullProgress_AndStopsOnShutdown()
        {
            var torrent = new TestTorrent(_dir, 64, false, ("movie.mp4", 200));
            // All the data is written intact, so the hash check on start finds every piece and the
            // torrent goes straight to seeding.
            torrent.WriteData(_dir);

            var manager = await _service.AddTorrentAsync(torrent.TorrentPath, _dir);
            var item = new TorrentItem(manager);
            await _service.StartAsync(manager);
            await Until(() => manager.State == TorrentState.Seeding);

            Assert.Equal(100, manager.Progress);
            Assert.Equal(100, item.DownloadProgress);
            Assert.Equal("200 B", item.Downloaded);
            Assert.Equal("0 B", item.Remaining);

            await _service.StopAsync();
            Assert.Equal(TorrentState.Stopped, manager.State);
        }

        [Fact]
        public async Task MissingFile_KeepsDownloading_UntilExcludedFromTheWantedFiles()
        {
            var torrent = new TestTorrent(_dir, 64, false, ("sub/have.bin", 128), ("lack.bin", 128));
            // Two 128-byte files at 64 bytes per piece put pieces 0-1 in have.bin and pieces 2-3
            // in lack.bin. Zeroing pieces 2 and 3 therefore leaves exactly half, 128 bytes.
            torrent.WriteData(_dir, 2, 3);

            var manager = await _service.AddTorrentAsync(torrent.TorrentPath, _dir);
            var item = new TorrentItem(manager);
            await _service.StartAsync(manager);
            await Until(() => manager.State == TorrentState.Downloading);

            Assert.Equal(50, item.DownloadProgress);
            Assert.Equal("128 B", item.Downloaded);
            Assert.Equal("128 B", item.Remaining);

            await _service.PauseAsync(manager);
            Assert.Equal(TorrentState.Paused, manager.State);
            // With the second file excluded, partial progress counts only the wanted file and
            // reaches 100, while overall progress stays at 50.
            await manager.SetFilePriorityAsync(manager.Files[1], Priority.DoNotDownload);
            Assert.Equal(100, manager.PartialProgress);
            Assert.Equal(50, manager.Progress);

            // Nothing wanted is left to fetch, so the restart reaches seeding.
            await _service.StartAsync(manager);
            await Until(() => manager.State == TorrentState.Seeding);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task SameTorrentAddedTwice_IsOneManager_WithBootstrapTrackersOnceAndOnlyWhenPublic(bool isPrivate)
        {
            var torrent = new TestTorrent(_dir, 64, isPrivate, ("file.bin", 100));

            var first = await _service.AddTorrentAsync(torrent.TorrentPath, _dir);
            var second = await _service.AddTorrentAsync(torrent.TorrentPath, _dir);

            // Adding the same .torrent again returns the existing manager instead of registering a
            // second one.
            Assert.Same(first, second);
            Assert.Single(_service.Engine.Torrents);
            var trackers = first.TrackerManager.Tiers.SelectMany(t => t.Trackers).Select(t => t.Uri.AbsoluteUri).ToList();
            Assert.Contains(TestTorrent.Announce, trackers);
            // The public bootstrap tracker is present only when the torrent is not private, and no
            // tracker URI appears twice.
            Assert.Equal(!isPrivate, trackers.Contains("udp://tracker.opentrackr.org:1337/announce"));
            Assert.Equal(trackers.Distinct().Count(), trackers.Count);
        }

        [Fact]
        public async Task Magnet_FindsItsCachedMetadata_WithTheTorrentsFiles()
        {
            var torrent = new TestTorrent(_dir, 64, false, ("sub/one.mkv", 100), ("two.txt", 40));
            // Copying the .torrent into the cache folder under its info hash gives the service
            // metadata for the magnet to find.
            var cached = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AllTorrent", "cache", torrent.InfoHash + ".torrent");
            File.Copy(torrent.TorrentPath, cached);
            try
            {
                // The hash in the link is uppercase, while the cache file name is lowercase.
                var manager = await _service.AddMagnetAsync($"magnet:?xt=urn:btih:{torrent.InfoHash.ToUpperInvariant()}&dn=Two+files", _dir);
                // Right after adding the magnet, the manager has no metadata yet.
                Assert.Null(manager.Torrent);

                await _service.StartAsync(manager);
                using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(1));
                await manager.WaitForMetadataAsync(timeout.Token);

                Assert.Equal(new[] { "sub/one.mkv", "two.txt" }, manager.Files.Select(f => f.Path));
                Assert.Equal(torrent.Name, manager.Name);
                // Adding the .torrent for the same info hash afterwards returns the magnet's
                // manager.
                Assert.Same(manager, await _service.AddTorrentAsync(torrent.TorrentPath, _dir));
            }
            finally
            {
                File.Delete(cached);
            }
        }

        [Theory]
        [InlineData("not a magnet link")]
        [InlineData("magnet:?xt=urn:btih:1234")]
        public async Task InvalidMagnet_Throws_AndAddsNothing(string magnetLink)
        {
            await Assert.ThrowsAnyAsync<Exception>(() => _service.AddMagnetAsync(magnetLink, _dir));
            Assert.Empty(_service.Engine.Torrents);
        }

        [Fact]
        public async Task TorrentLimits_AreReadBackClampedFromTheManagerSettings()
        {
            var torrent = new TestTorrent(_dir, 64, false, ("file.bin", 100));

            var manager = await _service.AddTorrentAsync(torrent.TorrentPath, _dir, 1000, 2000);
            Assert.Equal((1000, 2000), (manager.Settings.MaximumDownloadRate, manager.Settings.MaximumUploadRate));

            // long.MaxValue is clamped to int.MaxValue, and the negative upload limit is clamped
            // to 0.
            await _service.UpdateTorrentLimitsAsync(manager, long.MaxValue, -5);
            Assert.Equal((int.MaxValue, 0), (manager.Settings.MaximumDownloadRate, manager.Settings.MaximumUploadRate));
        }

        [Fact]
        public async Task SequentialMode_MovesTheMediaFilesStream_ToItsFirstMissingPiece()
        {
            // big.bin holds pieces 0-3 and is complete; clip.mkv holds pieces 4-6 and lacks piece 5.
            var torrent = new TestTorrent(_dir, 64, false, ("big.bin", 256), ("clip.mkv", 192));
            torrent.WriteData(_dir, 5);

            var manager = await _service.AddTorrentAsync(torrent.TorrentPath, _dir);
            await _service.SetSequentialModeAsync(manager, true);
            await _service.StartAsync(manager);
            try
            {
                // Pieces 4-6 fall in clip.mkv at offsets 0, 64 and 128, so its first missing
                // piece, 5, puts the stream at position 64.
                await Until(() => manager.StreamProvider.LastStream is FileStream { Position: 64 } stream
                    && stream.Name == manager.Files[1].FullPath);
            }
            finally
            {
                // Sequential mode is switched off even when the wait fails.
                await _service.SetSequentialModeAsync(manager, false);
            }
        }

        /// <summary>
        /// Polls every 20 ms and fails the test once a minute passes without the condition holding.
        /// </summary>
        private static async Task Until(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddMinutes(1);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "The awaited state was not reached.");
                await Task.Delay(20);
            }
        }
    }
}
