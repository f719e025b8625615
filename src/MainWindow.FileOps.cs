/*
 * Builds the right-click menus for the download grid's two kinds of rows, HTTP downloads and
 * torrents, and carries out their actions: start, pause, stop, play media, open a folder or source
 * page, change speed limits, refresh a download link and remove entries. Each menu reads the row's
 * state once when it is built, so enabled and checked flags reflect that moment and are not
 * updated while the menu is open. Actions that change stored data update the in-memory entry and
 * then write it through SaveTorrentListAsync or SaveManagedHttpDownloadsAsync. The window also
 * accepts magnet links handed to it and fills the top advert slot, absorbing every advert failure.
 */
using MonoTorrent.Client;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorrentClient.Models;
using TorrentClient.Services;

namespace TorrentClient
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a menu for one HTTP download and opens it at the mouse pointer. Start, Pause,
        /// Stop and Show in Explorer call the window's existing click handlers with a new
        /// RoutedEventArgs and are not given item. The other entries work on the captured item
        /// directly.
        /// </summary>
        private void ShowHttpDownloadActionsMenu(DirectDownloadItem item)
        {
            var menu = CreateDarkContextMenu();

            // Start/Resume - allowed for managed, incomplete downloads.
            var start = new MenuItem { Header = "▶  Start / Resume", IsEnabled = item.IsManagedByAllTorrent && !item.IsCompleted && !item.IsDownloading };
            start.Click += (_, _) => Start_Click(this, new RoutedEventArgs());

            // Pause - available while the managed transfer is active.
            var pause = new MenuItem { Header = "⏸  Pause", IsEnabled = item.IsManagedByAllTorrent && item.IsDownloading };
            pause.Click += (_, _) => Pause_Click(this, new RoutedEventArgs());

            // Stop - available for managed, incomplete downloads that are running or paused.
            var stop = new MenuItem { Header = "⏹  Stop", IsEnabled = item.IsManagedByAllTorrent && !item.IsCompleted && (item.IsDownloading || item.IsPaused) };
            stop.Click += (_, _) => Stop_Click(this, new RoutedEventArgs());

            // The playable path is looked up once, when the menu is built, and the Play lambda
            // captures it. A click therefore plays that path even if the file has moved since.
            var playablePath = TryFindPlayableFileForHttpDownload(item);
            // Play is enabled when a file was found and either the item is flagged as video or the
            // file's extension, which includes its leading dot, is in PlayableMediaExtensions. For
            // example, a found "clip.mkv" on a non-video item is enabled only if ".mkv" is in that
            // set.
            var canPlay = playablePath != null && (item.IsVideoDownload || PlayableMediaExtensions.Contains(Path.GetExtension(playablePath)));
            var play = new MenuItem { Header = "🎬  Play / Preview in AllTorrent", IsEnabled = canPlay };
            play.Click += (_, _) => { if (playablePath != null) LaunchMediaPlayer(playablePath, item.Name); };

            // The entry is enabled when either path is known. The folder that opens comes from the
            // grid's current selection, not from item.
            var explorer = new MenuItem { Header = "📂  Show in Explorer", IsEnabled = !string.IsNullOrWhiteSpace(item.DestinationPath) || !string.IsNullOrWhiteSpace(item.FilePath) };
            explorer.Click += (_, _) => OpenFolderLocation_Click(this, new RoutedEventArgs());

            // Open the webpage the file was downloaded from (only when a source page is known).
            var sourcePage = GetSourcePageUrl(item);
            var openSourcePage = new MenuItem
            {
                Header = "🌐  Open Source Webpage",
                IsEnabled = sourcePage is not null
            };
            openSourcePage.Click += (_, _) => OpenSourceWebpage(item);

            var copyUrl = new MenuItem { Header = "🔗  Copy Download URL", IsEnabled = !string.IsNullOrWhiteSpace(item.Url) };
            // Clipboard.SetText can throw while another process holds the clipboard. The exception
            // is discarded, so the status text is then left unchanged.
            copyUrl.Click += (_, _) => { try { System.Windows.Clipboard.SetText(item.Url); StatusText.Text = "Copied URL for: " + item.Name; } catch { } };

            // Uses the same condition as Start: a managed, incomplete download that is not
            // transferring right now.
            var updateUrl = new MenuItem
            {
                Header = "🔄  Update Download URL (Refresh Expired Link)...",
                IsEnabled = item.IsManagedByAllTorrent && !item.IsCompleted && !item.IsDownloading
            };
            updateUrl.Click += async (_, _) => await PromptAndUpdateHttpDownloadUrlAsync(item);

            var removeItem = new MenuItem { Header = "🗑  Remove from List" };
            // Both removal entries ask the user to confirm inside RemoveHttpDownloadAsync before
            // anything is removed.
            removeItem.Click += async (_, _) => await RemoveHttpDownloadAsync(item, deleteFile: false);

            var deleteFileItem = new MenuItem { Header = "✕  Remove and Delete File", Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 113, 113)) };
            deleteFileItem.Click += async (_, _) => await RemoveHttpDownloadAsync(item, deleteFile: true);

            menu.Items.Add(start);
            menu.Items.Add(pause);
            menu.Items.Add(stop);
            menu.Items.Add(new Separator());
            menu.Items.Add(play);
            menu.Items.Add(explorer);
            menu.Items.Add(openSourcePage);
            menu.Items.Add(copyUrl);
            menu.Items.Add(updateUrl);
            menu.Items.Add(new Separator());
            menu.Items.Add(removeItem);
            menu.Items.Add(deleteFileItem);

            // The grid is the placement target, and MousePoint positions the menu at the current
            // cursor location.
            menu.PlacementTarget = TorrentGrid;
            menu.Placement = PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        private static string? GetSourcePageUrl(DirectDownloadItem item)
        {
            // Prefer the page the user actually captured the link from.
            if (!string.IsNullOrWhiteSpace(item.PageUrl) && Uri.TryCreate(item.PageUrl, UriKind.Absolute, out var pageUri))
            {
                // Other schemes are rejected because OpenSourceWebpage hands the result to the
                // shell, which would launch whatever program is registered for that scheme.
                if (pageUri.Scheme == Uri.UriSchemeHttp || pageUri.Scheme == Uri.UriSchemeHttps)
                    return pageUri.AbsoluteUri;
            }

            // Fallback: the HTTP Referer the browser sent with the download request.
            if (!string.IsNullOrWhiteSpace(item.Referrer) && Uri.TryCreate(item.Referrer, UriKind.Absolute, out var refUri))
            {
                if (refUri.Scheme == Uri.UriSchemeHttp || refUri.Scheme == Uri.UriSchemeHttps)
                    return refUri.AbsoluteUri;
            }

            return null;
        }

        /// <summary>
        /// Computes the URL again instead of taking one as a parameter, and returns silently when
        /// there is none. The shell opens it in the default browser. Any launch failure is
        /// swallowed and the status text is left unchanged.
        /// </summary>
        private void OpenSourceWebpage(DirectDownloadItem item)
        {
            var pageUrl = GetSourcePageUrl(item);
            if (string.IsNullOrWhiteSpace(pageUrl)) return;
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = pageUrl,
                    UseShellExecute = true
                });
                StatusText.Text = "Opened source page: " + pageUrl;
            }
            catch { }
        }

        /// <summary>
        /// Takes one of two paths. If a source page is known, it opens that page and returns
        /// without changing item. Otherwise it asks for a new URL, checks it, rewrites item, saves,
        /// and then starts the transfer again.
        /// </summary>
        private async Task PromptAndUpdateHttpDownloadUrlAsync(DirectDownloadItem item)
        {
            // When the source page is known, jump straight back to it so the
            // user can click the site's own download button again.
            var sourcePage = GetSourcePageUrl(item);
            if (!string.IsNullOrWhiteSpace(sourcePage))
            {
                OpenSourceWebpage(item);
                StatusText.Text = "Opened source page for '" + item.Name + "' — click the download button on the page to resume automatically.";
                return;
            }

            // Fallback for downloads that never had a source page (e.g. pasted directly into AllTorrent).
            var folder = string.IsNullOrWhiteSpace(item.DestinationPath)
                ? _downloadPath
                : Path.GetDirectoryName(item.DestinationPath) ?? _downloadPath;
            // The dialog is seeded with the directory of the destination file. It falls back to
            // _downloadPath when there is no destination, or when GetDirectoryName returns null,
            // as it does for a root path.
            var dialog = new AddUrlWindow(folder) { Owner = this, Title = "Update URL — " + item.Name };
            bool ok = dialog.ShowDialog() == true;
            if (!ok) return;

            var newUrl = dialog.DownloadUrl?.Trim() ?? string.Empty;
            if (!Uri.TryCreate(newUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return;

            // Only the URL and the status string "Interrupted" are new. The destination, byte
            // counts, referrer and page URL are passed back unchanged. The list is saved before
            // the restart, so the new URL is stored even if starting fails.
            item.RestoreAllTorrentState(uri.AbsoluteUri, item.DestinationPath, item.DownloadedBytes, item.TotalBytes, "Interrupted", null, item.Referrer, item.PageUrl);
            await SaveManagedHttpDownloadsAsync();
            await StartOrResumeManagedHttpDownloadAsync(item);
        }

        /// <summary>
        /// Builds the torrent menu from the manager's state at this moment. Enabled flags, the
        /// sequential check mark and the current speed limits are not updated while the menu stays
        /// open.
        /// </summary>
        private void ShowTorrentContextMenu(TorrentItem torrent)
        {
            var capturedTorrent = torrent;

            var menu = CreateDarkContextMenu();

            var state = capturedTorrent.Manager.State;
            // Starting counts as running, so Start is disabled and Pause enabled while a torrent
            // is starting. Any other state, such as Paused, Stopped or Error, enables Start.
            bool isRunning = state is TorrentState.Downloading or TorrentState.Seeding or TorrentState.Starting;

            // The queue starts and stops torrents by the saved WasRunning flag, so each action
            // below records it as the toolbar buttons do.
            async Task SaveWasRunningAsync(bool wasRunning)
            {
                // Matches the saved entry by exact, case-sensitive Name only. When several entries
                // share a name, only the first is updated. The list is saved even when no entry
                // matched.
                var savedTorrent = _savedTorrents.FirstOrDefault(x => x.Name == capturedTorrent.Name);
                if (savedTorrent != null)
                    savedTorrent.WasRunning = wasRunning;
                await SaveTorrentListAsync();
            }

            // Start/Resume button
            var start = new MenuItem { Header = "▶  Start / Resume", IsEnabled = !isRunning };
            start.Click += async (_, _) =>
            {
                try
                {
                    // WasRunning is written only after StartAsync completes. If StartAsync throws,
                    // the flag is left as it was and the exception message goes to the status bar.
                    await capturedTorrent.Manager.StartAsync();
                    await SaveWasRunningAsync(true);
                    StatusText.Text = "Resumed: " + capturedTorrent.Name;
                }
                catch (Exception ex) { StatusText.Text = ex.Message; }
            };

            // Pause button
            var pause = new MenuItem { Header = "⏸  Pause", IsEnabled = isRunning };
            pause.Click += async (_, _) =>
            {
                try
                {
                    await capturedTorrent.Manager.PauseAsync();
                    await SaveWasRunningAsync(false);
                    StatusText.Text = "Paused: " + capturedTorrent.Name;
                    // Pause and Stop refresh the grid view and the library counts. Start does not.
                    _torrentView?.Refresh();
                    UpdateLibraryCounts();
                }
                catch (Exception ex) { StatusText.Text = ex.Message; }
            };

            // Stop button
            var stop = new MenuItem { Header = "⏹  Stop", IsEnabled = state != TorrentState.Stopped && state != TorrentState.Stopping };
            // Stop stays enabled for every state except Stopped and Stopping, so paused and
            // errored torrents can be stopped as well.
            stop.Click += async (_, _) =>
            {
                try
                {
                    await capturedTorrent.Manager.StopAsync();
                    await SaveWasRunningAsync(false);
                    _torrentView?.Refresh();
                    UpdateLibraryCounts();
                    StatusText.Text = "Stopped: " + capturedTorrent.Name;
                }
                catch (Exception ex) { StatusText.Text = ex.Message; }
            };

            // Play / Preview - playable media files of the torrent.
            var playableFiles = GetPlayableFilesForTorrent(capturedTorrent);
            // The header shows a file count only when there is more than one playable file. With
            // none, the entry is disabled.
            var play = new MenuItem
            {
                Header = playableFiles.Count > 1
                    ? $"🎬  Play / Preview in AllTorrent ({playableFiles.Count} files)"
                    : "🎬  Play / Preview in AllTorrent",
                IsEnabled = playableFiles.Count > 0
            };

            // With exactly one file, clicking Play launches it directly. With more, Play becomes a
            // submenu and gets no click handler of its own.
            if (playableFiles.Count == 1)
            {
                var singleFile = playableFiles[0];
                // The torrent-relative file path is joined to SavePath when the user clicks, using
                // the SavePath the manager reports at that time.
                play.Click += (_, _) => LaunchMediaPlayer(Path.Combine(capturedTorrent.Manager.SavePath, singleFile.Path), capturedTorrent.Name);
            }
            else if (playableFiles.Count > 1)
            {
                // One sub-item per playable file, capped at 40 entries.
                var cappedFiles = playableFiles.Take(40);
                // Take(40) keeps the first 40 files in list order. Any further playable files
                // cannot be reached from this menu.
                foreach (var selectedFile in cappedFiles)
                {
                    var fileForClosure = selectedFile;
                    // The percentage is taken when the menu is built and rounded by the "0"
                    // format, so 99.6 is shown as 100%.
                    var percent = fileForClosure.BitField.PercentComplete;
                    // Backslashes become forward slashes only in the label. The launch still uses
                    // the file's original Path.
                    var relative = fileForClosure.Path.Replace('\\', '/');
                    var fileItem = new MenuItem { Header = $"▶  {relative}   ({percent:0}%)" };
                    fileItem.Click += (_, _) => LaunchMediaPlayer(Path.Combine(capturedTorrent.Manager.SavePath, fileForClosure.Path), capturedTorrent.Name);
                    play.Items.Add(fileItem);
                }
            }

            // Sequential Download toggle
            var sequential = new MenuItem { Header = "⚡  Sequential Download (Stream Pieces in Order)", IsCheckable = true, IsChecked = capturedTorrent.IsSequential };
            sequential.Click += async (_, _) =>
            {
                try
                {
                    // The new value is the opposite of IsSequential at click time, not of the
                    // menu's check mark. IsSequential is assigned last, so a failure in the
                    // service call or the save leaves it unchanged.
                    bool newState = !capturedTorrent.IsSequential;
                    await _torrentService.SetSequentialModeAsync(capturedTorrent.Manager, newState);
                    // This lookup, unlike SaveWasRunningAsync, matches both Name and DownloadPath,
                    // ignoring case. If no entry matches, the mode changes for the running torrent
                    // only and nothing is saved.
                    var saved = _savedTorrents.FirstOrDefault(x => string.Equals(x.Name, capturedTorrent.Name, StringComparison.OrdinalIgnoreCase) && 
                                                                   string.Equals(x.DownloadPath, capturedTorrent.Manager.SavePath, StringComparison.OrdinalIgnoreCase));
                    if (saved != null)
                    {
                        saved.SequentialDownload = newState;
                        await SaveTorrentListAsync();
                    }
                    StatusText.Text = newState ? $"Sequential downloading ON: {capturedTorrent.Name}" : $"Sequential downloading OFF: {capturedTorrent.Name}";
                    capturedTorrent.IsSequential = newState;
                }
                catch (Exception ex) { StatusText.Text = ex.Message; }
            };

            // Show in Explorer
            var explorer = new MenuItem { Header = "📂  Show in Explorer" };
            explorer.Click += (_, _) => OpenFolderLocation_Click(this, new RoutedEventArgs());

            // Both rates are read once here. Each submenu callback passes the other direction's
            // rate as it was when the menu opened. Setting the download limit therefore also
            // rewrites the upload limit with that earlier value.
            long currentDown = capturedTorrent.Manager.Settings.MaximumDownloadRate;
            long currentUp = capturedTorrent.Manager.Settings.MaximumUploadRate;

            // Speed-limit submenus with presets and a custom option.
            var downloadLimitMenu = CreateSpeedLimitSubMenu(
                "⬇  Download Speed Limit", "Download", currentDown,
                async bytes => await ApplyTorrentSpeedLimitsAsync(capturedTorrent, bytes, currentUp));
            var uploadLimitMenu = CreateSpeedLimitSubMenu(
                "⬆  Upload Speed Limit", "Upload", currentUp,
                async bytes => await ApplyTorrentSpeedLimitsAsync(capturedTorrent, currentDown, bytes));

            // Remove from List
            var removeItem = new MenuItem { Header = "🗑  Remove from List" };
            // Removal acts on the grid's SelectedItem, not on capturedTorrent. It passes null when
            // the selection is not a TorrentItem.
            removeItem.Click += async (_, _) => await RemoveTorrentAsync(TorrentGrid.SelectedItem as TorrentItem, false);

            // Delete Data & Remove
            var deleteItem = new MenuItem { Header = "✕  Remove and Delete Files", Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 113, 113)) };
            deleteItem.Click += async (_, _) => await RemoveTorrentAsync(TorrentGrid.SelectedItem as TorrentItem, true);

            menu.Items.Add(start);
            menu.Items.Add(pause);
            menu.Items.Add(stop);
            menu.Items.Add(new Separator());
            menu.Items.Add(play);
            menu.Items.Add(sequential);
            menu.Items.Add(explorer);
            menu.Items.Add(downloadLimitMenu);
            menu.Items.Add(uploadLimitMenu);
            menu.Items.Add(new Separator());
            menu.Items.Add(removeItem);
            menu.Items.Add(deleteItem);

            menu.PlacementTarget = TorrentGrid;
            menu.Placement = PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Builds a submenu of seven presets in bytes per second, plus a Custom entry. Zero means
        /// Unlimited. A preset is checked only when it equals currentLimit exactly: 512000 (500 ×
        /// 1024) checks "500 KB/s", while 600000 matches no preset, so Custom is checked and
        /// labelled with FormatBytes(600000).
        /// </summary>
        private MenuItem CreateSpeedLimitSubMenu(string header, string limitType, long currentLimit, Func<long, Task> onLimitSelected)
        {
            var menu = new MenuItem { Header = header };
            var options = new[]
            {
                ("Unlimited", 0L),
                ("100 KB/s", 100 * 1024L),
                ("500 KB/s", 500 * 1024L),
                ("1 MB/s", 1024 * 1024L),
                ("2 MB/s", 2 * 1024 * 1024L),
                ("5 MB/s", 5 * 1024 * 1024L),
                ("10 MB/s", 10 * 1024 * 1024L)
            };

            // The preset list only covers values up to 10 MB/s, so a
            // "Custom..." option below it lets the user pick any other limit.
            bool matchesPreset = false;
            foreach (var (label, bytes) in options)
            {
                if (currentLimit == bytes) matchesPreset = true;
                var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = (currentLimit == bytes) };
                long capturedBytes = bytes;
                item.Click += async (_, _) => await onLimitSelected(capturedBytes);
                menu.Items.Add(item);
            }

            menu.Items.Add(new Separator());

            // A negative currentLimit matches no preset and fails the greater-than-zero test, so
            // no entry is checked and the label reads plain "Custom...".
            var customLabel = !matchesPreset && currentLimit > 0
                ? $"Custom ({FormatBytes(currentLimit)}/s)..."
                : "Custom...";
            var customItem = new MenuItem { Header = customLabel, IsCheckable = true, IsChecked = !matchesPreset && currentLimit > 0 };
            customItem.Click += async (_, _) =>
            {
                // The dialog is seeded with the limit type and the current value. The callback
                // runs only when ShowDialog returns true, and it receives whatever
                // LimitBytesPerSecond holds at that point.
                var dlg = new CustomSpeedLimitWindow(limitType, currentLimit) { Owner = this };
                if (dlg.ShowDialog() == true)
                {
                    await onLimitSelected(dlg.LimitBytesPerSecond);
                }
            };
            menu.Items.Add(customItem);

            return menu;
        }

        /// <summary>
        /// Applies both limits through the torrent service, then copies them onto the saved entry
        /// matched by name and save path, ignoring case. If no entry matches, the limits affect
        /// only the running torrent. Unlike the other torrent actions, failures are shown in a
        /// message box, not the status bar.
        /// </summary>
        private async Task ApplyTorrentSpeedLimitsAsync(TorrentItem torrent, long downloadLimit, long uploadLimit)
        {
            try
            {
                await _torrentService.UpdateTorrentLimitsAsync(torrent.Manager, downloadLimit, uploadLimit);
                
                // Persist the limits if the torrent is in the saved list
                var saved = _savedTorrents.FirstOrDefault(x => string.Equals(x.Name, torrent.Name, StringComparison.OrdinalIgnoreCase) && 
                                                               string.Equals(x.DownloadPath, torrent.Manager.SavePath, StringComparison.OrdinalIgnoreCase));
                if (saved != null)
                {
                    saved.DownloadLimit = downloadLimit;
                    saved.UploadLimit = uploadLimit;
                    await SaveTorrentListAsync();
                }
                
                StatusText.Text = "Speed limits updated: " + torrent.Name;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Speed Limit Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Works in a fixed order: confirm, cancel the transfer, dispose the session, drop the
        /// lookup entries, remove the row, optionally delete the file, then save and refresh.
        /// Removing entries for an id that is not present does nothing, so a download that never
        /// started is still removed cleanly.
        /// </summary>
        private async Task RemoveHttpDownloadAsync(DirectDownloadItem item, bool deleteFile)
        {
            var confirmMessage = deleteFile
                ? $"Remove '{item.Name}' and permanently delete its file from disk?"
                : $"Remove '{item.Name}' from AllTorrent?\n\nDownloaded file will NOT be deleted.";
            var result = MessageBox.Show(
                this,
                confirmMessage,
                "Remove HTTP Download",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            // Any answer other than Yes, including closing the box, returns before anything
            // changes.
            if (result != MessageBoxResult.Yes) return;

            try
            {
                // Cancel any in-flight managed transfer first.
                if (_browserTransferCancellation.Remove(item.DownloadId, out var cts))
                {
                    cts.Cancel();
                    cts.Dispose();
                }

                // Dispose the live session so it releases the file handle.
                if (_browserActiveSessions.Remove(item.DownloadId, out var session))
                {
                    session.Dispose();
                }

                // DestinationPath is preferred over FilePath, the same order that Show in Explorer
                // uses.
                var pathToDelete = !string.IsNullOrWhiteSpace(item.DestinationPath) ? item.DestinationPath : item.FilePath;

                // Remove the metadata and the grid row before touching the file.
                lock (_browserTakeoverLock)
                {
                    // Both id-keyed maps are cleared under _browserTakeoverLock. The removal from
                    // _browserDownloads on the next line happens outside the lock.
                    _browserTakeoverAttempts.Remove(item.DownloadId);
                    _browserDownloadsById.Remove(item.DownloadId);
                }

                _browserDownloads.Remove(item);
                // Short delay so the file handle is closed before deleting.
                if (deleteFile && !string.IsNullOrWhiteSpace(pathToDelete))
                {
                    // The wait is a fixed 100 ms. If the file is still locked after it,
                    // File.Delete throws and the catch block runs, with the row already gone from
                    // the list.
                    await Task.Delay(100);
                    if (System.IO.File.Exists(pathToDelete))
                    {
                        System.IO.File.Delete(pathToDelete);
                    }
                }

                // Saving after the removal keeps the entry from reappearing when the list is next
                // loaded.
                await SaveManagedHttpDownloadsAsync();
                _torrentView?.Refresh();
                UpdateLibraryCounts();
                StatusText.Text = deleteFile ? "Removed and deleted file: " + item.Name : "Removed: " + item.Name;
            }
            catch (Exception ex)
            {
                // The entry may already be gone from the list, so the list is saved here as well;
                // otherwise it would come back on the next load.
                await SaveManagedHttpDownloadsAsync();

                // MessageBox keeps the user informed when something unexpected
                // prevents the file from being deleted (read-only volume,
                // AV lock, cross-process handle, etc.).
                MessageBox.Show(
                    this,
                    $"Could not completely remove '{item.Name}':\n\n{ex.Message}",
                    "Remove Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

    /// <summary>
    /// Acts on the grid's current selection, not on the item a context menu was built for, so
    /// the menus that call it open the selected row's location.
    /// </summary>
    private void OpenFolderLocation_Click(object sender, RoutedEventArgs e)
    {
        // A single try covers both branches. Errors from GetFullPath on an invalid path or from
        // Process.Start all end in the same Explorer message.
        try
        {
            // Handle direct HTTP/HTTPS downloads
            if (TorrentGrid.SelectedItem is DirectDownloadItem directDownload)
            {
                var filePath = !string.IsNullOrWhiteSpace(directDownload.DestinationPath)
                    ? directDownload.DestinationPath
                    : directDownload.FilePath;

                if (string.IsNullOrWhiteSpace(filePath))
                {
                    MessageBox.Show("The download file path could not be determined.", "AllTorrent", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // GetFullPath resolves a relative path against the process's current working
                // directory.
                var fileFullPath = System.IO.Path.GetFullPath(filePath);
                if (System.IO.File.Exists(fileFullPath))
                {
                    // Explorer's /select switch opens the folder with the file highlighted. The
                    // quotes keep paths that contain spaces as a single argument.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "/select,\"" + fileFullPath + "\"",
                        UseShellExecute = true
                    });
                    return;
                }

                // When the file is missing, the containing folder is opened instead. The warning
                // appears only when neither the file nor the folder exists.
                var directoryPath = System.IO.Path.GetDirectoryName(fileFullPath);
                if (!string.IsNullOrWhiteSpace(directoryPath) && System.IO.Directory.Exists(directoryPath))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = directoryPath,
                        UseShellExecute = true
                    });
                    return;
                }

                MessageBox.Show(
                    "The downloaded file could not be found:\n\n" + fileFullPath,
                    "AllTorrent",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Handle Torrents
            if (TorrentGrid.SelectedItem is TorrentItem torrent)
            {
                var savePath = torrent.Manager.SavePath;
                if (string.IsNullOrWhiteSpace(savePath))
                {
                    MessageBox.Show("The download folder could not be determined.", "AllTorrent", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var fullPath = System.IO.Path.GetFullPath(savePath);

                // Picks the first file not marked DoNotDownload, otherwise the first file of any
                // priority. It is null only when the torrent has no files. For example, with [a:
                // DoNotDownload, b: Normal], b is chosen.
                var preferredFile = torrent.Manager.Files.FirstOrDefault(f => f.Priority != MonoTorrent.Priority.DoNotDownload)
                    ?? torrent.Manager.Files.FirstOrDefault();

                if (preferredFile is not null)
                {
                    // Forward slashes in the torrent-relative path are converted to the platform
                    // separator before it is joined to the save folder.
                    var relativePath = preferredFile.Path.Replace('/', System.IO.Path.DirectorySeparatorChar);
                    var candidate = System.IO.Path.GetFullPath(System.IO.Path.Combine(fullPath, relativePath));
                    if (System.IO.File.Exists(candidate))
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "explorer.exe",
                            Arguments = "/select,\"" + candidate + "\"",
                            UseShellExecute = true
                        });
                        return;
                    }
                }

                // Second attempt: an entry named after the torrent directly under the save folder,
                // which may be either a folder or a file.
                if (!string.IsNullOrWhiteSpace(torrent.Name))
                {
                    var torrentNodePath = System.IO.Path.Combine(fullPath, torrent.Name);
                    if (System.IO.Directory.Exists(torrentNodePath) || System.IO.File.Exists(torrentNodePath))
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "explorer.exe",
                            Arguments = "/select,\"" + torrentNodePath + "\"",
                            UseShellExecute = true
                        });
                        return;
                    }
                }

                // Last resort: open the save folder itself, or warn if it does not exist.
                if (!System.IO.Directory.Exists(fullPath))
                {
                    MessageBox.Show(
                        "The download folder could not be found:\n\n" + fullPath,
                        "AllTorrent",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = fullPath,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Could not open Windows Explorer.\n\n" + ex.Message,
                "AllTorrent",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

        public void ReceiveMagnetLink(string magnetLink)
        {
            // Text that is empty or does not start with "magnet:" is ignored. The prefix check
            // ignores case.
            if (string.IsNullOrWhiteSpace(magnetLink) || !magnetLink.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase))
                return;

            // Restores, activates and focuses the AllTorrent window so you see the added item immediately
            this.Activate();
            if (this.WindowState == WindowState.Minimized)
                this.WindowState = WindowState.Normal;

            // The task is discarded, so this method returns before the magnet is added, and any
            // exception the task raises is not observed here.
            _ = AddMagnetFromLinkAsync(magnetLink);
        }

        /// <summary>
        /// Returns early when no configuration comes back or it is disabled. Every exception is
        /// absorbed, so an advert failure never reaches the caller.
        /// </summary>
        private async Task LoadAdvertisementsAsync()
        {
            try
            {
                AdConfiguration cfg = await _adService.LoadAdsAsync();
                if (cfg == null || !cfg.Enabled)
                    return;

                // Only the banner above the torrent list is wired up.
                if (cfg.Top != null && cfg.Top.Enabled)
                {
                    await LoadAdSlotAsync(TopAdHost, cfg.Top);
                }
            }
            catch
            {
                // ad loading failed - keeping the main app stable
            }
        }

        private async Task LoadAdSlotAsync(System.Windows.Controls.Grid host, AdSlot ad)
        {
            try
            {
                // Type is trimmed and lower-cased, so " Image " counts as "image". Unknown types
                // leave the host untouched. A null Type throws here and the catch absorbs it,
                // leaving the slot empty.
                var type = ad.Type.Trim().ToLowerInvariant();

                if (type == "image")
                {
                    await LoadImageAdAsync(host, ad);
                }
                else if (type == "html" || type == "js")
                {
                    // "html" and "js" both go to the same web-content loader.
                    await LoadWebAdAsync(host, ad);
                }
            }
            catch
            {
                // a single broken ad slot must never take the rest of the pane down
            }
        }

        private async Task LoadImageAdAsync(System.Windows.Controls.Grid host, AdSlot ad)
        {
            try
            {
                // Content must be an absolute http or https URL, and the download must return at
                // least one byte. Anything else returns with the slot unchanged.
                if (!Uri.TryCreate(ad.Content, UriKind.Absolute, out var imageUri))
                    return;
                if (imageUri.Scheme != Uri.UriSchemeHttps && imageUri.Scheme != Uri.UriSchemeHttp)
                    return;

                var bytes = await _adService.DownloadImageAsync(ad.Content);
                if (bytes is null || bytes.Length == 0)
                    return;

                // Build the BitmapImage fully in memory so it does not depend
                // on the stream afterwards, and Freeze it so it can be
                // shared across the UI thread without cross-thread errors.
                using var stream = new MemoryStream(bytes);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();

                // Stretch.Fill scales the image to the host's size without keeping its aspect
                // ratio.
                var image = new System.Windows.Controls.Image
                {
                    Source = bitmap,
                    Stretch = System.Windows.Media.Stretch.Fill
                };

                if (!string.IsNullOrWhiteSpace(ad.ClickUrl))
                {
                    image.Cursor = System.Windows.Input.Cursors.Hand;
                    // ClickUrl is read from ad when the image is clicked. The null-forgiving
                    // operator relies on the whitespace check just above.
                    image.MouseLeftButtonUp += (_, _) => OpenAdUrl(ad.ClickUrl!);
                }

                // The host is cleared only after the image has been built, so a failure earlier in
                // this method leaves the previous content in place.
                host.Children.Clear();
                host.Children.Add(image);
            }
            catch
            {
                // image download / decode / render failed - leave the ad
                // placeholder alone, no crash, no toast, no log
            }
        }
    }
}
