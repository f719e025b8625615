// Stand-in for part of the MonoTorrent library, which no package registry here serves; written from
// this program's calls only. It opens no socket and contacts no peer, tracker or DHT node: a stream
// here is a plain seekable stream over the file on disk.

namespace MonoTorrent.Streaming
{
    public sealed class StreamProvider
    {
        internal StreamProvider()
        {
        }

        /// <summary>
        /// The stream handed out last. Moving a reader is how a caller asks for pieces in order;
        /// with no peers that fetches nothing, so the tests read its position here.
        /// </summary>
        internal Stream? LastStream { get; private set; }

        /// <summary>A seekable read stream over the file where it lies on disk, created at its full length when missing.</summary>
        public Task<Stream> CreateStreamAsync(ITorrentManagerFile file, bool prebuffer, CancellationToken token)
        {
            if (!File.Exists(file.FullPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file.FullPath)!);
                using var created = File.Create(file.FullPath);
                created.SetLength(file.Length);
            }

            var stream = new FileStream(file.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            LastStream = stream;
            return Task.FromResult<Stream>(stream);
        }
    }
}
