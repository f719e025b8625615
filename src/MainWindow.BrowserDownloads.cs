/*
 * Runs the browser-download side of the main window and a few window-level chores. Browser
 * downloads go one of two ways. A taken-over download runs in a session that reports progress into
 * its grid item. Otherwise a hidden WebView2 performs the transfer, and its download events update
 * the same item. The items are tracked in _browserDownloadsById, _preparedBrowserDownloads and
 * _browserTakeoverAttempts, and some methods here touch these under _browserTakeoverLock.
 * Collection handlers merge torrent and browser items into _allDownloads for the shared view. The
 * file also saves and restores managed HTTP downloads as JSON, finds playable media for HTTP and
 * torrent items, and closes the window to the tray or shuts down through OnClosing and
 * ShutdownAsync.
 */
using System.Collections.Specialized;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MonoTorrent;
using TorrentClient.Models;
using TorrentClient.Services;
using static TorrentClient.Services.BrowserHttpDownloadService;
using Window = System.Windows.Window;

namespace TorrentClient
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Starts a download through a hidden WebView2 when the direct takeover cannot be used.
        /// Returns true once the browser has started the download, within 20 seconds of
        /// navigation; the item follows it from there, and the finished file is moved to its
        /// unique path in the download folder. It returns false on timeout or on any exception,
        /// and the exception message goes to the status bar.
        /// </summary>
        private async Task<bool> StartWebView2ChromiumDownloadAsync(int downloadId, PreparedBrowserDownload prepared)
        {
            // Every failure in the setup, the cookie handling or the wait ends in the outer catch,
            // which shows the message and returns false. The caller never sees an exception.
            try
            {
                Directory.CreateDirectory(prepared.DownloadFolder);

                // The destination is chosen once, before navigation, and the Completed handler
                // below moves the finished temp file to exactly this path.
                string destinationPath = GetUniqueDestinationPath(
                    prepared.DownloadFolder,
                    prepared.FileName);

                // The WebView is created once and then reused by later fallback downloads, so the
                // handler attached in this block reads the current call from _fallbackDownload,
                // not from this first call's parameters.
                _fallbackDownload = (downloadId, prepared);
                // Only the first fallback call builds the control, creates the environment and
                // attaches the persistent handler. Later calls skip the whole block and only
                // change settings, cookies and the per-call handler.
                if (_fallbackDownloadWebView is null)
                {
                    // The control is 1x1 pixels, cannot be hit-tested and cannot take focus, so it
                    // is invisible to the user while still hosted in the window.
                    _fallbackDownloadWebView = new Microsoft.Web.WebView2.Wpf.WebView2
                    {
                        Width = 1,
                        Height = 1,
                        IsHitTestVisible = false,
                        Focusable = false
                    };

                    // The control joins TopAdHost and is never removed here, so later calls find
                    // it in place.
                    TopAdHost.Children.Add(_fallbackDownloadWebView);

                    // Create user data folder for WebView2
                    string webViewDataFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "AllTorrent",
                        "WebView2Data");
                    // The user data folder lives under local application data. Cookies and other
                    // profile state written into it persist between fallback downloads and between
                    // runs.
                    Directory.CreateDirectory(webViewDataFolder);

                    // Create WebView2 environment
                    var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                        null,
                        webViewDataFolder
                    );
                    
                    // The environment is created with a null browser folder, so the installed
                    // WebView2 runtime is used. CoreWebView2 is not available until this await
                    // completes, which is why the persistent handler is attached only after it.
                    await _fallbackDownloadWebView.EnsureCoreWebView2Async(env);

                    // This persistent handler stays attached for the life of the WebView. It runs
                    // before the per-call OnDownloadStarting handler, which is added later. The
                    // per-call handler then overwrites ResultFilePath for the current download.
                    _fallbackDownloadWebView.CoreWebView2.DownloadStarting += (s, e) =>
                    {
                        // The tuple is read when the event fires, not when the handler is
                        // attached. A download started during the third fallback call therefore
                        // uses the third call's id and prepared data.
                        var (currentId, currentPrepared) = _fallbackDownload;
                        // This path uses only the prepared file name, without the GUID prefix. Two
                        // downloads of the same name would map to the same temp file here, until
                        // the per-call handler replaces the path.
                        string tempPath = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "AllTorrent",
                            "WebView2Data",
                            "TempDownloads",
                            Path.GetFileName(currentPrepared!.FileName));

                        // The folder is created on each event because the handler cannot rely on
                        // the per-call setup having run first.
                        Directory.CreateDirectory(Path.GetDirectoryName(tempPath)!);
                        e.ResultFilePath = tempPath;
                        e.Handled = true;

                        // Without a grid item for the id there is nothing to report progress to.
                        // The result path and Handled flag are already set, so the download still
                        // proceeds.
                        if (!_browserDownloadsById.TryGetValue(currentId, out var item))
                        {
                            return;
                        }

                        // This subscription belongs to the download operation, not to the WebView.
                        // It keeps firing for the life of that download, even after the per-call
                        // handlers are detached.
                        e.DownloadOperation.StateChanged += (_, _) =>
                        {
                            if (e.DownloadOperation.State == Microsoft.Web.WebView2.Core.CoreWebView2DownloadState.InProgress)
                            {
                                // TotalBytesToReceive is unsigned, so it is cast to long. The total
                                // is only passed when the server reported a size, meaning a value
                                // above zero.
                                item.UpdateAllTorrentProgress(
                                    e.DownloadOperation.BytesReceived,
                                    e.DownloadOperation.TotalBytesToReceive > 0 ? (long)e.DownloadOperation.TotalBytesToReceive : null,
                                    0);
                            }
                            else if (e.DownloadOperation.State == Microsoft.Web.WebView2.Core.CoreWebView2DownloadState.Completed)
                            {
                                // On completion or interruption, the prepared entry's session is
                                // found by the operation's URI and disposed, and the id's prepared
                                // entry is dropped, so the download is no longer listed as
                                // prepared.
                                item.CompleteAllTorrentTransfer();
                                _torrentView?.Refresh();
                                UpdateLibraryCounts();
                                var p = FindMatchingPreparedDownload(e.DownloadOperation.Uri);
                                if (p?.Session != null) p.Session.Dispose();
                                _preparedBrowserDownloads.Remove(currentId);
                            }
                            else if (e.DownloadOperation.State == Microsoft.Web.WebView2.Core.CoreWebView2DownloadState.Interrupted)
                            {
                                // InterruptReason is an enum, and its ToString name becomes the
                                // item's failure text.
                                item.FailAllTorrentTransfer(e.DownloadOperation.InterruptReason.ToString());
                                _torrentView?.Refresh();
                                UpdateLibraryCounts();
                                var p = FindMatchingPreparedDownload(e.DownloadOperation.Uri);
                                if (p?.Session != null) p.Session.Dispose();
                                _preparedBrowserDownloads.Remove(currentId);
                            }
                        };
                    };
                }

                // From here on, each fallback call runs, whether or not the control was just
                // created.
                var coreWebView = _fallbackDownloadWebView.CoreWebView2;

                string tempDownloadFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AllTorrent",
                    "WebView2Data",
                    "TempDownloads");
                // The temp folder is created every call because the WebView writes into it before
                // the file moves to the download folder.
                Directory.CreateDirectory(tempDownloadFolder);

                // The N format gives 32 hex digits without hyphens. The temp name is those digits,
                // an underscore and the destination file name, so concurrent or repeated downloads
                // of one name do not collide in the temp folder.
                string tempWebViewFilePath = Path.Combine(tempDownloadFolder, $"{Guid.NewGuid():N}_{Path.GetFileName(destinationPath)}");
                // Setting the profile's default folder keeps any download that bypasses the
                // handlers inside the same temp folder.
                coreWebView.Profile.DefaultDownloadFolderPath = tempDownloadFolder;

                // The user agent is replaced only when one was supplied. Since the WebView is
                // reused, a value set by an earlier call stays in effect when a later call
                // supplies none.
                if (!string.IsNullOrWhiteSpace(prepared.UserAgent))
                {
                    coreWebView.Settings.UserAgent = prepared.UserAgent;
                }

                // Cookies are injected only when the download URL parses as absolute, because each
                // cookie needs its host as the domain.
                if (!string.IsNullOrWhiteSpace(prepared.Cookies) &&
                    Uri.TryCreate(prepared.Url, UriKind.Absolute, out Uri? fileUri))
                {
                    // The header-style string is split on ';'. For example, "sid=abc; theme"
                    // yields "sid=abc" and " theme", and empty pieces from a trailing ';' are
                    // dropped.
                    foreach (var cookiePart in prepared.Cookies.Split(';', StringSplitOptions.RemoveEmptyEntries))
                    {
                        int separatorIndex = cookiePart.IndexOf('=');
                        // A piece with no '=' (index -1) or starting with '=' (index 0) has no
                        // usable name and is skipped. In the example, "theme" is skipped.
                        if (separatorIndex <= 0)
                        {
                            continue;
                        }

                        // The split happens at the first '=' only, so "t=a=b" gives name "t" and
                        // value "a=b". Both parts are trimmed.
                        string name = cookiePart[..separatorIndex].Trim();
                        string value = cookiePart[(separatorIndex + 1)..].Trim();

                        try
                        {
                            // Each cookie is scoped to the file URL's host with path "/", so it is
                            // sent with any request to that host, including the start page below.
                            var cookie = coreWebView.CookieManager.CreateCookie(
                                name,
                                value,
                                fileUri.Host,
                                "/");
                            // A cookie that the manager rejects is skipped by the empty catch, and
                            // the remaining cookies are still added.
                            coreWebView.CookieManager.AddOrUpdateCookie(cookie);
                        }
                        catch
                        {
                        }
                    }
                }

                // RunContinuationsAsynchronously stops the awaiting method from resuming inline
                // inside the WebView event handler that completes the task.
                var downloadHandledTcs =
                    new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                // This handler is attached after the persistent one, so its ResultFilePath wins.
                // The file goes to the GUID-prefixed temp path, not the plain name.
                void OnDownloadStarting(
                    object? sender,
                    Microsoft.Web.WebView2.Core.CoreWebView2DownloadStartingEventArgs e)
                {
                    try
                    {
                        // The path is set before the item lookup, so the file lands at the GUID
                        // path even when no item exists.
                        e.ResultFilePath = tempWebViewFilePath;
                        e.Handled = true;

                        // With no item for the id the task is never completed, so the 20-second
                        // wait runs out and the method returns false.
                        if (!_browserDownloadsById.TryGetValue(downloadId, out var item))
                        {
                            return;
                        }

                        // The "created" event marks the item in progress at the temp path, with no
                        // byte counts yet.
                        item.UpdateFromBrowserEvent("created", prepared.Url, tempWebViewFilePath, null, null, "in_progress", null, 0, 0);
                        // The item follows the download from here on, so the call reports the
                        // start and does not wait for the whole transfer.
                        downloadHandledTcs.TrySetResult(true);

                        // Like the persistent handler's subscription, this one stays on the
                        // operation after DownloadStarting is detached, so the item keeps getting
                        // progress and its final state after the method has returned.
                        e.DownloadOperation.StateChanged += (_, _) =>
                        {
                            switch (e.DownloadOperation.State)
                            {
                                case Microsoft.Web.WebView2.Core.CoreWebView2DownloadState.InProgress:
                                    // Progress here passes 0 as the speed; only byte counts come
                                    // from the operation.
                                    item.UpdateAllTorrentProgress(
                                        e.DownloadOperation.BytesReceived,
                                        e.DownloadOperation.TotalBytesToReceive > 0 ? (long)e.DownloadOperation.TotalBytesToReceive : null,
                                        0);
                                    _torrentView?.Refresh();
                                    break;

                                case Microsoft.Web.WebView2.Core.CoreWebView2DownloadState.Completed:
                                    // The finished file leaves the WebView's temp folder for the
                                    // unique path chosen for it in the download folder; if it
                                    // cannot move, it stays where it is and the item keeps that
                                    // path.
                                    try
                                    {
                                        // File.Move without the overwrite flag throws if the
                                        // destination already exists, so the chosen unique path
                                        // matters here.
                                        File.Move(tempWebViewFilePath, destinationPath);
                                        // TotalBytesToReceive is nullable here; an unknown total
                                        // becomes 0 in the "complete" event.
                                        item.UpdateFromBrowserEvent("complete", prepared.Url, destinationPath, null, null, "complete", null, e.DownloadOperation.BytesReceived, (long)(e.DownloadOperation.TotalBytesToReceive ?? 0));
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    // The item is marked complete whether or not the move
                                    // succeeded.
                                    item.CompleteAllTorrentTransfer();
                                    UpdateLibraryCounts();
                                    // TrySet is used because the start has already set the result
                                    // and StateChanged can fire more than once.
                                    downloadHandledTcs.TrySetResult(true);
                                    _torrentView?.Refresh();
                                    break;

                                case Microsoft.Web.WebView2.Core.CoreWebView2DownloadState.Interrupted:
                                    // The item fails with the interrupt reason's enum name. The
                                    // library counts are refreshed so the failed item is counted.
                                    item.FailAllTorrentTransfer(e.DownloadOperation.InterruptReason.ToString());
                                    UpdateLibraryCounts();
                                    downloadHandledTcs.TrySetResult(false);
                                    _torrentView?.Refresh();
                                    break;
                            }
                        };

                        // The grid refreshes once after the "created" update, before any state
                        // change arrives.
                        _torrentView?.Refresh();
                    }
                    catch (Exception ex)
                    {
                        // An exception from the handler completes the task as faulted. WaitAsync
                        // rethrows it, and the outer catch turns it into a status message and
                        // false.
                        downloadHandledTcs.TrySetException(ex);
                    }
                }

                // Runs once: it detaches itself before navigating to the file, so the file
                // navigation's own completion does not call it again.
                void OnStartPageNavigationCompleted(object? s, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
                {
                    coreWebView.NavigationCompleted -= OnStartPageNavigationCompleted;
                    // The file URL is loaded only after the start page has finished navigating,
                    // whether that navigation succeeded or not.
                    coreWebView.Navigate(prepared.Url);
                }

                // This handler only detaches itself. The download itself arrives through
                // DownloadStarting.
                void OnDownloadNavigationCompleted(object? s, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
                {
                    coreWebView.NavigationCompleted -= OnDownloadNavigationCompleted;
                }

                // The handler is attached before any navigation starts, so a download that begins
                // quickly is not missed.
                coreWebView.DownloadStarting += OnDownloadStarting;

                try
                {
                    StatusText.Text = $"Using Chromium engine for {prepared.FileName}...";

                    // The extension test ignores case. Only these five media extensions take the
                    // two-step path through a start page; every other file is loaded directly.
                    if (prepared.FileName.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || 
                        prepared.FileName.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ||
                        prepared.FileName.EndsWith(".webm", StringComparison.OrdinalIgnoreCase) ||
                        prepared.FileName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
                        prepared.FileName.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase))
                    {
                        // The start page is the referrer when it is absolute and differs from the
                        // file URL. Otherwise it is the site root built from scheme and authority:
                        // a file on host h with no referrer starts at the root of h. A file URL
                        // that does not parse is used as is.
                        string startUrl = !string.IsNullOrWhiteSpace(prepared.Referrer) &&
                                          Uri.TryCreate(prepared.Referrer, UriKind.Absolute, out var refUri) &&
                                          !refUri.AbsoluteUri.Equals(prepared.Url, StringComparison.OrdinalIgnoreCase)
                            ? refUri.AbsoluteUri
                            : (Uri.TryCreate(prepared.Url, UriKind.Absolute, out var fileUriForBase)
                                ? $"{fileUriForBase.Scheme}://{fileUriForBase.Authority}/"
                                : prepared.Url);

                        // The completion handler is attached before Navigate, so the start page's
                        // completion cannot be missed.
                        coreWebView.NavigationCompleted += OnStartPageNavigationCompleted;
                        coreWebView.Navigate(startUrl);
                    }
                    else
                    {
                        coreWebView.NavigationCompleted += OnDownloadNavigationCompleted;
                        coreWebView.Navigate(prepared.Url);
                    }

                    // The wait covers navigation until the download starts, so a download that
                    // has not started within 20 seconds ends with an OperationCanceledException.
                    // That exception is caught below and the method returns false.
                    using var startTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                    // The start sets the result to true, so a normal outcome is true. False comes
                    // from the timeout or from an exception via the outer catch.
                    return await downloadHandledTcs.Task.WaitAsync(startTimeout.Token);
                }
                finally
                {
                    // All three handlers are detached on every exit, including timeout. Removing a
                    // handler that was never attached has no effect, so both navigation handlers
                    // can be removed unconditionally.
                    coreWebView.NavigationCompleted -= OnStartPageNavigationCompleted;
                    coreWebView.NavigationCompleted -= OnDownloadNavigationCompleted;
                    coreWebView.DownloadStarting -= OnDownloadStarting;
                }
            }
            catch (Exception ex)
            {
                // The exception message is shown as is in the status bar.
                StatusText.Text = "Browser fallback error: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns false without touching anything when the item is being managed by the app.
        /// Otherwise it returns whether a prepared entry existed and was removed; its session is
        /// disposed and its takeover attempt cleared.
        /// </summary>
        public Task<bool> AbortBrowserDownloadAsync(int downloadId)
        {
            BrowserHttpDownloadSession? sessionToDispose = null;
            var removed = false;

            lock (_browserTakeoverLock)
            {
                if (_browserDownloadsById.TryGetValue(downloadId, out var existingItem) &&
                    existingItem.IsManagedByAllTorrent)
                {
                    return Task.FromResult(false);
                }

                // The prepared entry and the attempt record are removed together inside the lock,
                // so another thread holding the lock never sees one without the other.
                if (_preparedBrowserDownloads.Remove(downloadId, out var prepared))
                {
                    sessionToDispose = prepared.Session;
                    removed = true;
                    _browserTakeoverAttempts.Remove(downloadId);
                }
            }

            // Disposal happens after the lock is released, so the lock is held only for the
            // dictionary updates.
            sessionToDispose?.Dispose();
            return Task.FromResult(removed);
        }

        /// <summary>
        /// The read takes the same lock as the methods that change these collections. An unknown id
        /// reports false.
        /// </summary>
        public bool IsBrowserDownloadManaged(int downloadId)
        {
            lock (_browserTakeoverLock)
            {
                return _browserDownloadsById.TryGetValue(downloadId, out var item) &&
                       item.IsManagedByAllTorrent;
            }
        }

        /// <summary>
        /// Runs one taken-over session to its end. It maps the three outcomes (completed,
        /// cancelled, failed) onto the item's state, then always clears the id's bookkeeping and
        /// disposes the session.
        /// </summary>
        private async Task RunTakenOverDownloadAsync(
            int downloadId,
            DirectDownloadItem item,
            BrowserHttpDownloadSession session,
            CancellationToken cancellationToken)
        {
            // Progress<T> posts each report to the synchronization context captured when it is
            // constructed. The item, grid and details pane are therefore updated on that context,
            // not on the thread the session reports from.
            IProgress<(long Received, long? Total, double BytesPerSecond)> progress = new Progress<(long Received, long? Total, double BytesPerSecond)>(snapshot =>
            {
                item.UpdateAllTorrentProgress(snapshot.Received, snapshot.Total, snapshot.BytesPerSecond);
                _torrentView?.Refresh();
                UpdateBrowserDownloadDetails(item);
            });

            // Registered so Pause and Resume reach the running session.
            _browserActiveSessions[downloadId] = session;

            try
            {
                // The last argument is called by the session when it enters its processing step,
                // and Dispatcher.InvokeAsync moves the item's state change onto the UI thread.
                await session.RunAsync(
                    (received, total, bytesPerSecond) => progress.Report((received, total, bytesPerSecond)),
                    cancellationToken,
                    () => Dispatcher.InvokeAsync(item.SetProcessingState));

                item.CompleteAllTorrentTransfer();

                _torrentView?.Refresh();
                UpdateLibraryCounts();

                // A finished file with a playable media extension opens in the player at once.
                if (IsPlayableMediaFile(session.DestinationPath))
                {
                    LaunchMediaPlayer(session.DestinationPath, item.Name);
                }
            }
            catch (OperationCanceledException)
            {
                // Stop shows a stopped item as paused, so a cancelled run ends the same way.
                item.PauseAllTorrentTransfer();
                _torrentView?.Refresh();
                UpdateLibraryCounts();
            }
            catch (Exception ex)
            {
                // Any other exception fails the item, and its message becomes the item's error
                // text.
                item.FailAllTorrentTransfer(ex.Message);
                _torrentView?.Refresh();
                UpdateLibraryCounts();
            }
            finally
            {
                // Bookkeeping is cleared under the same lock used by AbortBrowserDownloadAsync.
                // After this the id is neither prepared nor counted as a takeover attempt,
                // whatever the outcome.
                lock (_browserTakeoverLock)
                {
                    _preparedBrowserDownloads.Remove(downloadId);
                    _browserTakeoverAttempts.Remove(downloadId);
                }

                // The entry is removed only if it still points to this session, so a session
                // registered later under the same id is left in place.
                if (_browserActiveSessions.TryGetValue(downloadId, out var registered) && registered == session)
                    _browserActiveSessions.Remove(downloadId);

                // The session is disposed on every path, after it has been unregistered.
                session.Dispose();
                _torrentView?.Refresh();
            }
        }

        /// <summary>
        /// Torrent rows in the grid selection are dropped by the type filter. An empty list means
        /// no browser downloads are selected.
        /// </summary>
        private List<DirectDownloadItem> GetSelectedBrowserDownloads()
        {
            return TorrentGrid.SelectedItems
                .OfType<DirectDownloadItem>()
                .ToList();
        }

        /// <summary>
        /// Returns null both when the property is missing and when it holds a non-string value, so
        /// a number such as 5 reads as null.
        /// </summary>
        private static string? GetJsonString(JsonElement root, string propertyName)
        {
            if (!root.TryGetProperty(propertyName, out var property))
            {
                return null;
            }

            return property.ValueKind == JsonValueKind.String
                ? property.GetString()
                : null;
        }

        /// <summary>
        /// Returns 0 when the property is missing or the number does not fit a long, such as 1.5 or
        /// a value above long.MaxValue.
        /// </summary>
        private static long GetJsonInt64(JsonElement root, string propertyName)
        {
            if (!root.TryGetProperty(propertyName, out var property))
            {
                return 0;
            }

            return property.TryGetInt64(out var value) ? value : 0;
        }

        /// <summary>
        /// Keeps the TorrentItem part of _allDownloads in step with the torrent collection, leaving
        /// browser items in the combined list untouched.
        /// </summary>
        private void Torrents_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // A Reset event carries no OldItems, so every TorrentItem is removed from the combined
            // list directly. The list is copied first with ToList, because _allDownloads is
            // changed while it is walked.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // Remove existing TorrentItems from _allDownloads
                foreach (var item in _allDownloads.OfType<TorrentItem>().ToList())
                {
                    _allDownloads.Remove(item);
                }
            }
            else
            {
                if (e.OldItems != null)
                {
                    foreach (TorrentItem item in e.OldItems.OfType<TorrentItem>())
                    {
                        _allDownloads.Remove(item);
                    }
                }

                if (e.NewItems != null)
                {
                    foreach (TorrentItem item in e.NewItems.OfType<TorrentItem>())
                    {
                        // The Contains check keeps an item that is added twice from appearing
                        // twice in the combined view.
                        if (!_allDownloads.Contains(item))
                        {
                            _allDownloads.Add(item);
                        }
                    }
                }
            }
            
            _torrentView?.Refresh();
        }

        /// <summary>
        /// Mirrors adds and removes from the browser download collection into _allDownloads,
        /// skipping items already present.
        /// </summary>
        private void BrowserDownloads_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (DirectDownloadItem item in e.OldItems.OfType<DirectDownloadItem>())
                {
                    _allDownloads.Remove(item);
                }
            }

            if (e.NewItems != null)
            {
                foreach (DirectDownloadItem item in e.NewItems.OfType<DirectDownloadItem>())
                {
                    if (!_allDownloads.Contains(item))
                    {
                        _allDownloads.Add(item);
                    }
                }
            }

            _torrentView?.Refresh();
        }

        /// <summary>
        /// HTTP downloads have no upload or peers, so those two fields show a dash and a fixed
        /// label.
        /// </summary>
        private void UpdateBrowserDownloadDetails(DirectDownloadItem item)
        {
            DetailName.Text = item.Name;
            DetailStatus.Text = item.Status;
            DetailProgress.Text = item.ProgressText;
            DetailDownloaded.Text = item.Downloaded;
            DetailRemaining.Text = item.Remaining;
            DetailDownloadSpeed.Text = item.DownloadSpeed;
            DetailUploadSpeed.Text = "—";
            DetailPeers.Text = "Browser download";
        }

        private static int ComparePackageVersions(Windows.ApplicationModel.PackageVersion a, Windows.ApplicationModel.PackageVersion b)
        {
            int major = a.Major.CompareTo(b.Major);
            if (major != 0) return major;

            int minor = a.Minor.CompareTo(b.Minor);
            if (minor != 0) return minor;

            int build = a.Build.CompareTo(b.Build);
            if (build != 0) return build;

            return a.Revision.CompareTo(b.Revision);
        }

        private void ShowUpdateAvailable(IReadOnlyList<Windows.Services.Store.StorePackageUpdate> updates)
        {
            MessageBox.Show(
                this,
                "A new version of AllTorrent is available from the Microsoft Store.",
                "AllTorrent Update",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Restores the window in order: shown if hidden, then un-minimized, then put back on the
        /// taskbar, which hiding to the tray had turned off, and only then brought to the
        /// foreground.
        /// </summary>
        private void BringMainWindowToFront()
        {
            if (!IsVisible)
            {
                Show();
            }

            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            ShowInTaskbar = true;
            ForceWindowToForeground(this);
        }

        /// <summary>
        /// Writes the managed HTTP downloads to ManagedHttpDownloadsFile as indented JSON. Any
        /// error is swallowed, so a failed save leaves the previous file as it was and nothing is
        /// shown to the user.
        /// </summary>
        private async Task SaveManagedHttpDownloadsAsync()
        {
            try
            {
                string? folder = Path.GetDirectoryName(ManagedHttpDownloadsFile);

                // A path with no directory part cannot be saved, and the method returns without
                // writing.
                if (string.IsNullOrWhiteSpace(folder))
                {
                    return;
                }

                Directory.CreateDirectory(folder);

                // Only items managed by the app are saved; other browser downloads are not
                // written.
                var downloads = _browserDownloads
                    .Where(item => item.IsManagedByAllTorrent)
                    .Select(item =>
                    {
                        long downloadedBytes = item.DownloadedBytes;

                        // When the item reports no bytes but its file exists, the file size is
                        // used, but only if the total is unknown or the file is smaller. For
                        // example, total 1000 and a 400-byte file saves 400, while a 1000-byte
                        // file leaves 0.
                        if (downloadedBytes <= 0 &&
                            !string.IsNullOrWhiteSpace(item.DestinationPath) &&
                            File.Exists(item.DestinationPath))
                        {
                            long fileSize = new FileInfo(item.DestinationPath).Length;

                            if (!item.TotalBytes.HasValue || fileSize < item.TotalBytes.Value)
                            {
                                downloadedBytes = fileSize;
                            }
                        }

                        // Error is written as null for every entry, so a saved failure message
                        // does not survive a restart.
                        return new SavedManagedHttpDownload
                        {
                            Url = item.Url,
                            Referrer = item.Referrer,
                            PageUrl = item.PageUrl,
                            DestinationPath = item.DestinationPath,

                            DownloadedBytes = downloadedBytes,
                            TotalBytes = item.TotalBytes,

                            Status = item.Status,

                            Error = null
                        };
                    })
                    .ToList();

                string json = JsonSerializer.Serialize(
                    downloads,
                    new JsonSerializerOptions
                    {
                        WriteIndented = true
                    });

                // The JSON goes to a .tmp file first and is then moved over the real file with
                // overwrite. A crash during the write leaves the old file whole.
                string tempFile = ManagedHttpDownloadsFile + ".tmp";

                await File.WriteAllTextAsync(tempFile, json);
                File.Move(tempFile, ManagedHttpDownloadsFile, true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Rebuilds managed HTTP download items from the saved JSON. Entries without a URL or
        /// destination, or with a URL that is not absolute http or https, are skipped one by one;
        /// an error in one entry does not stop the rest.
        /// </summary>
        private async Task RestoreManagedHttpDownloadsAsync()
        {
            try
            {
                if (!File.Exists(ManagedHttpDownloadsFile))
                {
                    return;
                }

                string json = await File.ReadAllTextAsync(ManagedHttpDownloadsFile);

                // A file containing the JSON literal null deserializes to null, and that is
                // treated as an empty list.
                var saved =
                    JsonSerializer.Deserialize<List<SavedManagedHttpDownload>>(json)
                    ?? new List<SavedManagedHttpDownload>();

                // Restored items get negative ids counting down from -1. Three valid entries
                // become -1, -2 and -3, and a skipped entry does not use up an id, because the
                // decrement comes after the add.
                int nextId = -1;

                foreach (var download in saved)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(download.Url) ||
                            string.IsNullOrWhiteSpace(download.DestinationPath))
                        {
                            continue;
                        }

                        if (!Uri.TryCreate(download.Url, UriKind.Absolute, out Uri? uri) ||
                            (uri.Scheme != Uri.UriSchemeHttp &&
                             uri.Scheme != Uri.UriSchemeHttps))
                        {
                            continue;
                        }

                        // A saved count above zero is trusted. Otherwise the file's current length
                        // is used if it exists, else 0. For example, a saved 0 with a 5000-byte
                        // file restores as 5000.
                        long downloadedBytes =
                            download.DownloadedBytes > 0
                                ? download.DownloadedBytes
                                : File.Exists(download.DestinationPath)
                                    ? new FileInfo(download.DestinationPath).Length
                                    : 0;

                        var item = new DirectDownloadItem(
                            nextId,
                            uri.AbsoluteUri);

                        item.RestoreAllTorrentState(
                            url: uri.AbsoluteUri,
                            destinationPath: download.DestinationPath,
                            downloadedBytes: downloadedBytes,
                            totalBytes: download.TotalBytes,
                            savedStatus: download.Status,
                            error: download.Error,
                            referrer: download.Referrer,
                            pageUrl: download.PageUrl);

                        // The indexer assignment replaces any item already stored under the same
                        // id instead of throwing.
                        _browserDownloadsById[nextId] = item;

                        _browserDownloads.Add(item);

                        nextId--;
                    }
                    catch (Exception)
                    {
                    }
                }

                _torrentView?.Refresh();
                UpdateLibraryCounts();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Closing goes one of three ways. Without an explicit exit or a close already in progress,
        /// the window hides to the tray. With _isClosing set, it tears down and shuts the
        /// application down. Otherwise it cancels this close, marks closing and lets ShutdownAsync
        /// queue a second Close that takes the final branch.
        /// </summary>
        protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!_isExplicitExit && !_isClosing)
            {
                e.Cancel = true;
                ShowInTaskbar = false;
                Hide();

                // The tray balloon is shown at most once per run, because the flag is set before
                // the call.
                if (_trayIcon is not null && !_hasShownTrayBalloon)
                {
                    _hasShownTrayBalloon = true;
                    _trayIcon.ShowBalloonTip(
                        2500,
                        "AllTorrent is running in the background",
                        "Your downloads and browser integration remain active. Right-click the tray icon to exit.",
                        System.Windows.Forms.ToolTipIcon.Info);
                }

                return;
            }

            // This branch is reached by the Close queued from ShutdownAsync, or by any later close
            // once _isClosing is set.
            if (_isClosing)
            {
                if (_trayIcon is not null)
                {
                    _trayIcon.Visible = false;
                    // The tray icon is hidden before disposal and the field is cleared, so the
                    // other tray cleanup blocks skip it.
                    _trayIcon.Dispose();
                    _trayIcon = null;
                }

                base.OnClosing(e);
                System.Windows.Application.Current.Shutdown();
            }
            else
            {
                // The current close is cancelled; the real close comes from ShutdownAsync and
                // re-enters this method with _isClosing set.
                e.Cancel = true;
                _isClosing = true;
                _timer.Stop();

                if (_trayIcon is not null)
                {
                    _trayIcon.Visible = false;
                    _trayIcon.Dispose();
                    _trayIcon = null;
                }

                await ShutdownAsync();
            }
        }

        /// <summary>
        /// The button's context menu is opened on a normal click and anchored below the button.
        /// Setting PlacementTarget first makes the placement relative to the button.
        /// </summary>
        private void SidebarExtensionButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.ContextMenu != null)
            {
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
            }
        }

        private void InstallChromeExtension_Click(object sender, RoutedEventArgs e)
        {
            TorrentClient.Services.BrowserIntegrationService.OpenChromeWebStorePage();
        }

        private void InstallFirefoxExtension_Click(object sender, RoutedEventArgs e)
        {
            TorrentClient.Services.BrowserIntegrationService.OpenFirefoxAddonsPage();
        }

        /// <summary>
        /// Looks at DestinationPath first and falls back to FilePath. It returns the file if it
        /// exists, otherwise a sibling with ".alltorrent.ts" appended, so "movie.mp4" is also tried
        /// as "movie.mp4.alltorrent.ts". It returns null if neither exists.
        /// </summary>
        private static string? TryFindPlayableFileForHttpDownload(DirectDownloadItem item)
        {
            string? filePath = !string.IsNullOrWhiteSpace(item.DestinationPath) ? item.DestinationPath : item.FilePath;

            if (string.IsNullOrWhiteSpace(filePath))
            {
                return null;
            }

            if (File.Exists(filePath))
            {
                return filePath;
            }

            string tempFilePath = filePath + ".alltorrent.ts";
            if (File.Exists(tempFilePath))
            {
                return tempFilePath;
            }

            return null;
        }

        private static string? TryFindPlayableFileForTorrent(TorrentItem item)
        {
            var savePath = item.Manager.SavePath;
            if (string.IsNullOrWhiteSpace(savePath))
            {
                return null;
            }

            // Picks the largest file with a playable extension among the files selected for
            // download, so a large main video wins over a small sample.
            var mediaFile = item.Manager.Files
                .Where(f => f.Priority != MonoTorrent.Priority.DoNotDownload)
                .OrderByDescending(f => f.Length)
                .FirstOrDefault(f => PlayableMediaExtensions.Contains(Path.GetExtension(f.Path)));

            if (mediaFile is null)
            {
                // If no selected file is playable, the largest playable file of any priority is
                // used instead.
                mediaFile = item.Manager.Files
                    .OrderByDescending(f => f.Length)
                    .FirstOrDefault(f => PlayableMediaExtensions.Contains(Path.GetExtension(f.Path)));
            }

            if (mediaFile is null)
            {
                return null;
            }

            // Torrent paths use '/', which is swapped for the platform separator before being
            // joined to the save path. A file not yet on disk gives null.
            var physicalPath = Path.Combine(savePath, mediaFile.Path.Replace('/', Path.DirectorySeparatorChar));

            if (File.Exists(physicalPath))
            {
                return physicalPath;
            }

            return null;
        }

        private void LaunchMediaPlayer(string filePath, string? displayName = null)
        {
            try
            {
                var player = new MediaPlayerWindow(filePath, displayName)
                {
                    Owner = this
                };
                player.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Could not open media player:\n\n" + ex.Message,
                    "AllTorrent Player",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// A non-empty FullPath from the engine is used as is. Otherwise the path is rebuilt from
        /// the save path and the file's '/'-separated relative path.
        /// </summary>
        private static string? ResolveTorrentFilePhysicalPath(MonoTorrent.Client.TorrentManager manager, MonoTorrent.ITorrentManagerFile file)
        {
            if (!string.IsNullOrWhiteSpace(file.FullPath))
            {
                return file.FullPath;
            }

            var relativePath = file.Path.Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(manager.SavePath, relativePath);
        }

        /// <summary>
        /// Returns the playable files sorted by path, ignoring case. Selected files are preferred,
        /// and the list is empty when the torrent has no files or none are playable.
        /// </summary>
        private static List<ITorrentManagerFile> GetPlayableFilesForTorrent(TorrentItem item)
        {
            if (item.Manager.Files is null || item.Manager.Files.Count == 0)
            {
                return new List<ITorrentManagerFile>();
            }

            // Return all media files that are selected for download (Priority != DoNotDownload)
            var selectableFiles = item.Manager.Files
                .Where(f => f.Priority != MonoTorrent.Priority.DoNotDownload && PlayableMediaExtensions.Contains(Path.GetExtension(f.Path)))
                .OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (selectableFiles.Count == 0)
            {
                // Fallback: all media files
                selectableFiles = item.Manager.Files
                    .Where(f => PlayableMediaExtensions.Contains(Path.GetExtension(f.Path)))
                    .OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            return selectableFiles;
        }

        private async Task PlaySpecificTorrentFileAsync(TorrentItem torrent, MonoTorrent.ITorrentManagerFile mediaFile)
        {
            string? physicalPath = ResolveTorrentFilePhysicalPath(torrent.Manager, mediaFile);
            // PercentComplete runs from 0 to 100 and covers only this file's pieces, not the whole
            // torrent.
            double fileProgress = mediaFile.BitField.PercentComplete;

            if (fileProgress < 100)
            {
                // An unfinished file switches the torrent to sequential mode, with this file as
                // the target, so its pieces are fetched in order.
                torrent.IsSequential = true;

                await _torrentService.SetSequentialTargetFileAsync(
                    torrent.Manager,
                    mediaFile,
                    true);

                // The saved entry is matched by name, ignoring case. The list is saved only when
                // the flag actually changes, so a second play of the same torrent does not rewrite
                // it.
                var savedTorrent = _savedTorrents.FirstOrDefault(x =>
                    string.Equals(x.Name, torrent.Name, StringComparison.OrdinalIgnoreCase));

                if (savedTorrent != null && !savedTorrent.SequentialDownload)
                {
                    savedTorrent.SequentialDownload = true;
                    await SaveTorrentListAsync();
                }

                _torrentView?.Refresh();
            }

            // The user is asked before opening when the file is not on disk yet, or when under 2%
            // is buffered and the torrent is not seeding. For example, 1.5% on a downloading
            // torrent prompts, while 1.5% while seeding does not.
            if (!File.Exists(physicalPath) || (fileProgress < 2 && torrent.Manager.State != MonoTorrent.Client.TorrentState.Seeding))
            {
                var result = MessageBox.Show(this,
                    $"'{Path.GetFileName(mediaFile.Path)}' is currently {fileProgress:0.0}% buffered.\n\n" +
                    $"AllTorrent has switched Sequential Streaming to prioritize this file's initial pieces. Open the player now, or wait a few seconds for pieces to buffer?",
                    "Sequential Stream Buffering",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);
                
                // Any answer other than Yes leaves sequential mode switched on but opens nothing.
                if (result != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // After a Yes, the player opens only if the file exists. Otherwise the status bar says
            // the method is waiting for the first pieces.
            if (File.Exists(physicalPath))
            {
                LaunchMediaPlayer(physicalPath, Path.GetFileName(mediaFile.Path));
            }
            else
            {
                StatusText.Text = $"Waiting for first pieces of '{Path.GetFileName(mediaFile.Path)}' to be created on disk...";
            }
        }

        /// <summary>
        /// _isClosing is set before Close(), so OnClosing takes the final shutdown branch instead
        /// of hiding the window again. Close is queued rather than called, because this runs
        /// inside OnClosing, where WPF refuses a nested Close.
        /// </summary>
        private async Task ShutdownAsync()
        {
            // The flag and timer are set again here, and the tray icon is cleaned up again unless
            // an earlier step already cleared it, so the method can also be called outside
            // OnClosing.
            _isClosing = true;
            _timer.Stop();

            if (_trayIcon is not null)
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
            }

            await Dispatcher.InvokeAsync(Close);
        }
    }
}
