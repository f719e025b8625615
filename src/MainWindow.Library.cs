/*
 * Handles the library side of the main window: it loads ad content into an embedded WebView2 that
 * keeps navigation to http and https, spots finished torrents to notify the user and now and then
 * start a rating prompt, and adds torrents and direct HTTP downloads. A torrent file passed to
 * ReceiveTorrentFile goes through AddTorrentFileFromExternalAsync. There it gets a duplicate check
 * and a file-selection window, then is listed in _torrents and saved through _savedTorrents and
 * SaveTorrentListAsync. Torrent and direct-download items share one grid view, filtered by
 * TorrentFilterPredicate against _currentFilter, while UpdateLibraryCounts and
 * UpdateSelectedLibraryButton keep the filter buttons' counts and highlight in step.
 */
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MonoTorrent;
using Microsoft.Web.WebView2.Core;
using MonoTorrent.Client;
using System.Diagnostics;
using Forms = System.Windows.Forms;
using TorrentClient.Models;
using TorrentClient.Services;

namespace TorrentClient
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a fresh WebView2 for one ad slot and shows either a remote page or inline HTML in
        /// it. Content that parses as an absolute http or https URL is navigated to, and anything
        /// else is rendered as markup. The two event handlers are attached before any navigation
        /// starts, so even the first page load passes through the scheme check.
        /// </summary>
        private async Task LoadWebAdAsync(Grid host, AdSlot ad)
        {
            try
            {
                var webView = new Microsoft.Web.WebView2.Wpf.WebView2
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };

                // Clearing first means a repeated call for the same host swaps the ad rather than
                // stacking views. Because the view is added before initialisation, a failure later
                // leaves the empty view in place.
                host.Children.Clear();
                host.Children.Add(webView);

                // The folder path is fixed, so every ad view on every run uses the same WebView2
                // user data folder. CreateDirectory does nothing when the folder already exists.
                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AllTorrent",
                    "WebView2Data");
                Directory.CreateDirectory(userDataFolder);

                var environment = await CoreWebView2Environment.CreateAsync(
                    userDataFolder: userDataFolder);

                // CoreWebView2 stays null until this initialisation completes, so the settings and
                // handlers below depend on this await.
                await webView.EnsureCoreWebView2Async(environment);

                var core = webView.CoreWebView2;
                // With context menus, developer tools, the status bar and zoom disabled, the ad
                // area shows no browser controls to the user.
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = false;

                // Pop-ups such as target=_blank links or window.open never create a WebView
                // window: marking the event handled suppresses it, and the URI goes to OpenAdUrl
                // instead.
                core.NewWindowRequested += (_, e) =>
                {
                    e.Handled = true;
                    if (!string.IsNullOrWhiteSpace(e.Uri))
                        OpenAdUrl(e.Uri);
                };

                core.NavigationStarting += (_, e) =>
                {
                    // Only absolute http and https navigations, and the markup of an HTML ad
                    // (which NavigateToString loads as a data:text/html URI), load inside the
                    // view. Any other scheme is cancelled and passed to OpenAdUrl, which drops it
                    // because it is not http or https.
                    if (IsAllowedAdNavigation(e.Uri) || e.Uri.StartsWith("data:text/html", StringComparison.OrdinalIgnoreCase))
                        return;

                    e.Cancel = true;
                    OpenAdUrl(e.Uri);
                };

                // Trimming lets a URL padded with spaces or newlines still be recognised as a URL,
                // while anything starting with markup falls to the NavigateToString branch.
                var content = ad.Content.Trim();
                if (Uri.TryCreate(content, UriKind.Absolute, out var uri) &&
                    (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
                {
                    core.Navigate(content);
                }
                else
                {
                    webView.NavigateToString(content);
                }
            }
            catch
            {
                // If WebView2 is unavailable, no ad is shown.
            }
        }

        /// <summary>
        /// Returns true only for absolute URIs whose scheme is http or https. Relative paths,
        /// about:blank and file: URIs all return false.
        /// </summary>
        private static bool IsAllowedAdNavigation(string url) =>
            Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

        /// <summary>
        /// Opens an ad link in the system's default handler. It repeats the scheme check itself, so
        /// the NewWindowRequested path, which passes URIs on unfiltered, is also limited to http
        /// and https. Any exception from Process.Start is swallowed.
        /// </summary>
        private static void OpenAdUrl(string url)
        {
            try
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                    return;

                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                    return;

                // UseShellExecute is what lets a URL open in the default browser rather than be
                // run as a program. AbsoluteUri passes the parsed, escaped form instead of the raw
                // string.
                Process.Start(new ProcessStartInfo
                {
                    FileName = uri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch
            {
                // Ignore malformed or unsupported ad links.
            }
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            // Setting Owner and using ShowDialog keeps the About window above this one and blocks
            // input here until it closes.
            var window = new AboutWindow { Owner = this };
            window.ShowDialog();
        }

        /// <summary>
        /// Treats a torrent as finished when it is seeding or its progress reaches 100.
        /// _completedTorrents is keyed by torrent name, so each name notifies once even when this
        /// runs again. Two torrents with the same name share one entry, and only the first of them
        /// notifies.
        /// </summary>
        private void CheckDownloadCompletions()
        {
            foreach (var item in _torrents)
            {
                if (item.Manager.State == TorrentState.Seeding || item.Manager.Progress >= 100)
                {
                    var name = item.Manager.Name;
                    if (!_completedTorrents.Contains(name))
                    {
                        _completedTorrents.Add(name);
                        ShowCompletionNotification(name);

                        // Worked count: completions one to four only increment the counter. The
                        // fifth brings it to 5, which resets it to 0 and starts
                        // HandleRatingPromptAsync, and the tenth does so again.
                        _completedTorrentsSinceRatingCheck++;
                        if (_completedTorrentsSinceRatingCheck >= 5)
                        {
                            _completedTorrentsSinceRatingCheck = 0;
                            // The discard starts the prompt without awaiting it, so the loop is
                            // not held up and any exception from that task is not observed here.
                            _ = HandleRatingPromptAsync();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tries a toast notification first. If the toast throws, the message goes to debug output
        /// and control falls through to the tray balloon.
        /// </summary>
        private void ShowCompletionNotification(string torrentName)
        {
            try
            {
                // Without package identity the code falls back to the tray balloon.
                if (HasPackageIdentity())
                {
                    new Microsoft.Toolkit.Uwp.Notifications.ToastContentBuilder()
                        .AddText("AllTorrent")
                        .AddText($"Download completed: {torrentName}")
                        .Show();
                    // This return is the only path that skips the balloon, so a successful toast
                    // never shows a balloon as well.
                    return;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Toast notification failed: " + ex.Message);
            }

            try
            {
                // 3000 is the display timeout in milliseconds. The null-conditional skips the
                // balloon when no tray icon exists.
                _trayIcon?.ShowBalloonTip(3000, "AllTorrent — Download Completed", torrentName, Forms.ToolTipIcon.Info);
            }
            catch
            {
                // Ignore notification errors
            }
        }

        /// <summary>
        /// Deletes a torrent's files from disk, each inside its own try, so one failure such as a
        /// locked file or denied access does not stop the rest. Only files are removed; the folders
        /// that held them are left in place.
        /// </summary>
        private static void DeleteTorrentFiles(TorrentManager manager, string downloadPath)
        {
            var root = Path.GetFullPath(downloadPath);
            foreach (var file in manager.Files)
            {
                try
                {
                    // Torrent paths use '/' separators. For example, "Season 1/ep1.mkv" under root
                    // C:\dl becomes C:\dl\Season 1\ep1.mkv.
                    var relativePath = file.Path.Replace('/', Path.DirectorySeparatorChar);
                    var filePath = Path.GetFullPath(Path.Combine(root, relativePath));

                    string? match = null;
                    if (File.Exists(filePath))
                    {
                        match = filePath;
                    }
                    else
                    {
                        // When the expected path is missing, the whole download root is searched
                        // for the same relative path inside a folder named after the torrent,
                        // where a multi-file torrent's files lie, so another download's file of
                        // the same name never matches. A file is deleted only when exactly one
                        // candidate matches, so an ambiguous name deletes nothing.
                        var ownPath = Path.DirectorySeparatorChar + Path.Combine(manager.Name, relativePath);
                        // GetFiles filters by file name only, so every file with that name under
                        // the root is found first, then the suffix test narrows the list. Example:
                        // torrent name "Show" and relative path "a\b.txt" keep
                        // C:\dl\x\Show\a\b.txt but drop C:\dl\Other\a\b.txt.
                        var candidates = Directory.GetFiles(root, Path.GetFileName(relativePath), SearchOption.AllDirectories)
                            .Where(path => path.EndsWith(ownPath, StringComparison.OrdinalIgnoreCase))
                            .ToList();

                        if (candidates.Count == 1)
                            match = candidates[0];
                    }

                    // Nothing is deleted when neither the expected path nor a single matching
                    // candidate exists.
                    if (match != null && File.Exists(match))
                        File.Delete(match);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Error deleting file: {ex.Message}");
                }
            }

        }


        /// <summary>
        /// Adds a .torrent file that came from outside the window. In order, it returns quietly
        /// when the service is not ready or the file is gone, loads the metainfo and rejects info
        /// hashes already listed. Next the user picks files and a folder in a non-modal window, and
        /// the torrent is added through the service. Finally the file priorities are applied, the
        /// item is listed and the list is saved. Any exception shows the full exception text in a
        /// message box and sets a failure status.
        /// </summary>
        private async Task AddTorrentFileFromExternalAsync(string torrentFilePath)
        {
            try
            {
                if (_torrentService == null) return;
                if (!File.Exists(torrentFilePath)) return;

                StatusText.Text = "Loading torrent file...";

                var torrent = await Torrent.LoadAsync(torrentFilePath);

                // The duplicate check comes before the selection window, so the user is never
                // asked to pick files for a torrent already in the library.
                var existing = _torrents.FirstOrDefault(
                    item => item.Manager.InfoHashes == torrent.InfoHashes);

                if (existing != null)
                {
                    ShowAlreadyAdded(existing);
                    return;
                }

                var fileWindow = new TorrentFileSelectionWindow(torrent)
                {
                    Owner = this
                };

                fileWindow.SetDownloadFolder(_downloadPath);
                // Show is non-modal. The await on WaitForSelectionAsync is what pauses this method
                // until the user confirms or cancels.
                fileWindow.Show();

                bool accepted = await fileWindow.WaitForSelectionAsync();
                if (!accepted)
                {
                    return;
                }

                var downloadPath = fileWindow.DownloadFolder;

                if (string.IsNullOrWhiteSpace(downloadPath))
                {
                    MessageBox.Show(
                        "Please select a download folder.",
                        "Download Folder",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                Directory.CreateDirectory(downloadPath);

                StatusText.Text = "Adding torrent...";

                // The trailing 0, 0 match the DownloadLimit and UploadLimit of 0 stored in the
                // saved record below.
                var manager = await _torrentService.AddTorrentAsync(
                    torrentFilePath,
                    downloadPath,
                    0,
                    0);

                // A second check after the awaits catches a row with the same info hashes that was
                // added while this method was waiting. In that case the earlier row is selected
                // instead of listing the torrent twice.
                var addedDuplicate = _torrents.FirstOrDefault(
                    item => item.Manager.InfoHashes == manager.InfoHashes);

                if (addedDuplicate != null)
                {
                    TorrentGrid.SelectedItem = addedDuplicate;
                    TorrentGrid.ScrollIntoView(addedDuplicate);
                    StatusText.Text = $"Already added: {addedDuplicate.Name}";
                    return;
                }

                // Every file is first set to DoNotDownload, then only matched selections are
                // raised, so any engine file not found in the selection list stays excluded.
                // Example: three files with only the second ticked end as DoNotDownload, Normal,
                // DoNotDownload.
                foreach (var file in manager.Files)
                {
                    await manager.SetFilePriorityAsync(file, Priority.DoNotDownload);
                }

                foreach (var selectedFile in fileWindow.Files)
                {
                    // Matching is by exact, case-sensitive Path. A selection entry with no engine
                    // counterpart is skipped.
                    var file = manager.Files.FirstOrDefault(f => f.Path == selectedFile.Path);
                    if (file != null)
                    {
                        await manager.SetFilePriorityAsync(
                            file,
                            selectedFile.Selected ? Priority.Normal : Priority.DoNotDownload);
                    }
                }

                // The row appears, the counts update and the row is selected before the list is
                // saved.
                var item = new TorrentItem(manager);
                _torrents.Add(item);
                UpdateLibraryCounts();
                TorrentGrid.SelectedItem = item;

                // The record keeps the .torrent file's path, the chosen folder and only the ticked
                // file paths. Priority 1, zero limits and WasRunning false are fixed here.
                _savedTorrents.Add(new SavedTorrent
                {
                    Name = manager.Name,
                    Source = torrentFilePath,
                    DownloadPath = downloadPath,
                    Type = "torrent",
                    WasRunning = false,
                    Priority = 1,
                    DownloadLimit = 0,
                    UploadLimit = 0,
                    SelectedFiles = fileWindow.Files
                        .Where(x => x.Selected)
                        .Select(x => x.Path)
                        .ToList()
                });

                await SaveTorrentListAsync();

                StatusText.Text = "Added: " + manager.Name;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Could not open torrent file:\n\n{ex}",
                    "AllTorrent",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                StatusText.Text = "Torrent could not be added.";
            }
        }

        private void ShowAlreadyAdded(TorrentItem existing)
        {
            // The existing row is selected and scrolled into view before the modal box opens, so
            // it is visible behind the dialog.
            TorrentGrid.SelectedItem = existing;
            TorrentGrid.ScrollIntoView(existing);

            StatusText.Text = $"Already added: {existing.Name}";

            MessageBox.Show(
                $"This torrent is already added to AllTorrent.\n\n{existing.Name}",
                "Torrent Already Added",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Public entry point for a torrent file handed to the running window. Blank or missing
        /// paths return before the window is activated, and a minimized window is restored. The add
        /// is not awaited, so this returns at once while the selection window is still open.
        /// </summary>
        public void ReceiveTorrentFile(string torrentFilePath)
        {
            if (string.IsNullOrWhiteSpace(torrentFilePath))
                return;

            if (!File.Exists(torrentFilePath))
                return;

            this.Activate();

            if (this.WindowState == WindowState.Minimized)
                this.WindowState = WindowState.Normal;

            _ = AddTorrentFileFromExternalAsync(torrentFilePath);
        }

        private List<TorrentItem> GetSelectedTorrents()
        {
            // OfType drops any selected DirectDownloadItem, so only torrent rows are returned, in
            // selection order.
            return TorrentGrid.SelectedItems.OfType<TorrentItem>().ToList();
        }

        /// <summary>
        /// Removes finished entries from both lists after one confirmation, without deleting files.
        /// Here a torrent counts as completed only by Progress &gt;= 100, while the filter and
        /// counters also count Seeding. Both lists are copied with ToList first because the loops
        /// below remove items from the same collections.
        /// </summary>
        private async void RemoveCompleted_Click(object sender, RoutedEventArgs e)
        {
            var completedTorrents = _torrents
                .Where(item => item.Manager.Progress >= 100)
                .ToList();
            var completedDirect = _browserDownloads.Where(item => item.IsCompleted).ToList();
            var completedCount = completedTorrents.Count + completedDirect.Count;

            if (completedCount == 0)
            {
                MessageBox.Show(
                    "There are no completed downloads to remove.",
                    "Remove Completed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show(
                completedCount == 1
                    ? "Remove 1 completed download from AllTorrent?\n\nThe downloaded files will NOT be deleted."
                    : $"Remove {completedCount} completed downloads from AllTorrent?\n\nThe downloaded files will NOT be deleted.",
                "Remove Completed",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            int removed = 0;
            int failed = 0;

            foreach (var directItem in completedDirect)
            {
                try
                {
                    // AddUrl_Click writes these dictionaries under the same lock, so entries are
                    // removed under it too. The bound collection is changed outside the lock.
                    lock (_browserTakeoverLock)
                    {
                        _browserTakeoverAttempts.Remove(directItem.DownloadId);
                        _browserDownloadsById.Remove(directItem.DownloadId);
                    }
                    _browserDownloads.Remove(directItem);
                    removed++;
                }
                catch
                {
                    failed++;
                }
            }

            // The direct-download list is saved once after the loop, and only when some direct
            // item was selected for removal.
            if (completedDirect.Count > 0)
                await SaveManagedHttpDownloadsAsync();

            foreach (var torrentItem in completedTorrents)
            {
                try
                {
                    // deleteFiles: false keeps the downloaded data on disk, as the confirmation
                    // text promises. Each failure only adds to the failed count, so the loop
                    // carries on.
                    await RemoveTorrentWithoutConfirmationAsync(torrentItem, deleteFiles: false);
                    removed++;
                }
                catch
                {
                    failed++;
                }
            }

            if (failed == 0)
            {
                StatusText.Text = $"Removed {removed} completed download(s).";
            }
            else
            {
                StatusText.Text = $"Removed: {removed} | Failed: {failed}";
            }

            // Refresh re-runs TorrentFilterPredicate, so removed rows and the current filter show
            // at once.
            _torrentView?.Refresh();
            UpdateLibraryCounts();
        }

        /// <summary>
        /// Filter for the shared view; both item kinds use the same three conditions. Active means
        /// neither completed nor downloading, as with a paused torrent. A torrent that is both
        /// downloading and at 100 percent shows under both Downloading and Completed. Other object
        /// types are hidden, and an unknown filter value shows every item.
        /// </summary>
        private bool TorrentFilterPredicate(object obj)
        {
            if (obj is TorrentItem item)
            {
                var isCompleted = item.Manager.Progress >= 100
                    || item.Manager.State == TorrentState.Seeding;
                var isDownloading = item.Manager.State == TorrentState.Downloading;
                return _currentFilter switch
                {
                    TorrentFilter.All => true,
                    TorrentFilter.Downloading => isDownloading,
                    TorrentFilter.Active => !isCompleted && !isDownloading,
                    TorrentFilter.Completed => isCompleted,
                    _ => true
                };
            }

            if (obj is DirectDownloadItem direct)
            {
                var isCompleted = direct.IsCompleted;
                var isDownloading = direct.IsDownloading;
                return _currentFilter switch
                {
                    TorrentFilter.All => true,
                    TorrentFilter.Downloading => isDownloading,
                    TorrentFilter.Active => !isCompleted && !isDownloading,
                    TorrentFilter.Completed => isCompleted,
                    _ => true
                };
            }

            return false;
        }

        private void AllViewButton_Click(object sender, RoutedEventArgs e) => SetTorrentFilter(TorrentFilter.All);

        private void DownloadingViewButton_Click(object sender, RoutedEventArgs e) => SetTorrentFilter(TorrentFilter.Downloading);

        private void ActiveViewButton_Click(object sender, RoutedEventArgs e) => SetTorrentFilter(TorrentFilter.Active);

        private void CompletedViewButton_Click(object sender, RoutedEventArgs e) => SetTorrentFilter(TorrentFilter.Completed);

        /// <summary>
        /// The order matters: the filter is stored before Refresh so the predicate reads the new
        /// value, then the counts and button styles are updated.
        /// </summary>
        private void SetTorrentFilter(TorrentFilter filter)
        {
            _currentFilter = filter;
            _torrentView?.Refresh();
            UpdateLibraryCounts();
            UpdateSelectedLibraryButton();
        }

        /// <summary>
        /// Uses the same completion and downloading rules as the predicate and takes Active as the
        /// remainder. Example: 10 items with 3 completed and 2 downloading give Active 5.
        /// </summary>
        private void UpdateLibraryCounts()
        {
            var allCount = _torrents.Count + _browserDownloads.Count;
            var completedCount = _torrents.Count(item => item.Manager.Progress >= 100 || item.Manager.State == TorrentState.Seeding)
                + _browserDownloads.Count(item => item.IsCompleted);
            var downloadingCount = _torrents.Count(item => item.Manager.State == TorrentState.Downloading)
                + _browserDownloads.Count(item => item.IsDownloading);
            var activeCount = allCount - completedCount - downloadingCount;

            AllCountText.Text = allCount.ToString();
            CompletedCountText.Text = completedCount.ToString();
            DownloadingCountText.Text = downloadingCount.ToString();
            ActiveCountText.Text = activeCount.ToString();
        }

        /// <summary>
        /// Resets all four buttons to a transparent background and grey text, then highlights the
        /// one for _currentFilter. An unknown filter highlights All, in line with the predicate
        /// showing every item for such a value.
        /// </summary>
        private void UpdateSelectedLibraryButton()
        {
            AllViewButton.Background = System.Windows.Media.Brushes.Transparent;
            DownloadingViewButton.Background = System.Windows.Media.Brushes.Transparent;
            ActiveViewButton.Background = System.Windows.Media.Brushes.Transparent;
            CompletedViewButton.Background = System.Windows.Media.Brushes.Transparent;

            AllViewButton.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(158, 164, 176));
            DownloadingViewButton.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(158, 164, 176));
            ActiveViewButton.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(158, 164, 176));
            CompletedViewButton.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(158, 164, 176));

            var selectedButton = _currentFilter switch
            {
                TorrentFilter.All => AllViewButton,
                TorrentFilter.Downloading => DownloadingViewButton,
                TorrentFilter.Active => ActiveViewButton,
                TorrentFilter.Completed => CompletedViewButton,
                _ => AllViewButton
            };

            selectedButton.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(38, 58, 92));

            selectedButton.Foreground = System.Windows.Media.Brushes.White;
        }

        /// <summary>
        /// Starts a direct HTTP download from the add-URL dialog. An empty folder falls back to
        /// _downloadPath, and a blank URL returns quietly. The 20-second token applies only to
        /// BeginAsync. After it succeeds, the item is registered, selected and started in the
        /// background.
        /// </summary>
        private async void AddUrl_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AddUrlWindow(_downloadPath)
            {
                Owner = this
            };

            if (dialog.ShowDialog() != true)
                return;

            var url = dialog.DownloadUrl?.Trim() ?? string.Empty;
            var selectedFolder = dialog.DownloadFolder;
            var folder = string.IsNullOrWhiteSpace(selectedFolder)
                         ? _downloadPath
                         : selectedFolder;

            if (string.IsNullOrWhiteSpace(url))
                return;

            BrowserHttpDownloadSession? session = null;
            try
            {
                StatusText.Text = "Connecting to server...";

                using var probeCts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                session = await _browserHttpDownloadService.BeginAsync(
                    url,
                    folder,
                    cancellationToken: probeCts.Token);

                // Builds an id from the clock: Ticks mod 1,000,000,000 lies in 0 to 999,999,999,
                // and negating and subtracting 1000 keeps every id between -1,000,000,999 and
                // -1000.
                var downloadId = -(int)(DateTime.UtcNow.Ticks % 1_000_000_000L) - 1000;
                var itemModel = new DirectDownloadItem(downloadId, url);

                lock (_browserTakeoverLock)
                {
                    _browserDownloadsById[downloadId] = itemModel;
                    _browserDownloads.Add(itemModel);
                }

                itemModel.BeginAllTorrentTransfer(session.DestinationPath, session.TotalBytes, session.IsVideoDownload);
                _torrentView?.Refresh();
                UpdateLibraryCounts();
                TorrentGrid.SelectedItem = itemModel;
                UpdateBrowserDownloadDetails(itemModel);
                var cts = new CancellationTokenSource();
                _browserTransferCancellation[downloadId] = cts;
                // Handing the session over: once session is null, the catch below no longer
                // disposes it. A failure in SaveManagedHttpDownloadsAsync therefore cannot dispose
                // a session that RunTakenOverDownloadAsync is still using.
                var activeSession = session;
                session = null;
                // Not awaited; the transfer runs in the background and is stopped through the
                // source stored under the same id.
                _ = RunTakenOverDownloadAsync(downloadId, itemModel, activeSession, cts.Token);
                await SaveManagedHttpDownloadsAsync();
            }
            catch (Exception ex)
            {
                // Disposes only a session that was never handed to the background transfer.
                session?.Dispose();
                MessageBox.Show(this, ex.Message, "Direct Download Error", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText.Text = "Direct download failed.";
            }
        }
    }
}
