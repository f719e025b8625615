/*
 * Wraps a MonoTorrent ClientEngine to add torrents from magnet links or .torrent files, apply rate
 * limits, add extra trackers and trigger early announces, and optionally download one file per
 * torrent in order. InitializeAsync must finish first: the add methods throw until Engine is set,
 * and StartAsync, PauseAsync and the sequential methods work on the managers those add methods
 * return. Both add paths return the manager already in the engine when the info hashes match,
 * after adding any missing trackers to it. Sequential mode keeps three collections under one lock:
 * the enabled managers, one cancellation source per running background loop, and the chosen target
 * file. Each loop polls about once a second, keeps a stream open on the target file and moves its
 * position to the first piece not yet downloaded. StopAsync stops every torrent the engine holds.
 */
using System.IO;
using System.Net;
using MonoTorrent;
using MonoTorrent.Client;

namespace TorrentClient.Services
{
    public class TorrentService
    {
        /// <summary>
        /// Null until InitializeAsync completes; AddMagnetAsync and AddTorrentAsync throw
        /// InvalidOperationException while it is null, and StopAsync does nothing.
        /// </summary>
        public ClientEngine Engine { get; private set; }

        /// <summary>
        /// Public tracker list for fast peer discovery on networks
        /// that block UDP DHT traffic.
        /// </summary>
        private static readonly string[] HighSpeedBootstrapTrackers =
        {
            // UDP trackers
            "udp://tracker.opentrackr.org:1337/announce",
            "udp://open.stealth.si:80/announce",
            "udp://tracker.torrent.eu.org:451/announce",
            "udp://exodus.desync.com:6969/announce",
            "udp://open.demonii.com:1337/announce",
            "udp://tracker.openbittorrent.com:6969/announce",
            "udp://explodie.org:6969/announce",
            "udp://tracker.dler.org:6969/announce",
            "udp://opentracker.io:6969/announce",

            // HTTP trackers (fallback for networks that block UDP)
            "http://tracker.opentrackr.org:1337/announce",
            "http://bt.t-ru.org/ann?magnet",
            "http://bt2.t-ru.org/ann?magnet",
            "http://bt3.t-ru.org/ann?magnet",
            "http://bt4.t-ru.org/ann?magnet"
        };

        /// <summary>
        /// Limits are clamped to 0..int.MaxValue before the int cast, so -5 becomes 0 and
        /// 5,000,000,000 becomes 2,147,483,647 rather than wrapping to a negative number.
        /// </summary>
        public async Task InitializeAsync(long globalDownloadLimit = 0, long globalUploadLimit = 0)
        {
            // Define cache directory for DHT bootstrap nodes and fast resume data
            var cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AllTorrent", "cache");
            // CreateDirectory does nothing when the folder already exists, so calling
            // InitializeAsync again does not fail here.
            Directory.CreateDirectory(cacheDir);

            // The IPv4 listener, the IPv6 listener and the DHT endpoint all use the same port
            // number.
            var settings = new EngineSettingsBuilder
            {
                // Core Discovery & Connections
                AllowPortForwarding = true,
                AllowLocalPeerDiscovery = true,
                AutoSaveLoadDhtCache = true,
                AutoSaveLoadFastResume = true,
                AutoSaveLoadMagnetLinkMetadata = true,
                CacheDirectory = cacheDir,
                ListenEndPoints = new Dictionary<string, IPEndPoint>
                {
                    { "ipv4", new IPEndPoint(IPAddress.Any, 55123) },
                    { "ipv6", new IPEndPoint(IPAddress.IPv6Any, 55123) }
                },
                DhtEndPoint = new IPEndPoint(IPAddress.Any, 55123),

                // Performance: Maximize connection concurrency
                MaximumConnections = 450,
                MaximumHalfOpenConnections = 60,
                MaximumOpenFiles = 256,
                DiskCacheBytes = 64 * 1024 * 1024, // 64 MB disk cache

                // Speed Limits (0 or negative means unlimited)
                MaximumDownloadRate = (int)Math.Clamp(globalDownloadLimit, 0, int.MaxValue),
                MaximumUploadRate = (int)Math.Clamp(globalUploadLimit, 0, int.MaxValue)
            }.ToSettings();

            // The engine is constructed on a thread-pool thread, so the caller's thread is not
            // blocked; Engine is assigned only after construction returns.
            Engine = await Task.Run(() => new ClientEngine(settings));
        }

