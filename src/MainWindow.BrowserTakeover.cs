/*
 * Lets the main window take a download away from Chrome and run it itself, driven by JSON payloads
 * that describe one Chrome download each. AcceptBrowserDownloadAsync handles a single event: on a
 * "created" event it asks the user through a capture dialog, opens an HTTP session and starts the
 * transfer; other events only update a row that Chrome still manages. PrepareBrowserDownloadAsync
 * and CommitBrowserDownloadAsync split the same work into two calls that must come in that order.
 * Prepare validates, asks the user, tries to open a session and parks the result in
 * _preparedBrowserDownloads. Commit claims that entry, retries a missing session once, and then
 * either starts the transfer or falls back to a WebView2 download. All three methods share
 * _browserTakeoverAttempts under _browserTakeoverLock so the same download id is not taken over
 * twice, and their failure paths remove the id again.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

using System.Windows.Threading;
using TorrentClient.Models;
using TorrentClient.Services;
using static TorrentClient.Services.BrowserHttpDownloadService;

namespace TorrentClient;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true when the event was used: a created download the user agreed to take over, an
    /// update to a known or new Chrome row, or any event for a download already managed here.
    /// Returns false for unparsable JSON, a missing Int32 downloadId, a url that is not absolute
    /// http or https, an unsupported capture, a duplicate attempt, a cancelled dialog or a failed
    /// session start, so Chrome keeps the download.
    /// </summary>
    public async Task<bool> AcceptBrowserDownloadAsync(string json)
    {
        // These locals sit outside the try so the dispatcher callback and the catch blocks can
        // reach them; accepted is only set inside the Invoke callback and read after it returns.
        var accepted = false;
        // Holds an opened session until it is handed to RunTakenOverDownloadAsync, after which it
        // is set back to null so the outer catch cannot dispose a running transfer.
        BrowserHttpDownloadSession? takeoverSession = null;
        int downloadId = -1;
        string? parsedUrl = null;
        string? parsedReferer = null;
        string eventName = "created";
        string? filename = null;
        string? finalUrl = null;
        string? mimeType = null;
        string? state = null;
        string? error = null;
        long bytesReceived = 0;
        long totalBytes = 0;

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            // A non-numeric id, or one that does not fit an Int32, rejects the whole event.
            if (!root.TryGetProperty("downloadId", out var idElement) ||
                !idElement.TryGetInt32(out downloadId))
                return false;

            if (!root.TryGetProperty("url", out var urlElement) ||
                urlElement.ValueKind != JsonValueKind.String)
                return false;

            parsedUrl = urlElement.GetString();
            if (!Uri.TryCreate(parsedUrl, UriKind.Absolute, out var parsedUri) ||
                (parsedUri.Scheme != Uri.UriSchemeHttp && parsedUri.Scheme != Uri.UriSchemeHttps))
                return false;
            parsedUrl = parsedUri.AbsoluteUri;

            // Accepts either key and lower-cases it, so " Progress " becomes "progress" and
            // matches the status switch below; a payload with neither key counts as a creation.
            eventName = (GetJsonString(root, "event") ?? GetJsonString(root, "eventType") ?? "created")
                .Trim()
                .ToLowerInvariant();
            filename = GetJsonString(root, "filename");
            finalUrl = GetJsonString(root, "finalUrl");
            mimeType = GetJsonString(root, "mimeType");
            state = GetJsonString(root, "state");
            error = GetJsonString(root, "error");
            bytesReceived = GetJsonInt64(root, "bytesReceived");
            totalBytes = GetJsonInt64(root, "totalBytes");
            parsedReferer = GetJsonString(root, "referrer");

            // Cookies and user agent are only forwarded to the session request and are not stored
            // on the row.
            var eventCookies = GetJsonString(root, "cookies");
            var eventUserAgent = GetJsonString(root, "userAgent");

            // Only creation events are filtered, so later progress or completion events for a
            // download still reach the update path.
            if (eventName == "created" && !IsSupportedBrowserCapture(parsedUrl, finalUrl, filename))
                return false;

            if (eventName == "created")
            {
                lock (_browserTakeoverLock)
                {
                    // A failed Add means this id already has a takeover in flight or done, so the
                    // repeat event is refused. On success the id is left in the set.
                    if (!_browserTakeoverAttempts.Add(downloadId))
                        return false;
                }

                DownloadCaptureWindow? captureWindow = null;
                try
                {
                    BringMainWindowToFront();

                    // Prefers Chrome's finalUrl when it is an absolute http or https url, for
                    // example a redirect target, and otherwise uses the validated original url.
                    string requestUrl = Uri.TryCreate(finalUrl, UriKind.Absolute, out var chromeUri)
                        && (chromeUri.Scheme == Uri.UriSchemeHttp || chromeUri.Scheme == Uri.UriSchemeHttps)
                        ? chromeUri.AbsoluteUri
                        : parsedUrl!;

                    // Path.GetFileName strips any folder part, so "C:\Downloads\a.zip" is offered
                    // as "a.zip"; this path never offers separate audio or subtitle tracks.
                    captureWindow = new DownloadCaptureWindow(
                        requestUrl,
                        string.IsNullOrWhiteSpace(filename) ? null : Path.GetFileName(filename),
                        _downloadPath,
                        false,
                        false);
                    // The dialog is only owned by the main window when that window is loaded and
                    // shown; otherwise it centres on the screen.
                    if (IsLoaded && IsVisible)
                    {
                        captureWindow.Owner = this;
                        captureWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    }
                    else
                    {
                        captureWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    }
                    // Raises the dialog once it has loaded, since the download starts from the
                    // browser while this app may be in the background.
                    captureWindow.Loaded += (_, _) => ForceWindowToForeground(captureWindow);

                    // Cancelling frees the id, so a later creation event for the same download can
                    // ask again.
                    if (captureWindow.ShowDialog() != true)
                    {
                        lock (_browserTakeoverLock)
                        {
                            _browserTakeoverAttempts.Remove(downloadId);
                        }
                        return false;
                    }

                    // The 20-second limit only bounds starting the session; the source is disposed
                    // when this try block ends.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                    // The original url is passed as the fallback in case requestUrl is the final
                    // url.
                    takeoverSession = await _browserHttpDownloadService.BeginAsync(
                        requestUrl,
                        captureWindow.DownloadFolder,
                        parsedReferer,
                        timeout.Token,
                        preferredFileName: captureWindow.FileName,
                        fallbackRequestUrl: parsedUrl,
                        cookies: eventCookies,
                        userAgent: eventUserAgent);
                }
                catch (Exception ex)
                {
                    // Frees the id and drops any half-opened session before reporting.
                    takeoverSession?.Dispose();
                    lock (_browserTakeoverLock)
                    {
                        _browserTakeoverAttempts.Remove(downloadId);
                    }
                    // The message is copied before queuing, and BeginInvoke shows the box later,
                    // so false is returned without waiting for the user.
                    var errorMessage = ex.Message;
                    _ = Dispatcher.BeginInvoke(() =>
                    {
                        if (_isClosing) return;
                        MessageBox.Show(
                            this,
                            "AllTorrent could not start this download.\n\n" + errorMessage +
                            "\n\nChrome will continue handling the download.",
                            "Download Capture",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    });
                    return false;
                }
            }

            // Invoke runs synchronously on the UI thread, so the collection changes are made there
            // and accepted is set before the return below reads it.
            Dispatcher.Invoke(() =>
            {
                if (_isClosing)
                {
                    // Nothing is shown while the window closes; accepted stays false.
                    takeoverSession?.Dispose();
                    return;
                }

                if (_browserDownloadsById.TryGetValue(downloadId, out var existingManaged) &&
                    existingManaged.IsManagedByAllTorrent)
                {
                    // Chrome can re-emit creation/progress events after we've
                    // already taken ownership. Do not demote the transfer back
                    // to Chrome-managed or overwrite our live progress.
                    accepted = true;
                    return;
                }

                // A session exists only for a creation event that was taken over.
                if (takeoverSession != null)
                {
                    if (!_browserDownloadsById.TryGetValue(downloadId, out var takenOver))
                    {
                        // Creates the row if no earlier event added one, keeping the id map and
                        // the bound list in step.
                        takenOver = new DirectDownloadItem(downloadId, parsedUrl!);
                        _browserDownloadsById[downloadId] = takenOver;
                        _browserDownloads.Add(takenOver);
                    }

                    takenOver.BeginAllTorrentTransfer(
                        takeoverSession.DestinationPath,
                        takeoverSession.TotalBytes,
                        takeoverSession.IsVideoDownload,
                        parsedReferer);

                    _torrentView?.Refresh();
                    UpdateLibraryCounts();
                    if (TorrentGrid.SelectedItem == takenOver)
                        UpdateBrowserDownloadDetails(takenOver);
                    StatusText.Text = $"AllTorrent took over: {takenOver.Name}";

                    // One cancellation source per id lets the transfer be stopped later through
                    // _browserTransferCancellation.
                    var transferCancellation = new CancellationTokenSource();
                    _browserTransferCancellation[downloadId] = transferCancellation;
                    // Ownership moves to the runner here; clearing the local stops the catch from
                    // disposing it.
                    var sessionToRun = takeoverSession;
                    takeoverSession = null;
                    // Started without awaiting, so the event call returns while the transfer keeps
                    // running.
                    _ = RunTakenOverDownloadAsync(
                        downloadId,
                        takenOver,
                        sessionToRun,
                        transferCancellation.Token);

                    accepted = true;
                    return;
                }

                // With no session the download stays with Chrome, and the event only mirrors its
                // state into a row.
                if (!_browserDownloadsById.TryGetValue(downloadId, out var item))
                {
                    item = new DirectDownloadItem(downloadId, parsedUrl!);
                    _browserDownloadsById[downloadId] = item;
                    _browserDownloads.Add(item);
                }

                // All parsed fields go to the row; numeric fields keep the zero defaults when the
                // payload lacks them.
                item.UpdateFromBrowserEvent(
                    eventName,
                    parsedUrl,
                    filename,
                    finalUrl,
                    mimeType,
                    state,
                    error,
                    bytesReceived,
                    totalBytes);

                _torrentView?.Refresh();
                UpdateLibraryCounts();

                if (TorrentGrid.SelectedItem == item)
                    UpdateBrowserDownloadDetails(item);

                // Unknown event names, including "created", fall to the captured message.
                StatusText.Text = eventName switch
                {
                    "complete" => $"Chrome download completed: {item.Name}",
                    "interrupted" => $"Chrome download interrupted: {item.Name}",
                    "progress" => $"Chrome download: {item.Name} — {item.ProgressText}",
                    _ => $"Chrome download captured: {item.Name}"
                };

                accepted = true;
            });

            return accepted;
        }
        catch (Exception)
        {
            // Covers JSON parse errors and anything thrown inside the Invoke callback.
            takeoverSession?.Dispose();
            return false;
        }
    }

    /// <summary>
    /// First of two calls: validates the payload, asks the user, tries to open a session and stores
    /// a PreparedBrowserDownload. It returns true only when the entry is stored, even if no session
    /// could be opened; CommitBrowserDownloadAsync must follow to start anything.
    /// </summary>
    public async Task<bool> PrepareBrowserDownloadAsync(string json)
    {
        // Off the UI thread the call re-enters itself there; the first await yields the inner task
        // and the second its bool.
        if (!Dispatcher.CheckAccess())
        {
            return await await Dispatcher.InvokeAsync(() => PrepareBrowserDownloadAsync(json));
        }

        BrowserHttpDownloadSession? session = null;
        int downloadId = -1;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            // Negative ids are refused as well as missing or non-Int32 ones.
            if (!root.TryGetProperty("downloadId", out var idElement) ||
                !idElement.TryGetInt32(out downloadId) || downloadId < 0)
                return false;

            var url = GetJsonString(root, "url");
            var finalUrl = GetJsonString(root, "finalUrl");
            var audioUrl = GetJsonString(root, "audioUrl");
            var subtitleUrl = GetJsonString(root, "subtitleUrl");
            var filename = GetJsonString(root, "filename");
            var referrer = GetJsonString(root, "referrer");
            // The page url falls back to the referrer when the payload has none.
            var pageUrl = GetJsonString(root, "pageUrl") ?? referrer;
            var cookies = GetJsonString(root, "cookies");
            var userAgent = GetJsonString(root, "userAgent");

            if (!Uri.TryCreate(url, UriKind.Absolute, out var parsedUri) ||
                (parsedUri.Scheme != Uri.UriSchemeHttp && parsedUri.Scheme != Uri.UriSchemeHttps))
                return false;
            url = parsedUri.AbsoluteUri;
            // A bad finalUrl is dropped to null rather than rejecting the download, so the
            // original url is used.
            if (!string.IsNullOrWhiteSpace(finalUrl))
            {
                if (!Uri.TryCreate(finalUrl, UriKind.Absolute, out var parsedFinalUri) ||
                    (parsedFinalUri.Scheme != Uri.UriSchemeHttp && parsedFinalUri.Scheme != Uri.UriSchemeHttps))
                {
                    finalUrl = null;
                }
            }

            if (!IsSupportedBrowserCapture(url, finalUrl, filename))
                return false;

            lock (_browserTakeoverLock)
            {
                // Refuses an id that is already prepared or already in a takeover.
                if (_preparedBrowserDownloads.ContainsKey(downloadId) ||
                    !_browserTakeoverAttempts.Add(downloadId))
                    return false;
            }

            try
            {
                BringMainWindowToFront();

                var requestUrl = !string.IsNullOrWhiteSpace(finalUrl) ? finalUrl! : url;
                var suggestedName = GetSuggestedFileNameFromUrls(finalUrl, url);
                // Treats a name as placeholder-like when it contains "_storage_", starts with
                // "http", or ends with the url-derived name plus more than five extra characters.
                // With suggested "video.mp4" (9 characters), "prefix-video.mp4" (16 > 14) is a
                // placeholder but "a-video.mp4" (11) is not.
                bool isPlaceholder = !string.IsNullOrWhiteSpace(filename) &&
                    (filename.Contains("_storage_", StringComparison.OrdinalIgnoreCase) ||
                     filename.StartsWith("http", StringComparison.OrdinalIgnoreCase) ||
                     (suggestedName != null && filename.EndsWith(suggestedName, StringComparison.OrdinalIgnoreCase) && filename.Length > suggestedName.Length + 5));

                string defaultFileName;
                // Placeholder or empty names take the url-derived name first, then the sanitised
                // browser name, then "download".
                if (string.IsNullOrWhiteSpace(filename) || isPlaceholder)
                {
                    defaultFileName = suggestedName ?? (!string.IsNullOrWhiteSpace(filename) ? SanitizeSuggestedFileName(filename) : "download");
                }
                else
                {
                    defaultFileName = SanitizeSuggestedFileName(filename);
                }
                // The audio and subtitle flags are true only when the payload carried those urls.
                var captureWindow = new DownloadCaptureWindow(
                    requestUrl,
                    defaultFileName,
                    _downloadPath,
                    !string.IsNullOrWhiteSpace(audioUrl),
                    !string.IsNullOrWhiteSpace(subtitleUrl));
                if (IsLoaded && IsVisible)
                {
                    captureWindow.Owner = this;
                    captureWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                else
                {
                    captureWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                captureWindow.Loaded += (_, _) => ForceWindowToForeground(captureWindow);

                // Cancelling frees the id and records nothing, so Chrome keeps the download.
                if (captureWindow.ShowDialog() != true)
                {
                    lock (_browserTakeoverLock)
                    {
                        _browserTakeoverAttempts.Remove(downloadId);
                    }
                    StatusText.Text = "Browser download cancelled.";
                    return false;
                }

                var selectedFolder = captureWindow.DownloadFolder;
                var selectedFileName = captureWindow.FileName;
                // A different folder, compared case-insensitively, becomes the new default and is
                // saved; a settings failure does not stop the download.
                if (!string.IsNullOrWhiteSpace(selectedFolder) &&
                    !string.Equals(_downloadPath, selectedFolder, StringComparison.OrdinalIgnoreCase))
                {
                    _downloadPath = selectedFolder;
                    try
                    {
                        var settings = await _settingsService.LoadAsync();
                        settings.DefaultDownloadFolder = _downloadPath;
                        await _settingsService.SaveAsync(settings);
                    }
                    catch (Exception) { /* settings persistence is non-critical */ }
                }

                StatusText.Text = $"Connecting to {parsedUri.Host}...";
                
                // The original url becomes a fallback only when the request goes to finalUrl.
                var fallbackRequestUrl = !string.IsNullOrWhiteSpace(finalUrl) ? url : null;
                

                var candidatePath = Path.Combine(selectedFolder, selectedFileName);
                string? resumeExistingPath = null;
                // Looks for a paused, unfinished row of this app writing to the same full path,
                // compared case-insensitively.
                var existingPausedItem = _browserDownloads.FirstOrDefault(d => d.IsManagedByAllTorrent && !d.IsCompleted && !d.IsDownloading && !string.IsNullOrWhiteSpace(d.DestinationPath) && string.Equals(Path.GetFullPath(d.DestinationPath), Path.GetFullPath(candidatePath), StringComparison.OrdinalIgnoreCase));
                if (existingPausedItem != null && File.Exists(existingPausedItem.DestinationPath))
                {
                    long actualFileSize = new FileInfo(existingPausedItem.DestinationPath).Length;
                    // Resume only when the file is still short of the known size or the size is
                    // unknown. With TotalBytes 1000, a 400-byte file resumes, while a 1000-byte
                    // file starts a fresh session.
                    if (!existingPausedItem.TotalBytes.HasValue || actualFileSize < existingPausedItem.TotalBytes.Value)
                    {
                        resumeExistingPath = existingPausedItem.DestinationPath;
                    }
                }
                
                try
                {
                    // The 15-second token cancels both the start of Task.Run and the request
                    // itself.
                    using var prepareTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                    session = await Task.Run(() => _browserHttpDownloadService.BeginAsync(
                        requestUrl,
                        selectedFolder,
                        referrer,
                        prepareTimeout.Token,
                        preferredFileName: selectedFileName,
                        fallbackRequestUrl: fallbackRequestUrl,
                        cookies: cookies,
                        userAgent: userAgent,
                        resumeExistingPath: resumeExistingPath,
                        resumeFromOffset: 0,
                        audioUrl: audioUrl,
                        subtitleUrl: subtitleUrl), prepareTimeout.Token);
                }
                catch (Exception sessionEx)
                {
                    // Any failure leaves session null; unless one of the cases below returns, the
                    // prepared entry is still stored and Commit retries or falls back to WebView2.
                    StatusText.Text = $"Direct connect note: {sessionEx.Message}";
                    session?.Dispose();
                    session = null;

                    // A 403 hands the download back to Chrome, which holds the session the server
                    // expects.
                    if (sessionEx is System.Net.Http.HttpRequestException hre && hre.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        lock (_browserTakeoverLock) { _browserTakeoverAttempts.Remove(downloadId); }
                        StatusText.Text = "Server requires browser session (403); handed back to Chrome.";
                        return false;
                    }

                    bool isStreamingOrHls = requestUrl.Contains(".m3u8", StringComparison.OrdinalIgnoreCase) ||
                                            requestUrl.Contains(".mpd", StringComparison.OrdinalIgnoreCase) ||
                                            requestUrl.Contains("playlist", StringComparison.OrdinalIgnoreCase) ||
                                            selectedFileName.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) ||
                                            selectedFileName.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase) ||
                                            selectedFileName.EndsWith(".ts", StringComparison.OrdinalIgnoreCase);

                    if (isStreamingOrHls)
                    {
                        lock (_browserTakeoverLock) { _browserTakeoverAttempts.Remove(downloadId); }
                        var err = sessionEx.Message;
                        StatusText.Text = "HLS stream error: " + err;
                        _ = Dispatcher.BeginInvoke(() =>
                        {
                            if (_isClosing) return;
                            MessageBox.Show(
                                this,
                                "AllTorrent could not download this HLS stream:\n\n" + err,
                                "HLS Stream Capture",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                        });
                        return false;
                    }
                }

                // Checked again because the awaits above let the window start closing or another
                // call prepare the same id.
                lock (_browserTakeoverLock)
                {
                    if (_isClosing || _preparedBrowserDownloads.ContainsKey(downloadId))
                    {
                        session?.Dispose();
                        session = null;
                        _browserTakeoverAttempts.Remove(downloadId);
                        return false;
                    }

                    _preparedBrowserDownloads[downloadId] = new PreparedBrowserDownload(
                        session,
                        requestUrl,
                        fallbackRequestUrl,
                        selectedFolder,
                        selectedFileName,
                        referrer,
                        pageUrl,
                        cookies,
                        userAgent,
                        audioUrl,
                        subtitleUrl,
                        resumeExistingPath);
                    // The stored entry now owns the session, so the catch below must not dispose
                    // it.
                    session = null;
                }

                // The id stays in _browserTakeoverAttempts until Commit finishes or fails.
                return true;
            }
            catch (Exception)
            {
                // Any other failure after the guard frees the id and drops the session.
                session?.Dispose();
                lock (_browserTakeoverLock)
                {
                    _browserTakeoverAttempts.Remove(downloadId);
                }
                return false;
            }
        }
        catch (Exception)
        {
            // Only reached for errors before the guard, such as bad JSON, so there is no id to
            // free.
            session?.Dispose();
            return false;
        }
    }

    /// <summary>
    /// Second call: claims the entry stored by PrepareBrowserDownloadAsync for this id and starts
    /// it. Returns true for a download already managed here, for a started transfer, or for a
    /// started WebView2 fallback; false when nothing was prepared, the window is closing or every
    /// start fails.
    /// </summary>
    public async Task<bool> CommitBrowserDownloadAsync(int downloadId)
    {
        if (!Dispatcher.CheckAccess())
        {
            // Same UI-thread marshalling as Prepare.
            return await await Dispatcher.InvokeAsync(() => CommitBrowserDownloadAsync(downloadId));
        }

        PreparedBrowserDownload? prepared;
        lock (_browserTakeoverLock)
        {
            // A repeat commit for a download already managed here succeeds without doing anything.
            if (_browserDownloadsById.TryGetValue(downloadId, out var managed) &&
                managed.IsManagedByAllTorrent)
                return true;
            if (!_preparedBrowserDownloads.TryGetValue(downloadId, out prepared))
                return false;

            // Removing the entry under the lock lets only one caller claim it.
            _preparedBrowserDownloads.Remove(downloadId);
            StatusText.Text = $"Starting download: {prepared.FileName}...";
        }

        var session = prepared.Session;
        if (session == null && !_isClosing)
        {
            // Prepare produced no session; retry once directly.
            try
            {
                // Waits 150 ms, then gives the single retry 12 seconds, with the same url,
                // fallback and resume path as Prepare used.
                await Task.Delay(150);
                using var retryTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                session = await Task.Run(() => _browserHttpDownloadService.BeginAsync(
                    prepared.Url,
                    prepared.DownloadFolder,
                    prepared.Referrer,
                    retryTimeout.Token,
                    preferredFileName: prepared.FileName,
                    fallbackRequestUrl: prepared.FallbackUrl,
                    cookies: prepared.Cookies,
                    userAgent: prepared.UserAgent,
                    resumeExistingPath: prepared.ResumeExistingPath,
                    audioUrl: prepared.AudioUrl,
                    subtitleUrl: prepared.SubtitleUrl), retryTimeout.Token);
            }
            catch (Exception)
            {
                session?.Dispose();
                session = null;
            }
        }

        // Checked after the retry await too, since the window may have begun closing meanwhile.
        if (_isClosing)
        {
            session?.Dispose();
            lock (_browserTakeoverLock)
            {
                _browserTakeoverAttempts.Remove(downloadId);
            }
            return false;
        }

        try
        {
            if (session != null)
            {
                DirectDownloadItem managedItem;
                lock (_browserTakeoverLock)
                {
                    // Matches against the session's destination, which may differ from the name
                    // Prepare picked, so a paused row for that file is reused instead of adding a
                    // second row.
                    var existingPausedItem = _browserDownloads.FirstOrDefault(d =>
                        d.IsManagedByAllTorrent &&
                        !d.IsCompleted &&
                        !d.IsDownloading &&
                        !string.IsNullOrWhiteSpace(d.DestinationPath) &&
                        string.Equals(Path.GetFullPath(d.DestinationPath), Path.GetFullPath(session.DestinationPath), StringComparison.OrdinalIgnoreCase));

                    if (existingPausedItem != null)
                    {
                        // The paused row is re-keyed from its old id to this download id.
                        _browserDownloadsById.Remove(existingPausedItem.DownloadId);
                        managedItem = existingPausedItem;
                        _browserDownloadsById[downloadId] = managedItem;

                        // Progress restarts from the file on disk when present, for example a
                        // 400-byte partial file resumes at 400, and otherwise from the row's own
                        // count.
                        long resumedBytes = File.Exists(session.DestinationPath) ? new FileInfo(session.DestinationPath).Length : managedItem.DownloadedBytes;
                        managedItem.RestoreAllTorrentState(prepared.Url, session.DestinationPath, resumedBytes, session.TotalBytes, "Downloading", null, prepared.Referrer, prepared.PageUrl);
                        managedItem.ResumeAllTorrentTransfer();
                    }
                    else
                    {
                        // A new row is made only when neither a paused match nor a row under this
                        // id exists.
                        if (!_browserDownloadsById.TryGetValue(downloadId, out managedItem))
                        {
                            managedItem = new DirectDownloadItem(downloadId, prepared.Url);
                            _browserDownloadsById[downloadId] = managedItem;
                            _browserDownloads.Add(managedItem);
                        }

                        managedItem.BeginAllTorrentTransfer(
                            session.DestinationPath,
                            session.TotalBytes,
                            session.IsVideoDownload,
                            prepared.Referrer,
                            prepared.PageUrl);
                    }
                }

                _torrentView?.Refresh();
                UpdateLibraryCounts();
                if (TorrentGrid.SelectedItem == managedItem)
                    UpdateBrowserDownloadDetails(managedItem);

                StatusText.Text = $"AllTorrent took over: {managedItem.Name}";

                var transferCancellation = new CancellationTokenSource();
                _browserTransferCancellation[downloadId] = transferCancellation;
                // Hands the session to the runner; the local is cleared so the catch will not
                // dispose it.
                var sessionToRun = session;
                session = null;
                _ = RunTakenOverDownloadAsync(
                    downloadId,
                    managedItem,
                    sessionToRun,
                    transferCancellation.Token);

                return true;
            }

            // Without any session the prepared data goes to the WebView2 path, and a refusal there
            // frees the id.
            var started = await StartWebView2ChromiumDownloadAsync(downloadId, prepared);
            if (!started)
            {
                lock (_browserTakeoverLock)
                {
                    _browserTakeoverAttempts.Remove(downloadId);
                }
            }
            return started;
        }
        catch (Exception)
        {
            // Frees the id and drops the session if setting up the transfer throws.
            session?.Dispose();
            lock (_browserTakeoverLock)
            {
                _browserTakeoverAttempts.Remove(downloadId);
            }
            return false;
        }
    }
}
