/*
 * Builds a bencoded .torrent over random bytes and can later write those same bytes to disk, so
 * tests can lay out complete or partly missing content. The constructor hashes the data piece by
 * piece and builds the info dictionary. It then derives the info hash from that dictionary's
 * encoding and writes the file. WriteData reuses the kept bytes, file list and piece length to put
 * the content where the torrent expects it.
 */
using System.Security.Cryptography;
using System.Text;

namespace TorrentClient.Tests
{
    /// <summary>A small .torrent file with random content, written by the tests.</summary>
    internal sealed class TestTorrent
    {
        public const string Announce = "http://127.0.0.1:1/announce";

        private readonly byte[] _data;
        /// <summary>
        /// The files are listed in order, and their lengths are laid end to end over _data.
        /// </summary>
        private readonly (string Path, int Length)[] _files;
        private readonly int _pieceLength;

        /// <summary>One file makes a single-file torrent named after it; more make a multi-file torrent.</summary>
        public TestTorrent(string folder, int pieceLength, bool isPrivate, params (string Path, int Length)[] files)
        {
            _files = files;
            _pieceLength = pieceLength;
            // One random buffer holds every file back to back, so a piece can span a file
            // boundary.
            _data = RandomNumberGenerator.GetBytes(files.Sum(f => f.Length));
            // A multi-file name gets eight hex characters of a new GUID, so several torrents in
            // one folder don't share a .torrent path.
            Name = files.Length == 1 ? files[0].Path : "multi-" + Guid.NewGuid().ToString("N")[..8];

            // Each chunk of the data gets a 20-byte SHA-1, including a shorter last one. For
            // example, 200 bytes at 64 per piece make 4 chunks and 80 hash bytes.
            var info = new Dictionary<string, object>
            {
                ["name"] = Name,
                ["piece length"] = (long)pieceLength,
                ["pieces"] = _data.Chunk(pieceLength).SelectMany(SHA1.HashData).ToArray()
            };
            // A single-file torrent carries a top-level length. A multi-file torrent lists each
            // file with its path split on '/', so "sub/have.bin" becomes the list ["sub",
            // "have.bin"].
            if (files.Length == 1)
                info["length"] = (long)files[0].Length;
            else
                info["files"] = files.Select(f => (object)new Dictionary<string, object>
                {
                    ["length"] = (long)f.Length,
                    ["path"] = f.Path.Split('/').ToList<object>()
                }).ToList();
            if (isPrivate)
                info["private"] = 1L;

            // The info hash is the SHA-1 of the encoded info dictionary alone, in lowercase hex,
            // and the magnet test builds its link and cache file name from it.
            InfoHash = Convert.ToHexStringLower(SHA1.HashData(Encode(info)));
            TorrentPath = Path.Combine(folder, Name + ".torrent");
            File.WriteAllBytes(TorrentPath, Encode(new Dictionary<string, object> { ["announce"] = Announce, ["info"] = info }));
        }

        public string Name { get; }
        public string InfoHash { get; }
        public string TorrentPath { get; }

        /// <summary>Writes the content under savePath as the torrent lays it out, with the given pieces zeroed.</summary>
        public void WriteData(string savePath, params int[] missingPieces)
        {
            var data = (byte[])_data.Clone();
            // Zeroing a piece makes its hash check fail, so the client treats it as missing.
            // Math.Min trims the last, shorter piece: with 200 bytes at 64 per piece, clearing
            // piece 3 clears 200 - 192 = 8 bytes.
            foreach (var piece in missingPieces)
                Array.Clear(data, piece * _pieceLength, Math.Min(_pieceLength, data.Length - piece * _pieceLength));

            int offset = 0;
            foreach (var (path, length) in _files)
            {
                // Single-file content sits directly under savePath under the torrent's name, while
                // multi-file content goes into a folder named after the torrent.
                var fullPath = _files.Length == 1 ? Path.Combine(savePath, Name) : Path.Combine(savePath, Name, path);
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
                File.WriteAllBytes(fullPath, data[offset..(offset + length)]);
                offset += length;
            }
        }

        /// <summary>
        /// Bencodes longs as i&lt;n&gt;e, strings as UTF-8 byte strings with a length prefix, lists
        /// as l…e and dictionaries as d…e. Dictionary keys are sorted ordinally, so equal
        /// dictionaries always give the same bytes and the same info hash. Values of any other type
        /// write nothing.
        /// </summary>
        private static byte[] Encode(object value)
        {
            var output = new MemoryStream();
            void Write(object item)
            {
                switch (item)
                {
                    case long number:
                        output.Write(Encoding.ASCII.GetBytes($"i{number}e"));
                        break;
                    case string text:
                        Write(Encoding.UTF8.GetBytes(text));
                        break;
                    case byte[] bytes:
                        output.Write(Encoding.ASCII.GetBytes($"{bytes.Length}:"));
                        output.Write(bytes);
                        break;
                    case Dictionary<string, object> dictionary:
                        output.WriteByte((byte)'d');
                        foreach (var pair in dictionary.OrderBy(p => p.Key, StringComparer.Ordinal))
                        {
                            Write(pair.Key);
                            Write(pair.Value);
                        }
                        output.WriteByte((byte)'e');
                        break;
                    case List<object> list:
                        output.WriteByte((byte)'l');
                        list.ForEach(Write);
                        output.WriteByte((byte)'e');
                        break;
                }
            }
            Write(value);
            return output.ToArray();
        }
    }
}
