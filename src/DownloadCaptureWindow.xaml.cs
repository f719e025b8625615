/*
 * Shows a modal dialog that confirms one captured download: it fills in the address, host and a
 * proposed file name, sets the theme and badges for video or plain HTTP downloads, and lets the
 * user edit the name and target folder. HLS playlists are shown under a .mkv name, and
 * Download_Click maps that name back to .m3u8. When the user accepts, DialogResult becomes true
 * and the caller reads DownloadUrl, FileName and DownloadFolder.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace TorrentClient
{
    public partial class DownloadCaptureWindow : Window
    {
        /// <summary>
        /// Set once in the constructor and read again in Download_Click to undo the .mkv display
        /// name for playlist downloads.
        /// </summary>
        private readonly bool _wasOriginallyM3u8;

        public DownloadCaptureWindow(
            string url, 
            string suggestedFileName, 
            string defaultDownloadFolder, 
            bool hasCompanionAudio = false, 
            bool hasCompanionSubtitles = false)
        {
            InitializeComponent();

            DownloadUrl = url ?? string.Empty;
            UrlPreviewText.Text = DownloadUrl;

            // A relative or malformed address leaves the host text as the XAML default.
            if (Uri.TryCreate(DownloadUrl, UriKind.Absolute, out Uri? parsedUri))
            {
                HostDomainText.Text = parsedUri.Host.ToUpperInvariant();
            }

            // A blank suggestion falls back to the last segment of the URL path, or
            // "download.mp4".
            string initialName = !string.IsNullOrWhiteSpace(suggestedFileName)
                ? suggestedFileName.Trim()
                : GuessFileNameFromUrl(DownloadUrl);

            // A URL containing "playlist.php" counts as a playlist even when the name does not end
            // in .m3u8.
            _wasOriginallyM3u8 = initialName.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) ||
                                 DownloadUrl.Contains(".m3u8", StringComparison.OrdinalIgnoreCase) ||
                                 DownloadUrl.Contains("playlist.php", StringComparison.OrdinalIgnoreCase);

            string normalizedName = initialName;
            // Both .m3u8 and .ts names are shown as .mkv, for example "index.m3u8" becomes
            // "index.mkv", but only the playlist case is reversed on confirm, so a .ts name from a
            // non-playlist URL stays .mkv.
            if (normalizedName.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
            {
                normalizedName = Path.ChangeExtension(normalizedName, ".mkv");
            }
            else if (normalizedName.EndsWith(".ts", StringComparison.OrdinalIgnoreCase))
            {
                normalizedName = Path.ChangeExtension(normalizedName, ".mkv");
            }

            FileNameTextBox.Text = normalizedName;
            FolderTextBox.Text = defaultDownloadFolder ?? string.Empty;

            // Configure Dynamic Theme & Feature Badges based on URL type
            ConfigureVisualBadges(DownloadUrl, normalizedName, _wasOriginallyM3u8, hasCompanionAudio, hasCompanionSubtitles);

            // Focus and selection run on Loaded because the text box cannot take focus before the
            // window is shown.
            Loaded += (_, _) =>
            {
                FileNameTextBox.Focus();
                // For "movie.mkv" the dot is at index 5, so only "movie" is selected; a name like
                // ".mkv" (dot at 0) or one without a dot gets a full selection.
                int dotIndex = FileNameTextBox.Text.LastIndexOf('.');
                if (dotIndex > 0)
                {
                    FileNameTextBox.Select(0, dotIndex);
                }
                else
                {
                    FileNameTextBox.SelectAll();
                }
            };
        }

        /// <summary>
        /// A download counts as video if it is a playlist, has companion audio or subtitle tracks,
        /// has a known video extension, or its URL contains one of two CDN host strings; everything
        /// else gets the plain download theme.
        /// </summary>
        private void ConfigureVisualBadges(string url, string displayFileName, bool isHlsStream, bool hasAudio, bool hasSubtitles)
        {
            string ext = System.IO.Path.GetExtension(displayFileName);
            bool isVideo = isHlsStream || hasAudio || hasSubtitles || 
                           (!string.IsNullOrWhiteSpace(ext) && VideoExtensions.Contains(ext)) ||
                           url.Contains("fbcdn.net", StringComparison.OrdinalIgnoreCase) ||
                           url.Contains("cdninstagram.com", StringComparison.OrdinalIgnoreCase);

            if (isVideo)
            {
                // Premium Purple / Violet Theme for Video Streams
                var accentColor = System.Windows.Media.Color.FromRgb(124, 58, 237); // Violet 600
                var accentBrush = new System.Windows.Media.SolidColorBrush(accentColor);

                HeaderIconBox.Background = accentBrush;
                HeaderIconGlyph.Text = "\uE714"; // Video glyph

                DialogTitleText.Text = "Capture Video Stream";
                DialogSubtitleText.Text = isHlsStream ? "HLS stream grabber & automatic Matroska (.MKV) remuxer" : "High-speed media stream capture";

                TypeBadgeBorder.Background = accentBrush;
                TypeBadgeText.Text = isHlsStream ? "VIDEO • HLS" : "VIDEO";

                FeaturePillsPanel.Visibility = Visibility.Visible;
                ContainerPill.Visibility = Visibility.Visible;
                // A name without an extension is labelled .MP4 here, though the file name itself
                // is left unchanged.
                ContainerPillText.Text = "Format: " + (string.IsNullOrWhiteSpace(ext) ? ".MP4" : ext.ToUpperInvariant());

                if (hasAudio) AudioTrackPill.Visibility = Visibility.Visible;
                if (hasSubtitles) SubtitleTrackPill.Visibility = Visibility.Visible;

                // Subtitles take precedence over audio when both companion tracks exist.
                FooterHintText.Text = hasSubtitles ? "Video + subtitles will be saved automatically" :
                                      hasAudio ? "Video + HD audio will be merged automatically" :
                                      "Multi-segment video acceleration ready";
            }
            else
            {
                // Premium Standard Blue Theme
                var accentBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(2, 132, 199)); // Sky 600
                HeaderIconBox.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235));
                HeaderIconGlyph.Text = "\uE896"; // Download glyph

                DialogTitleText.Text = "Download with AllTorrent";
                DialogSubtitleText.Text = "Up to 8 parallel byte-range connections";

                TypeBadgeBorder.Background = accentBrush;
                TypeBadgeText.Text = "HTTP 8x";
                
                FooterHintText.Text = "Supports pause, resume & multi-chunk acceleration";
            }
        }

        public string DownloadUrl { get; }
        public string FileName { get; private set; } = string.Empty;
        public string DownloadFolder { get; private set; } = string.Empty;

        /// <summary>
        /// Case-insensitive, so ".MP4" and ".mp4" both match.
        /// </summary>
        private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4", ".mkv", ".webm", ".ts", ".m4v", ".mov", ".avi", ".wmv", ".flv", ".m3u8", ".mpd"
        };

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the press state is checked first.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select folder to save download",
                SelectedPath = FolderTextBox.Text
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // An empty selection leaves the previous folder text in place.
                if (!string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    FolderTextBox.Text = dialog.SelectedPath;
                }
            }
        }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            // Both fields are validated in order, name first, and a failure shows a warning and
            // keeps the dialog open without setting any result.
            string resolvedFileName = (FileNameTextBox.Text ?? string.Empty).Trim();
            string resolvedFolder = (FolderTextBox.Text ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(resolvedFileName))
            {
                MessageBox.Show(this, "Please enter a valid file name.", "AllTorrent", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(resolvedFolder))
            {
                MessageBox.Show(this, "Please select a destination folder.", "AllTorrent", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Each invalid character becomes an underscore, so "a:b.mp4" becomes "a_b.mp4"; on
            // Windows path separators are in this set, so a typed subfolder is flattened rather
            // than created.
            foreach (char invalidChar in Path.GetInvalidFileNameChars())
            {
                resolvedFileName = resolvedFileName.Replace(invalidChar, '_');
            }

            // Only a playlist whose name still ends in .mkv is mapped back, so "index.mkv" becomes
            // "index.m3u8"; if the user typed another extension, that name is kept as entered.
            if (_wasOriginallyM3u8 && resolvedFileName.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase))
            {
                FileName = Path.ChangeExtension(resolvedFileName, ".m3u8");
            }
            else
            {
                FileName = resolvedFileName;
            }

            // The result properties are set before DialogResult so the caller sees them as soon as
            // the dialog returns true.
            DownloadFolder = resolvedFolder;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private static string GuessFileNameFromUrl(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                // The path is unescaped first, so "/y/clip%20one.mp4?a=1" gives "clip one.mp4";
                // the query is not part of AbsolutePath.
                string candidate = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
                // A segment without a dot, such as "/watch", is rejected so the fallback supplies
                // an extension.
                if (!string.IsNullOrWhiteSpace(candidate) && candidate.Contains('.'))
                {
                    return candidate;
                }
            }

            return "download.mp4";
        }
    }
}
