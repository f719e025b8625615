/*
 * Holds the display state of one direct HTTP or browser-driven download row and raises
 * PropertyChanged so a bound view can refresh. Two sources feed it: UpdateFromBrowserEvent applies
 * whole snapshots from browser download events, while BeginAllTorrentTransfer,
 * UpdateAllTorrentProgress, the pause, resume, fail, processing and complete methods, and
 * RestoreAllTorrentState drive a job the app transfers itself. Every path writes the shared
 * _status string, the byte counters and the speed, then raises either the full NotifyAll set or
 * the narrower NotifyProgressOnly set. RefreshSpeed derives a rate from the byte change since its
 * previous sample, so repeated calls give a rolling speed.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace TorrentClient.Models
{
    public sealed class DirectDownloadItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Matched case-insensitively, so ".MP4" counts; playlist and manifest extensions (.m3u8,
        /// .mpd) sit beside container formats so streaming jobs also get the video badge.
        /// </summary>
        private static readonly HashSet<string> VideoExtensions =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".mp4", ".mkv", ".webm", ".ts", ".m4v", ".mov", ".avi", ".wmv", ".flv", ".m3u8", ".mpd"
            };

        private string _url;
        private string _filePath;
        private string _mimeType;
        private string _error;
        private long _bytesReceived;
        private long _totalBytes;
        private double _bytesPerSecond;
        /// <summary>
        /// Together with _lastSampleTime this is the baseline RefreshSpeed measures against; the
        /// snapshot, restore and browser paths reset both so a jump in bytes is not read as
        /// throughput.
        /// </summary>
        private long _lastSampleBytes;
        private bool _isManagedByAllTorrent;
        /// <summary>
        /// Set true by BeginAllTorrentTransfer or the IsVideoDownload setter, and cleared only
        /// through that setter.
        /// </summary>
        private bool _isVideoOverride;
        /// <summary>
        /// Single source for IsPaused, IsProcessing, IsCompleted and IsDownloading, which compare
        /// it case-insensitively against the exact strings written below; a new status string must
        /// be matched there too.
        /// </summary>
        private string _status = "Downloading";

        private DateTime _lastSampleTime = DateTime.UtcNow;

        public string DestinationPath { get; private set; } = string.Empty;
        public string Referrer { get; private set; }
        public string PageUrl { get; private set; }
        /// <summary>
        /// Keeps the caller's value as given, null when unknown, while _totalBytes holds the same
        /// figure clamped to 0; every display property reads only _totalBytes.
        /// </summary>
        public long? TotalBytes { get; private set; }
        public bool IsPaused => string.Equals(_status, "Paused", StringComparison.OrdinalIgnoreCase);
        public bool IsProcessing => string.Equals(_status, "Processing...", StringComparison.OrdinalIgnoreCase);

        public int Priority { get; set; } = 1;

        public DirectDownloadItem(int downloadId, string url)
        {
            DownloadId = downloadId;
            _url = url;
        }

        public int DownloadId { get; }

        public string Url
        {
            get => _url;
            private set
            {
                // SetField returns true only on a real change, so the badge notifications are not
                // raised for repeated identical values.
                if (SetField(ref _url, value))
                {
                    NotifyBadgeChanged();
                }
            }
        }

        public string FilePath
        {
            get => _filePath;
            private set
            {
                if (SetField(ref _filePath, value))
                {
                    // Name is derived from FilePath, so it must be raised alongside it.
                    OnPropertyChanged(nameof(Name));
                    NotifyBadgeChanged();
                }
            }
        }

        public string MimeType
        {
            get => _mimeType;
            private set
            {
                if (SetField(ref _mimeType, value))
                {
                    NotifyBadgeChanged();
                }
            }
        }

        public string Error
        {
            get => _error;
            private set => SetField(ref _error, value);
        }

        public string Name
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(FilePath))
                {
                    return Path.GetFileName(FilePath);
                }

                if (Uri.TryCreate(Url, UriKind.Absolute, out var uri))
                {
                    var fileName = Path.GetFileName(uri.LocalPath);
                    return string.IsNullOrWhiteSpace(fileName)
                        ? uri.Host
                        : Uri.UnescapeDataString(fileName);
                }

                return "Browser download";
            }
        }

        public bool IsVideoDownload
        {
            get
            {
                // Precedence is override, then MIME type, then file extension, then URL
                // substrings; the first match returns true.
                if (_isVideoOverride)
                    return true;

                if (!string.IsNullOrWhiteSpace(_mimeType))
                {
                    if (_mimeType.StartsWith("video/", StringComparison.OrdinalIgnoreCase) ||
                        _mimeType.Contains("mpegurl", StringComparison.OrdinalIgnoreCase) ||
                        _mimeType.Contains("dash+xml", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                // The first non-null candidate wins even if it is not a video extension, so a
                // destination ending ".part" stops the lookup and the URL's own extension is never
                // consulted; only the substring checks below remain.
                var extension = GetCandidateExtension(DestinationPath) ??
                                GetCandidateExtension(_filePath) ??
                                GetCandidateExtension(Name) ??
                                GetUrlPathExtension(_url);

                if (!string.IsNullOrWhiteSpace(extension) &&
                    VideoExtensions.Contains(extension))
                {
                    return true;
                }

                // Last resort on the raw URL text; a match anywhere, including the query string,
                // marks the row as video.
                if (!string.IsNullOrWhiteSpace(_url))
                {
                    if (_url.Contains(".m3u8", StringComparison.OrdinalIgnoreCase) ||
                        _url.Contains(".mpd", StringComparison.OrdinalIgnoreCase) ||
                        _url.Contains("playlist.php", StringComparison.OrdinalIgnoreCase) ||
                        _url.Contains("fbcdn.net", StringComparison.OrdinalIgnoreCase) ||
                        _url.Contains("cdninstagram.com", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                return false;
            }
            set
            {
                if (_isVideoOverride != value)
                {
                    _isVideoOverride = value;
                    NotifyBadgeChanged();
                }
            }
        }

        /// <summary>
        /// "Unknown" whenever no positive total is known, since 0 stands for an unknown length.
        /// </summary>
        public string Size => _totalBytes > 0 ? FormatBytes(_totalBytes) : "Unknown";

        /// <summary>Bytes received so far from the browser or AllTorrent HTTP engine.</summary>
        public long DownloadedBytes => Math.Max(0L, _bytesReceived);

        public string Downloaded => FormatBytes(DownloadedBytes);

        /// <summary>Remaining bytes when the HTTP server provides Content-Length.</summary>
        public long RemainingBytes =>
            _totalBytes > 0 ? Math.Max(0L, _totalBytes - _bytesReceived) : 0L;

        /// <summary>
        /// A dash instead of a number when the total is unknown, because no remainder can be
        /// derived.
        /// </summary>
        public string Remaining =>
            _totalBytes > 0 ? FormatBytes(RemainingBytes) : "—";

        public double DownloadProgress
        {
            get
            {
                // Without a total there is no fraction, so progress is shown as either 0 or 100.
                if (_totalBytes <= 0)
                {
                    return IsCompleted || IsProcessing ? 100 : 0;
                }

                // 512 of 2048 bytes gives 25; the clamp keeps a counter that overshoots the total
                // at 100.
                return Math.Clamp((double)_bytesReceived / _totalBytes * 100.0, 0, 100);
            }
        }

        /// <summary>
        /// Processing always shows a full bar; with a known total a percentage such as "25.00%";
        /// with an unknown total the received bytes such as "1.50 MB"; with nothing received the
        /// waiting text.
        /// </summary>
        public string ProgressText =>
            IsProcessing
                ? "100.00%"
                : _totalBytes > 0
                    ? $"{DownloadProgress:0.00}%"
                    : _bytesReceived > 0
                        ? FormatBytes(_bytesReceived)
                        : "Waiting for data";

        /// <summary>
        /// Speed is shown only while downloading; the cast drops the fractional bytes per second.
        /// </summary>
        public string DownloadSpeed => IsDownloading ? FormatBytes((long)_bytesPerSecond) + "/s" : "—";

        /// <summary>P2P upload is not applicable to direct HTTP downloads.</summary>
        public string UploadSpeed => "—";

        /// <summary>
        /// A non-blank Error takes precedence over _status in the displayed text, e.g.
        /// "Interrupted: timeout".
        /// </summary>
        public string Status =>
            string.IsNullOrWhiteSpace(Error)
                ? _status
                : "Interrupted: " + Error;

        public bool IsTorrent => false;
        /// <summary>
        /// All badge properties derive from IsVideoDownload, which is why NotifyBadgeChanged raises
        /// them as one group.
        /// </summary>
        public string TypeBadgeText => IsVideoDownload ? "VIDEO" : "HTTP";
        public string TypeIconGlyph => IsVideoDownload ? "\uE714" : "\uE896";
        public string TypeBadgeColor => IsVideoDownload ? "#7C3AED" : "#0284C7";
        public string TypeTooltip => IsVideoDownload ? "Video Stream / Media Download" : "Browser / Direct HTTP Download";
        public bool IsManagedByAllTorrent => _isManagedByAllTorrent;
        public bool IsCompleted => string.Equals(_status, "Complete", StringComparison.OrdinalIgnoreCase);
        public bool IsDownloading => string.Equals(_status, "Downloading", StringComparison.OrdinalIgnoreCase);

        public void UpdateFromBrowserEvent(
            string eventName,
            string url,
            string filename,
            string finalUrl,
            string mimeType,
            string state,
            string error,
            long bytesReceived,
            long totalBytes)
        {
            // finalUrl is preferred whenever present, so the row shows the address the download
            // actually ended at.
            Url = !string.IsNullOrWhiteSpace(finalUrl) ? finalUrl : url;

            // Blank filename or MIME values keep the previous ones, so an event lacking them does
            // not erase them; Error, by contrast, is overwritten every time.
            if (!string.IsNullOrWhiteSpace(filename))
            {
                FilePath = filename;
            }

            if (!string.IsNullOrWhiteSpace(mimeType))
            {
                MimeType = mimeType;
            }

            Error = error;
            // Negative counts from the event are clamped to 0, which also means "unknown" for the
            // total.
            _bytesReceived = Math.Max(0, bytesReceived);
            _totalBytes = Math.Max(0, totalBytes);

            // eventName must not be null because it is trimmed directly; state may be null and is
            // then treated as empty.
            var normalizedEvent = eventName.Trim().ToLowerInvariant();
            var normalizedState = (state ?? string.Empty).Trim().ToLowerInvariant();

            // The event name is checked before the state, both lowercased; ("updated", "complete")
            // and ("complete", "in_progress") both give Complete, and every unmatched pair becomes
            // Downloading.
            _status = (normalizedEvent, normalizedState) switch
            {
                ("complete", _) => "Complete",
                ("interrupted", _) => "Interrupted",
                (_, "complete") => "Complete",
                (_, "interrupted") => "Interrupted",
                _ => "Downloading"
            };

            // A finished download shows no speed and never more bytes than its total.
            if (_status == "Complete")
            {
                _bytesPerSecond = 0;
                if (_totalBytes > 0)
                {
                    _bytesReceived = Math.Min(_bytesReceived, _totalBytes);
                }
            }
            else if (_status == "Interrupted")
            {
                _bytesPerSecond = 0;
            }

            // Resetting the baseline here makes RefreshSpeed measure only bytes that arrive after
            // this snapshot.
            _lastSampleBytes = _bytesReceived;
            _lastSampleTime = DateTime.UtcNow;
            NotifyAll();
        }

        public void BeginAllTorrentTransfer(
            string destinationPath,
            long? totalBytes,
            bool isVideo = false,
            string referrer = null,
            string pageUrl = null)
        {
            // Starts a fresh managed transfer: progress goes back to zero and FilePath takes the
            // destination so Name shows it; referrer and page URL are replaced only when
            // non-blank.
            DestinationPath = destinationPath;
            TotalBytes = totalBytes;
            if (!string.IsNullOrWhiteSpace(referrer))
            {
                Referrer = referrer;
            }
            if (!string.IsNullOrWhiteSpace(pageUrl))
            {
                PageUrl = pageUrl;
            }
            _isManagedByAllTorrent = true;
            // Passing false never clears a video override set earlier.
            if (isVideo)
            {
                _isVideoOverride = true;
            }
            FilePath = destinationPath;
            // A null or negative total becomes 0, the unknown marker used by all display
            // properties.
            _totalBytes = Math.Max(0, totalBytes ?? 0);
            _bytesReceived = 0;
            Error = null;
            _status = "Downloading";
            NotifyAll();
        }

        /// <summary>
        /// Restores an interrupted/active AllTorrent HTTP/video job after the app restarts.
        /// </summary>
        public void RestoreAllTorrentState(
            string url,
            string destinationPath,
            long downloadedBytes,
            long? totalBytes,
            string savedStatus,
            string error = null,
            string referrer = null,
            string pageUrl = null)
        {
            // Restored rows are always treated as managed jobs; blank arguments keep the existing
            // Url, Referrer and PageUrl.
            _isManagedByAllTorrent = true;
            if (!string.IsNullOrWhiteSpace(url))
            {
                Url = url;
            }
            if (!string.IsNullOrWhiteSpace(referrer))
            {
                Referrer = referrer;
            }
            if (!string.IsNullOrWhiteSpace(pageUrl))
            {
                PageUrl = pageUrl;
            }
            // FilePath keeps its old value when destinationPath is blank, while DestinationPath is
            // assigned whatever was passed.
            if (!string.IsNullOrWhiteSpace(destinationPath))
            {
                FilePath = destinationPath;
            }
            DestinationPath = destinationPath;
            TotalBytes = totalBytes;
            _totalBytes = Math.Max(0, totalBytes ?? 0);
            _bytesReceived = Math.Max(0, downloadedBytes);
            if (_totalBytes > 0)
            {
                // A saved byte count above the known total is capped, e.g. 1,200 saved with total
                // 1,000 restores as 1,000.
                _bytesReceived = Math.Min(_bytesReceived, _totalBytes);
            }

            // Only "Complete" is special; any other saved status such as "Downloading" or "Paused"
            // restores as Interrupted, so nothing resumes on its own from here.
            if (string.Equals(savedStatus, "Complete", StringComparison.OrdinalIgnoreCase))
            {
                _status = "Complete";
                if (_totalBytes > 0)
                {
                    // With a known total a completed job always shows full progress.
                    _bytesReceived = _totalBytes;
                }
                Error = null;
            }
            else
            {
                _status = "Interrupted";
                Error = error;
            }

            // A restored row starts with no speed and a fresh sample baseline.
            _bytesPerSecond = 0;
            _lastSampleBytes = _bytesReceived;
            _lastSampleTime = DateTime.UtcNow;
            NotifyAll();
        }

        public void UpdateAllTorrentProgress(long bytesReceived, long? totalBytes, double bytesPerSecond)
        {
            // Late progress reports after Complete or Processing are ignored, so they cannot move
            // the row back to Downloading.
            if (IsCompleted || IsProcessing)
            {
                return;
            }

            _bytesReceived = Math.Max(0, bytesReceived);
            // A null total keeps the previous total instead of resetting it to unknown.
            if (totalBytes.HasValue)
            {
                _totalBytes = Math.Max(0, totalBytes.Value);
            }

            // While paused the byte count still updates but speed stays 0 and the status stays
            // Paused; otherwise any report sets Downloading, including from Interrupted.
            if (IsPaused)
            {
                _bytesPerSecond = 0;
            }
            else
            {
                _bytesPerSecond = Math.Max(0, bytesPerSecond);
                _status = "Downloading";
            }

            // Each progress report clears a previous error, so the Status text returns to the
            // plain status.
            Error = null;
            // Raises only the byte, speed and status text properties rather than the full set.
            NotifyProgressOnly();
        }

        /// <summary>
        /// Cheap UI refresh for progress updates.
        /// Status/mime/video changes still use NotifyAll/NotifyBadgeChanged.
        /// </summary>
        private void NotifyProgressOnly()
        {
            OnPropertyChanged(nameof(Size));
            OnPropertyChanged(nameof(DownloadedBytes));
            OnPropertyChanged(nameof(Downloaded));
            OnPropertyChanged(nameof(RemainingBytes));
            OnPropertyChanged(nameof(Remaining));
            OnPropertyChanged(nameof(DownloadProgress));
            OnPropertyChanged(nameof(ProgressText));
            OnPropertyChanged(nameof(DownloadSpeed));
            OnPropertyChanged(nameof(Status));
        }

        /// <summary>
        /// Final processing stage after byte transfer is complete.
        /// Call before CompleteAllTorrentTransfer so the row can show Processing...
        /// without changing destination identity or removing the task.
        /// </summary>
        public void SetProcessingState()
        {
            _status = "Processing...";
            _bytesPerSecond = 0;
            // Bytes and total are made equal so the row reads complete; with an unknown total, 5
            // MB received becomes the total so Size shows "5.00 MB"; with both 0, DownloadProgress
            // still reports 100 through the IsProcessing branch.
            if (_totalBytes > 0)
            {
                _bytesReceived = _totalBytes;
            }
            else if (_bytesReceived > 0)
            {
                _totalBytes = _bytesReceived;
            }
            Error = null;
            NotifyAll();
        }

        public void CompleteAllTorrentTransfer()
        {
            // Same normalization as SetProcessingState, ending in the Complete status instead.
            _status = "Complete";
            _bytesPerSecond = 0;
            if (_totalBytes > 0)
            {
                _bytesReceived = _totalBytes;
            }
            else if (_bytesReceived > 0)
            {
                _totalBytes = _bytesReceived;
            }
            Error = null;
            NotifyAll();
        }

        public void PauseAllTorrentTransfer()
        {
            // Byte counts are kept so the row still shows how far it got.
            _status = "Paused";
            _bytesPerSecond = 0;
            Error = null;
            NotifyAll();
        }

        public void ResumeAllTorrentTransfer()
        {
            // Speed stays 0 until the next progress report or RefreshSpeed sample supplies a rate.
            _status = "Downloading";
            _bytesPerSecond = 0;
            Error = null;
            NotifyAll();
        }

        public void FailAllTorrentTransfer(string message)
        {
            // Bytes are kept and the message is stored, so Status reads "Interrupted: " followed
            // by it.
            _status = "Interrupted";
            _bytesPerSecond = 0;
            Error = message;
            NotifyAll();
        }

        public void RefreshSpeed()
        {
            // Outside Downloading the speed is forced to 0, and the event is raised only if it was
            // not already 0.
            if (!IsDownloading)
            {
                if (_bytesPerSecond != 0)
                {
                    _bytesPerSecond = 0;
                    OnPropertyChanged(nameof(DownloadSpeed));
                }
                return;
            }

            var now = DateTime.UtcNow;
            var elapsedSeconds = (now - _lastSampleTime).TotalSeconds;

            // Samples are taken only after at least 0.5 s; 1,048,576 bytes over 0.5 s gives
            // 2,097,152 B/s, shown as "2.00 MB/s". This replaces any rate given to
            // UpdateAllTorrentProgress until the next sample.
            if (elapsedSeconds >= 0.5)
            {
                // A counter that went down yields 0 instead of a negative speed.
                long delta = Math.Max(0, _bytesReceived - _lastSampleBytes);
                _bytesPerSecond = delta / elapsedSeconds;

                _lastSampleBytes = _bytesReceived;
                _lastSampleTime = now;

                OnPropertyChanged(nameof(DownloadSpeed));
            }
        }

        private void NotifyBadgeChanged()
        {
            OnPropertyChanged(nameof(IsVideoDownload));
            OnPropertyChanged(nameof(TypeBadgeText));
            OnPropertyChanged(nameof(TypeIconGlyph));
            OnPropertyChanged(nameof(TypeBadgeColor));
            OnPropertyChanged(nameof(TypeTooltip));
        }

        private void NotifyAll()
        {
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(Size));
            OnPropertyChanged(nameof(DownloadedBytes));
            OnPropertyChanged(nameof(Downloaded));
            OnPropertyChanged(nameof(RemainingBytes));
            OnPropertyChanged(nameof(Remaining));
            OnPropertyChanged(nameof(DownloadProgress));
            OnPropertyChanged(nameof(ProgressText));
            OnPropertyChanged(nameof(DownloadSpeed));
            OnPropertyChanged(nameof(UploadSpeed));
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(IsCompleted));
            OnPropertyChanged(nameof(IsDownloading));
            OnPropertyChanged(nameof(IsProcessing));
            NotifyBadgeChanged();
        }

        /// <summary>
        /// Query and fragment are cut off first, so "clip.mp4?x=1" gives ".mp4"; a blank extension
        /// or any exception from Path.GetExtension returns null.
        /// </summary>
        private static string GetCandidateExtension(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            try
            {
                string cleanPath = path.Split('?', '#')[0];
                var extension = Path.GetExtension(cleanPath);
                return string.IsNullOrWhiteSpace(extension) ? null : extension;
            }
            catch
            {
                return null;
            }
        }

        private static string GetUrlPathExtension(string url)
        {
            if (string.IsNullOrWhiteSpace(url) ||
                !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return null;
            }

            return GetCandidateExtension(uri.AbsolutePath);
        }

        /// <summary>
        /// Steps by 1024 with two decimals, e.g. 1536 gives "1.50 KB"; long arithmetic keeps the GB
        /// bound from overflowing, and GB is the largest unit.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024)
            {
                return $"{bytes} B";
            }

            if (bytes < 1024 * 1024)
            {
                return $"{bytes / 1024.0:0.00} KB";
            }

            if (bytes < 1024L * 1024L * 1024L)
            {
                return $"{bytes / 1024.0 / 1024.0:0.00} MB";
            }

            return $"{bytes / 1024.0 / 1024.0 / 1024.0:0.00} GB";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling setter's property name; the return value tells the
        /// setter whether to raise dependent properties.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
