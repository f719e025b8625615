/*
 * Models for the torrent side of the list and for what the app persists. TorrentFileItem is one
 * selectable file inside a torrent; TorrentItem wraps a MonoTorrent TorrentManager and exposes the
 * same display property names as DirectDownloadItem, reading every value live from the manager.
 * Because the manager's changes are not forwarded, a TorrentItem's view only updates when its
 * owner calls Refresh. SavedTorrent, SavedManagedHttpDownload and AppSettings are plain property
 * bags with defaults for saved state and user settings.
 */
using MonoTorrent.Client;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace TorrentClient.Models
{
    public class TorrentFileItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Path and Size raise no change notification, so they are expected to be set before the
        /// item is shown.
        /// </summary>
        public string Path { get; set; } = string.Empty;
        public long Size { get; set; }

        private bool _selected = true;

        public bool Selected
        {
            get => _selected;
            // StatusText is derived from Selected, so both are raised on a change; repeated
            // identical values raise nothing.
            set
            {
                if (_selected == value)
                    return;

                _selected = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(StatusText));
            }
        }

        public string SizeText => FormatBytes(Size);

        public string StatusText => Selected ? "Selected" : "Excluded";

        /// <summary>
        /// Same 1024-step formatting as the other models; 1024 * 1024 * 1024 still fits in an int,
        /// so the MB bound does not overflow.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024)
                return $"{bytes} B";

            if (bytes < 1024 * 1024)
                return $"{bytes / 1024.0:0.00} KB";

            if (bytes < 1024 * 1024 * 1024)
                return $"{bytes / 1024.0 / 1024.0:0.00} MB";

            return $"{bytes / 1024.0 / 1024.0 / 1024.0:0.00} GB";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class TorrentItem : INotifyPropertyChanged
    {
        private bool _isSequential;

        /// <summary>
        /// Every display property queries this manager at read time; nothing is cached on the item.
        /// </summary>
        public TorrentManager Manager { get; }

        /// <summary>
        /// 1 matches the "Normal" case of PriorityText.
        /// </summary>
        private int _priority = 1; // Normal

        public TorrentItem(TorrentManager manager)
        {
            Manager = manager;
        }

        public bool IsSequential
        {
            get => _isSequential;
            set
            {
                if (_isSequential == value)
                    return;

                // Toggling sequential mode changes the badge text and tooltip, so those are raised
                // together with the flag.
                _isSequential = value;
                OnPropertyChanged(nameof(IsSequential));
                OnPropertyChanged(nameof(TypeBadgeText));
                OnPropertyChanged(nameof(TypeTooltip));
                OnPropertyChanged(nameof(Status));
            }
        }

        public bool IsTorrent => true;

        public string TypeBadgeText => IsSequential ? "P2P • SEQ" : "P2P";

        public string TypeIconGlyph => "\uE968";

        public string TypeBadgeColor => IsSequential ? "#0284C7" : "#7C3AED";

        public string TypeTooltip => IsSequential
            ? "BitTorrent Sequential Streaming (Watch While Downloading)"
            : "BitTorrent P2P Download";

        public string Name => Manager.Name;

        /// <summary>
        /// Shows 0 B while the manager has no Torrent loaded.
        /// </summary>
        public string Size => FormatBytes(Manager.Torrent?.Size ?? 0);

        /// <summary>
        /// PartialProgress is a percentage from 0 to 100, which is why GetDownloadedBytes divides
        /// it by 100.
        /// </summary>
        public double DownloadProgress => Manager.PartialProgress;

        public string ProgressText => $"{DownloadProgress:0.00}%";

        public long DownloadedBytes => GetDownloadedBytes();

        public string Downloaded => FormatBytes(DownloadedBytes);

        /// <summary>
        /// Floors at 0 so rounding in the downloaded estimate cannot make the remainder negative.
        /// </summary>
        public long RemainingBytes
        {
            get
            {
                long total = Manager.Torrent?.Size ?? 0;
                return Math.Max(0, total - DownloadedBytes);
            }
        }

        public string Remaining => FormatBytes(RemainingBytes);

        /// <summary>
        /// Monitor rates are bytes per second, formatted with the same units plus "/s".
        /// </summary>
        public string DownloadSpeed => FormatBytes(Manager.Monitor.DownloadRate) + "/s";

        public string UploadSpeed => FormatBytes(Manager.Monitor.UploadRate) + "/s";

        public string Status => Manager.State.ToString();

        public int Priority
        {
            get => _priority;
            set
            {
                if (_priority == value)
                    return;

                _priority = value;
                OnPropertyChanged(nameof(Priority));
                OnPropertyChanged(nameof(PriorityText));
            }
        }

        /// <summary>
        /// Any value other than 0 or 2 displays as Normal.
        /// </summary>
        public string PriorityText =>
            Priority switch
            {
                0 => "Low",
                2 => "High",
                _ => "Normal"
            };

        /// <summary>
        /// The owner must call this to push new manager values to the view; IsSequential,
        /// TypeTooltip and Priority are left out because their own setters raise them.
        /// </summary>
        public void Refresh()
        {
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(Size));
            OnPropertyChanged(nameof(DownloadProgress));
            OnPropertyChanged(nameof(ProgressText));
            OnPropertyChanged(nameof(DownloadedBytes));
            OnPropertyChanged(nameof(Downloaded));
            OnPropertyChanged(nameof(RemainingBytes));
            OnPropertyChanged(nameof(Remaining));
            OnPropertyChanged(nameof(DownloadSpeed));
            OnPropertyChanged(nameof(UploadSpeed));
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(PriorityText));
            OnPropertyChanged(nameof(TypeBadgeText));
            OnPropertyChanged(nameof(TypeBadgeColor));
        }

        /// <summary>
        /// Downloaded bytes are estimated from the progress fraction rather than counted: a
        /// 1,000,000-byte torrent at 37.5% gives 375,000; no Torrent or a non-positive size gives
        /// 0.
        /// </summary>
        private long GetDownloadedBytes()
        {
            var torrent = Manager.Torrent;
            if (torrent == null)
                return 0;

            long totalBytes = torrent.Size;
            if (totalBytes <= 0)
                return 0;

            double completedFraction = Math.Clamp(Manager.PartialProgress / 100.0, 0.0, 1.0);
            return (long)Math.Round(totalBytes * completedFraction);
        }

        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024)
                return $"{bytes} B";

            if (bytes < 1024 * 1024)
                return $"{bytes / 1024.0:0.00} KB";

            if (bytes < 1024 * 1024 * 1024)
                return $"{bytes / 1024.0 / 1024.0:0.00} MB";

            return $"{bytes / 1024.0 / 1024.0 / 1024.0:0.00} GB";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Saved description of a torrent job; Priority defaults to 1 like TorrentItem, and
    /// SelectedFiles starts as an empty list rather than null.
    /// </summary>
    public class SavedTorrent
    {
        public string Name { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;

        public string DownloadPath { get; set; } = string.Empty;

        public string Type { get; set; } = string.Empty;

        public int Priority { get; set; } = 1;

        public bool WasRunning { get; set; }

        public long DownloadLimit { get; set; }

        public long UploadLimit { get; set; }

        public bool SequentialDownload { get; set; }

        public List<string> SelectedFiles { get; set; } = new();
    }

    /// <summary>
    /// Fields line up with RestoreAllTorrentState's parameters; TotalBytes is null when the length
    /// was unknown, and Status is passed as savedStatus, where only "Complete" is treated
    /// specially.
    /// </summary>
    public class SavedManagedHttpDownload
    {
        public string Url { get; set; } = string.Empty;

        public string? Referrer { get; set; }

        public string? PageUrl { get; set; }

        public string DestinationPath { get; set; } = string.Empty;

        public long DownloadedBytes { get; set; }

        public long? TotalBytes { get; set; }

        public string Status { get; set; } = string.Empty;

        public string? Error { get; set; }
    }

    public class AppSettings
    {
        /// <summary>
        /// Defaults to the Downloads folder under the user profile.
        /// </summary>
        public string DefaultDownloadFolder { get; set; } =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads");

        public int MaxActiveDownloads { get; set; }

        /// <summary>
        /// Hide the "new version" prompt until this time.
        /// </summary>
        public DateTime? UpdatePromptSnoozedUntil { get; set; }
    }
}
