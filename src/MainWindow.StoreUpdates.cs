/*
 * Asks the store update service for available package updates and keeps those whose version
 * compares above the installed package's. If any remain, it shows a Yes/No prompt owned by this
 * window. Yes opens the Store product page, and No stores a snooze time seven days ahead in the
 * saved settings.
 */
using System.Windows;
using MessageBox = System.Windows.MessageBox;

namespace TorrentClient;

public partial class MainWindow : System.Windows.Window
{
    private async Task CheckForStoreUpdatesAsync()
    {
        try
        {
            // Version of the currently installed package.
            Windows.ApplicationModel.PackageVersion currentVersion =
                Windows.ApplicationModel.Package.Current.Id.Version;

            var availableUpdates = await _storeUpdateService.CheckForUpdatesAsync();
            // Only updates for which ComparePackageVersions returns a positive result against the
            // installed version are kept, so updates at or below that version never trigger the
            // prompt.
            var higherUpdates = availableUpdates
                .Where(u => ComparePackageVersions(u.Package.Id.Version, currentVersion) > 0)
                .ToList();

            if (higherUpdates.Count > 0)
            {
                // The message box is shown through the Dispatcher, so it runs on the window's
                // thread.
                var result = await Dispatcher.InvokeAsync(() => MessageBox.Show(this,
                    "A new version of AllTorrent is available on the Microsoft Store.\n\n" +
                    "Would you like to update now?",
                    "AllTorrent Update Available",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information));

                if (result == MessageBoxResult.Yes)
                {
                    await Windows.System.Launcher.LaunchUriAsync(
                        new Uri("ms-windows-store://pdp/?ProductId=YOUR_STORE_PRODUCT_ID"));
                }
                else
                {
                    // Snooze the update prompt for 7 days.
                    var snoozeSettings = await _settingsService.LoadAsync();
                    // The settings are loaded, changed and saved in that order, so the save writes
                    // back the loaded values along with the new local-time snooze.
                    snoozeSettings.UpdatePromptSnoozedUntil = DateTime.Now.AddDays(7);
                    await _settingsService.SaveAsync(snoozeSettings);
                }
            }
        }
        catch (Exception)
        {
        }
    }
}
