/*
 * Main window of a WPF client that shows torrents and HTTP downloads taken over from a browser in
 * one filtered grid, and starts, pauses, stops and removes them. Real start-up runs on Loaded. It
 * loads settings, starts the torrent engine and restores both saved lists, and only then starts a
 * one-second timer. Each tick refreshes rows and details, runs the queue, checks completions and
 * saves the HTTP list. Each torrent exists twice: as a live TorrentItem row in _torrents and as a
 * SavedTorrent record in _savedTorrents. The two are matched by name, and the records are written
 * through SaveTorrentListAsync. HTTP downloads are keyed by a browser download id across several
 * dictionaries that hold their sessions, cancellation sources and completion signals.
 */
using MonoTorrent;
using MonoTorrent.Client;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Threading;
using TorrentClient.Models;
using TorrentClient.Services;

namespace TorrentClient
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Resolved once per process from the current user's local application data folder.
        /// </summary>
        private static readonly string ManagedHttpDownloadsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AllTorrent",
            "http-downloads.json");

        // The extensions the media player window can open.
        private static readonly HashSet<string> PlayableMediaExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4", ".mkv", ".webm", ".ts", ".m4v", ".mov", ".avi", ".wmv",
            ".mp3", ".wav", ".flac", ".m4a", ".aac", ".ogg", ".wma", ".aif", ".aiff"
        };

        /// <summary>
        /// The services are built by field initializers, so even a short-lived second instance
        /// constructs them along with the window.
        /// </summary>
        private readonly TorrentService _torrentService = new();
        private readonly AppSettingsService _settingsService = new();
        private readonly TorrentPersistenceService _persistenceService = new();
        private readonly UpdateService _updateService = new();
        /// <summary>
        /// Stays null unless Loaded finds package identity and its constructor succeeds.
        /// </summary>
        private StoreUpdateService? _storeUpdateService;
        private readonly AdService _adService = new();
        private readonly BrowserHttpDownloadService _browserHttpDownloadService = new();

        /// <summary>
        /// Torrent rows. Adding to or removing from this collection is mirrored into _allDownloads
        /// by Torrents_CollectionChanged.
        /// </summary>
        private readonly ObservableCollection<TorrentItem> _torrents = new();
        /// <summary>
        /// Browser-captured HTTP rows, mirrored into _allDownloads the same way by
        /// BrowserDownloads_CollectionChanged.
        /// </summary>
        private readonly ObservableCollection<DirectDownloadItem> _browserDownloads = new();
        /// <summary>
        /// Typed as object because the one grid shows both TorrentItem and DirectDownloadItem rows,
        /// which the selection and tick code tell apart with type tests.
        /// </summary>
        private readonly ObservableCollection<object> _allDownloads = new();
        /// <summary>
        /// Default view over _allDownloads that the grid binds to. Its filter is re-run whenever
        /// Refresh is called, which the tick and every button handler do.
        /// </summary>
        private ICollectionView? _torrentView;
        /// <summary>
        /// Persisted torrent records. Start, Pause, Stop and Remove find a torrent's record by Name
        /// with FirstOrDefault, so when two torrents share a name, all of those lookups reach the
        /// first record.
        /// </summary>
        private readonly List<SavedTorrent> _savedTorrents = new();
        private readonly HashSet<string> _completedTorrents = new();

        /// <summary>
        /// Shared lock for the id map, the prepared downloads and the takeover attempts. The code
        /// here reads and changes those three only while holding it.
        /// </summary>
        private readonly object _browserTakeoverLock = new();
        /// <summary>
        /// Every dictionary and set from here down is keyed by the browser's download id for the
        /// same download.
        /// </summary>
        private readonly Dictionary<int, DirectDownloadItem> _browserDownloadsById = new();
        private readonly Dictionary<int, PreparedBrowserDownload> _preparedBrowserDownloads = new();
        private readonly HashSet<int> _browserTakeoverAttempts = new();
        /// <summary>
        /// One cancellation source per running transfer. Stop and Remove take it out, cancel it and
        /// dispose it. StartOrResumeManagedHttpDownloadAsync adds a new one.
        /// </summary>
        private readonly Dictionary<int, CancellationTokenSource> _browserTransferCancellation = new();
        /// <summary>
        /// A live session per download. Pause calls Pause on it and leaves it in place, Start
        /// resumes it if present, and Stop and Remove take it out and dispose it.
        /// </summary>
        private readonly Dictionary<int, BrowserHttpDownloadSession> _browserActiveSessions = new();
        private readonly Dictionary<int, CancellationTokenSource> _browserCommitCancellation = new();
        private readonly Dictionary<int, TaskCompletionSource<bool>> _browserCommitCompletions = new();
        private readonly Dictionary<int, TaskCompletionSource<bool>> _browserTransferCompletions = new();
        private Microsoft.Web.WebView2.Wpf.WebView2? _fallbackDownloadWebView;
        // The fallback call in progress, which the WebView's one persistent DownloadStarting
        // handler serves.
        private (int DownloadId, PreparedBrowserDownload? Prepared) _fallbackDownload;

        /// <summary>
        /// Ticks every second on the UI thread. It is started only in Loaded, after both lists are
        /// restored.
        /// </summary>
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
        private System.Windows.Forms.NotifyIcon? _trayIcon;
        /// <summary>
        /// A count of one makes the semaphore an async mutex, so only one SaveAsync runs at a time.
        /// </summary>
        private readonly SemaphoreSlim _saveTorrentListLock = new(1, 1);
        /// <summary>
        /// RunContinuationsAsynchronously keeps the pipe server's awaiting code from running inline
        /// on the UI thread inside the TrySetResult call in Loaded's finally block.
        /// </summary>
        private readonly TaskCompletionSource<bool> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Default folder, used until the settings provide a non-blank DefaultDownloadFolder.
        /// </summary>
        private string _downloadPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads");
        /// <summary>
        /// Stays 0 until Loaded copies MaxActiveDownloads from the settings.
        /// </summary>
        private int _maxActiveDownloads;
        private TorrentFilter _currentFilter = TorrentFilter.All;
        private int _completedTorrentsSinceRatingCheck;
        private bool _queueProcessing;
        /// <summary>
        /// Set by the tray Exit handler. While it is true, the tick stops saving the HTTP list.
        /// </summary>
        private bool _isClosing;
        private bool _isExplicitExit;
        private bool _hasShownTrayBalloon;
        private bool _ratingPromptShowing;

        /// <summary>
        /// Completes once start-up has restored the saved lists, whether or not that succeeded;
        /// the pipe server waits for it before handing a request to this window.
        /// </summary>
        public Task ReadyForExternalRequests => _ready.Task;

        /// <summary>
        /// Kept light: a second instance also builds this window before it shuts down. The real
        /// start-up runs once the window is loaded.
        /// </summary>
        public MainWindow()
        {
            // Runs first because the named elements used below, such as TorrentGrid and
            // StatusText, exist only after it.
            InitializeComponent();

            // Both handlers mirror their collection into _allDownloads, so they are attached
            // before anything is added.
            _torrents.CollectionChanged += Torrents_CollectionChanged;
            _browserDownloads.CollectionChanged += BrowserDownloads_CollectionChanged;

            // The grid gets the filtered view rather than the raw collection, so
            // TorrentFilterPredicate decides which rows of both kinds appear.
            _torrentView = CollectionViewSource.GetDefaultView(_allDownloads);
            _torrentView.Filter = TorrentFilterPredicate;
            TorrentGrid.ItemsSource = _torrentView;

            // The handler is attached here, but nothing ticks until Loaded calls _timer.Start.
            _timer.Tick += RefreshTorrentList;

            // The details panel and the library counters start out in their empty state before any
            // list is restored.
            ClearDetails();
            UpdateLibraryCounts();
            UpdateSelectedLibraryButton();

            // The heavy start-up waits for Loaded, so a second instance that only builds the
            // window and exits never runs it.
            Loaded += MainWindow_Loaded;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Detached on first entry so the start-up sequence runs once, even if the window is
            // loaded again.
            Loaded -= MainWindow_Loaded;
            // The tray icon is created before anything that can fail, so the window can still be
            // reopened and the app quit after a failed start-up.
            CreateTrayIcon();

            // Defaults are kept if LoadAsync throws. The update-snooze check further down then
            // works from these defaults.
            var settings = new AppSettings();
            try
            {
                settings = await _settingsService.LoadAsync();
                // A blank setting keeps the UserProfile Downloads folder chosen in the field
                // initializer.
                if (!string.IsNullOrWhiteSpace(settings.DefaultDownloadFolder))
                    _downloadPath = settings.DefaultDownloadFolder;
                // CreateDirectory does nothing when the folder already exists, and creates any
                // missing parents otherwise.
                Directory.CreateDirectory(_downloadPath);
                _maxActiveDownloads = settings.MaxActiveDownloads;

                // The engine starts with the global rate limits from the settings before any saved
                // torrent is restored into it.
                await _torrentService.InitializeAsync(settings.GlobalDownloadLimit, settings.GlobalUploadLimit);

                // The tick saves the managed HTTP list, so the timer starts only after both lists
                // are restored; started earlier it would overwrite the file with an empty list.
                await RestoreManagedHttpDownloadsAsync();
                await RestoreTorrentsAsync();
                _timer.Start();
            }
            catch (Exception ex)
            {
                // Any failure before _timer.Start leaves the timer stopped, so neither the refresh
                // nor the HTTP save ever runs in this session.
                StatusText.Text = "Start-up failed: " + ex.Message;
            }
            finally
            {
                // Signalled in finally so the pipe server is released even when start-up failed.
                // TrySetResult cannot throw if the task is already complete.
                _ready.TrySetResult(true);
            }

            // A magnet link passed on start-up is handled only after the lists are restored, then
            // cleared so it is not handled twice.
            if (!string.IsNullOrWhiteSpace(App.PendingMagnetLink))
            {
                ReceiveMagnetLink(App.PendingMagnetLink);
                App.ClearPendingMagnetLink();
            }

            if (!string.IsNullOrWhiteSpace(App.PendingTorrentFile))
            {
                // A .torrent file passed on start-up gets the same treatment: handled after the
                // restore, then cleared.
                ReceiveTorrentFile(App.PendingTorrentFile);
                App.ClearPendingTorrentFile();
            }

            // Fire and forget, so loading ads never delays the rest of start-up.
            _ = LoadAdvertisementsAsync();

            // Written as a negation, so both a snooze time that has passed and one that was never
            // set lead to an update check.
            if (!(settings.UpdatePromptSnoozedUntil > DateTime.Now))
            {
                // Packaged installs check through the store service. Unpackaged ones use
                // UpdateService.
                if (HasPackageIdentity())
                {
                    try
                    {
                        // If the store service cannot be constructed, the empty catch means no
                        // update check runs at all in this session.
                        _storeUpdateService = new StoreUpdateService();
                        _ = CheckForStoreUpdatesAsync();
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // Not awaited, so the update check runs while the window finishes loading.
                    _ = CheckForUpdatesAsync();
                }
            }

            // It runs reg.exe with waits, so it stays off the UI thread.
            _ = Task.Run(BrowserIntegrationService.EnsureNativeHostRegistered);

            // Written into the Run key by SetStartWithWindows: start hidden in the tray.
            if (Environment.GetCommandLineArgs().Contains("--minimized", StringComparer.OrdinalIgnoreCase))
            {
                // Removed from the taskbar before hiding, so the minimised start shows only the
                // tray icon.
                ShowInTaskbar = false;
                Hide();
            }
        }

        /// <summary>
        /// Decides which update path Loaded takes; any exception, not just the expected one, counts
        /// as having no identity.
        /// </summary>
        private static bool HasPackageIdentity()
        {
            try
            {
                // Package.Current throws when the process has no package identity.
                _ = Windows.ApplicationModel.Package.Current.Id.Name;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Closing the window only hides it, so the tray icon is the way back to it and the one
        /// way to quit.
        /// </summary>
        private void CreateTrayIcon()
        {
            // A WinForms menu, because NotifyIcon is a WinForms control and takes a
            // ContextMenuStrip.
            var menu = new System.Windows.Forms.ContextMenuStrip();
            // The Open item does the same as double-clicking the icon.
            menu.Items.Add("Open", null, (_, _) => BringMainWindowToFront());
            menu.Items.Add("Exit", null, async (_, _) =>
            {
                // _isClosing is set before CleanQuitAsync closes the window, so OnClosing takes
                // its final branch and shuts the application down.
                _isExplicitExit = true;
                _isClosing = true;
                // Stopping the timer first keeps ticks from refreshing rows or saving the HTTP
                // list while the quit is in progress.
                _timer.Stop();
                await CleanQuitAsync();
            });

            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
                Text = "AllTorrent",
                ContextMenuStrip = menu,
                Visible = true
            };
            // Double-clicking the tray icon brings the window back, the same as Open.
            _trayIcon.DoubleClick += (_, _) => BringMainWindowToFront();
        }

        /// <summary>
        /// Win32 call used by ForceWindowToForeground to ask for the foreground directly.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Activate alone is refused while another program (the browser) holds the foreground, so
        /// the window is made topmost for a moment and asked for the foreground directly.
        /// </summary>
        private static void ForceWindowToForeground(Window? window)
        {
            if (window == null)
                return;

            // The earlier Topmost value is saved so that a window already set to stay on top keeps
            // that setting after this trick.
            bool wasTopmost = window.Topmost;
            window.Topmost = true;
            window.Activate();
            // WindowInteropHelper supplies the HWND behind the WPF window. Its result is ignored.
            SetForegroundWindow(new WindowInteropHelper(window).Handle);
            window.Topmost = wasTopmost;
            // Focus comes last, after Topmost has been restored.
            window.Focus();
        }

        /// <summary>
        /// Only downloads fetched over http or https can be taken over; blob: and data: downloads
        /// exist only inside the browser.
        /// </summary>
        private static bool IsSupportedBrowserCapture(string? url, string? finalUrl, string? filename) =>
            Uri.TryCreate(string.IsNullOrWhiteSpace(finalUrl) ? url : finalUrl, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

        /// <summary>
        /// The extension includes its dot, and the set ignores case, so "Movie.MKV" gives ".MKV"
        /// and matches. A path with no extension gives "", which is not in the set.
        /// </summary>
        private static bool IsPlayableMediaFile(string? path) =>
            !string.IsNullOrWhiteSpace(path) && PlayableMediaExtensions.Contains(Path.GetExtension(path));

        /// <summary>
        /// A prepared download matches when the URI equals either its main URL or its fallback URL,
        /// as an exact string comparison. When several match, the first in dictionary order is
        /// returned.
        /// </summary>
        private PreparedBrowserDownload? FindMatchingPreparedDownload(string uri)
        {
            lock (_browserTakeoverLock)
            {
                // The lock covers the whole search, so the values are not changed while they are
                // being enumerated.
                return _preparedBrowserDownloads.Values.FirstOrDefault(p => p.Url == uri || p.FallbackUrl == uri);
            }
        }

        /// <summary>
        /// Writes the whole saved list. Calls are serialised so two saves never write the file at
        /// once, and a failed write is left for the next save.
        /// </summary>
        private async Task SaveTorrentListAsync()
        {
            // Copied before waiting, so the list can keep changing on the UI thread while an
            // earlier save still holds the lock.
            var snapshot = _savedTorrents.ToList();
            await _saveTorrentListLock.WaitAsync();
            try
            {
                // A failed write is swallowed, and the on-disk file stays as it was until the next
                // successful save.
                await _persistenceService.SaveAsync(snapshot);
            }
            catch (Exception)
            {
            }
            finally
            {
                // Released in finally so a failing save never blocks every later one.
                _saveTorrentListLock.Release();
            }
        }

        private async void AddMagnet_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AddMagnetWindow(_downloadPath)
            {
                Owner = this
            };

            // ShowDialog returns a nullable bool, and both cancel and closing the dialog count as
            // not confirmed.
            if (dialog.ShowDialog() != true)
                return;

            var magnetLink = dialog.MagnetLink;
            var downloadPath = dialog.DownloadLocation;

            // The folder picked in the dialog is handed on, and the helper replaces it only if it
            // is null.
            await AddMagnetFromLinkAsync(magnetLink, downloadPath);
        }

        /// <summary>
        /// The magnet flow after the dialog: metadata, file selection, then the saved list and the
        /// queue. A link from the command line or the pipe goes to the default download folder.
        /// </summary>
        private async Task AddMagnetFromLinkAsync(string magnetLink, string? downloadPath = null)
        {
            // A null path means the caller had no dialog, so the default folder is used.
            downloadPath ??= _downloadPath;
            TorrentManager? manager = null;
            TorrentFileSelectionWindow? fileWindow = null;

            try
            {
                StatusText.Text = "Preparing magnet...";

                // The selection window is created now but shown only after metadata arrives. Until
                // then it just holds the folder.
                fileWindow = new TorrentFileSelectionWindow
                {
                    Owner = this
                };

                // The folder is set and then read back, so whatever the window makes of the path
                // is the one used from here on.
                fileWindow.SetDownloadFolder(downloadPath);

                downloadPath = fileWindow.DownloadFolder;
                if (string.IsNullOrWhiteSpace(downloadPath))
                {
                    MessageBox.Show(
                        "Please select a download folder.",
                        "Download Folder",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    // The window was never shown, and closing it releases it.
                    fileWindow.Close();
                    return;
                }

                Directory.CreateDirectory(downloadPath);

                StatusText.Text = "Adding magnet and retrieving metadata...";

                // Adds the magnet to the engine in the chosen folder; the existing-row check
                // follows.
                manager = await _torrentService.AddMagnetAsync(magnetLink, downloadPath);

                // The service returns the existing manager for a magnet already added, which must
                // not get a second row.
                var existing = _torrents.FirstOrDefault(item => item.Manager == manager);
                if (existing != null)
                {
                    fileWindow.Close();
                    ShowAlreadyAdded(existing);
                    return;
                }

                // Wire up events to update status
                manager.TorrentStateChanged += (sender, args) =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        StatusText.Text = $"Magnet: {args.NewState}";
                    }));
                };

                // Each connected peer briefly overwrites the status line with its address.
                manager.PeerConnected += (sender, args) =>
                {
                    try
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            StatusText.Text = $"Peer connected: {args.Peer.Uri}";
                        }));
                    }
                    catch { }
                };

                StatusText.Text = "Starting magnet download and retrieving metadata...";
                // The manager must be started to reach peers at all. Discovery is then triggered
                // at once so metadata can arrive sooner.
                await manager.StartAsync();
                _torrentService.TriggerImmediateDiscovery(manager);
                StatusText.Text = $"Manager started: {manager.State}";

                // Wait for metadata with a reasonable timeout
                using (var metadataTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(2)))
                {
                    try
                    {
                        await manager.WaitForMetadataAsync(metadataTimeout.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // The token expiring surfaces as OperationCanceledException, which is
                        // replaced with a plain timeout message.
                        throw new Exception("Timed out while retrieving magnet metadata.");
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is wrapped with the manager's state and open
                        // connection count, keeping the original as the inner exception.
                        throw new Exception(
                            $"Could not retrieve magnet metadata.\n\n" +
                            $"Torrent state: {manager.State}\n" +
                           $"Connections: {manager.OpenConnections}\n\n" +
                            ex.Message,
                            ex);
                    }

                    // Guards the rest of the flow, which reads manager.Torrent and manager.Files.
                    if (manager.Torrent == null)
                        throw new Exception("Magnet metadata was not received.");

                    // Pause immediately so no pieces download before the user selects files
                    await manager.PauseAsync();

                    StatusText.Text = "Metadata received: " + manager.Name;

                    // Now show the file selection window
                    fileWindow.Show();

                    // Pass the torrent metadata to the window
                    fileWindow.SetTorrent(manager.Torrent);

                    StatusText.Text = "Select files for: " + manager.Name;

                    // A false result means the user cancelled the selection window.
                    bool confirmed = await fileWindow.WaitForSelectionAsync();

                    if (!confirmed)
                    {
                        // On cancel the torrent is stopped with a two-second timeout and taken out
                        // of the engine, so no row or saved record is ever created.
                        await manager.StopAsync(TimeSpan.FromSeconds(2));

                        if (_torrentService.Engine != null)
                            await _torrentService.Engine.RemoveAsync(manager);

                        StatusText.Text = "Magnet cancelled.";
                        return;
                    }

                    // Apply selected files
                    foreach (var selectedFile in fileWindow.Files)
                    {
                        var managerFile = manager.Files.FirstOrDefault(f => f.Path == selectedFile.Path);

                        if (managerFile != null)
                        {
                            await manager.SetFilePriorityAsync(
                                managerFile,
                                selectedFile.Selected ? Priority.Normal : Priority.DoNotDownload);
                        }
                    }

                    // Adding the row fires Torrents_CollectionChanged, which puts it into the
                    // grid's collection, so it can be selected on the next line.
                    var item = new TorrentItem(manager);
                    _torrents.Add(item);
                    UpdateLibraryCounts();
                    TorrentGrid.SelectedItem = item;

                    // WasRunning true lets a restore bring it back as running. The saved paths of
                    // the ticked files let that restore apply the same selection again.
                    var savedTorrent = new SavedTorrent
                    {
                        Name = manager.Name,
                        Source = magnetLink,
                        DownloadPath = downloadPath,
                        Type = "magnet",
                        WasRunning = true,
                        Priority = 1,
                        DownloadLimit = 0,
                        UploadLimit = 0,
                        SelectedFiles = fileWindow.Files
                            .Where(x => x.Selected)
                            .Select(x => x.Path)
                            .ToList()
                    };

                    _savedTorrents.Add(savedTorrent);
                    // The record is saved before the queue runs, so the torrent is on disk even if
                    // the queue step fails.
                    await SaveTorrentListAsync();

                    await ProcessQueueAsync();

                    // The manager was paused after metadata, so any state other than Downloading
                    // after the queue step is reported as queued.
                    if (manager.State == TorrentState.Downloading)
                        StatusText.Text = "Downloading: " + manager.Name;
                    else
                        StatusText.Text = "Queued: " + manager.Name;

                    return;
                }
            }
            catch (Exception exception)
            {
                // Cleanup after any failure in the flow: each step is wrapped in its own try, so a
                // failing close or stop does not hide the original error.
                if (fileWindow != null)
                {
                    try
                    {
                        fileWindow.Close();
                    }
                    catch { }
                }

                if (manager != null)
                {
                    try
                    {
                        await manager.StopAsync(TimeSpan.FromSeconds(2));

                        if (_torrentService.Engine != null)
                            await _torrentService.Engine.RemoveAsync(manager);
                    }
                    catch { }
                }

                // ToString shows the full exception, including the state and connection details
                // added above.
                MessageBox.Show(
                    exception.ToString(),
                    "Magnet Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                StatusText.Text = "Magnet download failed.";
            }
        }

        private async void Start_Click(object sender, RoutedEventArgs e)
        {
            var selectedTorrents = GetSelectedTorrents();
            // Only HTTP downloads this app manages can be started; the rest stay with the browser.
            var selectedHttpDownloads = GetSelectedBrowserDownloads()
                .Where(item => item.IsManagedByAllTorrent)
                .ToList();

            if (selectedTorrents.Count == 0 && selectedHttpDownloads.Count == 0)
            {
                MessageBox.Show(
                    "Select a torrent or an AllTorrent-managed HTTP download.",
                    "Start Download",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // HTTP outcomes are counted here for the status line below.
            int httpStarted = 0;
            int httpFailed = 0;

            foreach (DirectDownloadItem httpDownload in selectedHttpDownloads)
            {
                // Completed downloads are skipped and count as neither started nor failed.
                if (httpDownload.IsCompleted)
                    continue;

                try
                {
                    // A false result means there was no destination path or the item cannot be
                    // managed. An exception means the new session could not be begun.
                    if (await StartOrResumeManagedHttpDownloadAsync(httpDownload))
                        httpStarted++;
                    else
                        httpFailed++;
                }
                catch (Exception)
                {
                    httpFailed++;
                    StatusText.Text = "Could not resume: " + httpDownload.Name;
                }
            }

            // Torrents are not started directly: their records are marked running and
            // ProcessQueueAsync decides what actually runs.
            if (selectedTorrents.Count > 0)
            {
                try
                {
                    foreach (var item in selectedTorrents)
                    {
                        var savedTorrent = _savedTorrents.FirstOrDefault(x => x.Name == item.Name);

                        if (savedTorrent != null)
                            savedTorrent.WasRunning = true;
                    }

                    await SaveTorrentListAsync();
                    await ProcessQueueAsync();

                    // The half-second pause gives the managers time to change state before they
                    // are counted.
                    await Task.Delay(500);

                    int downloadingCount = selectedTorrents.Count(item =>
                        item.Manager.State == TorrentState.Downloading);

                    int errorCount = selectedTorrents.Count(item =>
                        item.Manager.State == TorrentState.Error);

                    // Everything that is neither Downloading nor Error counts as queued. For
                    // example, 5 selected with 2 downloading and 1 in error reports 2 queued.
                    int queuedCount = selectedTorrents.Count - downloadingCount - errorCount;

                    StatusText.Text =
                        $"Torrents — Downloading: {downloadingCount} | " +
                        $"Queued: {queuedCount} | Errors: {errorCount}";
                }
                catch (Exception exception)
                {
                    MessageBox.Show(
                        exception.ToString(),
                        "Start Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }

            // When HTTP downloads were selected too, their summary replaces the torrent summary on
            // the single status line.
            if (selectedHttpDownloads.Count > 0)
            {
                StatusText.Text =
                    $"HTTP downloads — Started/resumed: {httpStarted} | " +
                    $"Failed: {httpFailed}";
            }

            // Re-filtering refreshes the grid and the counters for the new states.
            _torrentView?.Refresh();
            UpdateLibraryCounts();
        }
        private async void Pause_Click(object sender, RoutedEventArgs e)
        {
            var selectedTorrents = GetSelectedTorrents();
            var selectedHttpDownloads = GetSelectedBrowserDownloads()
                .Where(item => item.IsManagedByAllTorrent)
                .ToList();

            if (selectedTorrents.Count == 0 && selectedHttpDownloads.Count == 0)
            {
                MessageBox.Show(
                    "Select a torrent or an AllTorrent-managed HTTP download.",
                    "Pause Download",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            int httpPaused = 0;
            int httpFailed = 0;
            foreach (DirectDownloadItem httpDownload in selectedHttpDownloads)
            {
                // Only downloads with a live session can be paused. The others are skipped and
                // counted as neither paused nor failed.
                if (!_browserActiveSessions.TryGetValue(httpDownload.DownloadId, out BrowserHttpDownloadSession? session))
                   continue;
               try
                {
                    // The session is paused and kept, so a later Start resumes it in place rather
                    // than opening a new one.
                    session.Pause();
                    httpDownload.PauseAllTorrentTransfer();

                    httpPaused++;
                }
                catch (Exception)
                {
                    httpFailed++;
                }
            }
            // Saved only when something changed.
            if (httpPaused > 0)
                await SaveManagedHttpDownloadsAsync();
            int torrentPaused = 0;
            int torrentFailed = 0;
            foreach (var item in selectedTorrents)
            {
                try
                {
                    // Paused through the service, and the saved record is then marked not running.
                    await _torrentService.PauseAsync(item.Manager);

                    var savedTorrent = _savedTorrents.FirstOrDefault(x => x.Name == item.Name);

                    if (savedTorrent != null)
                        savedTorrent.WasRunning = false;

                    torrentPaused++;
                }
                catch (Exception)
                {
                    torrentFailed++;
                }
            }
            if (selectedTorrents.Count > 0)
                await SaveTorrentListAsync();

            // When any HTTP download was selected, its counts take the status line and the torrent
            // counts are not shown.
            if (selectedHttpDownloads.Count > 0)
            {
                StatusText.Text =
                    $"HTTP downloads — Paused: {httpPaused} | " +
                    $"Failed: {httpFailed}";
            }
            else
            {
                StatusText.Text =
                    $"Torrents — Paused: {torrentPaused} | " +
                    $"Failed: {torrentFailed}";
            }

            _torrentView?.Refresh();
            UpdateLibraryCounts();
        }

        /// <summary>
        /// Returns true once the download is running again, either by resuming its live session or
        /// by opening a new session that continues the file at DestinationPath.
        /// </summary>
        private async Task<bool> StartOrResumeManagedHttpDownloadAsync(DirectDownloadItem item)
        {
            if (!item.IsManagedByAllTorrent || item.IsCompleted)
                return false;

            int downloadId = item.DownloadId;

            // A live session means the download was only paused, so resuming it in place is
            // enough.
            if (_browserActiveSessions.TryGetValue(downloadId, out BrowserHttpDownloadSession? activeSession))
            {
                activeSession.Resume();
                item.ResumeAllTorrentTransfer();

                _torrentView?.Refresh();
                await SaveManagedHttpDownloadsAsync();

                return true;
            }

            // Without a destination there is no file to continue, so the caller counts this as a
            // failure.
            if (string.IsNullOrWhiteSpace(item.DestinationPath))
                return false;

            string destinationPath = item.DestinationPath;

            // A bare file name has no directory part (an empty string, not null), so the general
            // download folder is used instead.
            string? directory = Path.GetDirectoryName(destinationPath);
            if (string.IsNullOrEmpty(directory))
                directory = _downloadPath;

            // The existing file name is kept as the preferred name, and the full path is given as
            // the file to resume.
            string fileName = Path.GetFileName(destinationPath);

            BrowserHttpDownloadSession? session = null;
            CancellationTokenSource? cancellation = null;

            try
            {
                // Opens the new HTTP session with the download's URL and referrer, continuing the
                // existing file.
                session = await _browserHttpDownloadService.BeginAsync(
                    item.Url,
                    directory,
                    item.Referrer,
                    preferredFileName: fileName,
                    resumeExistingPath: destinationPath);

                item.ResumeAllTorrentTransfer();

                // The new source is stored under the download id so Stop and Remove can cancel
                // this transfer.
                cancellation = new CancellationTokenSource();
                _browserTransferCancellation[downloadId] = cancellation;

                // The local is cleared once ownership passes to the background task, so the catch
                // below never disposes a running session.
                BrowserHttpDownloadSession runningSession = session;
                session = null;

                // Not awaited: the transfer runs in the background and reports through the item.
                _ = RunTakenOverDownloadAsync(
                    downloadId,
                    item,
                    runningSession,
                    cancellation.Token);

                await SaveManagedHttpDownloadsAsync();

                _torrentView?.Refresh();
                UpdateLibraryCounts();

                return true;
            }
            catch
            {
                session?.Dispose();

                if (cancellation != null)
                {
                    _browserTransferCancellation.Remove(downloadId);
                    cancellation.Dispose();
                }

                throw;
            }
        }

        private async void Stop_Click(object sender, RoutedEventArgs e)
        {
            var selectedTorrents = GetSelectedTorrents();
            var selectedHttpDownloads = GetSelectedBrowserDownloads()
                .Where(item => item.IsManagedByAllTorrent)
                .ToList();

            if (selectedTorrents.Count == 0 && selectedHttpDownloads.Count == 0)
            {
                MessageBox.Show(
                    "Select a torrent or an AllTorrent-managed HTTP download.",
                    "Stop Download",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            int httpStopped = 0;

            foreach (DirectDownloadItem httpDownload in selectedHttpDownloads)
            {
                if (httpDownload.IsCompleted)
                    continue;

                try
                {
                    // Remove with an out value takes the entry out and returns it in one step. The
                    // transfer is then cancelled and the source disposed.
                    if (_browserTransferCancellation.Remove(
                        httpDownload.DownloadId,
                        out CancellationTokenSource? cancellation))
                    {
                        cancellation.Cancel();
                        cancellation.Dispose();
                    }

                    // Unlike Pause, Stop throws the session away, so a later Start opens a new
                    // session that continues from the file on disk.
                    if (_browserActiveSessions.Remove(
                        httpDownload.DownloadId,
                        out BrowserHttpDownloadSession? session))
                        session.Dispose();

                    httpDownload.PauseAllTorrentTransfer();
                    httpStopped++;
                }
                catch (Exception)
                {
                }
            }

            if (httpStopped > 0)
                await SaveManagedHttpDownloadsAsync();

            if (selectedTorrents.Count > 0)
            {
                try
                {
                    int stopped = 0;
                    int failed = 0;

                    StatusText.Text = $"Stopping {selectedTorrents.Count} torrent(s)...";

                    foreach (var item in selectedTorrents)
                    {
                        try
                        {
                            // The record is marked not running before the stop, so it stays that
                            // way even if the stop then fails.
                            var savedTorrent = _savedTorrents.FirstOrDefault(x => x.Name == item.Name);

                            if (savedTorrent != null)
                                savedTorrent.WasRunning = false;

                            // Two-second timeout per torrent. A timeout and any other error both
                            // count as a failure.
                            await item.Manager.StopAsync(TimeSpan.FromSeconds(2));
                            stopped++;
                        }
                        catch (OperationCanceledException)
                        {
                            failed++;
                        }
                        catch
                        {
                            failed++;
                        }
                    }

                    await SaveTorrentListAsync();

                    // A single torrent gets a message with its name; several get counts.
                    if (selectedTorrents.Count == 1)
                    {
                        StatusText.Text = failed == 0
                            ? "Stopped: " + selectedTorrents[0].Name
                            : "Could not completely stop: " + selectedTorrents[0].Name;
                    }
                    else
                    {
                        StatusText.Text = $"Stopped: {stopped} | Failed: {failed}";
                    }
                }
                catch (Exception exception)
                {
                    MessageBox.Show(
                        exception.ToString(),
                        "Stop Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    StatusText.Text = "Could not stop selected torrents.";
                }
            }
            else if (selectedHttpDownloads.Count > 0)
            {
                StatusText.Text = selectedHttpDownloads.Count == 1
                    ? "Stopped: " + selectedHttpDownloads[0].Name
                    : $"Stopped {httpStopped} HTTP download(s).";
            }

            _torrentView?.Refresh();
            UpdateLibraryCounts();
        }

        private async void Remove_Click(object sender, RoutedEventArgs e)
        {
            var selectedTorrents = GetSelectedTorrents();
            // Removal takes every selected HTTP download, not only the managed ones.
            var selectedHttpDownloads = GetSelectedBrowserDownloads().ToList();
            int totalSelected = selectedTorrents.Count + selectedHttpDownloads.Count;

            if (totalSelected == 0)
            {
                MessageBox.Show(
                    "Please select at least one download to remove.",
                    "Remove Download",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Used only when exactly one download is selected in total. One torrent plus one HTTP
            // download makes two, so the plural message is shown instead.
            string singleName = selectedTorrents.Count == 1
                ? selectedTorrents[0].Name
                : selectedHttpDownloads.Count == 1
                    ? selectedHttpDownloads[0].Name
                    : string.Empty;

            if (MessageBox.Show(
                totalSelected == 1
                    ? "Remove '" + singleName + "' from AllTorrent?\n\nDownloaded files will NOT be deleted."
                    : $"Remove {totalSelected} downloads from AllTorrent?\n\nDownloaded files will NOT be deleted.",
                "Remove Download(s)",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                int removed = 0;
                int failed = 0;

                // Runs over a copy, because removing rows from _browserDownloads during the loop
                // changes the bound collection.
                foreach (DirectDownloadItem httpDownload in selectedHttpDownloads.ToList())
                {
                    try
                    {
                        // The live transfer is cancelled and disposed, the same way Stop does it.
                        if (_browserTransferCancellation.Remove(
                            httpDownload.DownloadId,
                            out CancellationTokenSource? cancellation))
                        {
                            cancellation.Cancel();
                            cancellation.Dispose();
                        }

                        if (_browserActiveSessions.Remove(
                            httpDownload.DownloadId,
                            out BrowserHttpDownloadSession? session))
                            session.Dispose();

                        // The id map and the attempt set change only under the takeover lock, like
                        // every other use of them.
                        lock (_browserTakeoverLock)
                        {
                            _browserTakeoverAttempts.Remove(httpDownload.DownloadId);
                            _browserDownloadsById.Remove(httpDownload.DownloadId);
                        }

                        // Removing the row fires BrowserDownloads_CollectionChanged, which takes
                        // it out of the grid's collection too.
                        _browserDownloads.Remove(httpDownload);
                        removed++;
                    }
                    catch
                    {
                        failed++;
                    }
                }

                if (selectedHttpDownloads.Count > 0)
                    await SaveManagedHttpDownloadsAsync();

                foreach (var item in selectedTorrents.ToList())
                {
                    try
                    {
                        // The user has already confirmed, so the version without a prompt is used.
                        // Files on disk are always kept here.
                        await RemoveTorrentWithoutConfirmationAsync(item, deleteFiles: false);
                        removed++;
                    }
                    catch
                    {
                        failed++;
                    }
                }

                if (failed == 0)
                {
                    StatusText.Text = totalSelected == 1
                        ? "Removed: " + singleName
                        : $"Removed {removed} download(s).";
                }
                else
                {
                    StatusText.Text = $"Removed: {removed} | Failed: {failed}";
                }

                _torrentView?.Refresh();
                UpdateLibraryCounts();
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    exception.ToString(),
                    "Remove Download Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                StatusText.Text = "Failed to remove selected downloads.";
            }
        }

        /// <summary>
        /// The removal path that asks first. It can also delete the downloaded files, and shows any
        /// failure in a message box.
        /// </summary>
        private async Task RemoveTorrentAsync(TorrentItem? item, bool deleteFiles)
        {
            if (item == null) return;

            var manager = item.Manager;
            string torrentName = manager.Name;

            var result = MessageBox.Show(
                deleteFiles
                    ? "Remove '" + torrentName + "' and delete its downloaded files?"
                    : "Remove '" + torrentName + "' from AllTorrent?",
                "Remove Torrent",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                StatusText.Text = "Removing: " + torrentName;

                // Looked up before the stop, by the name read from the manager.
                var savedTorrent = _savedTorrents.FirstOrDefault(x => x.Name == torrentName);

                if (manager.State != TorrentState.Stopped)
                    await manager.StopAsync(TimeSpan.FromSeconds(5));

                // Files are deleted only after the stop, and only when the saved record has a
                // download path.
                if (deleteFiles && savedTorrent != null && !string.IsNullOrWhiteSpace(savedTorrent.DownloadPath))
                    DeleteTorrentFiles(manager, savedTorrent.DownloadPath);

                if (_torrentService.Engine != null)
                    await _torrentService.Engine.RemoveAsync(manager);

                // Removing the row also takes it out of the grid through the collection handler.
                _torrents.Remove(item);

                if (savedTorrent != null)
                    _savedTorrents.Remove(savedTorrent);

                // The list is saved after the record is dropped, so the torrent is not restored on
                // the next start.
                await SaveTorrentListAsync();

                StatusText.Text = "Removed: " + torrentName;
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    exception.Message,
                    "Remove Torrent Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                StatusText.Text = "Failed to remove torrent.";
            }
        }
        /// <summary>
        /// The same steps as RemoveTorrentAsync without the prompt or the catch, so any failure
        /// reaches the caller, which counts it.
        /// </summary>
        private async Task RemoveTorrentWithoutConfirmationAsync(TorrentItem? item, bool deleteFiles)
        {
            if (item == null)
                return;

            var manager = item.Manager;
            string torrentName = manager.Name;

            // Found before the stop so the record can be dropped after the engine removal.
            var savedTorrent = _savedTorrents.FirstOrDefault(x => x.Name == torrentName);

            StatusText.Text = "Removing: " + torrentName;

            if (manager.State != TorrentState.Stopped)
                await manager.StopAsync(TimeSpan.FromSeconds(5));

            if (deleteFiles &&
                savedTorrent != null &&
                !string.IsNullOrWhiteSpace(savedTorrent.DownloadPath))
            {
                DeleteTorrentFiles(manager, savedTorrent.DownloadPath);
            }

            if (_torrentService.Engine != null)
                await _torrentService.Engine.RemoveAsync(manager);

            _torrents.Remove(item);

            if (savedTorrent != null)
                _savedTorrents.Remove(savedTorrent);

            await SaveTorrentListAsync();
        }
        /// <summary>
        /// Runs every second on the UI thread once Loaded has started the timer.
        /// </summary>
        private void RefreshTorrentList(object? sender, EventArgs e)
        {
            // Each torrent row re-reads its manager's state.
            foreach (TorrentItem torrent in _torrents)
            {
                torrent.Refresh();
            }

            foreach (DirectDownloadItem download in _browserDownloads)
            {
                // Each HTTP row recalculates its speed.
                download.RefreshSpeed();
            }

            // The details panel and status line follow the type of the selected row.
            if (TorrentGrid.SelectedItem is TorrentItem item)
            {
                UpdateDetails(item);

                // Shows "Starting..." while the engine or its DHT does not exist yet.
                string dhtStatus = _torrentService?.Engine?.Dht?.State.ToString()
                                   ?? "Starting...";

                StatusText.Text =
                    $"{item.Name} | " +
                    $"State: {item.Manager.State} | " +
                    $"Peers: {item.Manager.OpenConnections} | " +
                    $"Down: {FormatBytes(item.Manager.Monitor.DownloadRate)}/s | " +
                    $"DHT: {dhtStatus}";
            }
            else if (TorrentGrid.SelectedItem is DirectDownloadItem browserDownload)
            {
                UpdateBrowserDownloadDetails(browserDownload);
            }
            else
            {
                ClearDetails();
                ProcessQueueAsync();
            }

            // Not awaited, so a slow queue step never holds up the tick.
            ProcessQueueAsync();
            CheckDownloadCompletions();
            _torrentView?.Refresh();
            // Refreshing the view re-applies the filter, so rows whose state changed move in or
            // out of the current filter.
            UpdateLibraryCounts();

            // While quitting, the tick no longer writes the HTTP list.
            if (!_isClosing)
            {
                _ = SaveManagedHttpDownloadsAsync();
            }
        }

        private void UpdateDetails(TorrentItem item)
        {
            var manager = item.Manager;

            long downloaded = manager.Monitor.DataBytesReceived;

            long uploaded = manager.Monitor.DataBytesSent;
            // The ratio is uploaded over downloaded, and it is 0 when nothing has been received,
            // instead of a division by zero. For example, 1 GiB sent and 512 MiB received shows
            // 2.00.
            double ratio = downloaded > 0 ? (double)uploaded / downloaded : 0;

            DetailName.Text = manager.Name;
            DetailStatus.Text = manager.State.ToString();
            // PartialProgress is printed with two decimals and a percent sign.
            DetailProgress.Text = $"{manager.PartialProgress:0.00}%";
            DetailDownloaded.Text = item.Downloaded;
            DetailRemaining.Text = item.Remaining;
            DetailDownloadSpeed.Text = FormatBytes(manager.Monitor.DownloadRate) + "/s";
            DetailUploadSpeed.Text = FormatBytes(manager.Monitor.UploadRate) + "/s";
            // Connections, total uploaded and the ratio share one line.
            DetailPeers.Text =
                $"Connected: {manager.OpenConnections} | " +
                $"Uploaded: {FormatBytes(uploaded)} (Ratio: {ratio:0.00})";
        }
    }
}
