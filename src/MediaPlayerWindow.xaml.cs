/*
 * Plays a local audio or video file in a WPF window through its MediaElement, and steps through
 * every file of the same kind (audio or video, by extension) found under that file's folder and
 * its subfolders. Each load goes through LoadAndPlayMediaFileAsync: it releases the previous
 * track, rejects missing or still-empty files, rewrites .wav files into plain 16-bit PCM in a temp
 * folder, then starts the media element. When the element reports a failure,
 * VideoPlayer_MediaFailed tries SoundPlayer for WAV, then one ffmpeg conversion per track, before
 * showing the error overlay. A position timer drives the timeline for both engines, and the
 * counter _loadVersion lets an awaited load notice that a newer load or the window's close has
 * taken over.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace TorrentClient
{
    public partial class MediaPlayerWindow : Window
    {
        // Supported media file extensions
        private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp3", ".wav", ".flac", ".m4a", ".aac", ".ogg", ".wma", ".aif", ".aiff"
        };
        /// <summary>
        /// Both sets compare case-insensitively, so ".MP4" matches. A file whose extension is in
        /// neither set is badged as video, but its own folder playlist leaves it out, so
        /// _playlistIndex stays -1 and stepping is disabled.
        /// </summary>
        private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4", ".mkv", ".webm", ".ts", ".m4v", ".mov", ".avi", ".wmv"
        };
        /// <summary>
        /// Cycled by SpeedButton_Click starting from index 2 (1.0), so the first click gives 1.25,
        /// and after 2.0 the next click wraps to 0.5.
        /// </summary>
        private static readonly double[] SpeedPresets = { 0.5, 0.75, 1.0, 1.25, 1.5, 2.0 };

        private int _currentSpeedIndex = 2;
        private string _currentMediaPath = string.Empty;
        /// <summary>
        /// Set only by the WAV prepass or the ffmpeg path; CleanupTempPlaybackFile deletes the file
        /// and nulls the field before each new load and on close.
        /// </summary>
        private string? _activeTempPlaybackPath;        // Normalized / transcoded temp playback file
        /// <summary>
        /// Limits the ffmpeg conversion in VideoPlayer_MediaFailed to one attempt per loaded track.
        /// If the converted file also fails, it goes straight to the error overlay, after a
        /// SoundPlayer attempt when it is a WAV.
        /// </summary>
        private bool _attemptedFallbackForCurrentTrack;
        private int _loadVersion;                       // Raised by each load and on close; an older load sees it stale

        // Folder playlist state management
        private List<string> _folderPlaylist = new List<string>();
        /// <summary>
        /// -1 means the current file is not in _folderPlaylist; every stepping path checks this
        /// before indexing.
        /// </summary>
        private int _playlistIndex = -1;

        // Native SoundPlayer WAV fallback engine
        private SoundPlayer? _nativeWavPlayer;
        /// <summary>
        /// True while SoundPlayer, not the media element, is the active engine; the timer, seeking,
        /// pause and stop all branch on it.
        /// </summary>
        private bool _usingNativeWavFallback;
        /// <summary>
        /// Length used to end SoundPlayer playback and size the timeline, because SoundPlayer
        /// reports no position or duration. It comes from the WAV prepass or from the converted
        /// file's size, and is zero when neither applies.
        /// </summary>
        private TimeSpan _nativeWavDuration = TimeSpan.Zero;
        /// <summary>
        /// Gives the elapsed time under SoundPlayer: restarted on play and resume, stopped on
        /// pause, reset on stop.
        /// </summary>
        private readonly Stopwatch _nativeWavStopwatch = new Stopwatch();

        /// <summary>
        /// Ticks every 150 ms on the UI thread. It copies the playback position to the timeline
        /// and, under SoundPlayer, detects the end of the track.
        /// </summary>
        private readonly DispatcherTimer _positionTimer;
        private bool _isPlaying;
        /// <summary>
        /// True while the left button is held on the timeline, so the timer does not overwrite the
        /// value the user is dragging.
        /// </summary>
        private bool _isDraggingSlider;
        private bool _isMuted;
        /// <summary>
        /// Volume restored when unmuting finds the slider at zero; 0.85 is used if muting happened
        /// at zero volume.
        /// </summary>
        private double _lastVolume = 0.85;
        /// <summary>
        /// Time of the last single click on the video area. MinValue means the next click can never
        /// count as a double click.
        /// </summary>
        private DateTime _lastStageClick = DateTime.MinValue;

        // --- INITIALIZATION & FILE LOADING ---

        public MediaPlayerWindow(string filePath, string? displayTitle = null)
        {
            // Named controls must exist before BuildFolderPlaylist and UpdateHeaderForCurrentTrack
            // write to the playlist buttons and header texts.
            InitializeComponent();
            _currentMediaPath = filePath ?? string.Empty;
            BuildFolderPlaylist(_currentMediaPath);

            // Created but not started; StartMediaElementPlayback and the SoundPlayer fallback
            // start it.
            _positionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _positionTimer.Tick += PositionTimer_Tick;

            UpdateHeaderForCurrentTrack(displayTitle);

            // Playback begins only once the window has loaded. Closed stops both engines and
            // deletes any temp playback file.
            Loaded += MediaPlayerWindow_Loaded;
            Closed += MediaPlayerWindow_Closed;
        }

        /// <summary>
        /// Collects every file under the current file's folder, recursively and sorted
        /// case-insensitively by full path, whose extension matches the current file's kind, then
        /// finds the current file in that list. A missing folder returns early. An exception while
        /// enumerating, such as an unreadable subfolder, leaves the list empty and the index at -1.
        /// In both cases the constructor's header update still sets the buttons.
        /// </summary>
        private void BuildFolderPlaylist(string currentFile)
        {
            try
            {
                string? dir = Path.GetDirectoryName(currentFile);
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return;

                // The kind is fixed by the first file: an audio file gives an audio-only list,
                // anything else gives a video-only list.
                bool isCurrentAudio = AudioExtensions.Contains(Path.GetExtension(currentFile));

                _folderPlaylist = Directory.EnumerateFiles(dir, "*.*", SearchOption.AllDirectories)
                    .Where(f =>
                    {
                        string ext = Path.GetExtension(f);
                        return isCurrentAudio ? AudioExtensions.Contains(ext) : VideoExtensions.Contains(ext);
                    })
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Case-insensitive match against the path exactly as given; a path written
                // differently from how enumeration returns it yields -1 and disables stepping.
                _playlistIndex = _folderPlaylist.FindIndex(f => string.Equals(f, currentFile, StringComparison.OrdinalIgnoreCase));
                UpdatePlaylistButtonsState();
            }
            catch { /* Safe playlist scan fallback if directory is locked */ }
        }

        private void UpdatePlaylistButtonsState()
        {
            // Stepping needs at least two entries with the current file among them; for example,
            // index 0 of 5 shows "1 / 5".
            bool hasPlaylist = _folderPlaylist.Count > 1 && _playlistIndex >= 0;
            PrevTrackButton.IsEnabled = hasPlaylist;
            NextTrackButton.IsEnabled = hasPlaylist;

            if (hasPlaylist)
            {
                PlaylistCounterBadge.Visibility = Visibility.Visible;
                PlaylistCounterText.Text = $"{_playlistIndex + 1} / {_folderPlaylist.Count}";
            }
            else
            {
                PlaylistCounterBadge.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows the override title when one is given, else the file name, in the window title and
        /// both title texts. It picks the badge and audio overlay from the extension: audio
        /// extensions get "AUDIO", other extensions their upper-case name (e.g. "movie.mkv" gives
        /// "MKV"), and no extension gets "VIDEO". VideoPlayer_MediaOpened may change both once the
        /// media reports its size.
        /// </summary>
        private void UpdateHeaderForCurrentTrack(string? overrideTitle = null)
        {
            string trackFileName = !string.IsNullOrWhiteSpace(overrideTitle) ? overrideTitle : Path.GetFileName(_currentMediaPath);
            Title = $"{trackFileName} — AllTorrent Player";
            TitleTextBlock.Text = trackFileName;
            AudioTrackTitleText.Text = trackFileName;

            string ext = Path.GetExtension(_currentMediaPath);
            if (!string.IsNullOrWhiteSpace(ext) && AudioExtensions.Contains(ext))
            {
                MediaBadgeText.Text = "AUDIO";
                AudioOverlayPanel.Visibility = Visibility.Visible;
            }
            else
            {
                MediaBadgeText.Text = string.IsNullOrWhiteSpace(ext) ? "VIDEO" : ext.TrimStart('.').ToUpperInvariant();
                AudioOverlayPanel.Visibility = Visibility.Collapsed;
            }

            UpdatePlaylistButtonsState();
        }

        /// <summary>
        /// async void because it is an event handler; LoadAndPlayMediaFileAsync reports its own
        /// exceptions through the error overlay.
        /// </summary>
        private async void MediaPlayerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadAndPlayMediaFileAsync(_currentMediaPath);
        }

        /// <summary>
        /// Loads one track. It claims a new load version, tears down the previous track, checks
        /// that the file exists and does not start with zeros, and prepares a normalized WAV copy
        /// off the UI thread when the path ends in .wav. It then hands the chosen source to the
        /// media element. If normalization is rejected or fails, the original file plays. Errors
        /// before playback show in the overlay; decoding failures arrive later through
        /// VideoPlayer_MediaFailed.
        /// </summary>
        private async Task LoadAndPlayMediaFileAsync(string filePath, string? customTitle = null)
        {
            try
            {
                // Any running SoundPlayer, the media element's hold on the previous temp file, and
                // that file are released before the new track's state is set, so nothing from the
                // old track keeps playing or stays on disk.
                int loadVersion = ++_loadVersion;
                StopNativeWavFallback();
                VideoPlayer.Stop();
                VideoPlayer.Close();
                CleanupTempPlaybackFile();

                // Set before the header update and the existence check, so the error overlay and
                // any later MediaFailed fallback refer to this track.
                _currentMediaPath = filePath;
                // Allows one ffmpeg attempt again for the new track.
                _attemptedFallbackForCurrentTrack = false;
                // Zero means a later SoundPlayer fallback has no known end: the timer skips its
                // end check, and the timeline maximum becomes 0.2 seconds.
                _nativeWavDuration = TimeSpan.Zero;

                UpdateHeaderForCurrentTrack(customTitle);
                ErrorOverlayBorder.Visibility = Visibility.Collapsed;

                if (!File.Exists(_currentMediaPath))
                {
                    ShowCodecOrFileError("File not found on disk:\n" + _currentMediaPath);
                    return;
                }

                // Check sparse piece status so we don't crash on sparse zero-pages
                if (IsFileSparseOrZeroHeader(_currentMediaPath, out long fileLength))
                {
                    // fileLength is 0 only for an empty file. A file of 1 to 15 bytes, or one
                    // whose first bytes are all zero, gets the not-yet-downloaded message.
                    ShowCodecOrFileError(fileLength == 0
                        ? "This file is 0 bytes (not downloaded yet). Start the torrent to download this track."
                        : "The initial pieces of this file have not been downloaded yet.\n" +
                          "Wait a few seconds for Sequential Streaming to buffer this track, or click ⏭ Next to play another downloaded sample.");
                    return;
                }

                // Defaults to the original file and is replaced only when the WAV prepass produced
                // a temp file that still exists.
                string playbackSourcePath = _currentMediaPath;

                // WAV normalization prepass
                if (_currentMediaPath.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                {
                    PlayerStatusText.Text = "Preparing studio WAV...";
                    // The whole-file read and conversion run on a thread-pool thread. The await
                    // resumes on the UI thread, so the version check reads _loadVersion on the
                    // same thread that changes it.
                    var normalized = await Task.Run(() => TryNormalizeStudioWavToTempFile(_currentMediaPath));
                    // A newer load, or closing the window, has taken over meanwhile: this track's
                    // temp file is dropped and nothing is played.
                    if (loadVersion != _loadVersion)
                    {
                        try { if (normalized.Path != null) File.Delete(normalized.Path); } catch { }
                        return;
                    }
                    // A returned path that has vanished by now is ignored, and the original file
                    // plays.
                    if (!string.IsNullOrWhiteSpace(normalized.Path) && File.Exists(normalized.Path))
                    {
                        // Ownership passes to _activeTempPlaybackPath, so the next load or the
                        // window's close deletes the file.
                        _activeTempPlaybackPath = normalized.Path;
                        playbackSourcePath = normalized.Path;
                        _nativeWavDuration = normalized.Duration;
                    }
                }

                // From here on, open or decode failures arrive asynchronously in
                // VideoPlayer_MediaFailed, not in this catch.
                StartMediaElementPlayback(playbackSourcePath);
            }
            catch (Exception ex)
            {
                ShowCodecOrFileError(ex.Message);
            }
        }

        /// <summary>
        /// Points the media element at a file and starts it, switching the engine flag back from
        /// SoundPlayer. It applies the volume slider to each new source and leaves total time and
        /// timeline maximum to VideoPlayer_MediaOpened. It clears the flag but does not stop or
        /// release _nativeWavPlayer.
        /// </summary>
        private void StartMediaElementPlayback(string sourceFilePath)
        {
            _usingNativeWavFallback = false;
            VideoPlayer.Stop();
            VideoPlayer.Close();
            VideoPlayer.Volume = VolumeSlider.Value;
            // A relative path makes this Uri constructor throw.
            VideoPlayer.Source = new Uri(sourceFilePath, UriKind.Absolute);
            VideoPlayer.Play();

            _isPlaying = true;
            PlayPauseButton.Content = "⏸";
            PlayerStatusText.Text = "Playing";
            TimelineSlider.Value = 0;
            CurrentTimeText.Text = "00:00";
            _positionTimer.Start();
        }

        /// <summary>
        /// Switches to System.Media.SoundPlayer for a WAV the media element could not play. It
        /// stops and detaches the media element, loads and starts the file, and takes its timing
        /// from the stopwatch and _nativeWavDuration, because SoundPlayer exposes no position. It
        /// returns false on any exception, so the caller can move on to ffmpeg or the error
        /// overlay.
        /// </summary>
        private bool TryStartNativeWavPlayerFallback(string wavFilePath)
        {
            try
            {
                StopNativeWavFallback();
                VideoPlayer.Stop();
                VideoPlayer.Close();
                VideoPlayer.Source = null;

                _nativeWavPlayer = new SoundPlayer(wavFilePath);
                // Load reads the file synchronously before Play, so read errors come up inside
                // this try.
                _nativeWavPlayer.Load();
                _nativeWavPlayer.Play();

                _usingNativeWavFallback = true;
                _isPlaying = true;
                _nativeWavStopwatch.Restart();

                ErrorOverlayBorder.Visibility = Visibility.Collapsed;
                AudioOverlayPanel.Visibility = Visibility.Visible;
                MediaBadgeText.Text = "WAV • PCM";
                PlayPauseButton.Content = "⏸";
                PlayerStatusText.Text = "Studio WAV Direct Output";

                // With a zero duration the maximum is 0.2, so the slider still has a non-empty
                // range; 90.5 s of audio gives a maximum of 90.5.
                TimelineSlider.Maximum = Math.Max(0.2, _nativeWavDuration.TotalSeconds);
                TotalTimeText.Text = FormatTime(_nativeWavDuration);
                _positionTimer.Start();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Can be called repeatedly: it clears the flag and the stopwatch even when no player
        /// exists, and it swallows Stop or Dispose errors so a load or close can continue.
        /// </summary>
        private void StopNativeWavFallback()
        {
            _usingNativeWavFallback = false;
            _nativeWavStopwatch.Reset();
            if (_nativeWavPlayer != null)
            {
                try { _nativeWavPlayer.Stop(); _nativeWavPlayer.Dispose(); }
                catch { }
                _nativeWavPlayer = null;
            }
        }

        // --- SMART DEFENSIVE STREAM PROBING ---

        private static bool IsFileSparseOrZeroHeader(string path, out long length)
        {
            // Treats a file as not yet downloaded when it is shorter than 16 bytes or when every
            // byte read from its start (up to 64) is zero. length carries the file size for the
            // caller's message and stays 0 if opening fails. Any exception returns false, so
            // playback is attempted and fails through the normal path.
            length = 0;
            try
            {
                // ReadWrite and Delete sharing let this open succeed while another handle is still
                // writing or deleting the file.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    length = fs.Length;
                    if (length < 16) return true;

                    Span<byte> checkHeader = stackalloc byte[64];
                    // A single Read may return fewer than 64 bytes; only the bytes actually read
                    // are checked.
                    int readBytes = fs.Read(checkHeader);
                    for (int i = 0; i < readBytes; i++)
                    {
                        if (checkHeader[i] != 0)
                        {
                            // At least one non-zero byte found. Let standard classification proceed.
                            return false;
                        }
                    }
                    // Header is all zeros: the first piece has not been written yet.
                    return true;
                }
            }
            catch { return false; }
        }

        // --- ZERO-DEPENDENCY .NET NATIVE WAV NORMALIZER ---

        private static (string? Path, TimeSpan Duration) TryNormalizeStudioWavToTempFile(string inputWavPath)
        {
            // Rewrites an integer or float PCM WAV into a new temp file of 16-bit PCM, with one or
            // two channels and a rate of at most 48000 Hz, and returns its path and length.
            // Multichannel input keeps only its first two channels. A rejected input or any
            // exception gives (null, Zero), which the caller takes to mean "play the original".
            try
            {
                byte[] inputBytes;
                using (var inFs = new FileStream(inputWavPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Files under 44 bytes cannot hold the RIFF, fmt and data headers; the 350 MiB
                    // cap bounds the whole-file buffer read below.
                    if (inFs.Length < 44 || inFs.Length > 350 * 1024 * 1024) return (null, TimeSpan.Zero);
                    inputBytes = new byte[inFs.Length];
                    // Reads until the buffer is full or the stream ends; a file that shrank
                    // meanwhile leaves trailing zeros in the buffer.
                    int read = 0;
                    while (read < inputBytes.Length)
                    {
                        int r = inFs.Read(inputBytes, read, inputBytes.Length - read);
                        if (r <= 0) break;
                        read += r;
                    }
                }

                // Both offsets point just past each chunk's 8-byte header, at its payload; the
                // chunk size sits in the four bytes before.
                int fmtChunkOffset = FindChunkDataOffset(inputBytes, "fmt ");
                int dataChunkOffset = FindChunkDataOffset(inputBytes, "data");

                // The fmt payload must hold the 16 bytes read below: format, channels, rate, byte
                // rate, block align and bits.
                if (fmtChunkOffset < 0 || dataChunkOffset < 0 || (fmtChunkOffset + 16) > inputBytes.Length)
                {
                    return (null, TimeSpan.Zero);
                }

                ReadOnlySpan<byte> fileSpan = inputBytes.AsSpan();
                int fmtChunkSize = BinaryPrimitives.ReadInt32LittleEndian(fileSpan.Slice(fmtChunkOffset - 4, 4));
                int dataChunkSize = BinaryPrimitives.ReadInt32LittleEndian(fileSpan.Slice(dataChunkOffset - 4, 4));

                // A declared data size larger than the bytes present, as in a truncated file, is
                // cut to what remains. For example, a declared 1,000,000 bytes with 600,000 after
                // the header becomes 600,000. A negative size becomes 0 and is rejected below.
                dataChunkSize = Math.Clamp(dataChunkSize, 0, inputBytes.Length - dataChunkOffset);

                ushort audioFormatTag = BinaryPrimitives.ReadUInt16LittleEndian(fileSpan.Slice(fmtChunkOffset + 0, 2));
                ushort declaredInChannels = BinaryPrimitives.ReadUInt16LittleEndian(fileSpan.Slice(fmtChunkOffset + 2, 2));
                int inSampleRate = BinaryPrimitives.ReadInt32LittleEndian(fileSpan.Slice(fmtChunkOffset + 4, 4));
                ushort bitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(fileSpan.Slice(fmtChunkOffset + 14, 2));

                // WAVE_FORMAT_EXTENSIBLE (0xFFFE) stores the real format in the first two bytes of
                // its SubFormat GUID, at offset 24 of the fmt payload; 1 there means integer PCM
                // and 3 means float.
                if (audioFormatTag == 0xFFFE && fmtChunkSize >= 40 && (fmtChunkOffset + 26) <= inputBytes.Length)
                {
                    audioFormatTag = BinaryPrimitives.ReadUInt16LittleEndian(fileSpan.Slice(fmtChunkOffset + 24, 2));
                }

                // Only PCM (1) and IEEE float (3) pass, with 1 to 16 channels and rates from 4000
                // to 384000 Hz.
                if ((audioFormatTag != 1 && audioFormatTag != 3) ||
                    declaredInChannels == 0 || declaredInChannels > 16 ||
                    inSampleRate < 4000 || inSampleRate > 384000)
                {
                    return (null, TimeSpan.Zero);
                }

                // Bits are rounded down to whole bytes, so 24 bits gives 3. Sizes of 1 to 8 bytes
                // pass here, but DecodeSampleToInt16 returns 0 for sizes it does not convert.
                int bytesPerSample = bitsPerSample / 8;
                if (bytesPerSample is < 1 or > 8)
                {
                    return (null, TimeSpan.Zero);
                }

                // Frame size is channels × bytes per sample: stereo 24-bit gives 6, so a
                // 600,000-byte data chunk holds 100,000 frames and any partial last frame is
                // dropped.
                int blockAlign = declaredInChannels * bytesPerSample;
                int totalInFrames = dataChunkSize / blockAlign;
                if (totalInFrames <= 0)
                {
                    return (null, TimeSpan.Zero);
                }

                // Rates above 48000 drop to 48000 when they are multiples of it (96000, 192000)
                // and to 44100 otherwise (88200, 176400); lower rates are kept. For example, 96000
                // Hz with 100,000 frames gives 100000 × 48000 / 96000 = 50,000 output frames.
                int outSampleRate = inSampleRate > 48000 ? (inSampleRate % 48000 == 0 ? 48000 : 44100) : inSampleRate;
                ushort outChannelCount = declaredInChannels >= 2 ? (ushort)2 : (ushort)1;
                // Multiplied in long because, for example, 100,000,000 frames × 48000 exceeds int
                // range before the division.
                int totalOutFrames = (int)(((long)totalInFrames * outSampleRate) / inSampleRate);

                if (totalOutFrames <= 0)
                {
                    return (null, TimeSpan.Zero);
                }

                int outBytesPerFrame = outChannelCount * 2; // Enforced to 16-bit PCM
                byte[] outputBytes = new byte[totalOutFrames * outBytesPerFrame];
                var outSpan = outputBytes.AsSpan();
                // Limited to whole frames, so every sample slice below stays inside the data
                // chunk.
                ReadOnlySpan<byte> dataSpan = fileSpan.Slice(dataChunkOffset, totalInFrames * blockAlign);

                // Source frames per output frame. It is 2.0 for 96000 to 48000, so output frame 10
                // reads source frame 20. It is about 1.1338 for 50000 to 44100, so output frame 10
                // reads source frame 11.
                double frameRatio = (double)inSampleRate / outSampleRate;

                for (int outFrameIdx = 0; outFrameIdx < totalOutFrames; outFrameIdx++)
                {
                    // Truncation picks the source frame at or before each output frame's time,
                    // with no filtering between frames; the clamp covers rounding at the last
                    // frame.
                    int srcFrameIdx = (int)(outFrameIdx * frameRatio);
                    if (srcFrameIdx >= totalInFrames) srcFrameIdx = totalInFrames - 1;

                    int srcFrameOffset = srcFrameIdx * blockAlign;
                    int outFrameOffset = outFrameIdx * outBytesPerFrame;

                    for (int outCh = 0; outCh < outChannelCount; outCh++)
                    {
                        // Output channel 0 reads source channel 0 and channel 1 reads source
                        // channel 1; further source channels are never read.
                        int srcCh = Math.Min(outCh, declaredInChannels - 1);
                        int srcSampleOffset = srcFrameOffset + (srcCh * bytesPerSample);

                        short pcm16 = DecodeSampleToInt16(dataSpan.Slice(srcSampleOffset, bytesPerSample), audioFormatTag, bitsPerSample);
                        BinaryPrimitives.WriteInt16LittleEndian(outSpan.Slice(outFrameOffset + (outCh * 2), 2), pcm16);
                    }
                }

                // Same cache folder as the ffmpeg path; the GUID in the name keeps repeated or
                // overlapping loads from colliding.
                string tempRoot = Path.Combine(Path.GetTempPath(), "AllTorrent_PlayerCache");
                Directory.CreateDirectory(tempRoot);
                string outPath = Path.Combine(tempRoot, $"preview_{Guid.NewGuid():N}.wav");

                // The header is written by hand in the canonical 44-byte PCM layout: RIFF size is
                // 36 plus the data length, the fmt chunk is 16 bytes, and BinaryWriter writes
                // integers little-endian as RIFF requires. For example, 48000 Hz stereo gives a
                // byte rate of 192000 and a block align of 4.
                using (var outFs = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                using (var bw = new BinaryWriter(outFs, Encoding.ASCII))
                {
                    int outByteRate = outSampleRate * outBytesPerFrame;
                    bw.Write(Encoding.ASCII.GetBytes("RIFF"));
                    bw.Write(36 + outputBytes.Length);
                    bw.Write(Encoding.ASCII.GetBytes("WAVE"));

                    bw.Write(Encoding.ASCII.GetBytes("fmt "));
                    bw.Write(16);
                    bw.Write((ushort)1);                    // Clean absolute PCM = 1
                    bw.Write(outChannelCount);              // Clean 1 or 2 output channels
                    bw.Write(outSampleRate);
                    bw.Write(outByteRate);                  // Standard byte rate
                    bw.Write((ushort)outBytesPerFrame);     // Standard block align
                    bw.Write((ushort)16);                   // Clean 16-bit depth

                    bw.Write(Encoding.ASCII.GetBytes("data"));
                    bw.Write(outputBytes.Length);
                    bw.Write(outputBytes);
                }

                // Computed from the output frame count: 50,000 frames at 48000 Hz gives about 1.04
                // s.
                TimeSpan duration = TimeSpan.FromSeconds(totalOutFrames / (double)outSampleRate);
                return (outPath, duration);
            }
            catch
            {
                return (null, TimeSpan.Zero);
            }
        }

        /// <summary>
        /// Converts one little-endian sample to signed 16-bit. Integer PCM keeps its top 16 bits,
        /// except 8-bit, which is widened. Float is clamped to [-1, 1] and scaled by 32767, with
        /// NaN and infinity turned to 0. Any other format and size returns 0, which is silence.
        /// </summary>
        private static short DecodeSampleToInt16(ReadOnlySpan<byte> sampleBytes, ushort formatTag, ushort bitsPerSample)
        {
            if (formatTag == 1) // Integer PCM
            {
                switch (bitsPerSample)
                {
                    case 8:
                        // Unsigned 8-bit PCM spans 0..255 center 128 -> scale up to 16-bit
                        int centered = sampleBytes[0] - 128;
                        // For example, 200 becomes 72 and then 18432, and 0 becomes -128 and then
                        // -32768.
                        return (short)(centered << 8);
                    case 16:
                        // Already in the target format, so it is returned unchanged.
                        return BinaryPrimitives.ReadInt16LittleEndian(sampleBytes);
                    case 24:
                        // Top 16 bits of signed 24-bit little-endian are the 2nd and 3rd bytes
                        return BinaryPrimitives.ReadInt16LittleEndian(sampleBytes.Slice(1, 2));
                    case 32:
                        // Top 16 bits of signed 32-bit little-endian are the 3rd and 4th bytes
                        return BinaryPrimitives.ReadInt16LittleEndian(sampleBytes.Slice(2, 2));
                    default:
                        return 0;
                }
            }
            else if (formatTag == 3) // IEEE FLOAT
            {
                if (bitsPerSample == 32)
                {
                    float f = BinaryPrimitives.ReadSingleLittleEndian(sampleBytes);
                    if (float.IsNaN(f) || float.IsInfinity(f)) return 0;
                    f = Math.Clamp(f, -1.0f, 1.0f);
                    // 0.5 gives 16383.5, which rounds to even as 16384; -1.0 gives -32767, so
                    // -32768 never comes from float input.
                    return (short)Math.Round(f * 32767.0f);
                }
                else if (bitsPerSample == 64)
                {
                    double d = BinaryPrimitives.ReadDoubleLittleEndian(sampleBytes);
                    if (double.IsNaN(d) || double.IsInfinity(d)) return 0;
                    d = Math.Clamp(d, -1.0, 1.0);
                    return (short)Math.Round(d * 32767.0);
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the payload offset of the first chunk with the given four-character ID, or -1.
        /// It walks the chunk list from offset 12 (after "RIFF", the size and "WAVE"), jumping by
        /// each chunk's size plus a pad byte for odd sizes. If the walk meets a negative, backwards
        /// or out-of-range size, it instead scans byte by byte through at most the first 512 KiB. A
        /// scan match is taken wherever those four bytes occur.
        /// </summary>
        private static int FindChunkDataOffset(byte[] wavBytes, string fourCc)
        {
            byte c0 = (byte)fourCc[0], c1 = (byte)fourCc[1], c2 = (byte)fourCc[2], c3 = (byte)fourCc[3];
            int idx = 12;
            while (idx + 8 <= wavBytes.Length)
            {
                if (wavBytes[idx] == c0 && wavBytes[idx + 1] == c1 && wavBytes[idx + 2] == c2 && wavBytes[idx + 3] == c3)
                {
                    return idx + 8;
                }
                int chunkSize = BinaryPrimitives.ReadInt32LittleEndian(wavBytes.AsSpan(idx + 4, 4));
                if (chunkSize < 0) break;

                // A "LIST" chunk at 36 with size 27 moves the walk to 36 + 8 + 27 + 1 = 72. Long
                // arithmetic keeps a huge size from wrapping to a small index.
                long nextChunkIdx = (long)idx + 8 + chunkSize + (chunkSize & 1);
                if (nextChunkIdx <= idx || nextChunkIdx > wavBytes.Length) break;
                idx = (int)nextChunkIdx;
            }

            // The bound keeps scanIdx + 3 inside the array and caps the scan at 512 KiB.
            int safeScanLimit = Math.Min(wavBytes.Length - 8, 512 * 1024);
            for (int scanIdx = 12; scanIdx < safeScanLimit; scanIdx++)
            {
                if (wavBytes[scanIdx] == c0 && wavBytes[scanIdx + 1] == c1 && wavBytes[scanIdx + 2] == c2 && wavBytes[scanIdx + 3] == c3)
                {
                    return scanIdx + 8;
                }
            }
            return -1;
        }

        // --- FFMPEG DYNAMIC TRANSCODER FALLBACK ENGINE ---

        private static async Task<string?> TryTranscodeWithFfmpegAsync(string inputPath)
        {
            // Converts a file the media element rejected, using an external ffmpeg executable.
            // Audio becomes 44100 Hz stereo 16-bit PCM WAV and anything else becomes H.264/AAC
            // MP4, in the player cache folder; the caller takes ownership of the returned path. It
            // returns null when no executable is found, the process cannot start, the output is
            // missing or too small, or anything throws. In those cases any output file is deleted.
            string? tempOut = null;
            try
            {
                string? ffmpegExe = FindFfmpegExecutable();
                if (string.IsNullOrWhiteSpace(ffmpegExe)) return null;

                string tempRoot = Path.Combine(Path.GetTempPath(), "AllTorrent_PlayerCache");
                Directory.CreateDirectory(tempRoot);

                // The kind is again decided by extension, so any file outside AudioExtensions,
                // including an unknown type, is converted as video.
                bool isAudio = AudioExtensions.Contains(Path.GetExtension(inputPath));
                string outExt = isAudio ? ".wav" : ".mp4";
                tempOut = Path.Combine(tempRoot, $"ffpreview_{Guid.NewGuid():N}{outExt}");

                // Passed through ArgumentList, so each path arrives as one argument and spaces
                // need no quoting. -y overwrites the output, and -vn drops any video stream from
                // audio files.
                string[] args = isAudio
                    ? new[] { "-y", "-i", inputPath, "-vn", "-acodec", "pcm_s16le", "-ar", "44100", "-ac", "2", tempOut }
                    : new[] { "-y", "-i", inputPath, "-c:v", "libx264", "-preset", "ultrafast", "-c:a", "aac", tempOut };

                var psi = new ProcessStartInfo
                {
                    FileName = ffmpegExe,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                foreach (string arg in args) psi.ArgumentList.Add(arg);

                using var proc = Process.Start(psi);
                if (proc == null) return null;

                await proc.WaitForExitAsync();
                // Outputs of 128 bytes or less count as failed, and are deleted below. The exit
                // code is not checked.
                if (File.Exists(tempOut) && new FileInfo(tempOut).Length > 128) return tempOut;
            }
            catch { }
            try { if (tempOut != null) File.Delete(tempOut); } catch { }
            return null;
        }

        /// <summary>
        /// Checks the application folder, its Tools subfolder, then a folder under the user's local
        /// application data, and returns the first candidate that exists, or null.
        /// </summary>
        private static string? FindFfmpegExecutable()
        {
            string baseDir = AppContext.BaseDirectory;
            string[] candidates = { Path.Combine(baseDir, "ffmpeg.exe"), Path.Combine(baseDir, "Tools", "ffmpeg.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AllTorrent", "ffmpeg.exe") };
            foreach (var c in candidates) if (File.Exists(c)) return c;
            return null;
        }

        /// <summary>
        /// The field is null afterwards whether or not the delete succeeds.
        /// </summary>
        private void CleanupTempPlaybackFile()
        {
            if (!string.IsNullOrWhiteSpace(_activeTempPlaybackPath))
            {
                string pathToDelete = _activeTempPlaybackPath;
                _activeTempPlaybackPath = null;
                try { if (File.Exists(pathToDelete)) File.Delete(pathToDelete); } catch { }
            }
        }

        // --- WINDOW LIFECYCLE & NATIVE EVENTS ---

        private void MediaPlayerWindow_Closed(object? sender, EventArgs e)
        {
            // Bumping _loadVersion first makes any load or ffmpeg conversion still awaiting treat
            // itself as stale and delete its own output instead of playing. The media element then
            // releases its source before CleanupTempPlaybackFile deletes the temp file.
            try
            {
                _loadVersion++;
                _positionTimer.Stop();
                StopNativeWavFallback();
                VideoPlayer.Stop();
                VideoPlayer.Close();
                VideoPlayer.Source = null;
                CleanupTempPlaybackFile();
            }
            catch { }
        }

        /// <summary>
        /// Runs once the media element has opened a source. It sets the timeline range and total
        /// time, or "LIVE" when no duration is known. It then shows either the audio overlay or a
        /// width×height status, from the reported video size. A source with zero width and height
        /// is shown as audio whatever its extension.
        /// </summary>
        private void VideoPlayer_MediaOpened(object sender, RoutedEventArgs e)
        {
            ErrorOverlayBorder.Visibility = Visibility.Collapsed;
            if (VideoPlayer.NaturalDuration.HasTimeSpan)
            {
                TimeSpan duration = VideoPlayer.NaturalDuration.TimeSpan;
                // The 0.1-second floor keeps the slider range non-empty for zero-length media.
                TimelineSlider.Maximum = Math.Max(0.1, duration.TotalSeconds);
                TotalTimeText.Text = FormatTime(duration);
            }
            else
            {
                TotalTimeText.Text = "LIVE";
            }

            if (VideoPlayer.NaturalVideoWidth == 0 && VideoPlayer.NaturalVideoHeight == 0)
            {
                AudioOverlayPanel.Visibility = Visibility.Visible;
                MediaBadgeText.Text = "AUDIO";
                PlayerStatusText.Text = "Studio Audio Preview";
            }
            else
            {
                AudioOverlayPanel.Visibility = Visibility.Collapsed;
                PlayerStatusText.Text = $"{VideoPlayer.NaturalVideoWidth}×{VideoPlayer.NaturalVideoHeight}";
            }
        }

        /// <summary>
        /// Advances only when a later entry exists, so the last track stops instead of wrapping to
        /// the first as Next and Previous do. Otherwise playback rewinds to the start and stays
        /// stopped.
        /// </summary>
        private async void VideoPlayer_MediaEnded(object sender, RoutedEventArgs e)
        {
            if (_folderPlaylist.Count > 1 && _playlistIndex >= 0 && _playlistIndex + 1 < _folderPlaylist.Count)
            {
                await StepPlaylistAsync(+1);
            }
            else
            {
                _isPlaying = false;
                PlayPauseButton.Content = "▶";
                PlayerStatusText.Text = "Finished";
                VideoPlayer.Position = TimeSpan.Zero;
                TimelineSlider.Value = 0;
                CurrentTimeText.Text = "00:00";
            }
        }

        /// <summary>
        /// Fallback chain for a source the media element could not play. The path tried is the temp
        /// copy when one exists, else the original file. A .wav path goes to SoundPlayer first.
        /// Failing that, the first failure per track converts the original with ffmpeg and plays
        /// the result, through SoundPlayer for a WAV and the media element otherwise. A failed
        /// conversion or any later failure shows the element's error message.
        /// </summary>
        private async void VideoPlayer_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            string currentPlaybackPath = !string.IsNullOrWhiteSpace(_activeTempPlaybackPath) && File.Exists(_activeTempPlaybackPath)
                ? _activeTempPlaybackPath : _currentMediaPath;

            if (currentPlaybackPath.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) && TryStartNativeWavPlayerFallback(currentPlaybackPath))
            {
                return; // Played through the native SoundPlayer instead
            }

            if (!_attemptedFallbackForCurrentTrack)
            {
                _attemptedFallbackForCurrentTrack = true;
                PlayerStatusText.Text = "Converting media format for preview...";
                // Captured before the await, so the check after it can tell whether a newer load
                // or the close happened in the meantime.
                int loadVersion = _loadVersion;
                string? ffmpegTemp = await TryTranscodeWithFfmpegAsync(_currentMediaPath);
                // As after the WAV prepass: a newer load or closing the window makes this
                // conversion stale.
                if (loadVersion != _loadVersion)
                {
                    try { if (ffmpegTemp != null) File.Delete(ffmpegTemp); } catch { }
                    return;
                }
                if (!string.IsNullOrWhiteSpace(ffmpegTemp) && File.Exists(ffmpegTemp))
                {
                    // The prepass WAV, if any, is deleted and the converted file becomes the owned
                    // temp file.
                    CleanupTempPlaybackFile();
                    _activeTempPlaybackPath = ffmpegTemp;
                    // A converted .wav goes to SoundPlayer first. Its duration follows from the
                    // converter's fixed output of 44100 Hz, 2 channels, 16 bits (176400 bytes a
                    // second).
                    if (ffmpegTemp.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                    {
                        // For example, 17,640,000 bytes gives 100 s; header bytes are counted in
                        // the size.
                        _nativeWavDuration = TimeSpan.FromSeconds(new FileInfo(ffmpegTemp).Length / 176400.0);
                        if (TryStartNativeWavPlayerFallback(ffmpegTemp)) return;
                    }
                    StartMediaElementPlayback(ffmpegTemp);
                    return;
                }
            }

            // Reached when no fallback applies or every fallback failed; ErrorException may be
            // null, hence the generic text.
            string detail = e.ErrorException?.Message ?? "Unsupported video/audio stream format.";
            ShowCodecOrFileError(detail);
        }

        /// <summary>
        /// Marks playback stopped and shows the message in the overlay. It does not stop either
        /// engine or the timer; the timer's _isPlaying check keeps it idle.
        /// </summary>
        private void ShowCodecOrFileError(string message)
        {
            _isPlaying = false;
            PlayPauseButton.Content = "▶";
            PlayerStatusText.Text = "Playback error";
            ErrorDetailText.Text = message;
            ErrorOverlayBorder.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Runs every 150 ms while playing and not dragging. Under SoundPlayer, the stopwatch gives
        /// the position and ends the track once it reaches a known _nativeWavDuration, advancing
        /// without wraparound like MediaEnded. Otherwise the media element's position is copied
        /// once a duration is known. async void because stepping the playlist awaits a load.
        /// </summary>
        private async void PositionTimer_Tick(object? sender, EventArgs e)
        {
            if (!_isPlaying || _isDraggingSlider) return;

            if (_usingNativeWavFallback)
            {
                var elapsedSpan = _nativeWavStopwatch.Elapsed;
                if (_nativeWavDuration > TimeSpan.Zero && elapsedSpan >= _nativeWavDuration)
                {
                    _nativeWavStopwatch.Stop();
                    if (_folderPlaylist.Count > 1 && _playlistIndex >= 0 && _playlistIndex + 1 < _folderPlaylist.Count)
                    {
                        await StepPlaylistAsync(+1);
                    }
                    else
                    {
                        _isPlaying = false;
                        PlayPauseButton.Content = "▶";
                        PlayerStatusText.Text = "Finished";
                        TimelineSlider.Value = 0;
                        CurrentTimeText.Text = "00:00";
                    }
                    return;
                }

                // Clamped to the timeline maximum, which is 0.2 when the length is unknown, while
                // the time text keeps counting.
                TimelineSlider.Value = Math.Min(TimelineSlider.Maximum, elapsedSpan.TotalSeconds);
                CurrentTimeText.Text = FormatTime(elapsedSpan);
                return;
            }

            // Without a known duration, either before MediaOpened or for a live source, the slider
            // is left as is.
            if (VideoPlayer.NaturalDuration.HasTimeSpan)
            {
                TimeSpan currentPos = VideoPlayer.Position;
                TimelineSlider.Value = currentPos.TotalSeconds;
                CurrentTimeText.Text = FormatTime(currentPos);
            }
        }

        private async void PrevTrack_Click(object sender, RoutedEventArgs e) => await StepPlaylistAsync(-1);
        private async void NextTrack_Click(object sender, RoutedEventArgs e) => await StepPlaylistAsync(+1);

        /// <summary>
        /// Moves by delta with wraparound in both directions: in a five-track list, -1 from index 0
        /// gives (0 - 1 + 5) % 5 = 4. Does nothing unless the playlist has at least two entries and
        /// contains the current file.
        /// </summary>
        private async Task StepPlaylistAsync(int delta)
        {
            if (_folderPlaylist.Count <= 1 || _playlistIndex < 0) return;

            _playlistIndex = (_playlistIndex + delta + _folderPlaylist.Count) % _folderPlaylist.Count;
            await LoadAndPlayMediaFileAsync(_folderPlaylist[_playlistIndex]);
        }

        private void PlayPause_Click(object sender, RoutedEventArgs e) => TogglePlayPause();

        /// <summary>
        /// Pauses or resumes whichever engine is active. SoundPlayer cannot pause, so a pause stops
        /// it and a resume plays the file from the start with the stopwatch restarted at zero,
        /// keeping the timeline in step. Exceptions are swallowed, so a click or key press does not
        /// throw from here.
        /// </summary>
        private void TogglePlayPause()
        {
            try
            {
                if (_usingNativeWavFallback && _nativeWavPlayer != null)
                {
                    if (_isPlaying)
                    {
                        _nativeWavPlayer.Stop();
                        _nativeWavStopwatch.Stop();
                        _isPlaying = false;
                        PlayPauseButton.Content = "▶";
                        PlayerStatusText.Text = "Paused";
                    }
                    else
                    {
                        _nativeWavPlayer.Play();
                        _nativeWavStopwatch.Restart();
                        _isPlaying = true;
                        PlayPauseButton.Content = "⏸";
                        PlayerStatusText.Text = "Studio WAV Direct Output";
                    }
                    return;
                }

                if (_isPlaying)
                {
                    VideoPlayer.Pause();
                    _isPlaying = false;
                    PlayPauseButton.Content = "▶";
                    PlayerStatusText.Text = "Paused";
                }
                else
                {
                    VideoPlayer.Play();
                    _isPlaying = true;
                    PlayPauseButton.Content = "⏸";
                    PlayerStatusText.Text = "Playing";
                }
            }
            catch { }
        }

        /// <summary>
        /// Stops the active engine and shows position zero. Under SoundPlayer the stopwatch is
        /// reset and a later resume plays the file from the start; the media element's Stop returns
        /// it to the beginning.
        /// </summary>
        private void StopMedia_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_usingNativeWavFallback && _nativeWavPlayer != null)
                {
                    _nativeWavPlayer.Stop();
                    _nativeWavStopwatch.Reset();
                }
                else
                {
                    VideoPlayer.Stop();
                }
                _isPlaying = false;
                PlayPauseButton.Content = "▶";
                TimelineSlider.Value = 0;
                CurrentTimeText.Text = "00:00";
                PlayerStatusText.Text = "Stopped";
            }
            catch { }
        }

        private void Rewind10_Click(object sender, RoutedEventArgs e) => SkipSeconds(-10);
        private void Forward10_Click(object sender, RoutedEventArgs e) => SkipSeconds(+10);

        /// <summary>
        /// Seeks the media element by deltaSeconds, clamped to [0, duration]; at 5 s, -10 goes to
        /// 0. Does nothing under SoundPlayer or before a duration is known.
        /// </summary>
        private void SkipSeconds(double deltaSeconds)
        {
            try
            {
                if (_usingNativeWavFallback || !VideoPlayer.NaturalDuration.HasTimeSpan) return;
                double target = Math.Clamp(VideoPlayer.Position.TotalSeconds + deltaSeconds, 0, VideoPlayer.NaturalDuration.TimeSpan.TotalSeconds);
                VideoPlayer.Position = TimeSpan.FromSeconds(target);
                TimelineSlider.Value = target;
                CurrentTimeText.Text = FormatTime(VideoPlayer.Position);
            }
            catch { }
        }

        /// <summary>
        /// Press and release bracket a drag. While the button is held, the timer leaves the slider
        /// alone and ValueChanged shows the time under the thumb; release seeks to the slider
        /// value. Preview (tunneling) events reach these handlers before the slider's own parts
        /// handle the mouse.
        /// </summary>
        private void TimelineSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => _isDraggingSlider = true;
        private void TimelineSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isDraggingSlider = false;
            try
            {
                // SoundPlayer cannot seek, so under it a drag changes the slider only until the
                // next tick.
                if (_usingNativeWavFallback) return;
                VideoPlayer.Position = TimeSpan.FromSeconds(TimelineSlider.Value);
                CurrentTimeText.Text = FormatTime(VideoPlayer.Position);
            }
            catch { }
        }

        private void TimelineSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isDraggingSlider) CurrentTimeText.Text = FormatTime(TimeSpan.FromSeconds(TimelineSlider.Value));
        }

        /// <summary>
        /// The null check covers a ValueChanged raised before VideoPlayer is assigned. Raising the
        /// volume above zero lifts a mute, while dragging to zero shows the muted icon without
        /// setting IsMuted. Volume applies only to the media element, not to SoundPlayer.
        /// </summary>
        private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (VideoPlayer == null) return;
            VideoPlayer.Volume = VolumeSlider.Value;

            if (VolumeSlider.Value > 0 && _isMuted)
            {
                _isMuted = false;
                VideoPlayer.IsMuted = false;
                MuteButton.Content = "🔊";
            }
            else if (VolumeSlider.Value == 0)
            {
                MuteButton.Content = "🔇";
            }
        }

        private void Mute_Click(object sender, RoutedEventArgs e) => ToggleMute();
        /// <summary>
        /// Flips the media element's mute. Muting remembers the current volume, or 0.85 if it is
        /// zero. Unmuting at zero volume restores that value, which in turn raises
        /// VolumeSlider_ValueChanged.
        /// </summary>
        private void ToggleMute()
        {
            _isMuted = !_isMuted;
            VideoPlayer.IsMuted = _isMuted;
            if (_isMuted)
            {
                _lastVolume = VolumeSlider.Value > 0 ? VolumeSlider.Value : 0.85;
                MuteButton.Content = "🔇";
            }
            else
            {
                MuteButton.Content = "🔊";
                if (VolumeSlider.Value == 0) VolumeSlider.Value = _lastVolume;
            }
        }

        /// <summary>
        /// Advances through SpeedPresets with wraparound and applies the speed to the media element
        /// only; the label shows up to two decimals, such as "1.25x", "0.5x" and "2x".
        /// </summary>
        private void SpeedButton_Click(object sender, RoutedEventArgs e)
        {
            _currentSpeedIndex = (_currentSpeedIndex + 1) % SpeedPresets.Length;
            double targetSpeed = SpeedPresets[_currentSpeedIndex];
            try
            {
                VideoPlayer.SpeedRatio = targetSpeed;
                SpeedButton.Content = $"{targetSpeed:0.##}x";
            }
            catch { }
        }

        /// <summary>
        /// Pauses playback here first, then hands the original file, never a temp copy, to the
        /// shell's default program for its type.
        /// </summary>
        private void OpenExternalPlayer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_isPlaying) TogglePlayPause();
                Process.Start(new ProcessStartInfo { FileName = _currentMediaPath, UseShellExecute = true });
            }
            catch (Exception ex) { MessageBox.Show(this, "Could not open external media player:\n\n" + ex.Message, "AllTorrent Player", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        // --- UI HELPERS ---

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2) ToggleFullscreen();
            else if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        /// <summary>
        /// Two clicks within 300 ms toggle fullscreen. The first of them also toggles play or pause
        /// as a single click, so a double click leaves playback flipped once. Resetting to MinValue
        /// keeps a third quick click from counting as another double click.
        /// </summary>
        private void VideoStage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DateTime now = DateTime.UtcNow;
            if ((now - _lastStageClick).TotalMilliseconds < 300)
            {
                ToggleFullscreen();
                _lastStageClick = DateTime.MinValue;
            }
            else
            {
                _lastStageClick = now;
                TogglePlayPause();
            }
        }

        private void MaximizeRestore_Click(object sender, RoutedEventArgs e) => ToggleFullscreen();
        /// <summary>
        /// Maximizing drops the 10-pixel margin and the 12-pixel rounded corners, and restoring
        /// brings them back. The margin is cleared before maximizing and restored after leaving the
        /// maximized state.
        /// </summary>
        private void ToggleFullscreen()
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
                RootBorder.Margin = new Thickness(10);
                RootBorder.CornerRadius = new CornerRadius(12);
                MaximizeButton.Content = "▢";
            }
            else
            {
                RootBorder.Margin = new Thickness(0);
                RootBorder.CornerRadius = new CornerRadius(0);
                WindowState = WindowState.Maximized;
                MaximizeButton.Content = "❐";
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Keyboard shortcuts, each marked handled to stop further routing. Escape leaves
        /// fullscreen first and closes the window only when it is not maximized.
        /// </summary>
        private async void Window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Space: TogglePlayPause(); e.Handled = true; break;
                case Key.Left: SkipSeconds(-10); e.Handled = true; break;
                case Key.Right: SkipSeconds(+10); e.Handled = true; break;
                case Key.PageUp:
                case Key.P: await StepPlaylistAsync(-1); e.Handled = true; break;
                case Key.PageDown:
                case Key.N: await StepPlaylistAsync(+1); e.Handled = true; break;
                case Key.M: ToggleMute(); e.Handled = true; break;
                case Key.F: ToggleFullscreen(); e.Handled = true; break;
                case Key.Escape:
                    if (WindowState == WindowState.Maximized) ToggleFullscreen(); else Close();
                    e.Handled = true; break;
            }
        }

        /// <summary>
        /// Hours appear only from one hour up: 65 s gives "01:05" and 3725 s gives "01:02:05".
        /// </summary>
        private static string FormatTime(TimeSpan ts)
        {
            return ts.TotalHours >= 1 ? $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}" : $"{ts.Minutes:D2}:{ts.Seconds:D2}";
        }
    }
}
