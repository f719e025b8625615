// Stand-in for part of the MonoTorrent library, which no package registry here serves; written from
// this program's calls only. It opens no socket and contacts no peer, tracker or DHT node.

using System.Security.Cryptography;
using System.Text;
using MonoTorrent.BEncoding;

namespace MonoTorrent
{
    /// <summary>The metadata of a .torrent file.</summary>
    public sealed class Torrent
    {
        private Torrent(string name, IList<TorrentFile> files, int pieceLength, byte[] pieceHashes, bool isPrivate, InfoHashes infoHashes, IList<Uri> trackers)
        {
            Name = name;
            Files = files;
            Size = files.Sum(f => f.Length);
            PieceLength = pieceLength;
            PieceHashes = pieceHashes;
            IsPrivate = isPrivate;
            InfoHashes = infoHashes;
            Trackers = trackers;
        }

        internal string Name { get; }
        public IList<TorrentFile> Files { get; }
        public long Size { get; }
        public int PieceLength { get; }
        public bool IsPrivate { get; }
        public InfoHashes InfoHashes { get; }

        /// <summary>The SHA-1 of every piece, 20 bytes each, in order.</summary>
        internal byte[] PieceHashes { get; }
        internal int PieceCount => PieceHashes.Length / 20;
        internal IList<Uri> Trackers { get; }

        public static async Task<Torrent> LoadAsync(string path) => Load(await File.ReadAllBytesAsync(path));

        /// <summary>Parses a .torrent file; broken data throws.</summary>
        internal static Torrent Load(byte[] data)
        {
            var root = (Dictionary<string, object>)BEncodedReader.Decode(data, out var infoBytes);
            var info = (Dictionary<string, object>)root["info"];
            string name = Text(info["name"]);
            int pieceLength = checked((int)(long)info["piece length"]);
            var pieceHashes = (byte[])info["pieces"];

            // A multi-file torrent keeps its files in a folder named after it.
            var files = new List<TorrentFile>();
            long offset = 0;
            if (info.TryGetValue("files", out var entries))
            {
                foreach (Dictionary<string, object> entry in (List<object>)entries)
                {
                    var parts = ((List<object>)entry["path"]).Select(Text).ToArray();
                    var file = new TorrentFile(string.Join('/', parts), Path.Combine(parts.Prepend(name).ToArray()), (long)entry["length"], offset, pieceLength);
                    files.Add(file);
                    offset += file.Length;
                }
            }
            else
            {
                files.Add(new TorrentFile(name, name, (long)info["length"], 0, pieceLength));
                offset = files[0].Length;
            }

            if (pieceLength <= 0 || pieceHashes.Length != 20 * ((offset + pieceLength - 1) / pieceLength))
                throw new FormatException("The piece hashes do not match the torrent's size.");

            var announce = root.TryGetValue("announce-list", out var tiers)
                ? ((List<object>)tiers).SelectMany(tier => (List<object>)tier)
                : root.TryGetValue("announce", out var single) ? new[] { single } : Enumerable.Empty<object>();
            var trackers = announce
                .Select(url => Uri.TryCreate(Text(url), UriKind.Absolute, out var uri) ? uri : null)
                .OfType<Uri>()
                .ToList();

            bool isPrivate = info.TryGetValue("private", out var flag) && (long)flag == 1;
            return new Torrent(name, files, pieceLength, pieceHashes, isPrivate, new InfoHashes(SHA1.HashData(infoBytes!)), trackers);
        }

        private static string Text(object value) => Encoding.UTF8.GetString((byte[])value);
    }

    /// <summary>A file listed in a torrent.</summary>
    public sealed class TorrentFile
    {
        internal TorrentFile(string path, string diskPath, long length, long offset, int pieceLength)
        {
            Path = path;
            DiskPath = diskPath;
            Length = length;
            Offset = offset;
            StartPieceIndex = (int)(offset / pieceLength);
            EndPieceIndex = length == 0 ? StartPieceIndex : (int)((offset + length - 1) / pieceLength);
        }

        /// <summary>The path inside the torrent, with '/' separators.</summary>
        public string Path { get; }
        public long Length { get; }

        /// <summary>Where the file lies relative to the save folder (under the torrent's name for a multi-file torrent).</summary>
        internal string DiskPath { get; }
        internal long Offset { get; }
        internal int StartPieceIndex { get; }
        internal int EndPieceIndex { get; }
    }

    /// <summary>The SHA-1 info hash of a torrent, compared by value.</summary>
    public sealed class InfoHashes : IEquatable<InfoHashes>
    {
        internal InfoHashes(byte[] sha1) => Hex = Convert.ToHexStringLower(sha1);

        /// <summary>The hash as 40 lower-case hex digits.</summary>
        internal string Hex { get; }

        public bool Equals(InfoHashes? other) => other is not null && Hex == other.Hex;
        public override bool Equals(object? obj) => Equals(obj as InfoHashes);
        public override int GetHashCode() => Hex.GetHashCode();
        public override string ToString() => Hex;

        public static bool operator ==(InfoHashes? left, InfoHashes? right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(InfoHashes? left, InfoHashes? right) => !(left == right);
    }
}
