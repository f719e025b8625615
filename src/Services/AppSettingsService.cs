/*
 * Keeps application settings as a JSON file in a TorrentClient folder under the local application
 * data directory, which the constructor creates if it is absent. Loading never throws: a missing,
 * unreadable or invalid file yields default settings. Saving overwrites the file with indented
 * JSON and lets I/O errors reach the caller.
 */
using System.IO;
using System.Text.Json;

namespace TorrentClient.Services
{
    public class AppSettingsService
    {
        private readonly string _filePath;

        public AppSettingsService()
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TorrentClient");

            Directory.CreateDirectory(folder);

            _filePath = Path.Combine(folder, "settings.json");
        }

        public async Task<AppSettings> LoadAsync()
        {
            if (!File.Exists(_filePath))
            {
                return new AppSettings();
            }

            try
            {
                var json = await File.ReadAllTextAsync(_filePath);

                // A file holding the JSON literal null deserializes to null, which also falls back
                // to defaults.
                return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
            catch
            {
                return new AppSettings();
            }
        }

        public async Task SaveAsync(AppSettings settings)
        {
            var options = new JsonSerializerOptions
            {
                WriteIndented = true
            };

            var json = JsonSerializer.Serialize(settings, options);

            await File.WriteAllTextAsync(_filePath, json);
        }
    }
}
