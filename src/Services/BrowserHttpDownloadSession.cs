/*
 * Downloads one remote file to disk in one of three modes, chosen by the constructor that built
 * the session. The modes are a single response stream copied in order and reopened by byte range
 * when it stalls, a known-length file split into parallel byte ranges written at their own
 * offsets, or an HLS segment list fetched in small batches, decrypted when keyed and written in
 * list order. RunAsync picks the mode and reports progress as bytes done, total or estimate, and
 * bytes per second. Pause, Resume and the running loops share one completion source guarded by a
 * lock. After the data arrives, subtitles, companion audio or separate HLS audio are merged by an
 * external ffmpeg process, and every run path disposes the session in its finally block.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace TorrentClient.Services;

public sealed partial class BrowserHttpDownloadSession : IDisposable
{
    /// <summary>
    /// Response behind the current input stream. A range reconnect replaces it together with
    /// _input, and Dispose releases it; it stays null in the multi-connection and HLS modes.
    /// </summary>
    private HttpResponseMessage? _response;
    private Stream? _input;
    /// <summary>
    /// Given the byte offset reached so far, opens a new response and stream that continue from
    /// that offset. The single-stream loop uses it when a read stalls or the data ends before
    /// TotalBytes.
    /// </summary>
    private readonly Func<long, CancellationToken, Task<(HttpResponseMessage Response, Stream Stream)>>? _rangeReconnector;
    /// <summary>
    /// Video or main segment list; a non-null value is what routes RunAsync into the HLS mode.
    /// </summary>
    private readonly IReadOnlyList<HlsMediaSegment>? _hlsSegments;
    /// <summary>
    /// Optional separate audio segments, written to their own part file and merged with the video
    /// afterwards.
    /// </summary>
    private readonly IReadOnlyList<HlsMediaSegment>? _hlsAudioSegments;
    /// <summary>
    /// Fetches HLS segments and keys, and also subtitles when no companion audio fetcher is set.
    /// </summary>
    private readonly Func<Uri, CancellationToken, Task<HttpResponseMessage>>? _hlsSegmentFetcher;
    /// <summary>
    /// With no audio list, an fMP4 stream is written straight to DestinationPath and skips the
    /// remux step.
    /// </summary>
    private readonly bool _isHlsFmp4;
    /// <summary>
    /// One lazily started key download per key URI, shared by all concurrent segments that use the
    /// same key.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Uri, Lazy<Task<byte[]>>> _hlsKeyCache = new();
    private readonly bool _isMultiConnection;
    /// <summary>
    /// Called with a start offset and an inclusive end offset; the fallback full-file request
    /// passes 0 and TotalBytes - 1.
    /// </summary>
    private readonly Func<long, long?, CancellationToken, Task<HttpResponseMessage>>? _multiChunkFetcher;
    private readonly Uri? _companionAudioUri;
    private readonly Uri? _companionSubtitleUri;
    /// <summary>
    /// Used for the companion audio and, when present, preferred over the HLS fetcher for
    /// subtitles.
    /// </summary>
    private readonly Func<Uri, CancellationToken, Task<HttpResponseMessage>>? _companionAudioFetcher;
    /// <summary>
    /// Bytes already on disk when a download resumes; progress counting starts here and the file is
    /// opened for append.
    /// </summary>
    private readonly long _initialOffset;
    private readonly bool _appendToExistingFile;
    /// <summary>
    /// Non-null exactly while paused; its task completes on Resume and releases every waiter at
    /// once.
    /// </summary>
    private TaskCompletionSource<bool>? _pauseTcs;
    private readonly object _pauseLock = new();
    private bool _disposed;

    public string DestinationPath { get; private set; }
    /// <summary>
    /// Null in the HLS mode and whenever the single-stream length is unknown; the multi-connection
    /// mode requires a value.
    /// </summary>
    public long? TotalBytes { get; }

    /// <summary>
    /// True for HLS, for any companion audio or subtitle, or when the destination has a common
    /// video extension.
    /// </summary>
    public bool IsVideoDownload
    {
        get
        {
            return _hlsSegments != null ||
                   _companionAudioUri != null ||
                   _companionSubtitleUri != null ||
                   IsVideoFileExtension(DestinationPath);
        }
    }

    /// <summary>
    /// Compares case-insensitively; a path with no extension yields an empty string and therefore
    /// false.
    /// </summary>
    private static bool IsVideoFileExtension(string path)
    {
        var ext = Path.GetExtension(path);
        return ext.Equals(".mp4", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".mkv", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".webm", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".ts", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".m4v", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".mov", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".avi", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Single-stream mode: the caller has already opened the response. Passing a reconnector
    /// enables stall recovery, and appendToExistingFile with initialOffset resumes a partial file.
    /// </summary>
    internal BrowserHttpDownloadSession(
        HttpResponseMessage response,
        Stream input,
        string destinationPath,
        long? totalBytes,
        Func<long, CancellationToken, Task<(HttpResponseMessage Response, Stream Stream)>>? rangeReconnector = null,
        long initialOffset = 0,
        bool appendToExistingFile = false,
        Uri? companionAudioUri = null,
        Uri? companionSubtitleUri = null,
        Func<Uri, CancellationToken, Task<HttpResponseMessage>>? companionAudioFetcher = null)
    {
        _response = response;
        _input = input;
        DestinationPath = destinationPath;
        TotalBytes = totalBytes;
        _rangeReconnector = rangeReconnector;
        // Negative offsets are clamped to zero so progress never starts below zero.
        _initialOffset = Math.Max(0, initialOffset);
        _appendToExistingFile = appendToExistingFile;
        _companionAudioUri = companionAudioUri;
        _companionSubtitleUri = companionSubtitleUri;
        _companionAudioFetcher = companionAudioFetcher;
    }

    /// <summary>
    /// Multi-connection mode: needs the exact total so the file can be sized and split into byte
    /// ranges.
    /// </summary>
    internal BrowserHttpDownloadSession(
        string destinationPath,
        long totalBytes,
        Func<long, long?, CancellationToken, Task<HttpResponseMessage>> multiChunkFetcher,
        Uri? companionAudioUri = null,
        Uri? companionSubtitleUri = null,
        Func<Uri, CancellationToken, Task<HttpResponseMessage>>? companionAudioFetcher = null)
    {
        DestinationPath = destinationPath;
        TotalBytes = totalBytes;
        _isMultiConnection = true;
        _multiChunkFetcher = multiChunkFetcher;
        _companionAudioUri = companionAudioUri;
        _companionSubtitleUri = companionSubtitleUri;
        _companionAudioFetcher = companionAudioFetcher;
    }

    /// <summary>
    /// HLS mode: the total size is unknown up front, so progress uses an estimate built from the
    /// average segment size.
    /// </summary>
    internal BrowserHttpDownloadSession(
        string destinationPath,
        IReadOnlyList<HlsMediaSegment> hlsSegments,
        Func<Uri, CancellationToken, Task<HttpResponseMessage>> hlsSegmentFetcher,
        IReadOnlyList<HlsMediaSegment>? hlsAudioSegments = null,
        Uri? companionSubtitleUri = null,
        bool isHlsFmp4 = false)
    {
        DestinationPath = destinationPath;
        _hlsSegments = hlsSegments;
        _hlsSegmentFetcher = hlsSegmentFetcher;
        _hlsAudioSegments = hlsAudioSegments;
        _companionSubtitleUri = companionSubtitleUri;
        _isHlsFmp4 = isHlsFmp4;
        TotalBytes = null;
    }

    public bool IsPaused
    {
        get
        {
            // Reads under the lock so a Pause or Resume on another thread is seen consistently.
            lock (_pauseLock) return _pauseTcs != null;
        }
    }

    public void Pause()
    {
        lock (_pauseLock)
        {
            // The ??= keeps one source across repeated Pause calls. RunContinuationsAsynchronously
            // stops the resumed download loop from running on the thread that calls Resume.
            _pauseTcs ??= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    public void Resume()
    {
        // The source is swapped out under the lock but completed outside it, so continuations
        // never run while the lock is held.
        TaskCompletionSource<bool>? tcs;
        lock (_pauseLock)
        {
            tcs = _pauseTcs;
            _pauseTcs = null;
        }
        tcs?.TrySetResult(true);
    }

    /// <summary>
    /// Returns a completed task when not paused. Otherwise it waits on the current pause source,
    /// and cancellation ends the wait without completing that source.
    /// </summary>
    private Task WaitWhilePausedAsync(CancellationToken cancellationToken)
    {
        TaskCompletionSource<bool>? currentTcs;
        lock (_pauseLock)
        {
            currentTcs = _pauseTcs;
        }
        if (currentTcs == null) return Task.CompletedTask;
        return currentTcs.Task.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Entry point for every mode; progress receives bytes so far, the total or estimate (null if
    /// unknown), and bytes per second. onProcessing fires once before post-download ffmpeg work
    /// starts.
    /// </summary>
    public async Task RunAsync(Action<long, long?, double> progress, CancellationToken cancellationToken = default, Action? onProcessing = null)
    {
        // Mode selection follows the constructor used. Both branches return early, and each of
        // those methods disposes the session itself.
        if (_isMultiConnection)
        {
            await RunMultiConnectionChunksAsync(progress, onProcessing, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (_hlsSegments != null)
        {
            await RunHlsSegmentsAsync(progress, onProcessing, cancellationToken).ConfigureAwait(false);
            return;
        }

        try
        {
            // Can be null here if Dispose already ran, because Dispose does not clear the field
            // but the reconnect path replaces it.
            if (_input == null)
            {
                throw new InvalidOperationException("Download session has no input stream.");
            }

            // Disposes the originally supplied stream when the method exits; streams swapped in by
            // reconnects are released by Dispose in the finally block.
            await using var network = _input;
            // Append continues a partial file after initialOffset; Create truncates.
            // FileShare.Read lets other readers open the file while it grows.
            await using var output = new FileStream(
                DestinationPath,
                _appendToExistingFile ? FileMode.Append : FileMode.Create,
                FileAccess.Write,
                FileShare.Read,
                1024 * 1024,
                true);

            var buffer = new byte[262144];
            // Counting from the resume offset makes received comparable with TotalBytes, which is
            // the size of the whole file.
            long received = _initialOffset;
            var expectedBytes = TotalBytes;
            var watch = Stopwatch.StartNew();

            // With an unknown total the loop runs until the stream returns zero bytes; with a
            // known total it stops once received reaches it.
            while (expectedBytes is null || received < expectedBytes.Value)
            {
                // The stopwatch stops during the pause so paused time does not lower the reported
                // speed, and one progress report with speed 0 shows the paused state.
                if (IsPaused)
                {
                    watch.Stop();
                    progress(received, expectedBytes, 0);
                    await WaitWhilePausedAsync(cancellationToken).ConfigureAwait(false);
                    watch.Start();
                }

                // Reads are capped at the bytes still expected. For example, a total of 1,000,000
                // with 900,000 received gives remaining 100,000, which is less than 262,144, so
                // only 100,000 bytes are requested.
                var requestedBytes = buffer.Length;
                if (expectedBytes is not null)
                {
                    var remaining = expectedBytes.Value - received;
                    if (remaining <= 0)
                    {
                        break;
                    }

                    if (remaining < requestedBytes)
                    {
                        requestedBytes = (int)remaining;
                    }
                }

                int count;
                try
                {
                    // The linked source adds a 30-second limit to each read while still honouring
                    // the caller's token.
                    using var readCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    readCts.CancelAfter(TimeSpan.FromSeconds(30));
                    // _input, not the local: a reconnect below replaces it with the new range's
                    // stream.
                    count = await _input!.ReadAsync(buffer.AsMemory(0, requestedBytes), readCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && _rangeReconnector != null && expectedBytes != null)
                {
                    // Only a timeout from the 30-second read limit gets here, and only when a
                    // reconnector exists and the total is known. A real cancellation or an unknown
                    // total lets the exception escape.
                    await ReconnectRangeAsync(received, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // Zero bytes means the server closed the stream. Before the known total this
                // reopens the range at received; otherwise it is taken as the end of the data.
                if (count == 0)
                {
                    if (expectedBytes != null && received < expectedBytes.Value && _rangeReconnector != null)
                    {
                        await ReconnectRangeAsync(received, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    break;
                }

                await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
                received += count;
                var speed = received / Math.Max(watch.Elapsed.TotalSeconds, 0.001);
                progress(received, expectedBytes, speed);
            }

            // Flushed before the final report so the file on disk matches what progress claims.
            await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            // Reports done and total as the same value. With an unknown total the received count
            // serves as both.
            progress(expectedBytes ?? received, expectedBytes ?? received, 0);
        }
        finally
        {
            // The session's streams are released even on failure or cancellation, and any paused
            // waiter is released by Dispose.
            Dispose();
        }
    }

    /// <summary>
    /// Splits the file into 4, 6 or 8 byte ranges by size, downloads them in parallel into a
    /// pre-sized file, and falls back to one full-range request if any range fails. Afterwards it
    /// may remux or merge companion media.
    /// </summary>
    private async Task RunMultiConnectionChunksAsync(Action<long, long?, double> progress, Action? onProcessing, CancellationToken cancellationToken)
    {
        // Safe to dereference because the multi-connection constructor takes a non-nullable total.
        var totalBytes = TotalBytes!.Value;
        
        // Dynamically tune chunk concurrency based on remote file stream size
        var numChunks = totalBytes >= 100L * 1024 * 1024 ? 8 :
                        (totalBytes >= 25L * 1024 * 1024 ? 6 : 4);
                        
        // Integer division leaves the remainder to the last chunk. For 52,428,800 bytes there are
        // 6 chunks of 8,738,133 bytes, and the last one ends at total - 1, so it gets 8,738,135
        // bytes.
        var chunkSize = totalBytes / numChunks;

        var totalReceived = 0L;
        var watch = Stopwatch.StartNew();

        try
        {
            // FileShare.ReadWrite allows the several concurrent writers through one handle, and
            // positional writes need no shared file position.
            using (var fileHandle = File.OpenHandle(DestinationPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, FileOptions.Asynchronous, preallocationSize: 0))
            {
                // Sizing the file first lets each range write at its own offset in any order.
                RandomAccess.SetLength(fileHandle, totalBytes);

                var chunkDownloadSucceeded = false;
                try
                {
                    var tasks = new Task[numChunks];
                    for (var i = 0; i < numChunks; i++)
                    {
                        var start = i * chunkSize;
                        // End offsets are inclusive. For example, chunk 0 covers 0 to chunkSize -
                        // 1 and chunk 1 starts at chunkSize.
                        var end = i == numChunks - 1 ? totalBytes - 1 : start + chunkSize - 1;

                        tasks[i] = DownloadByteRangePartAsync(fileHandle, start, end, bytesRead =>
                        {
                            // Interlocked.Add keeps the shared counter correct while several range
                            // tasks report at once, and each report carries the running sum of all
                            // ranges.
                            var current = Interlocked.Add(ref totalReceived, bytesRead);
                            var speed = current / Math.Max(watch.Elapsed.TotalSeconds, 0.001);
                            progress(current, totalBytes, speed);
                        }, cancellationToken);
                    }

                    // WhenAll waits for every range even after one fails, so no range is still
                    // writing when the fallback rewrites the file.
                    await Task.WhenAll(tasks).ConfigureAwait(false);
                    chunkDownloadSucceeded = true;
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // Some CDNs reject parallel byte-range requests even when range GET works.
                }

                // The fallback rewrites the whole file from offset 0 over whatever the parallel
                // ranges left. The counter and stopwatch are reset so progress and speed restart
                // cleanly.
                if (!chunkDownloadSucceeded)
                {
                    Interlocked.Exchange(ref totalReceived, 0);
                    watch.Restart();
                    await DownloadByteRangePartAsync(fileHandle, 0, totalBytes - 1, bytesRead =>
                    {
                        var current = Interlocked.Add(ref totalReceived, bytesRead);
                        var speed = current / Math.Max(watch.Elapsed.TotalSeconds, 0.001);
                        progress(current, totalBytes, speed);
                    }, cancellationToken).ConfigureAwait(false);
                }
            }

            // Final step: merge companion audio or subtitles through ffmpeg post-download
            var needsDirectTsRemux = DestinationPath.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase) && IsLikelyMpegTsFile(DestinationPath);
            // ffmpeg work is announced only when something will actually be remuxed or merged.
            // Forcing progress to 100% first marks the transfer itself as finished.
            if ((_companionAudioUri != null && _companionAudioFetcher != null) || _companionSubtitleUri != null || needsDirectTsRemux)
            {
                progress(totalBytes, totalBytes, 0);
                onProcessing?.Invoke();
            }

            string? subtitleInputPath = null;
            // The subtitle comes first so the audio merge or the in-place remux can include it as
            // another input.
            if (_companionSubtitleUri != null)
            {
                subtitleInputPath = await DownloadCompanionSubtitleAsync(cancellationToken).ConfigureAwait(false);
            }

            // Companion audio takes priority; that merge carries the subtitle too. Otherwise the
            // file is remuxed alone when it is MPEG-TS data under an .mkv name, or when a subtitle
            // can be embedded in an .mkv.
            if (_companionAudioUri != null && _companionAudioFetcher != null)
            {
                await DownloadAndMergeCompanionAudioAsync(subtitleInputPath, cancellationToken).ConfigureAwait(false);
            }
            else if (needsDirectTsRemux || (subtitleInputPath != null && DestinationPath.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase)))
            {
                await RemuxSingleFileInPlaceAsync(subtitleInputPath).ConfigureAwait(false);
            }

            progress(totalBytes, totalBytes, 0);
        }
        finally
        {
            Dispose();
        }
    }

    /// <summary>
    /// Downloads the inclusive range [startOffset, endOffset] and writes it at the same offsets. It
    /// throws if the response is not a success or if fewer bytes arrive than the range or the
    /// advertised length requires.
    /// </summary>
    private async Task DownloadByteRangePartAsync(Microsoft.Win32.SafeHandles.SafeFileHandle fileHandle, long startOffset, long endOffset, Action<int> onBytesWritten, CancellationToken cancellationToken)
    {
        var expectedChunkSize = endOffset - startOffset + 1;
        // Guards against inverted or empty ranges, which can arise when a file is smaller than the
        // chunk count.
        if (expectedChunkSize <= 0)
        {
            return;
        }

        using var chunkResponse = await _multiChunkFetcher!(startOffset, endOffset, cancellationToken).ConfigureAwait(false);
        if (!chunkResponse.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Range request HTTP {(int)chunkResponse.StatusCode}");
        }

        // Content-Length is the target when present. A 200 reply without a length is assumed to
        // carry exactly the requested range.
        long? advertisedResponseBytes = chunkResponse.Content.Headers.ContentLength;
        if (advertisedResponseBytes is null && chunkResponse.StatusCode == System.Net.HttpStatusCode.OK)
        {
            advertisedResponseBytes = expectedChunkSize;
        }

        await using var chunkStream = await chunkResponse.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var bytesRead = 0L;
        var buffer = new byte[256 * 1024];
        // Pausing is checked before every read, so a paused range stops within one buffer.
        while (true)
        {
            await WaitWhilePausedAsync(cancellationToken).ConfigureAwait(false);
            var count = await chunkStream.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
            if (count == 0)
            {
                break;
            }

            // Writes never go past the range end. With a 1,000-byte range and a reply that carries
            // more, only 1,000 bytes are written and the next read ends the loop.
            var remaining = expectedChunkSize - bytesRead;
            if (remaining <= 0)
            {
                break;
            }

            var writeBytes = count < remaining ? count : (int)remaining;
            await RandomAccess.WriteAsync(fileHandle, buffer.AsMemory(0, writeBytes), startOffset + bytesRead, cancellationToken).ConfigureAwait(false);
            bytesRead += writeBytes;
            onBytesWritten(writeBytes);

            // When the advertised length is null this comparison is false, so the loop then runs
            // until the stream ends.
            if (bytesRead >= advertisedResponseBytes)
            {
                break;
            }
        }

        // A reply whose Content-Length exceeds the range, such as a 200 with the whole file, fails
        // here after its first chunk's worth of bytes. That failure sends the caller to the
        // single-request fallback.
        if (advertisedResponseBytes is not null && bytesRead < advertisedResponseBytes.Value)
        {
            throw new IOException("Incomplete download data received from server.");
        }

        if (bytesRead < expectedChunkSize)
        {
            throw new IOException($"Downloaded data is smaller than expected. Expected {expectedChunkSize} bytes, got {bytesRead} bytes.");
        }
    }

    /// <summary>
    /// Downloads the video list and any audio list into part files, fetches the subtitle, then
    /// remuxes them into DestinationPath with ffmpeg. If the remux fails, the video part is moved
    /// into place unchanged.
    /// </summary>
    private async Task RunHlsSegmentsAsync(Action<long, long?, double> progress, Action? onProcessing, CancellationToken cancellationToken)
    {
        // One state object spans both lists, so the received bytes, the segment count for the
        // estimate, and the throttle delay carry over from video to audio.
        var state = new HlsTransferState();
        var watch = Stopwatch.StartNew();
        var videoCount = _hlsSegments!.Count;
        var audioCount = _hlsAudioSegments?.Count ?? 0;
        // The estimate's segment count covers both lists, so the estimated total already includes
        // the audio.
        var totalSegments = videoCount + audioCount;

        // Extract both local video and audio tracks into dedicated .ts buffers
        // and remux them together via ffmpeg to guarantee playable audio sync.
        var needsRemux = !_isHlsFmp4 || audioCount > 0;
        // Part files are named by appending to the destination, for example
        // "movie.mkv.video_part.ts". An fMP4 stream without separate audio needs no remux and is
        // written in place.
        var videoPartPath = needsRemux ? DestinationPath + ".video_part.ts" : DestinationPath;
        var tempAudioTsPath = audioCount > 0 ? DestinationPath + ".audio_part.ts" : null;

        try
        {
            // Download video HLS variant segments
            await DownloadHlsSegmentListToFileAsync(_hlsSegments, videoPartPath, batchSize: 4, state, totalSegments, watch, progress, cancellationToken).ConfigureAwait(false);

            // Download audio HLS variant segments and append raw bytes directly into audio_part.ts!
            if (_hlsAudioSegments != null && tempAudioTsPath != null)
            {
                await DownloadHlsSegmentListToFileAsync(_hlsAudioSegments, tempAudioTsPath, batchSize: 4, state, totalSegments, watch, progress, cancellationToken).ConfigureAwait(false);
            }

            // Progress shows the known received bytes as the total before ffmpeg work begins.
            if (needsRemux || _companionSubtitleUri != null)
            {
                progress(state.Received, state.Received, 0);
                onProcessing?.Invoke();
            }

            string? subtitleInputPath = null;
            if (_companionSubtitleUri != null)
            {
                subtitleInputPath = await DownloadCompanionSubtitleAsync(cancellationToken).ConfigureAwait(false);
            }

            if (needsRemux)
            {
                // Merge video + audio + subtitle into a clean playable final container
                bool merged = await TryRemuxWithFfmpegAsync(videoPartPath, tempAudioTsPath, subtitleInputPath, DestinationPath).ConfigureAwait(false);
                // On a failed merge the raw video part becomes the result, without the separate
                // audio or embedded subtitle.
                if (!merged)
                {
                    // Fallback: rename video part as-is
                    if (File.Exists(DestinationPath)) File.Delete(DestinationPath);
                    if (File.Exists(videoPartPath)) File.Move(videoPartPath, DestinationPath);
                }
                else
                {
                    // Deleting right after a successful merge frees disk space before the audio
                    // part is removed.
                    TryDeleteFile(videoPartPath);
                }
            }

            if (tempAudioTsPath != null)
            {
                TryDeleteFile(tempAudioTsPath);
            }

            progress(state.Received, state.Received, 0);
        }
        finally
        {
            // Removes part files again after failure or cancellation; TryDeleteFile ignores files
            // that are already gone.
            if (needsRemux) TryDeleteFile(videoPartPath);
            if (tempAudioTsPath != null) TryDeleteFile(tempAudioTsPath);
            Dispose();
        }
    }

    /// <summary>
    /// Fetches segments in batches of batchSize concurrent requests and appends them to the output
    /// file in list order. Between batches the stagger delay rises after rate limiting and falls
    /// otherwise.
    /// </summary>
    private async Task DownloadHlsSegmentListToFileAsync(
        IReadOnlyList<HlsMediaSegment> segmentList,
        string outputFilePath,
        int batchSize,
        HlsTransferState state,
        int totalSegments,
        Stopwatch watch,
        Action<long, long?, double> progress,
        CancellationToken cancellationToken)
    {
        var listCount = segmentList.Count;
        // FileMode.Create truncates any stale part file from an earlier run.
        await using var output = new FileStream(outputFilePath, FileMode.Create, FileAccess.Write, FileShare.Read, 256 * 1024, true);

        var batchStart = 0;
        while (batchStart < listCount)
        {
            if (IsPaused)
            {
                watch.Stop();
                // The total is estimated as the average segment size times the segment
                // count. For example, 10 MB after 5 of 50 segments gives 100 MB.
                var estimatedTotalBytes = state.CompletedSegments > 0 ? (long)((double)state.Received / state.CompletedSegments * totalSegments) : (long?)null;
                progress(state.Received, estimatedTotalBytes, 0);
                await WaitWhilePausedAsync(cancellationToken).ConfigureAwait(false);
                watch.Start();
            }

            // The last batch may be short. For 10 segments with batch size 4, the batches hold 4,
            // 4 and 2.
            var currentBatchCount = Math.Min(batchSize, listCount - batchStart);
            var segmentTasks = new Task<(byte[] Payload, bool RateLimited)>[currentBatchCount];

            for (int offset = 0; offset < currentBatchCount; offset++)
            {
                var segmentIndex = batchStart + offset;
                var segment = segmentList[segmentIndex];
                // Start times are staggered inside a batch. With a delay of 85 ms, the four
                // requests begin at 0, 85, 170 and 255 ms.
                var staggerDelayMs = offset * state.ThrottleDelayMs;
                segmentTasks[offset] = DownloadSingleHlsSegmentAsync(segment, segmentIndex, listCount, staggerDelayMs, cancellationToken);
            }

            // WhenAll returns results in task order, which is list order, and the first failure on
            // a last retry fails the whole download.
            var results = await Task.WhenAll(segmentTasks).ConfigureAwait(false);

            var anyRateLimited = false;
            for (int offset = 0; offset < currentBatchCount; offset++)
            {
                var (segmentBytes, wasRateLimited) = results[offset];
                if (wasRateLimited) anyRateLimited = true;

                // Segments are written strictly in playlist order, which keeps the transport
                // stream contiguous.
                await output.WriteAsync(segmentBytes.AsMemory(), cancellationToken).ConfigureAwait(false);
                state.Received += segmentBytes.Length;
                state.CompletedSegments++;

                var estimatedTotalBytes = state.CompletedSegments > 0 ? (long)((double)state.Received / state.CompletedSegments * totalSegments) : (long?)null;
                var speed = state.Received / Math.Max(watch.Elapsed.TotalSeconds, 0.001);
                progress(state.Received, estimatedTotalBytes, speed);
            }

            // Rate limiting anywhere in a batch adds 75 ms up to 300 ms and pauses before the next
            // batch: 10, 85, 160, 235, then 300. A clean batch lowers it by 15 ms, down to the
            // floor of 10.
            if (anyRateLimited)
            {
                state.ThrottleDelayMs = Math.Min(300, state.ThrottleDelayMs + 75);
                await Task.Delay(state.ThrottleDelayMs, cancellationToken).ConfigureAwait(false);
            }
            else if (state.ThrottleDelayMs > 10)
            {
                state.ThrottleDelayMs = Math.Max(10, state.ThrottleDelayMs - 15);
            }

            batchStart += batchSize;
        }

        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Mutable counters shared across the video and audio lists. They are only changed by the
    /// sequential write loop after each batch completes, never by the concurrent segment tasks.
    /// </summary>
    private sealed class HlsTransferState
    {
        public long Received { get; set; }
        public int CompletedSegments { get; set; }
        /// <summary>
        /// Starting value and floor of the per-request stagger and the between-batch backoff, in
        /// milliseconds.
        /// </summary>
        public int ThrottleDelayMs { get; set; } = 10;
    }

    /// <summary>
    /// Fetches the subtitle, follows a playlist wrapper to its first entry, and writes the text
    /// next to the destination. Any failure, timeout or non-success returns null, because the
    /// subtitle is optional.
    /// </summary>
    private async Task<string?> DownloadCompanionSubtitleAsync(CancellationToken cancellationToken)
    {
        if (_companionSubtitleUri == null || (_hlsSegmentFetcher == null && _companionAudioFetcher == null)) return null;
        // The guard above ensures at least one fetcher exists; the companion audio fetcher wins
        // when both are set.
        var fetcher = _companionAudioFetcher ?? _hlsSegmentFetcher!;
        try
        {
            using var subCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Six seconds covers the playlist request and any inner subtitle request together.
            subCts.CancelAfter(TimeSpan.FromSeconds(6));
            using var resp = await fetcher(_companionSubtitleUri, subCts.Token).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var bytes = await resp.Content.ReadAsByteArrayAsync(subCts.Token).ConfigureAwait(false);
            var text = System.Text.Encoding.UTF8.GetString(bytes);
            if (string.IsNullOrWhiteSpace(text)) return null;

            // For a playlist, only the first non-comment line is used, resolved relative to the
            // playlist URI, so a subtitle split into several files yields only its first file.
            if (text.TrimStart().StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase))
            {
                var playlistEntry = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(l => !l.TrimStart().StartsWith('#'));
                if (!string.IsNullOrWhiteSpace(playlistEntry) && Uri.TryCreate(_companionSubtitleUri, playlistEntry.Trim(), out var innerUrl))
                {
                    using var vttResp = await fetcher(innerUrl, subCts.Token).ConfigureAwait(false);
                    if (!vttResp.IsSuccessStatusCode) return null;
                    var vttBytes = await vttResp.Content.ReadAsByteArrayAsync(subCts.Token).ConfigureAwait(false);
                    text = System.Text.Encoding.UTF8.GetString(vttBytes);
                }
            }

            // The extension is taken from the subtitle URI, and anything not ending in .srt is
            // treated as WebVTT.
            var ext = _companionSubtitleUri.AbsolutePath.EndsWith(".srt", StringComparison.OrdinalIgnoreCase) ? ".srt" : ".vtt";
            // ChangeExtension swaps the destination's extension, for example "movie.mkv" to
            // "movie.vtt".
            var sidecarSubPath = Path.ChangeExtension(DestinationPath, ext);
            // CancellationToken.None lets the write finish even if the download was cancelled
            // while it was fetching.
            await File.WriteAllTextAsync(sidecarSubPath, text, System.Text.Encoding.UTF8, CancellationToken.None).ConfigureAwait(false);
            return sidecarSubPath;
        }
        catch { }
        // Reached only after an exception swallowed above.
        return null;
    }

    /// <summary>
    /// Downloads the companion audio to a temporary file and merges it with the downloaded video
    /// through ffmpeg, replacing the destination only when the merge succeeds. Errors are logged
    /// and never rethrown, so the plain video stays usable.
    /// </summary>
    private async Task DownloadAndMergeCompanionAudioAsync(string? subtitleInputPath, CancellationToken cancellationToken)
    {
        if (_companionAudioUri == null || _companionAudioFetcher == null) return;
        var tempAudioPath = DestinationPath + ".audio_track.m4a";
        var finalExt = Path.GetExtension(DestinationPath);
        if (string.IsNullOrWhiteSpace(finalExt))
        {
            finalExt = ".mp4";
        }
        // The merged file keeps the final extension so ffmpeg picks the same container, for
        // example "clip.webm.merged.webm"; without an extension .mp4 is used.
        var tempMergedPath = DestinationPath + ".merged" + finalExt;
        try
        {
            using var audioCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The 25-second limit covers opening the audio response. The transfer itself runs as
            // long as data keeps coming, because a long video's audio takes longer; each read has
            // its own limit below.
            audioCts.CancelAfter(TimeSpan.FromSeconds(25));

            using var audioResp = await _companionAudioFetcher(_companionAudioUri, audioCts.Token).ConfigureAwait(false);
            // A non-success status silently leaves the video without the extra audio.
            if (!audioResp.IsSuccessStatusCode) return;

            var expectedAudioBytes = audioResp.Content.Headers.ContentLength;
            long audioReceived = 0;
            var audioStream = await audioResp.Content.ReadAsStreamAsync(audioCts.Token).ConfigureAwait(false);
            audioCts.CancelAfter(Timeout.InfiniteTimeSpan);
            try
            {
                await using var fs = new FileStream(tempAudioPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true);
                var buffer = new byte[65536];
                // The loop mirrors the single-stream copy: it reads to Content-Length when known,
                // and otherwise reads until end of stream.
                while (expectedAudioBytes == null || audioReceived < expectedAudioBytes.Value)
                {
                    var readSize = buffer.Length;
                    if (expectedAudioBytes.HasValue)
                    {
                        var remaining = expectedAudioBytes.Value - audioReceived;
                        if (remaining <= 0) break;
                        if (remaining < readSize) readSize = (int)remaining;
                    }

                    // Each read has five seconds; the caller's token and the now unlimited audio
                    // token still apply.
                    using var readCts = CancellationTokenSource.CreateLinkedTokenSource(audioCts.Token);
                    readCts.CancelAfter(TimeSpan.FromSeconds(5));
                    int read;
                    try
                    {
                        read = await audioStream.ReadAsync(buffer.AsMemory(0, readSize), readCts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && audioReceived > 0)
                    {
                        // A stall after some data ends the copy early; the length check below then
                        // decides whether to merge. A stall before any data escapes to the outer
                        // catch and is logged.
                        break;
                    }

                    if (read <= 0) break;
                    await fs.WriteAsync(buffer.AsMemory(0, read), audioCts.Token).ConfigureAwait(false);
                    audioReceived += read;
                }
                // Flushed with no token so the partial or complete file is consistent before the
                // size checks.
                await fs.FlushAsync(CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                await audioStream.DisposeAsync().ConfigureAwait(false);
            }

            // Audio under 512 bytes is not worth merging, and audio cut short of its announced
            // length would cut the video short too (the merge keeps the shorter stream), so in
            // both cases the video is left untouched.
            if (!File.Exists(tempAudioPath) || new FileInfo(tempAudioPath).Length < 512) return;
            if (expectedAudioBytes.HasValue && audioReceived < expectedAudioBytes.Value) return;

            // The current destination is the video input, and the output goes to a separate path,
            // because ffmpeg cannot write over its own input.
            var merged = await TryRemuxWithFfmpegAsync(DestinationPath, tempAudioPath, subtitleInputPath, tempMergedPath).ConfigureAwait(false);
            // The original is deleted first because File.Move without overwrite fails if the
            // target exists.
            if (merged && File.Exists(tempMergedPath))
            {
                File.Delete(DestinationPath);
                File.Move(tempMergedPath, DestinationPath);
            }
        }
        catch (Exception ex)
        {
            LogFfmpegDebug("Companion audio merge error: " + ex.Message);
        }
        finally
        {
            // Temp files are removed on every outcome; after a successful move the merged path no
            // longer exists.
            TryDeleteFile(tempAudioPath);
            TryDeleteFile(tempMergedPath);
        }
    }

    /// <summary>
    /// Rewrites the downloaded file through ffmpeg with stream copy, adding the subtitle when
    /// given. The original is replaced only on success, and failures are logged.
    /// </summary>
    private async Task RemuxSingleFileInPlaceAsync(string? subtitleInputPath)
    {
        var finalExt = Path.GetExtension(DestinationPath);
        if (string.IsNullOrWhiteSpace(finalExt))
        {
            finalExt = ".mkv";
        }
        // Output goes beside the original with the same extension, defaulting to .mkv when there
        // is none.
        var tempRemuxedPath = DestinationPath + ".remuxed" + finalExt;
        try
        {
            var merged = await TryRemuxWithFfmpegAsync(DestinationPath, null, subtitleInputPath, tempRemuxedPath).ConfigureAwait(false);
            if (merged && File.Exists(tempRemuxedPath))
            {
                File.Delete(DestinationPath);
                File.Move(tempRemuxedPath, DestinationPath);
            }
        }
        catch (Exception ex)
        {
            LogFfmpegDebug("In-place remux skipped: " + ex.Message);
        }
        finally
        {
            TryDeleteFile(tempRemuxedPath);
        }
    }

    /// <summary>
    /// Runs ffmpeg with a 15-second limit and returns true only for exit code 0 and an output
    /// larger than 1,024 bytes. It never throws: a missing executable, a timeout or an exception
    /// gives false.
    /// </summary>
    private static async Task<bool> TryRemuxWithFfmpegAsync(string videoInputPath, string? audioInputPath, string? subtitleInputPath, string outputPath)
    {
        var ffmpegPath = FindFfmpegExecutable();
        if (string.IsNullOrWhiteSpace(ffmpegPath))
        {
            LogFfmpegDebug("ffmpeg.exe not found in Tools or PATH.");
            return false;
        }

        try
        {
            // Clears a stale output so the existence and size checks below reflect only this run.
            if (File.Exists(outputPath)) File.Delete(outputPath);

            var hasAudio = !string.IsNullOrWhiteSpace(audioInputPath) && File.Exists(audioInputPath);
            // A subtitle is embedded only into .mkv output; for other containers the sidecar file
            // written earlier stays as the only subtitle.
            var hasSub = !string.IsNullOrWhiteSpace(subtitleInputPath) && File.Exists(subtitleInputPath) && outputPath.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase);

            var arguments = new List<string> { "-nostdin", "-y", "-loglevel", "warning", "-i", videoInputPath };
            if (hasAudio && hasSub)
            {
                // Input 0 is the video, 1 the audio and 2 the subtitle. Video is copied, audio
                // re-encoded to AAC, subtitles converted to SRT, and -shortest trims the output to
                // the shorter stream.
                arguments.AddRange(new[] { "-i", audioInputPath!, "-i", subtitleInputPath!, "-c:v", "copy", "-c:a", "aac", "-c:s", "srt", "-map", "0:v:0", "-map", "1:a:0", "-map", "2:s:0", "-shortest" });
            }
            else if (hasAudio)
            {
                arguments.AddRange(new[] { "-i", audioInputPath!, "-c:v", "copy", "-c:a", "aac", "-map", "0:v:0", "-map", "1:a:0", "-shortest" });
            }
            else if (hasSub)
            {
                // With no separate audio, all streams are copied, and only the subtitle stream is
                // converted to SRT.
                arguments.AddRange(new[] { "-i", subtitleInputPath!, "-c", "copy", "-c:s", "srt" });
            }
            else
            {
                // A plain container rewrite with every stream copied, used for the MPEG-TS to MKV
                // case.
                arguments.AddRange(new[] { "-c", "copy" });
            }
            arguments.Add(outputPath);

            LogFfmpegDebug($"Starting FFmpeg: \"{ffmpegPath}\" {string.Join(" ", arguments)}");

            var errorLog = new System.Text.StringBuilder();
            var psi = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            // ArgumentList passes each argument separately, so paths with spaces need no manual
            // quoting.
            foreach (var argument in arguments)
            {
                psi.ArgumentList.Add(argument);
            }

            using var proc = new Process { StartInfo = psi };
            // Both output pipes are drained so ffmpeg cannot block on a full pipe buffer.
            proc.OutputDataReceived += (_, _) => { /* absorb stdout */ };
            // Stderr is kept for the log but capped near 4,000 characters; lines past the cap are
            // dropped.
            proc.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data) && errorLog.Length < 4000) errorLog.AppendLine(e.Data); };
            proc.Start();
            // Closing stdin at once, alongside -nostdin, ensures ffmpeg never waits for keyboard
            // input.
            try { proc.StandardInput.Close(); } catch { }
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // Give FFmpeg up to 15 seconds max to remux
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            try
            {
                await proc.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The process tree is killed on timeout so no ffmpeg process keeps the input files
                // open.
                try { proc.Kill(entireProcessTree: true); } catch { }
                LogFfmpegDebug($"FFmpeg timed out after 15s. Stderr: {errorLog}");
                return false;
            }

            // The size floor rejects near-empty outputs that ffmpeg may leave behind even with
            // exit code 0.
            var ok = proc.ExitCode == 0 && File.Exists(outputPath) && new FileInfo(outputPath).Length > 1024;
            LogFfmpegDebug($"FFmpeg finished: ExitCode={proc.ExitCode}, ok={ok}. Stderr: {errorLog}");
            return ok;
        }
        catch (Exception ex)
        {
            LogFfmpegDebug("FFmpeg exception: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Appends a time-stamped line to a debug text file under the local application data folder.
    /// Every failure is swallowed so logging can never break a download.
    /// </summary>
    private static void LogFfmpegDebug(string message)
    {
        try
        {
            var logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AllTorrent");
            Directory.CreateDirectory(logDir);
            var logPath = Path.Combine(logDir, "ffmpeg-debug.txt");
            File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss.fff}] {message}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// Checks fixed locations in order: next to the application, its Tools folder, a per-user Tools
    /// folder, then a per-user links folder. It then scans each PATH entry and returns the first
    /// existing file, or null.
    /// </summary>
    private static string? FindFfmpegExecutable()
    {
        var baseDir = AppContext.BaseDirectory;
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        foreach (var path in new[]
        {
            Path.Combine(baseDir, "ffmpeg.exe"),
            Path.Combine(baseDir, "Tools", "ffmpeg.exe"),
            Path.Combine(localAppData, "AllTorrent", "Tools", "ffmpeg.exe"),
            Path.Combine(localAppData, "Microsoft", "WinGet", "Links", "ffmpeg.exe")
        })
        {
            if (File.Exists(path)) return path;
        }

        var envPath = Environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrWhiteSpace(envPath))
        {
            foreach (var folder in envPath.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    // The try block skips PATH entries that Path.Combine or File.Exists reject,
                    // such as entries with invalid characters.
                    var candidate = Path.Combine(folder.Trim(), "ffmpeg.exe");
                    if (File.Exists(candidate)) return candidate;
                }
                catch { }
            }
        }

        return null;
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// True when the file starts like MPEG-TS: the sync byte 0x47 at offsets 0 and 188, and at 376
    /// when the file is that long. A missing or unreadable file gives false.
    /// </summary>
    internal static bool IsLikelyMpegTsFile(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // 377 bytes reach offset 376, the start of the third 188-byte packet.
            var header = new byte[377];
            var read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
            // read > 188 makes offset 188 valid. For example, a 300-byte file checks offsets 0 and
            // 188 and skips 376.
            return read > 188 && header[0] == 0x47 && header[188] == 0x47 && (read <= 376 || header[376] == 0x47);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Fetches one segment with up to 8 attempts, decrypting it with AES-128 when it names a key.
    /// It reports whether any attempt hit a rate limit or timeout, which drives the batch throttle.
    /// </summary>
    private async Task<(byte[] Payload, bool RateLimited)> DownloadSingleHlsSegmentAsync(
        HlsMediaSegment segment,
        int index,
        int totalSegments,
        int initialDelayMs,
        CancellationToken cancellationToken)
    {
        if (initialDelayMs > 0)
        {
            await Task.Delay(initialDelayMs, cancellationToken).ConfigureAwait(false);
        }

        byte[]? aesKey = null;
        // The key is fetched before the segment and shared through the cache; a key failure
        // escapes without segment retries.
        if (segment.KeyUri is not null)
        {
            aesKey = await GetOrDownloadHlsKeyAsync(segment.KeyUri, cancellationToken).ConfigureAwait(false);
        }

        const int maxSegmentAttempts = 8;
        var wasRateLimited = false;

        // Attempts 1 to 7 may retry, and on attempt 8 every failure escapes to the batch and ends
        // the download.
        for (var attempt = 1; attempt <= maxSegmentAttempts; attempt++)
        {
            if (IsPaused)
            {
                await WaitWhilePausedAsync(cancellationToken).ConfigureAwait(false);
            }

            // Twelve seconds covers both the request and reading the body for one attempt.
            using var segmentCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            segmentCts.CancelAfter(TimeSpan.FromSeconds(12));
            HttpResponseMessage? segResponse = null;
            try
            {
                segResponse = await _hlsSegmentFetcher!(segment.Uri, segmentCts.Token).ConfigureAwait(false);
                
                // Status 429, 408 and any 5xx count as throttling: they are marked as rate limited
                // and retried after a server-guided delay.
                if (segResponse.StatusCode == System.Net.HttpStatusCode.TooManyRequests || 
                    (int)segResponse.StatusCode >= 500 || 
                    segResponse.StatusCode == System.Net.HttpStatusCode.RequestTimeout)
                {
                    wasRateLimited = true;
                    if (attempt >= maxSegmentAttempts)
                    {
                        throw new HttpRequestException($"HLS segment {index + 1}/{totalSegments} failed with HTTP {(int)segResponse.StatusCode} after {maxSegmentAttempts} retries.");
                    }

                    // The delay is read before the response is disposed, since it comes from the
                    // response headers.
                    var delay = GetRetryAfterDelay(segResponse, attempt);
                    segResponse.Dispose();
                    segResponse = null;
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // Other failures such as 404 throw here, and before the final attempt the general
                // catch below retries them after a linear delay.
                if (!segResponse.IsSuccessStatusCode)
                {
                    throw new HttpRequestException($"HLS segment {index + 1}/{totalSegments} failed with HTTP {(int)segResponse.StatusCode}.");
                }

                var segmentBytes = await segResponse.Content.ReadAsByteArrayAsync(segmentCts.Token).ConfigureAwait(false);

                if (aesKey != null && segmentBytes.Length > 0)
                {
                    // An IV from the playlist wins; otherwise one is built from the segment's
                    // zero-based position in this list.
                    var iv = segment.InitializationVector ?? CreateSequenceIvForFallback(index);
                    segmentBytes = DecryptAes128Cbc(segmentBytes, aesKey, iv);
                }

                return (segmentBytes, wasRateLimited);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && attempt < maxSegmentAttempts)
            {
                // An attempt timeout counts as throttling and waits 500 ms times the attempt
                // number, so 500, 1,000, 1,500 ms and so on.
                wasRateLimited = true;
                await Task.Delay(TimeSpan.FromMilliseconds(500 * attempt), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException && attempt < maxSegmentAttempts)
            {
                // Other errors wait 1,000 ms times the attempt number before the next try.
                await Task.Delay(TimeSpan.FromMilliseconds(1000 * attempt), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // The finally block disposes the response from any path; after the throttling
                // branch the reference is already null.
                segResponse?.Dispose();
            }
        }

        return (Array.Empty<byte>(), wasRateLimited);
    }

    /// <summary>
    /// Returns the cached key task for this URI or starts one. Concurrent callers share a single
    /// download, and a failed download is evicted so a later segment can try again.
    /// </summary>
    private async Task<byte[]> GetOrDownloadHlsKeyAsync(Uri keyUri, CancellationToken cancellationToken)
    {
        // GetOrAdd may build a spare Lazy in a race, but only the stored one's Value is read, so
        // only one fetch starts.
        var lazyTask = _hlsKeyCache.GetOrAdd(keyUri, uri => new Lazy<Task<byte[]>>(() => FetchHlsKeyBytesAsync(uri, cancellationToken)));
        try
        {
            return await lazyTask.Value.ConfigureAwait(false);
        }
        catch
        {
            _hlsKeyCache.TryRemove(keyUri, out _);
            throw;
        }
    }

    /// <summary>
    /// Fetches the 16-byte key, retrying non-success statuses up to 4 times with waits of 600,
    /// 1,200 and 1,800 ms. An exception from the fetch, or a key of the wrong size, ends the loop
    /// at once.
    /// </summary>
    private async Task<byte[]> FetchHlsKeyBytesAsync(Uri keyUri, CancellationToken cancellationToken)
    {
        const int maxAttempts = 4;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            using var keyCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            keyCts.CancelAfter(TimeSpan.FromSeconds(10));
            using var response = await _hlsSegmentFetcher!(keyUri, keyCts.Token).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                var keyBytes = await response.Content.ReadAsByteArrayAsync(keyCts.Token).ConfigureAwait(false);
                // AES-128 needs exactly 16 key bytes; any other size is rejected before it reaches
                // the cipher.
                if (keyBytes.Length != 16)
                {
                    throw new InvalidDataException($"Invalid HLS AES-128 key size ({keyBytes.Length} bytes; expected 16 bytes).");
                }
                return keyBytes;
            }

            if (attempt >= maxAttempts)
            {
                throw new HttpRequestException($"Could not download HLS AES-128 decryption key (HTTP {(int)response.StatusCode}).");
            }

            await Task.Delay(TimeSpan.FromMilliseconds(600 * attempt), cancellationToken).ConfigureAwait(false);
        }

        throw new HttpRequestException("Could not download HLS AES-128 decryption key.");
    }

    /// <summary>
    /// Decrypts CBC data with PKCS7 padding first, and on a padding error retries without padding
    /// when the length is a whole number of 16-byte blocks. Other lengths let the exception escape,
    /// which fails that segment attempt.
    /// </summary>
    private static byte[] DecryptAes128Cbc(byte[] cipherData, byte[] key, byte[] iv)
    {
        using var aes = System.Security.Cryptography.Aes.Create();
        aes.KeySize = 128;
        aes.BlockSize = 128;
        aes.Mode = System.Security.Cryptography.CipherMode.CBC;
        // Default to PKCS7 padding, but handle servers that send raw AES blocks without padding properly
        aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
        aes.Key = key;
        aes.IV = iv;

        using var decryptor = aes.CreateDecryptor();
        try
        {
            return decryptor.TransformFinalBlock(cipherData, 0, cipherData.Length);
        }
        catch (System.Security.Cryptography.CryptographicException) when (cipherData.Length % 16 == 0)
        {
            // Fallback: treat as NoPadding if the stream block count is exact (no padding included)
            aes.Padding = System.Security.Cryptography.PaddingMode.None;
            // The unpadded result keeps every decrypted byte, including any trailing bytes that
            // were not valid padding.
            using var decNoPad = aes.CreateDecryptor();
            return decNoPad.TransformFinalBlock(cipherData, 0, cipherData.Length);
        }
    }

    /// <summary>
    /// Builds a 16-byte IV with the index as a big-endian 64-bit number in the last 8 bytes. For
    /// index 5 that gives fifteen zero bytes followed by 0x05.
    /// </summary>
    private static byte[] CreateSequenceIvForFallback(int index)
    {
        var iv = new byte[16];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(iv.AsSpan(8, 8), (ulong)index);
        return iv;
    }

    /// <summary>
    /// Follows Retry-After as a delay or as a date, capped at 30 seconds. Without usable header
    /// values it waits 2 seconds per attempt up to 15, so attempt 1 waits 2 s and attempt 7 waits
    /// 14 s.
    /// </summary>
    private static TimeSpan GetRetryAfterDelay(HttpResponseMessage response, int attempt)
    {
        var retryAfter = response.Headers.RetryAfter;
        if (retryAfter != null)
        {
            if (retryAfter.Delta != null && retryAfter.Delta.Value > TimeSpan.Zero)
            {
                return retryAfter.Delta.Value < TimeSpan.FromSeconds(30) ? retryAfter.Delta.Value : TimeSpan.FromSeconds(30);
            }

            if (retryAfter.Date != null)
            {
                // A Retry-After date already in the past falls through to the attempt-based delay.
                var delta = retryAfter.Date.Value - DateTimeOffset.UtcNow;
                if (delta > TimeSpan.Zero)
                {
                    return delta < TimeSpan.FromSeconds(30) ? delta : TimeSpan.FromSeconds(30);
                }
            }
        }

        return TimeSpan.FromSeconds(Math.Min(15, 2 * attempt));
    }

    /// <summary>
    /// Opens a continuation at offset before releasing the old stream and response. If opening
    /// fails, the exception escapes and the old pair stays in place for Dispose.
    /// </summary>
    private async Task ReconnectRangeAsync(long offset, CancellationToken cancellationToken)
    {
        if (_rangeReconnector != null)
        {
            var oldResponse = _response;
            var oldInput = _input;
            var result = await _rangeReconnector(offset, cancellationToken).ConfigureAwait(false);

            try
            {
                oldInput?.Dispose();
            }
            catch
            {
            }

            try
            {
                oldResponse?.Dispose();
            }
            catch
            {
            }

            // The run loop reads _input on its next pass, so the swap takes effect without
            // restarting the loop.
            _response = result.Response;
            _input = result.Stream;
        }
    }

    /// <summary>
    /// Idempotent through the flag. It releases any paused waiter and the current stream and
    /// response, and the run methods call it when they finish.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Without this, a loop waiting in WaitWhilePausedAsync would never wake after the session
        // ends.
        Resume();
        _input?.Dispose();
        _response?.Dispose();
    }
}
