/*
 * Part of the main window: it tracks a browser HTTP download in the browser download list, shuts
 * the app down in order, decides whether to show the rating dialog, and adds torrent files from a
 * file picker or a drag-and-drop. All changes to the UI and the download list go through the
 * Dispatcher. Access to the browser dictionaries (commit and transfer cancellation, completion
 * sources, prepared downloads, takeover attempts) is guarded by _browserTakeoverLock. The shutdown
 * path cancels browser work first and waits for it, then saves and stops torrents, stops the
 * engine and closes the window.
 */
using System.Windows;
using System.Windows.Threading;
using MonoTorrent.Client;
using TorrentClient.Models;
using TorrentClient.Services;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Path = System.IO.Path;
using WpfDataFormats = System.Windows.DataFormats;
using WpfDragDropEffects = System.Windows.DragDropEffects;
using WpfDragEventArgs = System.Windows.DragEventArgs;

namespace TorrentClient
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Categories for filtering the torrent list; only the declaration appears here.
        /// </summary>
        private enum TorrentFilter
        {
            All,
            Downloading,
            Active,
            Completed
        }

        /// <summary>
        /// Shows the item at the top of the browser list, runs the session while forwarding
        /// progress, and marks the item complete when the session succeeds. On cancellation or
        /// failure the item is removed from the list, and in every case the takeover attempt for
        /// downloadId is cleared at the end.
        /// </summary>
        private async Task PrepareBrowserDownloadCoreAsync(
            int downloadId,
            BrowserHttpDownloadSession session,
            DirectDownloadItem item,
            CancellationToken cancellationToken)
        {
            // Awaiting the dispatcher task puts the item in the list before any progress callback
            // can update it.
            await Dispatcher.InvokeAsync(() =>
            {
                _browserDownloads.Insert(0, item);
                UpdateLibraryCounts();
                StatusText.Text = $"Connecting to browser download: {item.Name}";
            }).Task;

            try
            {
                try
                {
                    // Each progress report is queued to the UI thread without waiting for it. The
                    // last argument runs when the session starts processing, and it also only
                    // queues its UI change, so the session is never blocked on the UI.
                    await session.RunAsync((received, total, bytesPerSecond) => Dispatcher.InvokeAsync(() => item.UpdateAllTorrentProgress(received, total, bytesPerSecond)), cancellationToken, () =>
                    {
                        _ = Dispatcher.InvokeAsync(() =>
                        {
                            item.SetProcessingState();
                            UpdateLibraryCounts();
                            StatusText.Text = $"Preflight checking: {item.Name}";
                        });
                    });
                    await Dispatcher.InvokeAsync(() =>
                    {
                        item.CompleteAllTorrentTransfer();
                        UpdateLibraryCounts();
                        StatusText.Text = $"Preflight passed: {item.Name}";
                    }).Task;
                }
                catch (OperationCanceledException)
                {
                    // A cancelled preflight is paused and then dropped from the list, so it does
                    // not stay visible as a stalled entry.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        item.PauseAllTorrentTransfer();
                        _browserDownloads.Remove(item);
                        UpdateLibraryCounts();
                        StatusText.Text = $"Preflight cancelled: {item.Name}";
                    }).Task;
                }
                catch (Exception ex)
                {
                    // The failure message is stored on the item and also shown in the status bar
                    // before the item is removed.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        item.FailAllTorrentTransfer(ex.Message);
                        _browserDownloads.Remove(item);
                        UpdateLibraryCounts();
                        StatusText.Text = $"Preflight failed: {ex.Message}";
                    }).Task;
                }
            }
            finally
            {
                // Refreshes the library counts on every exit path, including when the catch handlers
                // themselves throw.
                await Dispatcher.InvokeAsync(() => UpdateLibraryCounts()).Task;
                // Removing the id under the lock means a later takeover for the same download id
                // no longer finds this attempt recorded.
                lock (_browserTakeoverLock)
                {
                    _browserTakeoverAttempts.Remove(downloadId);
                }
            }
        }

        /// <summary>
        /// Every step swallows its own exceptions, and an outer catch covers the rest, so the
        /// finally block always queues Close even if saving or stopping fails.
        /// </summary>
        private async Task CleanQuitAsync()
        {
            try
            {
                StatusText.Text = "Cleaning up browser downloads...";
                Task[] browserPendingTasks;
                // The pending tasks are copied inside the lock because C# does not allow await
                // inside a lock statement, so the wait happens after the lock is released.
                lock (_browserTakeoverLock)
                {
                    foreach (var cancellation in _browserCommitCancellation.Values)
                    {
                        try { cancellation.Cancel(); } catch { }
                    }

                    foreach (var cancellation in _browserTransferCancellation.Values)
                    {
                        try { cancellation.Cancel(); } catch { }
                    }

                    foreach (var prepared in _preparedBrowserDownloads.Values)
                    {
                        try { prepared.Session?.Dispose(); } catch { }
                    }

                    _preparedBrowserDownloads.Clear();
                    // Joins the commit and transfer completion tasks so that one wait covers every
                    // browser operation that was just cancelled.
                    browserPendingTasks = _browserCommitCompletions.Values.Select(x => x.Task)
                        .Concat(_browserTransferCompletions.Values.Select(x => x.Task)).ToArray();
                }
                if (browserPendingTasks.Length > 0)
                {
                    // WaitAsync limits the wait to 10 seconds. On timeout the TimeoutException is
                    // swallowed and shutdown goes on, so one hung transfer cannot block quitting.
                    try { await Task.WhenAll(browserPendingTasks).WaitAsync(TimeSpan.FromSeconds(10)); } catch { }
                }
                // The dictionary was cleared before the wait, so any entry found here was added
                // while the wait was running; it is disposed the same way.
                lock (_browserTakeoverLock)
                {
                    foreach (var prepared in _preparedBrowserDownloads.Values)
                    {
                        try { prepared.Session?.Dispose(); } catch { }
                    }

                    _preparedBrowserDownloads.Clear();
                }

                StatusText.Text = "Saving torrent state...";
                // The torrent list is saved before any torrent is stopped.
                await SaveTorrentListAsync();

                StatusText.Text = "Stopping torrents...";
                // ToList takes a snapshot, so a change to _torrents during an await does not break
                // the loop.
                foreach (var item in _torrents.ToList())
                {
                    try
                    {
                        if (item.Manager.State != TorrentState.Stopped)
                        {
                            // Each stop is limited to 3 seconds, so five slow torrents add at most
                            // about 15 seconds.
                            await item.Manager.StopAsync(TimeSpan.FromSeconds(3));
                        }
                    }
                    catch
                    {
                        // Silently catch at end of session
                    }
                }

                StatusText.Text = "Stopping engine...";
                if (_torrentService != null)
                {
                    try
                    {
                        await _torrentService.StopAsync();
                    }
                    catch
                    {
                        // Silently catch at end of session
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Close is queued with BeginInvoke instead of being called inline, and it runs
                // whether or not the cleanup succeeded.
                _ = Dispatcher.BeginInvoke(() => Close());
            }
        }

        /// <summary>
        /// The _ratingPromptShowing flag blocks a second concurrent prompt. The dialog is skipped
        /// while snoozed or within 30 days of the last rate click.
        /// </summary>
        private async Task HandleRatingPromptAsync()
        {
            if (_ratingPromptShowing)
            {
                return;
            }

            _ratingPromptShowing = true;
            try
            {
                var settings = await _settingsService.LoadAsync();
                var now = DateTime.Now;
                // For example, a snooze set to day 7 skips the dialog on day 5 and shows it on day
                // 8. A click on day 0 suppresses it until day 30.
                var snoozed = settings.RatingPopupSnoozedUntil.HasValue && now < settings.RatingPopupSnoozedUntil.Value;
                var recentlyClicked = settings.RatingPromptLastClicked.HasValue && now < settings.RatingPromptLastClicked.Value.AddDays(30);
                if (snoozed || recentlyClicked)
                {
                    return;
                }

                // The time of showing is saved before the dialog opens, so it is recorded even if
                // the user just closes the dialog.
                settings.RatingPromptLastShown = now;
                await _settingsService.SaveAsync(settings);

                var ratingDialog = new RateAppWindow
                {
                    Owner = this
                };
                ratingDialog.ShowDialog();
                if (ratingDialog.SnoozeRequested)
                {
                    // A snooze pushes the next eligible time 7 days from now.
                    settings.RatingPopupSnoozedUntil = DateTime.Now.AddDays(7);
                    await _settingsService.SaveAsync(settings);
                }
                else if (ratingDialog.RateRequested)
                {
                    // A rate click records the time and clears any snooze, so from then on only
                    // the 30-day click rule applies.
                    settings.RatingPromptLastClicked = DateTime.Now;
                    settings.RatingPopupSnoozedUntil = null;
                    await _settingsService.SaveAsync(settings);
                    await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-windows-store://review/?ProductId=YOUR_STORE_PRODUCT_ID"));
                }
            }
            finally
            {
                _ratingPromptShowing = false;
            }
        }

        private async void AddTorrent_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Torrent files (*.torrent)|*.torrent",
                Multiselect = true
            };

            if (dialog.ShowDialog(this) != true)
                return;

            // Files are added one at a time, each waiting for the previous add to finish.
            foreach (var path in dialog.FileNames)
                await AddTorrentFileFromExternalAsync(path);
        }

        private void Window_DragOver(object sender, WpfDragEventArgs e)
        {
            // The copy cursor appears only when at least one dropped file ends in .torrent.
            e.Effects = GetDroppedTorrentFiles(e).Length > 0 ? WpfDragDropEffects.Copy : WpfDragDropEffects.None;
            e.Handled = true;
        }

        private async void Window_Drop(object sender, WpfDragEventArgs e)
        {
            foreach (var path in GetDroppedTorrentFiles(e))
                await AddTorrentFileFromExternalAsync(path);
        }

        private static string[] GetDroppedTorrentFiles(WpfDragEventArgs e)
        {
            // A drag without a file list returns an empty array, so both DragOver and Drop treat
            // it as having nothing to add.
            if (e.Data.GetData(WpfDataFormats.FileDrop) is not string[] files)
                return Array.Empty<string>();

            return files
                .Where(f => string.Equals(Path.GetExtension(f), ".torrent", StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }
    }
}
