// Stand-in for part of the MonoTorrent library, which no package registry here serves; written from
// this program's calls only. It opens no socket and contacts no peer, tracker or DHT node: a
// manager checks the data already on disk against the piece hashes and downloads nothing, so its
// rates, counters and connections stay 0, and a magnet gets metadata only from the engine's cache
// folder.

using System.Security.Cryptography;
using MonoTorrent.Streaming;
using MonoTorrent.Trackers;

namespace MonoTorrent.Client
{
    public enum TorrentState
    {
        Stopped,
        Starting,
        Metadata,
        Hashing,
        Downloading,
        Seeding,
        Paused,
        Stopping,
        Error
    }

    public sealed class TorrentManager
    {
        private readonly EngineSettings _engineSettings;
        private readonly object _lock = new();
        private readonly TaskCompletionSource _metadataArrived = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private CancellationTokenSource? _run;
        private bool[] _pieces = Array.Empty<bool>();

        internal TorrentManager(EngineSettings engineSettings, InfoHashes infoHashes, string name, Torrent? torrent, IEnumerable<Uri> trackers, string savePath, TorrentSettings settings)
        {
            _engineSettings = engineSettings;
            InfoHashes = infoHashes;
            Name = name;
            SavePath = savePath;
            Settings = settings;
            TrackerManager = new TrackerManager(trackers);
            if (torrent != null)
                SetMetadata(torrent);
        }

        public string Name { get; private set; }
        public TorrentState State { get; private set; } = TorrentState.Stopped;

        /// <summary>Null until a magnet's metadata arrives.</summary>
        public Torrent? Torrent { get; private set; }

        /// <summary>Empty until metadata; then one object per file, in torrent order, the same ones every time.</summary>
        public IList<ITorrentManagerFile> Files { get; private set; } = Array.Empty<ITorrentManagerFile>();

        public string SavePath { get; }
        public InfoHashes InfoHashes { get; }
        public TorrentSettings Settings { get; private set; }
        public BitField Bitfield => new(_pieces, 0, _pieces.Length - 1);

        /// <summary>Percent (0..100) of all pieces present.</summary>
        public double Progress => Bitfield.PercentComplete;

        /// <summary>Percent (0..100) of the pieces of the files not set to DoNotDownload.</summary>
        public double PartialProgress
        {
            get
            {
                var wanted = Files
                    .Where(f => f.Priority != Priority.DoNotDownload)
                    .SelectMany(f => Enumerable.Range(f.StartPieceIndex, f.EndPieceIndex - f.StartPieceIndex + 1))
                    .Distinct()
                    .ToList();
                return wanted.Count == 0 ? 0 : 100.0 * wanted.Count(i => _pieces[i]) / wanted.Count;
            }
        }

        public StreamProvider StreamProvider { get; } = new();
        public TrackerManager TrackerManager { get; }
        public ConnectionMonitor Monitor { get; } = new();
        public int OpenConnections => 0;

        public event EventHandler<TorrentStateChangedEventArgs>? TorrentStateChanged;
#pragma warning disable CS0067 // Never raised: the stand-in connects to no peer.
        public event EventHandler<PeerConnectedEventArgs>? PeerConnected;
        public event EventHandler<ConnectionAttemptFailedEventArgs>? ConnectionAttemptFailed;
#pragma warning restore CS0067

        /// <summary>
        /// Starts or resumes: Starting, then Metadata for a magnet without metadata, then Hashing of
        /// the data on disk, then Seeding when every wanted piece is present, else Downloading. The
        /// work runs in the background; a running manager is left as it is.
        /// </summary>
        public Task StartAsync()
        {
            if (State is not (TorrentState.Stopped or TorrentState.Paused or TorrentState.Error))
                return Task.CompletedTask;

            var run = new CancellationTokenSource();
            lock (_lock)
                _run = run;
            SetState(TorrentState.Starting, run.Token);
            _ = Task.Run(() => Run(run.Token));
            return Task.CompletedTask;
        }

        public Task PauseAsync()
        {
            Halt();
            SetState(TorrentState.Paused);
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            if (State == TorrentState.Stopped)
                return Task.CompletedTask;
            Halt();
            SetState(TorrentState.Stopping);
            SetState(TorrentState.Stopped);
            return Task.CompletedTask;
        }

        public Task StopAsync(TimeSpan timeout) => StopAsync();

        /// <summary>Completes when Torrent is set (at once if it is); the token's cancellation throws OperationCanceledException.</summary>
        public Task WaitForMetadataAsync(CancellationToken token) => _metadataArrived.Task.WaitAsync(token);

        public Task SetFilePriorityAsync(ITorrentManagerFile file, Priority priority)
        {
            ((TorrentManagerFile)file).Priority = priority;
            return Task.CompletedTask;
        }

        public Task UpdateSettingsAsync(TorrentSettings settings)
        {
            Settings = settings;
            return Task.CompletedTask;
        }