        public async Task<TorrentManager> AddMagnetAsync(string magnetLink, string downloadPath, long downloadLimit = 0, long uploadLimit = 0)
        {
            if (Engine == null)
            {
                throw new InvalidOperationException("Torrent engine has not been initialized.");
            }

            // Inject bootstrap trackers directly into the magnet URI before parsing
            // so they are available while the metadata is being resolved.
            var enrichedMagnet = EnrichMagnetLinkWithTrackers(magnetLink);
            // Parse receives the enriched string; a string that is not a magnet URI comes back
            // from the enrich step unchanged, and Parse alone decides how it fails.
            var magnet = MagnetLink.Parse(enrichedMagnet);

            // The parsed info hashes are compared with == against each manager's; on a match, the
            // download path and limits passed to this call are not applied.
            TorrentManager existingManager = Engine.Torrents
                .FirstOrDefault(manager => manager.InfoHashes == magnet.InfoHashes);

            if (existingManager != null)
            {
                await BoostTrackersAndAnnounceAsync(existingManager);
                return existingManager;
            }

            // New torrents get the per-torrent settings from CreateTorrentSettings; trackers are
            // added only after AddAsync returns a manager.
            var settings = CreateTorrentSettings(downloadLimit, uploadLimit);
            var addedManager = await Engine.AddAsync(magnet, downloadPath, settings);
            await BoostTrackersAndAnnounceAsync(addedManager);
            return addedManager;
        }

        public async Task<TorrentManager> AddTorrentAsync(string torrentPath, string downloadPath, long downloadLimit = 0, long uploadLimit = 0)
        {
            if (Engine == null)
            {
                throw new InvalidOperationException("Torrent engine has not been initialized.");
            }

            // Loads the file first, because the duplicate check and the private flag both come
            // from the loaded torrent.
            var torrent = await Torrent.LoadAsync(torrentPath);

            TorrentManager existingManager = Engine.Torrents
                .FirstOrDefault(manager => manager.InfoHashes == torrent.InfoHashes);

            if (existingManager != null)
            {
                // The file's private flag is passed explicitly, so the private check does not
                // depend only on the manager's own Torrent property.
                await BoostTrackersAndAnnounceAsync(existingManager, torrent.IsPrivate);
                return existingManager;
            }

            var settings = CreateTorrentSettings(downloadLimit, uploadLimit);
            var addedManager = await Engine.AddAsync(torrent, downloadPath, settings);
            await BoostTrackersAndAnnounceAsync(addedManager, torrent.IsPrivate);
            return addedManager;
        }

        /// <summary>
        /// Appends the bootstrap trackers to a magnet URI before parsing,
        /// skipping those already present.
        /// </summary>
        private static string EnrichMagnetLinkWithTrackers(string magnetLink)
        {
            // Trim runs only after this check, so input with leading whitespace before "magnet:?"
            // fails StartsWith and is returned as given.
            if (string.IsNullOrWhiteSpace(magnetLink) || !magnetLink.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase))
            {
                return magnetLink;
            }

            var enriched = magnetLink.Trim();
            foreach (var tracker in HighSpeedBootstrapTrackers)
            {
                var escaped = Uri.EscapeDataString(tracker);
                if (!enriched.Contains(escaped, StringComparison.OrdinalIgnoreCase) &&
                    !enriched.Contains(tracker, StringComparison.OrdinalIgnoreCase))
                {
                    // Each missing tracker is appended percent-encoded as its own tr parameter, in
                    // list order.
                    enriched += $"&tr={escaped}";
                }
            }
            return enriched;
        }

        /// <summary>
        /// Adds the bootstrap trackers to a non-private torrent manager.
        /// </summary>
        public async Task BoostTrackersAndAnnounceAsync(TorrentManager manager, bool isPrivateTorrent = false)
        {
            // For a magnet whose metadata has not arrived, manager.Torrent is null, so the ?.
            // comparison is false and trackers are still added unless the caller passed true.
            if (manager == null || manager.Torrent?.IsPrivate == true || isPrivateTorrent)
            {
                return;
            }

            // Existing tracker URIs are held in AbsoluteUri form and compared ignoring case, so
            // the candidates below, normalised the same way, match them.
            var existingTrackers = new HashSet<string>(
                manager.TrackerManager.Tiers.SelectMany(t => t.Trackers).Select(tr => tr.Uri.AbsoluteUri),
                StringComparer.OrdinalIgnoreCase);

            foreach (var trackerUri in HighSpeedBootstrapTrackers)
            {
                // Entries that do not parse as absolute URIs are skipped; HashSet.Add returns
                // false for a URI already present, which also prevents adding the same URI twice
                // within this loop.
                if (Uri.TryCreate(trackerUri, UriKind.Absolute, out var uri) && existingTrackers.Add(uri.AbsoluteUri))
                {
                    try
                    {
                        // Each add is awaited in turn, and a failure is swallowed so the remaining
                        // trackers are still tried.
                        await manager.TrackerManager.AddTrackerAsync(uri);
                    }
                    catch
                    {
                        // Ignore duplicate tracker markers or minor HTTP added errors
                    }
                }
            }
        }

