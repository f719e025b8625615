// Stand-in for part of the MonoTorrent library, which no package registry here serves; written from
// this program's calls only. It opens no socket and contacts no peer, tracker or DHT node: the
// engine keeps its torrent list, and its DHT never becomes ready.

using System.Net;

namespace MonoTorrent.Client
{
    public sealed class ClientEngine
    {
        private readonly EngineSettings _settings;
        private readonly List<TorrentManager> _torrents = new();

        public ClientEngine(EngineSettings settings) => _settings = settings;

        public IReadOnlyList<TorrentManager> Torrents => _torrents;

        public DhtStatus Dht { get; } = new();

        public Task<TorrentManager> AddAsync(MagnetLink magnet, string savePath, TorrentSettings settings)
            => Add(new TorrentManager(_settings, magnet.InfoHashes, magnet.Name ?? magnet.InfoHashes.Hex, null, magnet.Trackers, savePath, settings));

        public Task<TorrentManager> AddAsync(Torrent torrent, string savePath, TorrentSettings settings)
            => Add(new TorrentManager(_settings, torrent.InfoHashes, torrent.Name, torrent, torrent.Trackers, savePath, settings));

        /// <summary>Drops the manager from the list; its files stay on disk.</summary>
        public Task RemoveAsync(TorrentManager manager)
        {
            _torrents.Remove(manager);
            return Task.CompletedTask;
        }

        private Task<TorrentManager> Add(TorrentManager manager)
        {
            _torrents.Add(manager);
            return Task.FromResult(manager);
        }
    }

    public enum DhtState
    {
        NotReady
    }

    public sealed class DhtStatus
    {
        public DhtState State => DhtState.NotReady;
    }

    public sealed class EngineSettingsBuilder
    {
        public bool AllowPortForwarding { get; set; }
        public bool AllowLocalPeerDiscovery { get; set; }
        public bool AutoSaveLoadDhtCache { get; set; }
        public bool AutoSaveLoadFastResume { get; set; }

        /// <summary>When set, a magnet's metadata is read from &lt;CacheDirectory&gt;/&lt;hex info hash&gt;.torrent.</summary>
        public bool AutoSaveLoadMagnetLinkMetadata { get; set; }
        public string CacheDirectory { get; set; } = string.Empty;
        public IDictionary<string, IPEndPoint> ListenEndPoints { get; set; } = new Dictionary<string, IPEndPoint>();
        public IPEndPoint? DhtEndPoint { get; set; }
        public int MaximumConnections { get; set; }
        public int MaximumHalfOpenConnections { get; set; }
        public int MaximumOpenFiles { get; set; }
        public long DiskCacheBytes { get; set; }
        public int MaximumDownloadRate { get; set; }
        public int MaximumUploadRate { get; set; }

        public EngineSettings ToSettings() => new(AutoSaveLoadMagnetLinkMetadata, CacheDirectory);
    }

    public sealed class EngineSettings
    {
        internal EngineSettings(bool autoSaveLoadMagnetLinkMetadata, string cacheDirectory)
        {
            AutoSaveLoadMagnetLinkMetadata = autoSaveLoadMagnetLinkMetadata;
            CacheDirectory = cacheDirectory;
        }

        internal bool AutoSaveLoadMagnetLinkMetadata { get; }
        internal string CacheDirectory { get; }
    }

    public sealed class TorrentSettingsBuilder
    {
        public int MaximumConnections { get; set; }
        public int UploadSlots { get; set; }
        public bool AllowDht { get; set; }
        public bool AllowPeerExchange { get; set; }
        public bool AllowInitialSeeding { get; set; }

        /// <summary>Bytes per second, 0 = unlimited.</summary>
        public int MaximumDownloadRate { get; set; }
        public int MaximumUploadRate { get; set; }

        public TorrentSettings ToSettings() => new(MaximumDownloadRate, MaximumUploadRate);
    }

    public sealed class TorrentSettings
    {
        internal TorrentSettings(int maximumDownloadRate, int maximumUploadRate)
        {
            MaximumDownloadRate = maximumDownloadRate;
            MaximumUploadRate = maximumUploadRate;
        }

        public int MaximumDownloadRate { get; }
        public int MaximumUploadRate { get; }
    }
}
