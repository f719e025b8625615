/*
 * Restores saved torrents into the engine at startup and runs a priority queue that decides which
 * listed torrents may download or seed. It also handles the UI around them: the details pane,
 * priority changes, folder and settings dialogs, update notices and context menus.
 * RestoreTorrentsAsync rebuilds _torrents from the persisted list and then makes one
 * ProcessQueueAsync pass; the priority combo box and the settings dialog make further passes. Live
 * items are matched to _savedTorrents entries by Name, and an entry's WasRunning flag decides
 * whether the queue will run that torrent at all. The _queueProcessing flag keeps queue passes
 * from overlapping.
 */
using MonoTorrent;
using MonoTorrent.Client;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using TorrentClient.Models;
using TorrentClient.Services;
using WinForms = System.Windows.Forms;

namespace TorrentClient
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Restores each saved entry in order, inside its own try, so one failing entry reports its
        /// failure and the loop moves on to the next. No torrent is started for its own sake here;
        /// after the loop, one queue pass decides what runs.
        /// </summary>
        private async Task RestoreTorrentsAsync()
        {
            try
            {
                StatusText.Text = "Restoring torrents...";

                var savedTorrents = await _persistenceService.LoadAsync();

                // The in-memory list is replaced wholesale with what was loaded, so entries that
                // fail below stay in _savedTorrents and are written back on the next save.
                _savedTorrents.Clear();
                _savedTorrents.AddRange(savedTorrents);

                foreach (var saved in savedTorrents)
                {
                    TorrentManager? manager = null;

                    try
                    {
                        // Entries with a blank source are skipped without any status message.
                        if (string.IsNullOrWhiteSpace(saved.Source))
                            continue;

                        // CreateDirectory does nothing if the folder exists; it makes sure the
                        // download target is there before the engine is given it.
                        Directory.CreateDirectory(saved.DownloadPath);

                        // Type is compared case-insensitively; a type other than "torrent" or
                        // "magnet" leaves manager null and is skipped at the null check below.
                        if (saved.Type.Equals("torrent", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!File.Exists(saved.Source))
                            {
                                StatusText.Text = "Torrent file not found: " + saved.Name;
                                continue;
                            }

                            manager = await _torrentService.AddTorrentAsync(
                                saved.Source,
                                saved.DownloadPath,
                                saved.DownloadLimit,
                                saved.UploadLimit);

                            // An empty SelectedFiles list means every file is wanted; otherwise
                            // only files whose Path is listed get Normal. For example,
                            // SelectedFiles {"a.mkv"} with files a.mkv and b.txt gives a.mkv
                            // Normal and b.txt DoNotDownload.
                            foreach (var file in manager.Files)
                            {
                                bool shouldDownload =
                                    saved.SelectedFiles.Count == 0 ||
                                    saved.SelectedFiles.Contains(file.Path);

                                await manager.SetFilePriorityAsync(
                                    file,
                                    shouldDownload ? Priority.Normal : Priority.DoNotDownload);
                            }
                        }
                        else if (saved.Type.Equals("magnet", StringComparison.OrdinalIgnoreCase))
                        {
                            manager = await _torrentService.AddMagnetAsync(
                                saved.Source,
                                saved.DownloadPath,
                                saved.DownloadLimit,
                                saved.UploadLimit);

                            StatusText.Text = "Restoring magnet: " + saved.Name;

                            // A magnet has no Torrent until its metadata arrives, so it must be
                            // started and given up to two minutes to fetch metadata before file
                            // priorities can be set.
                            if (manager.Torrent == null)
                            {
                                await manager.StartAsync();

                                using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                                await manager.WaitForMetadataAsync(timeout.Token);
                            }

                            // If metadata still has not arrived, the exception sends this entry to
                            // the catch below, which stops and removes the manager.
                            if (manager.Torrent == null)
                                throw new Exception("Magnet metadata could not be restored.");

                            foreach (var file in manager.Files)
                            {
                                bool shouldDownload =
                                    saved.SelectedFiles.Count == 0 ||
                                    saved.SelectedFiles.Contains(file.Path);

                                await manager.SetFilePriorityAsync(
                                    file,
                                    shouldDownload ? Priority.Normal : Priority.DoNotDownload);
                            }

                            // The magnet was started only to fetch metadata, so an entry saved as
                            // not running is stopped again. The stop is skipped when the manager
                            // already reports Stopped.
                            if (!saved.WasRunning && manager.State != TorrentState.Stopped)
                            {
                                await manager.StopAsync(TimeSpan.FromSeconds(3));
                            }
                        }

                        // Reached with a null manager only when the type matched neither branch.
                        if (manager == null)
                            continue;

                        // The grid item takes its priority and sequential flag from the saved
                        // entry, so the queue ordering and the view match what was persisted.
                        var item = new TorrentItem(manager);
                        item.Priority = saved.Priority;
                        item.IsSequential = saved.SequentialDownload;

                        if (saved.SequentialDownload)
                        {
                            await _torrentService.SetSequentialModeAsync(manager, true);
                        }

                        // The item is listed only after every step above has succeeded, so a
                        // failure never leaves a half-restored row in the grid.
                        _torrents.Add(item);
                        UpdateLibraryCounts();

                        StatusText.Text = "Restored: " + manager.Name;
                    }
                    catch (Exception)
                    {
                        // A manager the engine already holds is stopped and dropped, as a
                        // cancelled magnet is, so nothing unlisted keeps running. The saved entry
                        // stays for the next start.
                        if (manager != null)
                        {
                            // Cleanup errors are swallowed so that the loop can continue with the
                            // next entry.
                            try
                            {
                                await manager.StopAsync(TimeSpan.FromSeconds(2));
                                await _torrentService.Engine.RemoveAsync(manager);
                            }
                            catch (Exception)
                            {
                            }
                        }

                        StatusText.Text = "Could not restore: " + saved.Name;
                    }
                }

                // A single pass runs over the whole restored list, which starts WasRunning
                // torrents up to the download limit.
                await ProcessQueueAsync();
                // The count is of listed items, so entries that were skipped or failed are not
                // included.
                StatusText.Text = $"Restored {_torrents.Count} torrent(s).";
            }
            catch (Exception)
            {
                // Reached only by failures outside the per-entry try, such as loading the saved
                // list.
                StatusText.Text = "Could not restore torrents.";
            }
        }

        /// <summary>
        /// Resets every detail field to a dash placeholder when the selection is neither a torrent
        /// nor a direct download.
        /// </summary>
        private void ClearDetails()
        {
            DetailName.Text = "—";
            DetailStatus.Text = "—";
            DetailProgress.Text = "—";
            DetailDownloaded.Text = "—";
            DetailDownloadSpeed.Text = "—";
            DetailUploadSpeed.Text = "—";
            DetailPeers.Text = "—";
        }

        /// <summary>
        /// On OK, the path changes in memory first, then the stored settings are loaded, only the
        /// folder is changed, and everything is saved back so other stored values are kept. Cancel
        /// changes nothing.
        /// </summary>
        private async void ChooseFolder_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new WinForms.FolderBrowserDialog
            {
                Description = "Select default download folder",
                SelectedPath = _downloadPath
            };

            if (dialog.ShowDialog() == WinForms.DialogResult.OK)
            {
                _downloadPath = dialog.SelectedPath;

                var settings = await _settingsService.LoadAsync();
                settings.DefaultDownloadFolder = _downloadPath;
                await _settingsService.SaveAsync(settings);

                StatusText.Text = "Download folder: " + _downloadPath;
            }
        }

        /// <summary>
        /// The grid holds both torrent and direct-download items, so the details pane is chosen by
        /// the selected item's type; a null or other selection clears it.
        /// </summary>
        private void TorrentGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TorrentGrid.SelectedItem is TorrentItem torrentItem)
            {
                UpdateDetails(torrentItem);
                return;
            }

            if (TorrentGrid.SelectedItem is DirectDownloadItem directItem)
            {
                UpdateBrowserDownloadDetails(directItem);
                return;
            }

            ClearDetails();
        }

        /// <summary>
        /// Uses powers of 1024 with two decimals. For example, 1023 gives "1023 B", 1536 gives
        /// "1.50 KB" and 5,242,880 gives "5.00 MB". Every value from 1 GiB up is shown in GB, and
        /// negative values fall into the bytes branch.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.00} KB";
            if (bytes < 1024 * 1024 * 1024) return $"{bytes / 1024.0 / 1024.0:0.00} MB";

            return $"{bytes / 1024.0 / 1024.0 / 1024.0:0.00} GB";
        }

        /// <summary>
        /// The three buttons map to 0, 1 and 2, the same range the priority combo box accepts.
        /// </summary>
        private async void PriorityLow_Click(object sender, RoutedEventArgs e)
        {
            await SetPriorityAsync(0);
        }

        private async void PriorityNormal_Click(object sender, RoutedEventArgs e)
        {
            await SetPriorityAsync(1);
        }

        private async void PriorityHigh_Click(object sender, RoutedEventArgs e)
        {
            await SetPriorityAsync(2);
        }

        /// <summary>
        /// Updates the selected item and the first saved entry with the same Name, then persists
        /// the list. With duplicate names, only the first entry is changed. No queue pass is run
        /// here, so the new order takes effect at the next pass.
        /// </summary>
        private async Task SetPriorityAsync(int priority)
        {
            if (TorrentGrid.SelectedItem is not TorrentItem item)
            {
                MessageBox.Show("Please select a torrent first.", "Priority", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            item.Priority = priority;

            var saved = _savedTorrents.FirstOrDefault(x => x.Name == item.Name);
            if (saved != null)
            {
                saved.Priority = priority;
            }

            await SaveTorrentListAsync();

            StatusText.Text = item.Name + " priority set to " + item.PriorityText + ".";
        }

        /// <summary>
        /// One queue pass: candidates are listed torrents whose saved entry is marked WasRunning.
        /// They are ordered by priority, highest first, and split into unfinished downloads and
        /// finished or seeding ones. All seeding candidates and the first _maxActiveDownloads
        /// downloads are allowed. Running torrents outside that set are stopped, and allowed ones
        /// that are not already active are started.
        /// </summary>
        private async Task ProcessQueueAsync()
        {
            // A call made while a pass is awaiting returns at once rather than waiting, so its
            // changes wait for a later pass. The flag is cleared in finally, so an exception
            // cannot leave the queue locked.
            if (_queueProcessing)
                return;

            _queueProcessing = true;

            try
            {
                // OrderByDescending is a stable sort, so torrents with equal priority keep their
                // order in _torrents.
                var activeList = _torrents
                    .Where(x => _savedTorrents.Any(s => s.Name == x.Name && s.WasRunning))
                    .OrderByDescending(x => x.Priority)
                    .ToList();

                // Progress is a percentage, so below 100 means unfinished; a torrent in the
                // Seeding state counts as seeding whatever its progress.
                var activeDownloads = activeList
                    .Where(x => x.Manager.Progress < 100 && x.Manager.State != TorrentState.Seeding)
                    .ToList();

                var activeSeeding = activeList
                    .Where(x => x.Manager.Progress >= 100 || x.Manager.State == TorrentState.Seeding)
                    .ToList();

                // Zero means no limit. For example, with a limit of 2 and downloads with
                // priorities 2, 1, 1 and 0, the priority 2 torrent and the first priority 1
                // torrent are allowed, and the other two are stopped if running.
                var allowedDownloads = _maxActiveDownloads == 0
                    ? activeDownloads
                    : activeDownloads.Take(_maxActiveDownloads).ToList();

                var allowedTorrents = new HashSet<TorrentItem>(allowedDownloads);

                foreach (var seeding in activeSeeding)
                {
                    allowedTorrents.Add(seeding);
                }

                // Only Downloading or Seeding torrents are stop candidates, which includes ones
                // whose saved entry is not WasRunning. Torrents in Metadata, Hashing or Starting
                // are left alone by this pass even when not allowed.
                var currentRunningTorrents = _torrents
                    .Where(x => x.Manager.State == TorrentState.Downloading || x.Manager.State == TorrentState.Seeding)
                    .ToList();

                foreach (TorrentItem item in currentRunningTorrents)
                {
                    if (!allowedTorrents.Contains(item))
                    {
                        try
                        {
                            // A failed stop is ignored and the torrent is left in whatever state
                            // it is in.
                            await item.Manager.StopAsync(TimeSpan.FromSeconds(3));
                            StatusText.Text = "Queued: " + item.Name;
                        }
                        catch
                        {
                        }
                    }
                }

                foreach (TorrentItem item in allowedTorrents)
                {
                    TorrentState state = item.Manager.State;
                    // Torrents that are already active or on their way are skipped so that no
                    // torrent is started twice.
                    if (state == TorrentState.Downloading ||
                        state == TorrentState.Seeding ||
                        state == TorrentState.Metadata ||
                        state == TorrentState.Hashing ||
                        state == TorrentState.Starting)
                    {
                        continue;
                    }

                    try
                    {
                        await _torrentService.StartAsync(item.Manager);
                        StatusText.Text = item.Manager.Progress >= 100 ? "Seeding: " + item.Name : "Downloading: " + item.Name;
                    }
                    catch (Exception)
                    {
                        StatusText.Text = "Could not start: " + item.Name;
                    }
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = "Queue error: " + ex.Message;
            }
            finally
            {
                _queueProcessing = false;
            }
        }

        /// <summary>
        /// The combo box's Tag carries its row's item, and SelectedIndex is used directly as the
        /// priority. Returns without saving on -1 (no selection), values outside 0–2, or an
        /// unchanged priority. Otherwise it persists the change and runs a queue pass, so the new
        /// order applies immediately.
        /// </summary>
        private async void PriorityComboBox_DropDownClosed(object sender, EventArgs e)
        {
            if (sender is not ComboBox combo)
                return;

            if (combo.Tag is not TorrentItem item)
                return;

            int newPriority = combo.SelectedIndex;

            if (newPriority < 0 || newPriority > 2)
                return;

            if (item.Priority == newPriority)
                return;

            item.Priority = newPriority;

            var saved = _savedTorrents.FirstOrDefault(x => x.Name == item.Name);
            if (saved != null)
            {
                saved.Priority = newPriority;
            }

            await SaveTorrentListAsync();

            StatusText.Text = item.Name + " priority set to " + item.PriorityText + ".";

            await ProcessQueueAsync();
        }

        /// <summary>
        /// The dialog is seeded with the current limit and stored settings. On OK, a blank folder
        /// falls back to the Downloads folder in the user profile, which is created if needed. The
        /// settings are saved and a queue pass applies a changed download limit. The global speed
        /// limits are only stored by this method.
        /// </summary>
        private async void Settings_Click(object sender, RoutedEventArgs e)
        {
            var settings = await _settingsService.LoadAsync();

            var window = new SettingsWindow(
                _maxActiveDownloads,
                settings.GlobalDownloadLimit,
                settings.GlobalUploadLimit,
                settings.DefaultDownloadFolder)
            {
                Owner = this
            };

            if (window.ShowDialog() != true)
                return;

            _maxActiveDownloads = window.MaxActiveDownloads;
            settings.MaxActiveDownloads = _maxActiveDownloads;
            settings.GlobalDownloadLimit = window.GlobalDownloadLimit;
            settings.GlobalUploadLimit = window.GlobalUploadLimit;

            _downloadPath = window.DefaultDownloadFolder;
            if (string.IsNullOrWhiteSpace(_downloadPath))
            {
                _downloadPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Downloads");
            }

            Directory.CreateDirectory(_downloadPath);

            settings.DefaultDownloadFolder = _downloadPath;

            await _settingsService.SaveAsync(settings);

            StatusText.Text = "Settings saved.";

            await ProcessQueueAsync();
        }

        /// <summary>
        /// Stops the torrent with the library's default stop call and reports success or failure in
        /// the status bar instead of throwing.
        /// </summary>
        private async Task StopTorrentForQueueAsync(TorrentItem item)
        {
            try
            {
                await item.Manager.StopAsync();
                StatusText.Text = "Queued: " + item.Name;
            }
            catch (Exception ex)
            {
                StatusText.Text = "Could not queue " + item.Name + ": " + ex.Message;
            }
        }

        /// <summary>
        /// The engine raises these events on its own threads, so each handler marshals to the UI
        /// thread with Dispatcher.Invoke, which blocks the raising thread until it finishes. Status
        /// changes only when the event's manager belongs to the selected row, so background
        /// torrents don't overwrite the status bar.
        /// </summary>
        private void AttachTorrentEvents(TorrentManager manager)
        {
            manager.PeerConnected += (s, args) =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (TorrentGrid.SelectedItem is TorrentItem item && item.Manager == manager)
                    {
                        StatusText.Text = "Connected to peer: " + manager.Name;
                    }
                });
            };

            manager.ConnectionAttemptFailed += (s, args) =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (TorrentGrid.SelectedItem is TorrentItem item && item.Manager == manager)
                    {
                        StatusText.Text = $"Connection failed: {args.Reason}";
                    }
                });
            };

            manager.TorrentStateChanged += (s, args) =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (TorrentGrid.SelectedItem is TorrentItem item && item.Manager == manager)
                    {
                        StatusText.Text = $"{manager.Name}: {args.NewState}";
                    }
                });
            };
        }
        /// <summary>
        /// The version is taken from the executing assembly as three components
        /// (major.minor.build), falling back to "1.0.0" when the version is missing. A null result
        /// means no update is available. The notice is shown through the Dispatcher so the message
        /// box runs on the UI thread.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            try
            {
                string currentVersion =
                    System.Reflection.Assembly.GetExecutingAssembly()
                        .GetName()
                        .Version?
                        .ToString(3) ?? "1.0.0";

                var update = await _updateService.CheckForUpdateAsync(currentVersion);

                if (update == null)
                    return;

                await Dispatcher.InvokeAsync(() =>
                {
                    ShowUpdateAvailable(update, currentVersion);
                });
            }
            catch
            {
                // Update-check errors are ignored silently.
            }
        }
        /// <summary>
        /// Blank release notes are replaced with a default line. Only a Yes answer continues; a
        /// missing download URL gives a warning instead. UseShellExecute lets the shell open the
        /// URL with its default handler, and a launch failure is shown with its message.
        /// </summary>
        private void ShowUpdateAvailable(UpdateInfo update, string currentVersion)
        {
            string notes = string.IsNullOrWhiteSpace(update.ReleaseNotes)
                ? "A new version of AllTorrent is available."
                : update.ReleaseNotes;

            var result = MessageBox.Show(
                $"A new version of AllTorrent is available!\n\n" +
                $"Current version: {currentVersion}\n" +
                $"New version: {update.Version}\n\n" +
                $"{notes}\n\n" +
                $"Would you like to download the update now?",
                "AllTorrent Update Available",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (result != MessageBoxResult.Yes)
                return;

            if (string.IsNullOrWhiteSpace(update.DownloadUrl))
            {
                MessageBox.Show(
                    "The update download link is not available.",
                    "AllTorrent Update",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = update.DownloadUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Could not open the update page.\n\n" + ex.Message,
                    "AllTorrent Update",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element to its DataGridRow; a right-click
        /// outside any row does nothing here.
        /// </summary>
        private void TorrentGrid_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DependencyObject? source = e.OriginalSource as DependencyObject;

            while (source != null && source is not DataGridRow)
            {
                source = System.Windows.Media.VisualTreeHelper.GetParent(source);
            }

            if (source is DataGridRow row)
            {
                // Right-clicking an unselected row, or any row while several are selected, narrows
                // the selection to that one row, so the menu acts on the clicked item.
                if (!row.IsSelected || TorrentGrid.SelectedItems.Count > 1)
                {
                    TorrentGrid.UnselectAll();
                    TorrentGrid.SelectedItem = row.Item;
                    row.IsSelected = true;
                }

                row.Focus();

                // The mouse position is taken relative to the window and converted to screen
                // coordinates.
                Point mousePosition = e.GetPosition(this);
                Point screenPosition = PointToScreen(mousePosition);

                // Marking the event handled stops the grid's default right-click handling.
                e.Handled = true;
                ShowTorrentActions(screenPosition);
            }
        }

        private void Actions_Click(object sender, RoutedEventArgs e)
        {
            ShowTorrentActions();
        }

        /// <summary>
        /// Picks the actions menu by the selected item's type, checking direct downloads before
        /// torrents, and asks the user to select something when neither matches.
        /// </summary>
        private void ShowTorrentActions(Point? screenPosition = null)
        {
            if (TorrentGrid.SelectedItem is DirectDownloadItem httpItem)
            {
                ShowHttpDownloadActionsMenu(httpItem);
                return;
            }

            if (TorrentGrid.SelectedItem is TorrentItem item)
            {
                ShowTorrentContextMenu(item);
                return;
            }

            MessageBox.Show("Please select a torrent or HTTP download first.", "AllTorrent", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Builds a new ContextMenu on each call by parsing XAML at runtime; a malformed string
        /// would throw here. The template replaces the default chrome with a rounded, bordered
        /// panel and restyles separators and menu items. A check glyph appears when IsChecked, an
        /// arrow when the item has sub-items, a highlight background while highlighted, and a
        /// dimmed foreground when disabled. Submenus open in PART_Popup to the right, bound to
        /// IsSubmenuOpen.
        /// </summary>
        private static ContextMenu CreateDarkContextMenu()
        {
            return (ContextMenu)System.Windows.Markup.XamlReader.Parse(
@"<ContextMenu xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
             xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
             HasDropShadow=""True"">
    <ContextMenu.Template>
        <ControlTemplate TargetType=""ContextMenu"">
            <Border Background=""#181B21""
                    BorderBrush=""#2E3646""
                    BorderThickness=""1""
                    CornerRadius=""8""
                    Padding=""4""
                    SnapsToDevicePixels=""True"">
                <StackPanel IsItemsHost=""True""
                            KeyboardNavigation.DirectionalNavigation=""Cycle""/>
            </Border>
        </ControlTemplate>
    </ContextMenu.Template>

    <ContextMenu.Resources>
        <Style TargetType=""Separator"">
            <Setter Property=""Height"" Value=""1""/>
            <Setter Property=""Margin"" Value=""6,4""/>
            <Setter Property=""Template"">
                <Setter.Value>
                    <ControlTemplate TargetType=""Separator"">
                        <Border Background=""#2A303C"" Height=""1""/>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>

        <Style TargetType=""MenuItem"">
            <Setter Property=""Foreground"" Value=""#F2F3F5""/>
            <Setter Property=""FontSize"" Value=""12.5""/>
            <Setter Property=""Template"">
                <Setter.Value>
                    <ControlTemplate TargetType=""MenuItem"">
                        <Grid SnapsToDevicePixels=""True"">
                            <Border x:Name=""Bg""
                                    Background=""Transparent""
                                    CornerRadius=""5""
                                    Padding=""10,7""
                                    Margin=""1"">
                                <Grid>
                                    <Grid.ColumnDefinitions>
                                        <ColumnDefinition Width=""20""/>
                                        <ColumnDefinition Width=""*""/>
                                        <ColumnDefinition Width=""Auto""/>
                                    </Grid.ColumnDefinitions>

                                    <TextBlock x:Name=""CheckGlyph""
                                               Grid.Column=""0""
                                               Text=""✓""
                                               Foreground=""#4D8DFF""
                                               FontWeight=""Bold""
                                               FontSize=""12""
                                               VerticalAlignment=""Center""
                                               HorizontalAlignment=""Left""
                                               Visibility=""Collapsed""/>

                                    <ContentPresenter Grid.Column=""1""
                                                      ContentSource=""Header""
                                                      RecognizesAccessKey=""True""
                                                      VerticalAlignment=""Center""/>

                                    <TextBlock x:Name=""SubArrow""
                                               Grid.Column=""2""
                                               Text=""›""
                                               FontSize=""14""
                                               Foreground=""#8FA4C2""
                                               Margin=""14,0,0,0""
                                               VerticalAlignment=""Center""
                                               Visibility=""Collapsed""/>
                                </Grid>
                            </Border>

                            <Popup x:Name=""PART_Popup""
                                   AllowsTransparency=""True""
                                   Focusable=""False""
                                   IsOpen=""{Binding IsSubmenuOpen, RelativeSource={RelativeSource TemplatedParent}}""
                                   Placement=""Right""
                                   HorizontalOffset=""-2""
                                   PopupAnimation=""Fade"">
                                <Border Background=""#181B21""
                                        BorderBrush=""#2E3646""
                                        BorderThickness=""1""
                                        CornerRadius=""8""
                                        Padding=""4""
                                        MinWidth=""165""
                                        SnapsToDevicePixels=""True"">
                                    <StackPanel IsItemsHost=""True""
                                                KeyboardNavigation.DirectionalNavigation=""Cycle""/>
                                </Border>
                            </Popup>
                        </Grid>

                        <ControlTemplate.Triggers>
                            <Trigger Property=""IsChecked"" Value=""True"">
                                <Setter TargetName=""CheckGlyph"" Property=""Visibility"" Value=""Visible""/>
                            </Trigger>
                            <Trigger Property=""HasItems"" Value=""True"">
                                <Setter TargetName=""SubArrow"" Property=""Visibility"" Value=""Visible""/>
                            </Trigger>
                            <Trigger Property=""IsHighlighted"" Value=""True"">
                                <Setter TargetName=""Bg"" Property=""Background"" Value=""#263A5C""/>
                            </Trigger>
                            <Trigger Property=""IsEnabled"" Value=""False"">
                                <Setter Property=""Foreground"" Value=""#5E6675""/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>
    </ContextMenu.Resources>
</ContextMenu>");
        }
    }
}
