// Stand-in for part of the MonoTorrent library, which no package registry here serves; written from
// this program's calls only. It opens no socket and contacts no peer, tracker or DHT node.

namespace MonoTorrent
{
    public enum Priority
    {
        DoNotDownload,
        Normal
    }

    /// <summary>A file of a torrent as its manager keeps it.</summary>
    public interface ITorrentManagerFile
    {
        /// <summary>The path inside the torrent, with '/' separators.</summary>
        string Path { get; }

        /// <summary>Where the file lies on disk.</summary>
        string FullPath { get; }

        long Length { get; }
        Priority Priority { get; }

        /// <summary>The file's piece range, both ends inclusive.</summary>
        int StartPieceIndex { get; }
        int EndPieceIndex { get; }

        BitField BitField { get; }
    }

    /// <summary>Which pieces are present, over a range of the torrent's pieces.</summary>
    public sealed class BitField
    {
        private readonly bool[] _pieces;
        private readonly int _first;
        private readonly int _last;

        internal BitField(bool[] pieces, int first, int last)
        {
            _pieces = pieces;
            _first = first;
            _last = last;
        }

        /// <summary>Whether a piece, by its index in the whole torrent, is present and hash-checked.</summary>
        public bool this[int pieceIndex] => _pieces[pieceIndex];

        /// <summary>Percent (0..100) of the range's pieces present.</summary>
        public double PercentComplete => _last < _first
            ? 0
            : 100.0 * Enumerable.Range(_first, _last - _first + 1).Count(i => _pieces[i]) / (_last - _first + 1);
    }
}
