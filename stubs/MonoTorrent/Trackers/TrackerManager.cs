// Stand-in for part of the MonoTorrent library, which no package registry here serves; written from
// this program's calls only. It opens no socket and contacts no peer, tracker or DHT node: the
// tracker list is kept, and announcing contacts nobody.

namespace MonoTorrent.Trackers
{
    public sealed class TrackerManager
    {
        private readonly List<TrackerTier> _tiers;

        internal TrackerManager(IEnumerable<Uri> trackers) => _tiers = trackers.Select(uri => new TrackerTier(uri)).ToList();

        public IEnumerable<TrackerTier> Tiers => _tiers;

        public Task AddTrackerAsync(Uri uri)
        {
            _tiers.Add(new TrackerTier(uri));
            return Task.CompletedTask;
        }

        /// <summary>Contacts nobody.</summary>
        public Task AnnounceAsync(CancellationToken token) => Task.CompletedTask;
    }

    public sealed class TrackerTier
    {
        internal TrackerTier(Uri uri) => Trackers = new[] { new Tracker(uri) };

        public IList<Tracker> Trackers { get; }
    }

    public sealed class Tracker
    {
        internal Tracker(Uri uri) => Uri = uri;

        public Uri Uri { get; }
    }
}