        /// <summary>
        /// Per-torrent settings used only when a torrent is first added; the limits are clamped the
        /// same way as the engine-wide ones.
        /// </summary>
        private static TorrentSettings CreateTorrentSettings(long downloadLimit, long uploadLimit)
        {
            return new TorrentSettingsBuilder
            {
                // Hyper-aggressive discovery and connection
                MaximumConnections = 200,
                UploadSlots = 24,
                AllowDht = true,
                AllowPeerExchange = true,
                AllowInitialSeeding = false,
                
                // Speed & Capacity
                MaximumDownloadRate = (int)Math.Clamp(downloadLimit, 0, int.MaxValue),
                MaximumUploadRate = (int)Math.Clamp(uploadLimit, 0, int.MaxValue)
            }.ToSettings();
        }

        /// <summary>
        /// Order matters: the manager is started first, the sequential loop starts only if
        /// sequential mode was already enabled for it, and then discovery is scheduled.
        /// </summary>
        public async Task StartAsync(TorrentManager manager)
        {
            await manager.StartAsync();
            StartSequentialPickerWorkerIfNeeded(manager);
            TriggerImmediateDiscovery(manager);
        }

        /// <summary>
        /// Fire-and-forget: the method returns at once and any exception from the delayed announce
        /// is swallowed, so callers never see discovery errors.
        /// </summary>
        public void TriggerImmediateDiscovery(TorrentManager manager)
        {
            // Short 300ms delay to allow the torrent state to transition,
            // then trigger an immediate tracker announce + DHT announce.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(300);
                    // In any other state, such as Paused, Stopped or Hashing, nothing is
                    // announced.
                    if (manager.State == TorrentState.Downloading || manager.State == TorrentState.Seeding || manager.State == TorrentState.Metadata)
                    {
                        await manager.TrackerManager.AnnounceAsync(CancellationToken.None);
                        // While metadata is still being fetched, Torrent is null and the ?? yields
                        // false, so the DHT announce still runs.
                        if (!(manager.Torrent?.IsPrivate ?? false))
                        {
                            await manager.DhtAnnounceAsync();
                        }
                    }
                }
                catch
                {
                    // Ignore discovery announce errors
                }
            });
        }

        public async Task PauseAsync(TorrentManager manager)
        {
            await manager.PauseAsync();
        }

        /// <summary>
        /// Replaces the manager's whole settings object with 150 connections and 12 upload slots,
        /// not the 200 and 24 used when adding; AllowInitialSeeding is left at the builder's
        /// default.
        /// </summary>
        public async Task UpdateTorrentLimitsAsync(TorrentManager manager, long downloadLimit, long uploadLimit)
        {
            if (manager == null)
            {
                throw new ArgumentNullException(nameof(manager));
            }

            var settings = new TorrentSettingsBuilder
            {
                MaximumConnections = 150,
                UploadSlots = 12,
                AllowDht = true,
                AllowPeerExchange = true,
                MaximumDownloadRate = (int)Math.Clamp(downloadLimit, 0, int.MaxValue),
                MaximumUploadRate = (int)Math.Clamp(uploadLimit, 0, int.MaxValue)
            }.ToSettings();

            await manager.UpdateSettingsAsync(settings);
        }

        /// <summary>
        /// Target file chosen per manager by SetSequentialTargetFileAsync; the entry is kept when
        /// sequential mode is turned off.
        /// </summary>
        private readonly Dictionary<TorrentManager, ITorrentManagerFile?> _sequentialTargetFiles = new();
        /// <summary>
        /// One cancellation source per manager whose loop is running; an entry means a loop was
        /// started and has not yet cleaned up.
        /// </summary>
        private readonly Dictionary<TorrentManager, CancellationTokenSource> _sequentialStreamWorkers = new();
        /// <summary>
        /// Managers with sequential mode enabled; the streaming loop only starts for members.
        /// </summary>
        private readonly HashSet<TorrentManager> _sequentialManagers = new();
        /// <summary>
        /// Guards all three collections; C# lock is reentrant, so the nested Start and Stop calls
        /// made while it is held do not deadlock.
        /// </summary>
        private readonly object _sequentialLock = new();

        public bool IsSequentialEnabled(TorrentManager manager)
        {
            lock (_sequentialLock)
            {
                return _sequentialManagers.Contains(manager);
            }
        }

        /// <summary>
        /// All work is synchronous under the lock; a completed task is returned. A null manager is
        /// ignored.
        /// </summary>
        public Task SetSequentialModeAsync(TorrentManager manager, bool enabled)
        {
            if (manager == null) return Task.CompletedTask;
            lock (_sequentialLock)
            {
                if (enabled)
                {
                    _sequentialManagers.Add(manager);
                    StartSequentialPickerWorkerIfNeeded(manager);
                }
                else
                {
                    _sequentialManagers.Remove(manager);
                    StopSequentialPickerWorker(manager);
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Starts at most one loop per manager, and only when sequential mode is on; the source is
        /// stored before the loop starts so the loop's cleanup can recognise it.
        /// </summary>
        private void StartSequentialPickerWorkerIfNeeded(TorrentManager manager)
        {
            lock (_sequentialLock)
            {
                if (!_sequentialManagers.Contains(manager)) return;
                if (_sequentialStreamWorkers.ContainsKey(manager)) return;

                var cts = new CancellationTokenSource();
                _sequentialStreamWorkers[manager] = cts;

                // Not awaited; the loop runs on this thread until its first incomplete await while
                // the lock is still held.
                _ = RunSequentialStreamingLoopAsync(manager, cts.Token);
            }
        }

        private void StopSequentialPickerWorker(TorrentManager manager)
        {
            lock (_sequentialLock)
            {
                // Cancelled, then disposed; the loop's finally then finds no entry, or a newer one
                // with a different token, and leaves it alone.
                if (_sequentialStreamWorkers.Remove(manager, out var cts))
                {
                    try { cts.Cancel(); } catch { }
                    cts.Dispose();
                }
            }
        }

        /// <summary>
        /// Polls until cancelled or the torrent is complete: it waits while stopped or not
        /// downloading, picks a target file, keeps a stream open on it and moves the stream
        /// position to the first missing piece. Exceptions end the loop quietly.
        /// </summary>
        private async Task RunSequentialStreamingLoopAsync(TorrentManager manager, CancellationToken cancellationToken)
        {
            Stream? stream = null;
            ITorrentManagerFile? readerTargetFile = null;
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (manager.State == TorrentState.Stopped || manager.State == TorrentState.Error || manager.State == TorrentState.Stopping || manager.Progress >= 100.0)
                    {
                        if (stream != null)
                        {
                            try { await stream.DisposeAsync(); } catch { } finally { stream = null; readerTargetFile = null; }
                        }

                        // A finished torrent ends the loop; stopped, stopping or errored torrents
                        // wait one second and are checked again.
                        if (manager.Progress >= 100.0) break;

                        try { await Task.Delay(1000, cancellationToken); } catch { }
                        continue;
                    }

                    var torrent = manager.Torrent;
                    var sp = manager.StreamProvider;
                    var files = manager.Files;
                    // Waits 800 ms at a time until the torrent is Downloading and has metadata,
                    // files and a stream provider.
                    if (torrent == null || files == null || files.Count == 0 || sp == null || manager.State != TorrentState.Downloading)
                    {
                        try { await Task.Delay(800, cancellationToken); } catch { }
                        continue;
                    }

                    // Prioritize user-selected file; fallback to largest media file; fallback to largest file
                    ITorrentManagerFile? targetFile = null;
                    lock (_sequentialLock)
                    {
                        _sequentialTargetFiles.TryGetValue(manager, out targetFile);
                    }

                    // A stored file set to DoNotDownload is replaced by a fallback: media files
                    // sort first and then by size, so among movie.mkv at 700 MB and disk.iso at 4
                    // GB the mkv is picked.
                    if (targetFile == null || targetFile.Priority == Priority.DoNotDownload)
                    {
                        targetFile = files
                            .Where(f => f.Priority != Priority.DoNotDownload)
                            .OrderByDescending(f => IsMediaExtension(f.Path))
                            .ThenByDescending(f => f.Length)
                            .FirstOrDefault();
                    }

                    if (targetFile == null)
                    {
                        try { await Task.Delay(1500, cancellationToken); } catch { }
                        continue;
                    }

                    // Open/refresh stream reader for target file
                    if (stream != null && (readerTargetFile == null || readerTargetFile != targetFile))
                    {
                        try { await stream.DisposeAsync(); } catch { }
                        stream = null;
                        readerTargetFile = null;
                    }

                    if (stream == null)
                    {
                        try
                        {
                            // If opening the stream fails, the loop waits 1.5 seconds and starts
                            // the iteration over.
                            stream = await sp.CreateStreamAsync(targetFile, false, cancellationToken);
                            readerTargetFile = targetFile;
                        }
                        catch
                        {
                            stream = null;
                            readerTargetFile = null;
                            try { await Task.Delay(1500, cancellationToken); } catch { }
                            continue;
                        }
                    }

                    // Find first missing piece and move the stream position there
                    int fileStartPiece = targetFile.StartPieceIndex;
                    int fileEndPiece = targetFile.EndPieceIndex;
                    int pieceLength = torrent.PieceLength;

                    int firstMissing = fileStartPiece;
                    // Scans the manager's bitfield from the file's first piece; for pieces 10 to
                    // 20 with 10, 11 and 12 present, firstMissing is 13 and the offset is 3 ×
                    // PieceLength, which is 786,432 bytes with 262,144-byte pieces.
                    while (firstMissing <= fileEndPiece && manager.Bitfield[firstMissing])
                    {
                        firstMissing++;
                    }

                    long offset = (long)(firstMissing - fileStartPiece) * pieceLength;
                    // When every piece is present, firstMissing is one past the end piece and the
                    // offset can exceed the file, so it is capped at the file length.
                    long targetPosition = Math.Clamp(offset, 0, targetFile.Length);
                    // Position is set only on seekable streams, and only when it differs, so an
                    // unchanged position is not written again.
                    if (stream.CanSeek && stream.Position != targetPosition)
                    {
                        stream.Position = targetPosition;
                    }

                    // Re-check every second
                    try { await Task.Delay(1000, cancellationToken); } catch { }
                }
            }
            catch (OperationCanceledException) { }
            catch { }
            finally
            {
                if (stream != null)
                {
                    try { await stream.DisposeAsync(); } catch { }
                }
                lock (_sequentialLock)
                {
                    // Removes and disposes the source only if it still belongs to this loop, so a
                    // newer loop started for the same manager keeps its entry.
                    if (_sequentialStreamWorkers.TryGetValue(manager, out var currentCts) && currentCts.Token == cancellationToken)
                    {
                        _sequentialStreamWorkers.Remove(manager);
                        currentCts.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Path.GetExtension includes the leading dot and returns an empty string when there is no
        /// extension, which matches none of the listed values; case is ignored.
        /// </summary>
        private static bool IsMediaExtension(string path)
        {
            var ext = Path.GetExtension(path);
            return ext.Equals(".mp4", StringComparison.OrdinalIgnoreCase) ||
                   ext.Equals(".mkv", StringComparison.OrdinalIgnoreCase) ||
                   ext.Equals(".webm", StringComparison.OrdinalIgnoreCase) ||
                   ext.Equals(".avi", StringComparison.OrdinalIgnoreCase) ||
                   ext.Equals(".mov", StringComparison.OrdinalIgnoreCase) ||
                   ext.Equals(".ts", StringComparison.OrdinalIgnoreCase) ||
                   ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase) ||
                   ext.Equals(".flac", StringComparison.OrdinalIgnoreCase) ||
                   ext.Equals(".wav", StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Stores the target; with enableSequential it stops any running loop and starts a new one
        /// without an open stream. Without it, a loop that is already running picks up the new file
        /// on its next pass.
        /// </summary>
        public Task SetSequentialTargetFileAsync(TorrentManager manager, ITorrentManagerFile targetFile, bool enableSequential = true)
        {
            if (manager == null || targetFile == null) return Task.CompletedTask;
            lock (_sequentialLock)
            {
                _sequentialTargetFiles[manager] = targetFile;
                if (enableSequential)
                {
                    _sequentialManagers.Add(manager);
                    StopSequentialPickerWorker(manager);
                    StartSequentialPickerWorkerIfNeeded(manager);
                }
            }
            return Task.CompletedTask;
        }

        public async Task StopAsync()
        {
            if (Engine == null)
            {
                return;
            }

            // Iterates over a copy of the list; each stop gets a three-second timeout, and a
            // failure on one torrent does not skip the rest.
            foreach (var manager in Engine.Torrents.ToList())
            {
                try
                {
                    if (manager.State != TorrentState.Stopped)
                    {
                        await manager.StopAsync(TimeSpan.FromSeconds(3));
                    }
                }
                catch
                {
                    // Ignore stop errors during shutdown.
                }
            }
        }
    }
}
