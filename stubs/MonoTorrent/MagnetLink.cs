// Stand-in for part of the MonoTorrent library, which no package registry here serves; written from
// this program's calls only. It opens no socket and contacts no peer, tracker or DHT node.

namespace MonoTorrent
{
    /// <summary>A parsed magnet:? link: its btih info hash, display name and trackers.</summary>
    public sealed class MagnetLink
    {
        private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        private MagnetLink(InfoHashes infoHashes, string? name, IList<Uri> trackers)
        {
            InfoHashes = infoHashes;
            Name = name;
            Trackers = trackers;
        }

        public InfoHashes InfoHashes { get; }
        internal string? Name { get; }
        internal IList<Uri> Trackers { get; }

        /// <summary>Parses xt=urn:btih: (40 hex or 32 base32 characters), dn and any number of URL-escaped tr; anything else throws.</summary>
        public static MagnetLink Parse(string uri)
        {
            if (uri?.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase) != true)
                throw new FormatException("Not a magnet link: " + uri);

            InfoHashes? infoHashes = null;
            string? name = null;
            var trackers = new List<Uri>();
            foreach (var pair in uri["magnet:?".Length..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                if (equals < 0)
                    continue;
                var value = Uri.UnescapeDataString(pair[(equals + 1)..]);
                switch (pair[..equals])
                {
                    case "xt" when value.StartsWith("urn:btih:", StringComparison.OrdinalIgnoreCase):
                        infoHashes = new InfoHashes(DecodeHash(value["urn:btih:".Length..]));
                        break;
                    case "dn":
                        name = value;
                        break;
                    case "tr":
                        trackers.Add(new Uri(value));
                        break;
                }
            }

            return new MagnetLink(infoHashes ?? throw new FormatException("The magnet link has no urn:btih info hash."), name, trackers);
        }

        private static byte[] DecodeHash(string text)
        {
            if (text.Length == 40)
                return Convert.FromHexString(text);
            if (text.Length != 32)
                throw new FormatException("A btih info hash has 40 hex or 32 base32 characters.");

            var hash = new byte[20];
            int buffer = 0, bits = 0, index = 0;
            foreach (char c in text.ToUpperInvariant())
            {
                int value = Base32Alphabet.IndexOf(c);
                if (value < 0)
                    throw new FormatException("Not a base32 character: " + c);
                buffer = ((buffer << 5) | value) & 0x1FFF;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    hash[index++] = (byte)(buffer >> bits);
                }
            }
            return hash;
        }
    }
}