        /// <summary>Contacts nobody.</summary>
        public Task DhtAnnounceAsync() => Task.CompletedTask;

        private void Run(CancellationToken run)
        {
            try
            {
                if (Torrent == null)
                {
                    SetState(TorrentState.Metadata, run);
                    // No peer is asked: without a cached file the manager stays in Metadata.
                    var torrent = ReadCachedMetadata();
                    if (torrent == null)
                        return;
                    SetMetadata(torrent);
                }

                SetState(TorrentState.Hashing, run);
                for (int i = 0; i < _pieces.Length; i++)
                {
                    run.ThrowIfCancellationRequested();
                    _pieces[i] = PieceOnDisk(i);
                }
                SetState(PartialProgress >= 100 ? TorrentState.Seeding : TorrentState.Downloading, run);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                SetState(TorrentState.Error, run);
            }
        }

        /// <summary>The metadata in &lt;CacheDirectory&gt;/&lt;hex info hash&gt;.torrent, if that file is there and matches the info hash.</summary>
        private Torrent? ReadCachedMetadata()
        {
            var path = Path.Combine(_engineSettings.CacheDirectory, InfoHashes.Hex + ".torrent");
            if (!_engineSettings.AutoSaveLoadMagnetLinkMetadata || !File.Exists(path))
                return null;
            var torrent = Torrent.Load(File.ReadAllBytes(path));
            return torrent.InfoHashes == InfoHashes ? torrent : null;
        }

        private void SetMetadata(Torrent torrent)
        {
            _pieces = new bool[torrent.PieceCount];
            Files = torrent.Files
                .Select(f => (ITorrentManagerFile)new TorrentManagerFile(f, Path.Combine(SavePath, f.DiskPath), _pieces))
                .ToList();
            Name = torrent.Name;
            Torrent = torrent;
            _metadataArrived.TrySetResult();
        }

        private bool PieceOnDisk(int index)
        {
            var torrent = Torrent!;
            long start = (long)index * torrent.PieceLength;
            var piece = new byte[Math.Min(torrent.PieceLength, torrent.Size - start)];
            foreach (TorrentManagerFile file in Files)
            {
                long from = Math.Max(start, file.Offset);
                long to = Math.Min(start + piece.Length, file.Offset + file.Length);
                if (from >= to)
                    continue;
                if (!File.Exists(file.FullPath))
                    return false;
                using var handle = File.OpenHandle(file.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                if (RandomAccess.Read(handle, piece.AsSpan((int)(from - start), (int)(to - from)), from - file.Offset) < to - from)
                    return false;
            }
            return SHA1.HashData(piece).AsSpan().SequenceEqual(torrent.PieceHashes.AsSpan(index * 20, 20));
        }

        private void Halt()
        {
            lock (_lock)
                _run?.Cancel();
        }

        /// <summary>Moves to a state unless the run asking has been cancelled, and raises TorrentStateChanged.</summary>
        private void SetState(TorrentState newState, CancellationToken run = default)
        {
            lock (_lock)
            {
                if (run.IsCancellationRequested || State == newState)
                    return;
                State = newState;
            }
            TorrentStateChanged?.Invoke(this, new TorrentStateChangedEventArgs(newState));
        }
    }

    internal sealed class TorrentManagerFile : ITorrentManagerFile
    {
        private readonly TorrentFile _file;
        private readonly bool[] _pieces;

        public TorrentManagerFile(TorrentFile file, string fullPath, bool[] pieces)
        {
            _file = file;
            _pieces = pieces;
            FullPath = fullPath;
        }

        public string Path => _file.Path;
        public string FullPath { get; }
        public long Length => _file.Length;
        public long Offset => _file.Offset;
        public Priority Priority { get; set; } = Priority.Normal;
        public int StartPieceIndex => _file.StartPieceIndex;
        public int EndPieceIndex => _file.EndPieceIndex;
        public BitField BitField => new(_pieces, StartPieceIndex, EndPieceIndex);
    }

    /// <summary>Transfer figures; always 0, as nothing is transferred.</summary>
    public sealed class ConnectionMonitor
    {
        public long DownloadRate => 0;
        public long UploadRate => 0;
        public long DataBytesReceived => 0;
        public long DataBytesSent => 0;
    }

    public sealed class TorrentStateChangedEventArgs : EventArgs
    {
        internal TorrentStateChangedEventArgs(TorrentState newState) => NewState = newState;

        public TorrentState NewState { get; }
    }

    public sealed class PeerConnectedEventArgs : EventArgs
    {
        public PeerInfo Peer { get; } = new();
    }

    public sealed class PeerInfo
    {
        public Uri? Uri { get; }
    }

    public sealed class ConnectionAttemptFailedEventArgs : EventArgs
    {
        public string Reason { get; } = string.Empty;
    }
}
