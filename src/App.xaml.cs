/*
 * Allows a single primary instance, detected through a named mutex, and routes launch requests to
 * it. Magnet links and .torrent paths come from the command line or, failing that, from
 * packaged-app protocol or file activation. A secondary instance forwards its magnet link, or else
 * its torrent path, as one text line over a named pipe, then shuts down. The primary instance
 * stores its own request in static pending properties, records its launch metadata, starts the
 * pipe server and registers itself as the per-user magnet handler. The pipe server waits for the
 * main window to be ready and runs each command on the UI dispatcher. For browser download
 * commands it also writes back one status line.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.IO.Pipes;
using Microsoft.Win32;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.Storage;

namespace TorrentClient
{
    public partial class App : Application
    {
        /// <summary>
        /// The mutex and pipe names must match in every instance: a later launch finds the first
        /// one through the mutex and reaches it through the pipe.
        /// </summary>
        private const string MutexName = "AllTorrent_SingleInstance_1_0";
        private const string PipeName = "AllTorrent_MagnetPipe_1_0";
        
        /// <summary>
        /// Kept in a field so the handle stays open until OnExit releases it.
        /// </summary>
        private static Mutex? _singleInstanceMutex;
        /// <summary>
        /// Cancelled in OnExit to end the pipe server loop.
        /// </summary>
        private CancellationTokenSource? _pipeCancellation;

        /// <summary>
        /// The torrent path the primary instance was launched with, or null;
        /// ClearPendingTorrentFile resets it once it has been handled.
        /// </summary>
        public static string? PendingTorrentFile { get; private set; }

        public static void ClearPendingTorrentFile()
        {
            PendingTorrentFile = null;
        }

        /// <summary>
        /// Set at launch and again by ReceiveMagnetLink, so a link that arrives before the window
        /// exists is still kept.
        /// </summary>
        public static string? PendingMagnetLink { get; private set; }
        /// <summary>
        /// 0 when free and 1 while a browser download command runs; it is claimed and released with
        /// Interlocked.Exchange so a second command is rejected rather than run alongside.
        /// </summary>
        private static int _browserDownloadRequestActive;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Suppress unhandled exceptions — keep app running silently
            DispatcherUnhandledException += (_, args) =>
            {
                args.Handled = true;
            };

            TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                args.SetObserved();
            };

            // Because initiallyOwned is true, the process that creates the mutex owns it and gets
            // isPrimaryInstance true; a later launch opens the existing mutex, gets false and
            // takes the forwarding path below.
            _singleInstanceMutex = new Mutex(true, MutexName, out bool isPrimaryInstance);

            // A magnet argument is matched by prefix only, case-insensitively, and the first match
            // wins.
            string? launchedMagnet = e.Args.FirstOrDefault(argument =>
                argument.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase));

            // A torrent argument must exist on disk and end in .torrent, so a missing path is
            // ignored rather than forwarded.
            string? launchedTorrentFile = e.Args.FirstOrDefault(argument =>
                File.Exists(argument) &&
                Path.GetExtension(argument).Equals(".torrent", StringComparison.OrdinalIgnoreCase));

            // Packaged activation is checked only when the command line held no magnet link; any
            // exception leaves launchedMagnet unchanged.
            if (string.IsNullOrWhiteSpace(launchedMagnet))
            {
                try
                {
                    IActivatedEventArgs? activationArgs = AppInstance.GetActivatedEventArgs();
                    if (activationArgs != null &&
                        activationArgs.Kind == ActivationKind.Protocol &&
                        activationArgs is ProtocolActivatedEventArgs protocolArgs &&
                        protocolArgs.Uri is Uri magnetUri &&
                        magnetUri.Scheme.Equals("magnet", StringComparison.OrdinalIgnoreCase))
                    {
                        // AbsoluteUri turns the activation URI back into a string, so it is
                        // handled like a command-line argument.
                        launchedMagnet = magnetUri.AbsoluteUri;
                    }
                }
                catch (Exception)
                {
                }
            }

            // File activation is the fallback for the torrent path: only the first activated item
            // is looked at and it must end in .torrent, though here its existence on disk is not
            // checked.
            if (string.IsNullOrWhiteSpace(launchedTorrentFile))
            {
                try
                {
                    IActivatedEventArgs? activationArgs = AppInstance.GetActivatedEventArgs();
                    if (activationArgs != null && activationArgs.Kind == ActivationKind.File)
                    {
                        FileActivatedEventArgs? fileArgs = activationArgs as FileActivatedEventArgs;
                        if (fileArgs != null)
                        {
                            IStorageItem? fileItem = fileArgs.Files.FirstOrDefault();
                        if (fileItem != null && Path.GetExtension(fileItem.Path).Equals(".torrent", StringComparison.OrdinalIgnoreCase))
                        {
                            launchedTorrentFile = fileItem.Path;
                        }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // A secondary instance forwards at most one request, and a magnet link takes
            // precedence over a torrent file; with neither it simply exits.
            if (!isPrimaryInstance)
            {
                if (!string.IsNullOrWhiteSpace(launchedMagnet))
                {
                    SendMagnetToExistingInstance(launchedMagnet);
                }
                else if (!string.IsNullOrWhiteSpace(launchedTorrentFile))
                {
                    SendTorrentToExistingInstance(launchedTorrentFile);
                }

                // The return right after Shutdown keeps this process from running the primary
                // setup below.
                Shutdown();
                return;
            }

            // The pending values are set before the pipe server starts, so the launch request is
            // in place before any forwarded request can be handled.
            PendingMagnetLink = launchedMagnet;
            PendingTorrentFile = launchedTorrentFile;
            SaveLaunchMetadata();

            StartMagnetPipeServer();

            // Register AllTorrent as Magnet Link handler for Windows
            RegisterMagnetProtocol();
        }

        /// <summary>
        /// Runs the pipe loop on the thread pool so the UI thread stays free; the task is discarded
        /// and is watched only by the catch, which shows any exception thrown out of the loop in a
        /// message box.
        /// </summary>
        private void StartMagnetPipeServer()
        {
            _pipeCancellation = new CancellationTokenSource();

            _ = Task.Run(async () =>
            {
                try
                {
                    await MagnetPipeServerAsync(_pipeCancellation.Token);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        $"Pipe server stopped:\n{ex}",
                        "AllTorrent Pipe Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            });
        }

        /// <summary>
        /// Polls every 50 ms, for up to 20 seconds, until Application.MainWindow is a MainWindow;
        /// it reads the window through the dispatcher because WPF objects belong to the UI thread.
        /// Once a window is found it waits on ReadyForExternalRequests with no time limit of its
        /// own, bounded only by the token. It returns null when 20 seconds pass without a window,
        /// while cancellation during the delay or the readiness wait throws instead.
        /// </summary>
        private async Task<MainWindow?> WaitForMainWindowReadyAsync(CancellationToken cancellationToken)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            while (stopwatch.Elapsed < TimeSpan.FromSeconds(20) && !cancellationToken.IsCancellationRequested)
            {
                MainWindow? window = await Dispatcher.InvokeAsync(() => MainWindow as MainWindow);
                if (window != null)
                {
                    await window.ReadyForExternalRequests.WaitAsync(cancellationToken);
                    return window;
                }

                await Task.Delay(50, cancellationToken);
            }

            return null;
        }

        /// <summary>
        /// Serves one client at a time: each pass creates a single-instance server pipe, waits for
        /// a connection, reads one line, acts on its prefix and disposes the pipe before the next
        /// pass. Prefixes are matched case-insensitively. MAGNET and TORRENT get no reply, while
        /// browser download commands and unknown lines get one reply line.
        /// </summary>
        private async Task MagnetPipeServerAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    using NamedPipeServerStream pipe = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.InOut,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                    // Throws OperationCanceledException when OnExit cancels the token, and the
                    // catch below turns that into a loop exit.
                    await pipe.WaitForConnectionAsync(cancellationToken);

                    using StreamReader reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
                    using StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
                    // Only the first line is read, and anything after it on the same connection is
                    // ignored. The reader skips byte-order-mark detection and the writer emits no
                    // BOM, so each reply begins with the status word.
                    string? message = await reader.ReadLineAsync(cancellationToken);

                    // An empty or blank message closes the connection without a reply.
                    if (string.IsNullOrWhiteSpace(message))
                        continue;

                    if (message.StartsWith("MAGNET|", StringComparison.OrdinalIgnoreCase))
                    {
                        // The slice keeps everything after the prefix, so "MAGNET|abc" yields
                        // "abc".
                        string link = message["MAGNET|".Length..];

                        // The returned window is not used: even when none appears within 20
                        // seconds, ReceiveMagnetLink still runs and keeps the link in
                        // PendingMagnetLink.
                        await WaitForMainWindowReadyAsync(cancellationToken);

                        await Dispatcher.InvokeAsync(() =>
                        {
                            ReceiveMagnetLink(link);
                        });

                        continue;
                    }

                    if (message.StartsWith("TORRENT|", StringComparison.OrdinalIgnoreCase))
                    {
                        string path = message["TORRENT|".Length..];

                        // ReceiveTorrentFile keeps nothing pending, so the path is dropped if no
                        // main window exists by then or the file is gone.
                        await WaitForMainWindowReadyAsync(cancellationToken);

                        await Dispatcher.InvokeAsync(() =>
                        {
                            ReceiveTorrentFile(path);
                        });
                        continue;
                    }

                    if (message.StartsWith("DOWNLOAD_PREPARE|", StringComparison.OrdinalIgnoreCase))
                    {
                        // Exchange returns the previous value. 0 means this request now holds the
                        // flag; anything else means another request holds it, and this one is
                        // refused without touching the window.
                        if (Interlocked.Exchange(ref _browserDownloadRequestActive, 1) != 0)
                        {
                            await writer.WriteLineAsync("REJECTED");
                            continue;
                        }

                        bool prepared = false;

                        try
                        {
                            // The payload is base64 of UTF-8 JSON; a malformed payload throws
                            // FormatException, which ends in REJECTED.
                            string payloadBase64 = message["DOWNLOAD_PREPARE|".Length..];
                            string json = Encoding.UTF8.GetString(Convert.FromBase64String(payloadBase64));

                            using CancellationTokenSource callbackTimeout =
                                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

                            // A single 120-second budget, linked to the loop token, covers both
                            // the wait for the window and the window's callback.
                            callbackTimeout.CancelAfter(TimeSpan.FromSeconds(120));

                            MainWindow? window = await WaitForMainWindowReadyAsync(callbackTimeout.Token);

                            if (window != null)
                            {
                                // InvokeAsync yields an operation whose task returns the window's
                                // own Task<bool>. The first await gets that task once the UI
                                // thread has started it, and WaitAsync bounds the wait for its
                                // result. On timeout the wait throws and REJECTED is sent, but the
                                // window's task itself keeps running.
                                prepared = await (await Dispatcher
                                    .InvokeAsync(() => window.PrepareBrowserDownloadAsync(json))
                                    .Task)
                                    .WaitAsync(callbackTimeout.Token);
                            }
                        }
                        catch (Exception)
                        {
                            // Any failure here, a timeout included, is answered as REJECTED
                            // instead of ending the server loop.
                            prepared = false;
                        }
                        finally
                        {
                            // The finally frees the flag on every path, so a failed or timed-out
                            // request cannot block the next one.
                            Interlocked.Exchange(ref _browserDownloadRequestActive, 0);
                        }

                        // The reply goes out after the flag is freed: PREPARED when the window
                        // returned true, otherwise REJECTED.
                        await writer.WriteLineAsync(prepared ? "PREPARED" : "REJECTED");
                        continue;
                    }

                    if (message.StartsWith("DOWNLOAD_COMMIT|", StringComparison.OrdinalIgnoreCase))
                    {
                        // The id is trimmed before parsing, so "DOWNLOAD_COMMIT| 42 " commits id
                        // 42; a non-number, or a negative id such as -1, is rejected before the
                        // flag is claimed.
                        string idValue = message["DOWNLOAD_COMMIT|".Length..].Trim();

                        if (!int.TryParse(idValue, out int downloadId) || downloadId < 0)
                        {
                            await writer.WriteLineAsync("REJECTED");
                            continue;
                        }

                        if (Interlocked.Exchange(ref _browserDownloadRequestActive, 1) != 0)
                        {
                            await writer.WriteLineAsync("REJECTED");
                            continue;
                        }

                        bool committed = false;

                        try
                        {
                            using CancellationTokenSource callbackTimeout =
                                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

                            callbackTimeout.CancelAfter(TimeSpan.FromSeconds(120));

                            MainWindow? window = await WaitForMainWindowReadyAsync(callbackTimeout.Token);

                            if (window != null)
                            {
                                // Same unwrapping as in the prepare step, with the window's commit
                                // task bounded by the 120-second budget.
                                committed = await (await Dispatcher
                                    .InvokeAsync(() => window.CommitBrowserDownloadAsync(downloadId))
                                    .Task)
                                    .WaitAsync(callbackTimeout.Token);
                            }
                        }
                        catch (Exception)
                        {
                            committed = false;
                        }
                        finally
                        {
                            Interlocked.Exchange(ref _browserDownloadRequestActive, 0);
                        }

                        await writer.WriteLineAsync(committed ? "COMMITTED" : "REJECTED");
                        continue;
                    }

                    if (message.StartsWith("DOWNLOAD_ABORT|", StringComparison.OrdinalIgnoreCase))
                    {
                        string idValue = message["DOWNLOAD_ABORT|".Length..].Trim();

                        if (!int.TryParse(idValue, out int downloadId) || downloadId < 0)
                        {
                            await writer.WriteLineAsync("REJECTED");
                            continue;
                        }

                        if (Interlocked.Exchange(ref _browserDownloadRequestActive, 1) != 0)
                        {
                            await writer.WriteLineAsync("REJECTED");
                            continue;
                        }

                        // Stays REJECTED when no window appears or anything throws.
                        string abortReply = "REJECTED";

                        try
                        {
                            using CancellationTokenSource callbackTimeout =
                                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

                            // Abort gets a shorter 30-second budget than prepare and commit.
                            callbackTimeout.CancelAfter(TimeSpan.FromSeconds(30));

                            MainWindow? window = await WaitForMainWindowReadyAsync(callbackTimeout.Token);

                            if (window != null)
                            {
                                bool aborted = await (await Dispatcher
                                    .InvokeAsync(() => window.AbortBrowserDownloadAsync(downloadId))
                                    .Task)
                                    .WaitAsync(callbackTimeout.Token);

                                // When nothing was aborted, IsBrowserDownloadManaged separates two
                                // cases: an id the window already manages is reported as
                                // ALREADY_COMMITTED, and an unknown id as REJECTED.
                                if (aborted)
                                {
                                    abortReply = "ABORTED";
                                }
                                else
                                {
                                    bool managed = await Dispatcher
                                        .InvokeAsync(() => window.IsBrowserDownloadManaged(downloadId));

                                    abortReply = managed
                                        ? "ALREADY_COMMITTED"
                                        : "REJECTED";
                                }
                            }
                        }
                        catch (Exception)
                        {
                            abortReply = "REJECTED";
                        }
                        finally
                        {
                            Interlocked.Exchange(ref _browserDownloadRequestActive, 0);
                        }

                        await writer.WriteLineAsync(abortReply);
                        continue;
                    }

                    // DOWNLOAD| hands the whole request to AcceptBrowserDownloadAsync in one step
                    // and replies ACCEPTED, instead of using the separate prepare and commit
                    // messages.
                    if (message.StartsWith("DOWNLOAD|", StringComparison.OrdinalIgnoreCase))
                    {
                        if (Interlocked.Exchange(ref _browserDownloadRequestActive, 1) != 0)
                        {
                            await writer.WriteLineAsync("REJECTED");
                            continue;
                        }

                        bool prepared = false;

                        try
                        {
                            string payloadBase64 = message["DOWNLOAD|".Length..];
                            string json = Encoding.UTF8.GetString(Convert.FromBase64String(payloadBase64));

                            using CancellationTokenSource callbackTimeout =
                                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

                            callbackTimeout.CancelAfter(TimeSpan.FromSeconds(120));

                            MainWindow? window = await WaitForMainWindowReadyAsync(callbackTimeout.Token);

                            if (window != null)
                            {
                                prepared = await (await Dispatcher
                                    .InvokeAsync(() => window.AcceptBrowserDownloadAsync(json))
                                    .Task)
                                    .WaitAsync(callbackTimeout.Token);
                            }
                        }
                        catch (Exception)
                        {
                            prepared = false;
                        }
                        finally
                        {
                            Interlocked.Exchange(ref _browserDownloadRequestActive, 0);
                        }

                        await writer.WriteLineAsync(prepared ? "ACCEPTED" : "REJECTED");
                        continue;
                    }

                    // Any other command is answered with REJECTED.
                    await writer.WriteLineAsync("REJECTED");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the server for good. Cancellations inside the download
                    // handlers are caught there and never reach this point.
                    break;
                }
                catch (IOException)
                {
                    // A pipe that cannot be created fails again at once, so the next try waits.
                    await Task.Delay(TimeSpan.FromSeconds(1));
                }
                catch (Exception)
                {
                    // Other failures also pause for one second before the next pass.
                    await Task.Delay(TimeSpan.FromSeconds(1));
                }
            }
        }

        /// <summary>
        /// Writes the executable path and, for a packaged install, the app user model ID (package
        /// family name plus "!App") to a JSON file under local application data and to the current
        /// user's registry. Every failure is swallowed so startup continues.
        /// </summary>
        private static void SaveLaunchMetadata()
        {
            try
            {
                string? executablePath = Environment.ProcessPath;
                string? appUserModelId = null;

                try
                {
                    // Package.Current throws when the process has no package identity. The empty
                    // catch then leaves the ID null, which is written as an empty string in the
                    // JSON and skipped in the registry.
                    string familyName = Package.Current.Id.FamilyName;
                    if (!string.IsNullOrWhiteSpace(familyName))
                    {
                        appUserModelId = $"{familyName}!App";
                    }
                }
                catch
                {
                }

                string metadataDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AllTorrent");
                Directory.CreateDirectory(metadataDirectory);

                string metadataFile = Path.Combine(metadataDirectory, "app-launch.json");
                // The file is rewritten on every primary launch, so updatedUtc holds the time of
                // the latest one.
                string json = JsonSerializer.Serialize(new
                {
                    executablePath = executablePath ?? string.Empty,
                    appUserModelId = appUserModelId ?? string.Empty,
                    updatedUtc = DateTime.UtcNow
                });
                File.WriteAllText(metadataFile, json, Encoding.UTF8);

                using RegistryKey? appKey = Registry.CurrentUser.CreateSubKey(@"Software\AllTorrent");
                // Empty values are not written, so a registry value left by an earlier launch
                // stays in place.
                if (appKey != null)
                {
                    if (!string.IsNullOrWhiteSpace(executablePath))
                    {
                        appKey.SetValue("ExecutablePath", executablePath);
                    }

                    if (!string.IsNullOrWhiteSpace(appUserModelId))
                    {
                        appKey.SetValue("AppUserModelId", appUserModelId);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Connects to the primary instance's pipe for up to 5 seconds and writes one line,
        /// "MAGNET|" plus the link; it does not read any reply. If this fails, the caller still
        /// shuts down and the link is not delivered.
        /// </summary>
        private static void SendMagnetToExistingInstance(string magnetLink)
        {
            try
            {
                using NamedPipeClientStream pipe = new NamedPipeClientStream(
                    ".",
                    PipeName,
                    PipeDirection.Out);

                pipe.Connect(5000);

                using StreamWriter writer = new StreamWriter(pipe);
                writer.AutoFlush = true;
                writer.WriteLine("MAGNET|" + magnetLink);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on the UI thread through the dispatcher. The link is stored as pending before it is
        /// forwarded, so it is kept even when no MainWindow exists yet.
        /// </summary>
        private void ReceiveMagnetLink(string magnetLink)
        {
            PendingMagnetLink = magnetLink;

            if (MainWindow is MainWindow mainWindow)
            {
                mainWindow.ReceiveMagnetLink(magnetLink);
            }
        }

        public static void ClearPendingMagnetLink()
        {
            PendingMagnetLink = null;
        }

        /// <summary>
        /// Registers magnet: as a per-user URL protocol under HKEY_CURRENT_USER\Software\Classes,
        /// pointing at the running executable. The keys are rewritten on every primary start and
        /// left alone when the path is unknown or not on disk.
        /// </summary>
        private static void RegisterMagnetProtocol()
        {
            try
            {
                // During local Debug runs do not publish this incomplete build's
                // executable path. Installed releases still register themselves at
                // startup.
                if (Debugger.IsAttached)
                {
                    return;
                }

                string? executablePath = Environment.ProcessPath;

                if (string.IsNullOrWhiteSpace(executablePath))
                {
                    return;
                }

                if (!File.Exists(executablePath))
                {
                    return;
                }

                using RegistryKey? protocolKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\magnet");
                if (protocolKey == null)
                {
                    return;
                }

                // The default value names the protocol, and the empty "URL Protocol" value marks
                // the key as a URL protocol handler.
                protocolKey.SetValue("", "URL:AllTorrent Magnet Protocol");
                protocolKey.SetValue("URL Protocol", "");

                using RegistryKey? commandKey = protocolKey.CreateSubKey(@"shell\open\command");
                // The shell replaces %1 with the clicked URI, and the quotes keep paths with
                // spaces intact; the URI then reaches Application_Startup as an argument starting
                // with magnet:.
                commandKey?.SetValue("", $"\"{executablePath}\" \"%1\"");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Works like SendMagnetToExistingInstance but sends the TORRENT| prefix and a file path.
        /// </summary>
        private static void SendTorrentToExistingInstance(string torrentFile)
        {
            try
            {
                using NamedPipeClientStream pipe = new NamedPipeClientStream(
                    ".",
                    PipeName,
                    PipeDirection.Out);

                pipe.Connect(5000);

                using StreamWriter writer = new StreamWriter(pipe);
                writer.AutoFlush = true;
                writer.WriteLine("TORRENT|" + torrentFile);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ignores blank paths and files that no longer exist; unlike ReceiveMagnetLink, it keeps
        /// nothing pending when no MainWindow exists.
        /// </summary>
        private void ReceiveTorrentFile(string torrentFile)
        {
            if (string.IsNullOrWhiteSpace(torrentFile) || !File.Exists(torrentFile))
            {
                return;
            }

            if (MainWindow is MainWindow mainWindow)
            {
                mainWindow.ReceiveTorrentFile(torrentFile);
            }
        }

        /// <summary>
        /// Cancelling the token stops the pipe loop. ReleaseMutex throws in a process that does not
        /// own the mutex, such as a secondary instance shutting down at startup, and the catch
        /// keeps that from skipping base.OnExit.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                _pipeCancellation?.Cancel();
                _singleInstanceMutex?.ReleaseMutex();
                _singleInstanceMutex?.Dispose();
            }
            catch
            {
            }

            base.OnExit(e);
        }
    }
}
