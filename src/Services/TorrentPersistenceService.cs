using System.IO;
using System.Text.Json;
using TorrentClient.Models;

namespace TorrentClient.Services
{
    public class TorrentPersistenceService
    {
        private readonly string _filePath;

        /// <summary>
        /// The list lives in torrents.json in the local application-data folder AllTorrent unless
        /// another file is given.
        /// </summary>
        public TorrentPersistenceService(string? filePath = null)
        {
            _filePath = filePath ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AllTorrent",
                "torrents.json");

            // Creates the folder up front so SaveAsync can write without checking whether it
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        }

        /// <summary>
        /// A missing, unreadable or malformed file, or one containing JSON null, gives an empty
        /// list instead of throwing.
        /// </summary>
        public async Task<List<SavedTorrent>> LoadAsync()
        {
            if (!File.Exists(_filePath))
            {
                return new List<SavedTorrent>();
            }

            try
            {
                var json = await File.ReadAllTextAsync(_filePath);

                return JsonSerializer.Deserialize<List<SavedTorrent>>(json) ?? new List<SavedTorrent>();
            }
            catch
            {
                return new List<SavedTorrent>();
            }
        }

        public async Task SaveAsync(IEnumerable<SavedTorrent> torrents)
        {
            var options = new JsonSerializerOptions
            {
                WriteIndented = true
            };

            var json = JsonSerializer.Serialize(torrents, options);

            // The whole list is written to a temporary file first and then moved over the old one,
            // so a failed write leaves the previous list intact; exceptions reach the caller.
            string tempFile = _filePath + ".tmp";

            await File.WriteAllTextAsync(tempFile, json);
            File.Move(tempFile, _filePath, true);
        }
    }
}
