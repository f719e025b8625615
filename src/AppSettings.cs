/*
 * Holds the user's settings and stores them as indented JSON in settings.json, in the same local
 * application data folder App uses for its launch metadata. Load never throws and falls back to
 * defaults; Save overwrites the file and reports the outcome in a message box.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace TorrentClient
{
    public class AppSettings
    {
        /// <summary>
        /// Has no initializer, so a new instance, or one from a failed load, starts at 0.
        /// </summary>
        public int MaxActiveDownloads { get; set; }

        public string DefaultDownloadFolder { get; set; } =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads");

        /// <summary>
        /// Starts at 0, the value the speed limit dialog offers as unlimited.
        /// </summary>
        public long GlobalDownloadLimit { get; set; } = 0;

        public long GlobalUploadLimit { get; set; } = 0;

        public DateTime? RatingPopupSnoozedUntil { get; set; }

        public DateTime? UpdatePromptSnoozedUntil { get; set; }

        public DateTime? RatingPromptLastShown { get; set; }

        public DateTime? RatingPromptLastClicked { get; set; }

        private static string SettingsDirectory =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AllTorrent");

        private static string SettingsFile =>
            Path.Combine(SettingsDirectory, "settings.json");

        /// <summary>
        /// A missing file, unreadable or invalid JSON, or a file holding null all produce a default
        /// instance. Properties absent from the file keep their initializer values, because
        /// deserialization starts from the parameterless constructor.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                if (!File.Exists(SettingsFile))
                    return new AppSettings();

                string json = File.ReadAllText(SettingsFile);

                return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
            catch
            {
                return new AppSettings();
            }
        }

        /// <summary>
        /// Every call shows a message box: on success it gives the file location, on failure the
        /// full exception text.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(SettingsDirectory);

                string json = JsonSerializer.Serialize(
                    this,
                    new JsonSerializerOptions
                    {
                        WriteIndented = true
                    });

                File.WriteAllText(SettingsFile, json);

                MessageBox.Show(
                    "Settings saved successfully!\n\nLocation:\n" + SettingsFile,
                    "AllTorrent",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.ToString(),
                    "Settings Save Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
