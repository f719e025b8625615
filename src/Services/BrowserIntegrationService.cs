/*
 * Registers a native messaging host for Chromium-family browsers and Firefox, manages a per-user
 * Run-key entry that launches the app minimized at sign-in, and opens extension store pages.
 * EnsureNativeHostRegistered drives the flow: it writes launch metadata, copies the host
 * executable into a per-user data folder, writes one manifest per browser family, points each
 * browser's registry key at that manifest, then runs one-time first-run steps guarded by flag
 * files. Nearly every step swallows its own exceptions, so a failure ends that step, or the whole
 * run, without reaching the caller. All state lives in the user's registry hive and the data
 * folder.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace TorrentClient.Services;

public sealed class BrowserIntegrationService
{
    /// <summary>
    /// Used as the manifest's name field, the manifest file name and the last segment of every host
    /// registry key, so these stay identical.
    /// </summary>
    public const string NativeHostName = "com.alltorrent.downloads";
    public const string ChromeWebStoreUrl =
        "https://chromewebstore.google.com/detail/alltorrent-download-integ/kokhpgfkjagbifameipmapcdapinclgg";
    /// <summary>
    /// The only Firefox extension the Firefox manifest admits; unlike the Chromium origins, it is
    /// not merged with an existing file.
    /// </summary>
    public const string FirefoxExtensionId = "extension@alltorrent.example";
    public const string FirefoxAddonsUrl =
        "https://addons.mozilla.org/en-US/firefox/addon/alltorrent-download-integratio/";

    /// <summary>
    /// Per-user Run key; values here start programs at sign-in.
    /// </summary>
    private const string StartupRegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Doubles as the Run value name and the name of the per-user data folder under local AppData.
    /// </summary>
    private const string StartupValueName = "AllTorrent";

    // Extension IDs allowed to connect to the native host (CRX + unpacked published builds).
    private static readonly string[] AllowedExtensionIds =
    [
        "kokhpgfkjagbifameipmapcdapinclgg",
        "faegjbbabcjelhmfdeodgafgockofbfh",
        "mpnkhdcbfgbaopjllgeknacaldbdogfd"
    ];

    /// <summary>
    /// Writes or removes the Run value. The command quotes the executable path so spaces survive
    /// and adds --minimized for the sign-in launch. A missing Run key or any exception leaves the
    /// setting as it was without signalling the caller.
    /// </summary>
    public static void SetStartWithWindows(bool enable)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(StartupRegistryKey, writable: true);
            if (key is null) return;

            if (enable)
            {
                // Falls back to the expected executable in the app folder when the process path is
                // unavailable.
                var exePath = Environment.ProcessPath
                    ?? Path.Combine(AppContext.BaseDirectory, "TorrentClient.exe");
                key.SetValue(StartupValueName, $"\"{exePath}\" --minimized", RegistryValueKind.String);
            }
            else
            {
                // Passing false means disabling an entry that is already absent is a no-op rather
                // than an error.
                key.DeleteValue(StartupValueName, false);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Reports enabled whenever the Run value holds any non-blank string, even one pointing at
    /// another path; a missing key, non-string value or read error yields false.
    /// </summary>
    public static bool IsStartWithWindowsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(StartupRegistryKey, writable: false);
            var value = key?.GetValue(StartupValueName) as string;
            return !string.IsNullOrWhiteSpace(value);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tries the browser by executable name first and falls back to the default URL handler only if
    /// that launch fails.
    /// </summary>
    public static void OpenChromeWebStorePage()
    {
        if (TryOpenUrlInBrowser("chrome.exe", ChromeWebStoreUrl)) return;
        OpenUrlInDefaultBrowser(ChromeWebStoreUrl);
    }

    public static void OpenFirefoxAddonsPage()
    {
        if (TryOpenUrlInBrowser("firefox.exe", FirefoxAddonsUrl)) return;
        OpenUrlInDefaultBrowser(FirefoxAddonsUrl);
    }

    /// <summary>
    /// With shell execution a bare executable name is resolved by the shell, so no full path is
    /// needed. A browser that cannot be found throws and yields false; the URL is quoted as a
    /// single argument.
    /// </summary>
    private static bool TryOpenUrlInBrowser(string browserExeName, string url)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = browserExeName,
                Arguments = $"\"{url}\"",
                UseShellExecute = true
            };
            using var process = Process.Start(psi);
            return process is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Shell-executing a URL hands it to the registered handler for its scheme; failures are
    /// ignored.
    /// </summary>
    private static void OpenUrlInDefaultBrowser(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Safe to repeat: files are recopied only when they differ, manifests and keys are rewritten
    /// each time, and first-run steps are gated by flag files. Order matters: the host is copied
    /// before manifests reference it, and the method stops before writing any manifest or key if no
    /// host executable ended up in the target folder.
    /// </summary>
    public static void EnsureNativeHostRegistered()
    {
        try
        {
            // Store AppData lives under Local\Packages when the MSIX package is installed.
            // Native messaging runs headlessly via browser, so it must use the same local AppData as WinUI.
            var physicalLocalAppData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "AppData",
                "Local");
            var allTorrentDataDir = Path.Combine(physicalLocalAppData, StartupValueName);
            var hostDir = Path.Combine(allTorrentDataDir, "NativeHost");
            Directory.CreateDirectory(hostDir);
            // Runs before the host check, so launch details are refreshed even when no host
            // executable is available.
            WriteLaunchMetadata(allTorrentDataDir);

            // Prefers a NativeHost subfolder of the app; if it lacks the executable, the app
            // folder itself is used as the source.
            var sourceDir = Path.Combine(AppContext.BaseDirectory, "NativeHost");
            if (!File.Exists(Path.Combine(sourceDir, "AllTorrent.NativeHost.exe")))
                sourceDir = AppContext.BaseDirectory;

            CopyNativeHostFilesIfNewer(sourceDir, hostDir);

            var targetPath = Path.Combine(hostDir, "AllTorrent.NativeHost.exe");
            // The developer's setup folder lies outside the app folder, so only a run under the
            // debugger takes a host from there; an installed copy registers only its own files.
            if (!File.Exists(targetPath) && Debugger.IsAttached && File.Exists(@"E:\Projects\AllTorrentSetup\AllTorrent.NativeHost.exe"))
                CopyNativeHostFilesIfNewer(@"E:\Projects\AllTorrentSetup", hostDir);

            // Without the executable, registering would point browsers at a missing file, so
            // everything after this, including the first-run prompt and startup setup, is skipped.
            if (!File.Exists(targetPath))
            {
                return;
            }

            var manifestPath = Path.Combine(hostDir, $"{NativeHostName}.json");
            WriteNativeHostManifest(manifestPath, targetPath, physicalLocalAppData);

            // Each Chromium-family browser reads its own key, but all of them share one manifest.
            foreach (var registryPath in new[]
                     {
                         $@"Software\Google\Chrome\NativeMessagingHosts\{NativeHostName}",
                         $@"Software\Microsoft\Edge\NativeMessagingHosts\{NativeHostName}",
                         $@"Software\BraveSoftware\Brave-Browser\NativeMessagingHosts\{NativeHostName}",
                         $@"Software\Chromium\NativeMessagingHosts\{NativeHostName}"
                     })
            {
                RegisterHostKey(registryPath, manifestPath);
            }

            var firefoxManifestPath = Path.Combine(hostDir, $"{NativeHostName}.firefox.json");
            WriteFirefoxNativeHostManifest(firefoxManifestPath, targetPath);
            RegisterHostKey($@"Software\Mozilla\NativeMessagingHosts\{NativeHostName}", firefoxManifestPath);

            // Only reached after both manifests are written and registered.
            PromptExtensionInstallOnFirstRun(allTorrentDataDir, physicalLocalAppData);

            // The flag makes enabling the Run entry a one-time default: once it exists, later runs
            // leave the user's choice alone, so disabling startup persists.
            var startupFlagPath = Path.Combine(allTorrentDataDir, "startup-configured.flag");
            if (!File.Exists(startupFlagPath))
            {
                File.WriteAllText(startupFlagPath, DateTime.UtcNow.ToString("O"));
                SetStartWithWindows(true);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The flag is written before discovery, so the store page is offered at most once even if
    /// discovery or opening fails. No page opens when any scanned profile already lists a matching
    /// extension.
    /// </summary>
    private static void PromptExtensionInstallOnFirstRun(string allTorrentDataDir, string physicalLocalAppData)
    {
        try
        {
            var flagPath = Path.Combine(allTorrentDataDir, "extension-prompted.flag");
            if (File.Exists(flagPath))
                return;

            File.WriteAllText(flagPath, DateTime.UtcNow.ToString("O"));

            var discovered = DiscoverInstalledAllTorrentExtensionIds(physicalLocalAppData);
            if (discovered.Any())
                return;

            OpenChromeWebStorePage();
        }
        catch (Exception)
        {
        }
    }

    private static void WriteLaunchMetadata(string allTorrentDataDir)
    {
        try
        {
            string? familyName = null;
            try
            {
                // Forms an application user model id from the package family name and the
                // application id App; Package.Current throws for a process without package
                // identity.
                familyName = Windows.ApplicationModel.Package.Current.Id.FamilyName + "!App";
            }
            catch
            {
                // Unpackaged run keeps the path fallback.
            }

            var launchCommand = Environment.ProcessPath
                ?? Path.Combine(AppContext.BaseDirectory, "TorrentClient.exe");

            // An unpackaged run writes an empty appUserModelId, leaving launchCommand as the
            // usable field; updatedAt is serialized as an ISO 8601 timestamp.
            var payload = new
            {
                appUserModelId = familyName ?? string.Empty,
                launchCommand,
                updatedAt = DateTime.UtcNow
            };

            var metadataPath = Path.Combine(allTorrentDataDir, "app-launch.json");
            File.WriteAllText(
                metadataPath,
                JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Copies each file sharing the host's base name whose copy is missing or differs in last-write
    /// time or size; an older source also overwrites, since only inequality is tested. Example:
    /// equal timestamps but sizes of 100 and 120 bytes trigger a copy. A missing source folder is a
    /// no-op.
    /// </summary>
    private static void CopyNativeHostFilesIfNewer(string sourceDir, string targetDir)
    {
        if (!Directory.Exists(sourceDir))
            return;

        foreach (var sourceFile in Directory.EnumerateFiles(sourceDir, "AllTorrent.NativeHost.*"))
        {
            var fileName = Path.GetFileName(sourceFile);
            var destFile = Path.Combine(targetDir, fileName);
            try
            {
                if (!File.Exists(destFile) ||
                    File.GetLastWriteTimeUtc(sourceFile) != File.GetLastWriteTimeUtc(destFile) ||
                    new FileInfo(sourceFile).Length != new FileInfo(destFile).Length)
                {
                    File.Copy(sourceFile, destFile, overwrite: true);
                }
            }
            catch (IOException)
            {
                // Host may still be running from a previous session; keep existing copy.
            }
        }
    }

    /// <summary>
    /// Rebuilds the Chromium manifest while keeping chrome-extension origins already in the file,
    /// so origins added there by other means survive a rewrite. The set ignores case, so origins
    /// differing only in case appear once. A corrupt or unparsable file is ignored and only the
    /// built-in ids are written.
    /// </summary>
    private static void WriteNativeHostManifest(string manifestPath, string targetExePath, string physicalLocalAppData)
    {
        var allowedOrigins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (File.Exists(manifestPath))
        {
            try
            {
                using var existingDoc = JsonDocument.Parse(File.ReadAllText(manifestPath));
                if (existingDoc.RootElement.TryGetProperty("allowed_origins", out var origins) &&
                    origins.ValueKind == JsonValueKind.Array)
                {
                    foreach (var origin in origins.EnumerateArray())
                    {
                        var value = origin.GetString();
                        // Origins with any other scheme are dropped on rewrite.
                        if (!string.IsNullOrWhiteSpace(value) && value.StartsWith("chrome-extension://"))
                            allowedOrigins.Add(value);
                    }
                }
            }
            catch
            {
                // Rebuild manifest from known extension IDs below.
            }
        }

        foreach (var id in AllowedExtensionIds)
        {
            var trimmed = id.Trim();
            // Ids that are not exactly 32 characters after trimming are skipped instead of
            // producing a malformed origin.
            if (trimmed.Length == 32)
                allowedOrigins.Add($"chrome-extension://{trimmed}/");
        }


        // Property names use lower case and underscores because the anonymous type's names are
        // serialized exactly as written.
        var manifest = new
        {
            name = NativeHostName,
            description = "AllTorrent Native Messaging Host",
            path = targetExePath,
            type = "stdio",
            allowed_origins = allowedOrigins.ToArray()
        };

        var json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(manifestPath, json);
    }

    /// <summary>
    /// Firefox manifests list extension ids under allowed_extensions instead of origins; this file
    /// is rebuilt from the single constant on every call.
    /// </summary>
    private static void WriteFirefoxNativeHostManifest(string manifestPath, string targetExePath)
    {
        var manifest = new
        {
            name = NativeHostName,
            description = "AllTorrent Native Messaging Host",
            path = targetExePath,
            type = "stdio",
            allowed_extensions = new[] { FirefoxExtensionId }
        };

        var json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(manifestPath, json);
    }

    /// <summary>
    /// Scans every profile under each browser's User Data folder for Preferences and Secure
    /// Preferences files and collects 32-character extension ids whose settings JSON mentions the
    /// app name, ignoring case. An unreadable root or file is skipped rather than failing the scan,
    /// so the result can be incomplete.
    /// </summary>
    private static IEnumerable<string> DiscoverInstalledAllTorrentExtensionIds(string physicalLocalAppData)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var profileRoot in new[]
                 {
                     Path.Combine(physicalLocalAppData, "Google", "Chrome", "User Data"),
                     Path.Combine(physicalLocalAppData, "Microsoft", "Edge", "User Data"),
                     Path.Combine(physicalLocalAppData, "BraveSoftware", "Brave-Browser", "User Data")
                 })
        {
            if (!Directory.Exists(profileRoot))
                continue;

            IEnumerable<string> preferenceFiles;
            try
            {
                // Listed here, inside the try, because the enumeration is lazy and an unreadable
                // subfolder throws only when it is walked.
                preferenceFiles = Directory
                    .EnumerateFiles(profileRoot, "*Preferences", SearchOption.AllDirectories)
                    .Where(p => Path.GetFileName(p).Equals("Preferences", StringComparison.OrdinalIgnoreCase)
                                || Path.GetFileName(p).Equals("Secure Preferences", StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            catch
            {
                continue;
            }

            foreach (var prefsPath in preferenceFiles)
            {
                try
                {
                    // FileShare.ReadWrite lets the file open while a running browser holds it for
                    // writing.
                    using var prefsFile = new FileStream(prefsPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var prefsDoc = JsonDocument.Parse(prefsFile);
                    if (!prefsDoc.RootElement.TryGetProperty("extensions", out var extensions) ||
                        !extensions.TryGetProperty("settings", out var settings) ||
                        settings.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    foreach (var entry in settings.EnumerateObject())
                    {
                        var id = entry.Name;
                        if (id.Length != 32)
                            continue;

                        // Matching the raw JSON text means a hit can come from any field of the
                        // entry, such as a name or a path.
                        var raw = entry.Value.GetRawText();
                        if (raw.Contains("AllTorrent", StringComparison.OrdinalIgnoreCase))
                            ids.Add(id);
                    }
                }
                catch
                {
                    // Ignore unreadable profile files.
                }
            }
        }

        return ids;
    }

    /// <summary>
    /// Sets the key's default value to the manifest path, first through the registry API and then
    /// through reg.exe, which runs whether or not the first write succeeded; both write the same
    /// value.
    /// </summary>
    private static void RegisterHostKey(string subKeyPath, string manifestPath)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(subKeyPath, writable: true);
            key?.SetValue(null, manifestPath, RegistryValueKind.String);
        }
        catch
        {
            // Fallback below.
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "reg.exe",
                CreateNoWindow = true,
                UseShellExecute = false
            };
            psi.ArgumentList.Add("add");
            psi.ArgumentList.Add($"HKCU\\{subKeyPath}");
            // /ve targets the key's default value and /f overwrites it without prompting.
            psi.ArgumentList.Add("/ve");
            psi.ArgumentList.Add("/t");
            psi.ArgumentList.Add("REG_SZ");
            psi.ArgumentList.Add("/d");
            psi.ArgumentList.Add(manifestPath);
            psi.ArgumentList.Add("/f");
            using var p = Process.Start(psi);
            // Waits at most three seconds, so a stuck reg.exe cannot hold this call indefinitely;
            // the exit code is not checked.
            p?.WaitForExit(3000);
        }
        catch (Exception)
        {
        }
    }
}
