// Stand-in for part of the MonoTorrent library, which no package registry here serves; written from
// this program's calls only. It opens no socket and contacts no peer, tracker or DHT node.

using System.Globalization;
using System.Text;

namespace MonoTorrent.BEncoding
{
    /// <summary>
    /// Reads bencoded data: integers as long, strings as byte[], lists as List&lt;object&gt; and
    /// dictionaries as Dictionary&lt;string, object&gt;. Broken data throws.
    /// </summary>
    internal sealed class BEncodedReader
    {
        private readonly byte[] _data;
        private int _pos;
        private byte[]? _info;

        private BEncodedReader(byte[] data) => _data = data;

        /// <summary>Decodes a whole document; infoBytes are the raw bytes of the top-level "info" value.</summary>
        public static object Decode(byte[] data, out byte[]? infoBytes)
        {
            var reader = new BEncodedReader(data);
            var value = reader.ReadValue(0);
            if (reader._pos != data.Length)
                throw new FormatException("Data follows the bencoded value.");
            infoBytes = reader._info;
            return value;
        }

        private object ReadValue(int depth)
        {
            switch (Peek())
            {
                case 'i':
                    _pos++;
                    return long.Parse(ReadUntil('e'), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
                case 'l':
                    _pos++;
                    var list = new List<object>();
                    while (Peek() != 'e')
                        list.Add(ReadValue(depth + 1));
                    _pos++;
                    return list;
                case 'd':
                    _pos++;
                    var dictionary = new Dictionary<string, object>();
                    while (Peek() != 'e')
                    {
                        var key = Encoding.UTF8.GetString(ReadBytes());
                        int start = _pos;
                        dictionary[key] = ReadValue(depth + 1);
                        if (depth == 0 && key == "info")
                            _info = _data[start.._pos];
                    }
                    _pos++;
                    return dictionary;
                default:
                    return ReadBytes();
            }
        }

        private byte[] ReadBytes()
        {
            int length = int.Parse(ReadUntil(':'), NumberStyles.None, CultureInfo.InvariantCulture);
            if (length > _data.Length - _pos)
                throw new FormatException("A bencoded string runs past the end of the data.");
            _pos += length;
            return _data[(_pos - length).._pos];
        }

        private string ReadUntil(char end)
        {
            int stop = Array.IndexOf(_data, (byte)end, _pos);
            if (stop < 0)
                throw new FormatException($"Missing '{end}' in bencoded data.");
            var text = Encoding.ASCII.GetString(_data, _pos, stop - _pos);
            _pos = stop + 1;
            return text;
        }

        private char Peek() => _pos < _data.Length
            ? (char)_data[_pos]
            : throw new FormatException("Bencoded data ends too early.");
    }
}
