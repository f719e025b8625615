/*
 * Modal dialog that edits the download slot count, the global download and upload limits in bytes
 * per second, and the default download folder, starting from the constructor arguments. Each
 * bandwidth combo box maps a limit to the item whose Tag holds that exact number, and any other
 * value to a "custom" item whose number lives in the combo box's own Tag. Picking "custom" opens
 * CustomSpeedLimitWindow, and _initializingBandwidth mutes the selection handlers whenever code
 * changes a selection itself. The public properties change only when Save passes every check, so
 * callers read them after ShowDialog returns true.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using TorrentClient.Services;

namespace TorrentClient
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// True while code sets a bandwidth selection, so the SelectionChanged handlers return
        /// early instead of treating it as a user pick and reopening the custom dialog.
        /// </summary>
        private bool _initializingBandwidth;

        public int MaxActiveDownloads { get; private set; }
        public long GlobalDownloadLimit { get; private set; }
        public long GlobalUploadLimit { get; private set; }
        public string DefaultDownloadFolder { get; private set; } = string.Empty;

        public SettingsWindow(
            int currentMaxActiveDownloads,
            long currentGlobalDownloadLimit,
            long currentGlobalUploadLimit,
            string currentDefaultDownloadFolder)
        {
            InitializeComponent();

            var fallbackDownloadFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads");

            DefaultDownloadFolderTextBox.Text = string.IsNullOrWhiteSpace(currentDefaultDownloadFolder)
                ? fallbackDownloadFolder
                : currentDefaultDownloadFolder;

            // Mirrors the text box, so the property holds the starting or fallback folder until
            // Save replaces it.
            DefaultDownloadFolder = DefaultDownloadFolderTextBox.Text;

            MaxActiveDownloads = currentMaxActiveDownloads;
            GlobalDownloadLimit = currentGlobalDownloadLimit;
            GlobalUploadLimit = currentGlobalUploadLimit;

            // Selects the item whose Tag parses to the current count; if none matches, nothing is
            // selected and Save asks the user to pick one.
            foreach (ComboBoxItem item in MaxDownloadsComboBox.Items)
            {
                if (int.TryParse(item.Tag?.ToString(), out int value) && value == currentMaxActiveDownloads)
                {
                    MaxDownloadsComboBox.SelectedItem = item;
                    break;
                }
            }

            // Must run after the limit properties are set, because it reads them to choose the
            // combo box items.
            LoadBandwidthLimits();
        }

        private void BrowseDownloadFolder_Click(object sender, RoutedEventArgs e)
        {
            var currentPath = DefaultDownloadFolderTextBox.Text.Trim();

            // The browser opens at the typed path only if that path exists, and otherwise at the
            // profile's Downloads folder.
            if (string.IsNullOrWhiteSpace(currentPath) || !Directory.Exists(currentPath))
            {
                currentPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Downloads");
            }

            using var dialog = new System.Windows.Forms.FolderBrowserDialog()
            {
                Description = "Select default download folder",
                SelectedPath = currentPath,
                ShowNewFolderButton = true
            };

            // A cancelled browse leaves the typed text unchanged.
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                DefaultDownloadFolderTextBox.Text = dialog.SelectedPath;
            }
        }

        private void InstallChromeExtension_Click(object sender, RoutedEventArgs e)
        {
            BrowserIntegrationService.OpenChromeWebStorePage();
        }

        private void InstallFirefoxExtension_Click(object sender, RoutedEventArgs e)
        {
            BrowserIntegrationService.OpenFirefoxAddonsPage();
        }

        private void LoadBandwidthLimits()
        {
            // The finally block clears the flag even if a selection throws, so later user choices
            // still reach the handlers.
            _initializingBandwidth = true;

            try
            {
                SelectBandwidthPreset(DownloadLimitComboBox, GlobalDownloadLimit);
                SelectBandwidthPreset(UploadLimitComboBox, GlobalUploadLimit);
            }
            finally
            {
                _initializingBandwidth = false;
            }
        }

        private static void SelectBandwidthPreset(ComboBox comboBox, long bytesPerSecond)
        {
            // Only exact byte counts match a preset; for example 1048576 selects the item tagged
            // "1048576", while 300000 becomes "custom".
            var presetTag = bytesPerSecond switch
            {
                0 => "0",
                102400 => "102400",
                512000 => "512000",
                1048576 => "1048576",
                2097152 => "2097152",
                5242880 => "5242880",
                10485760 => "10485760",
                _ => "custom"
            };

            foreach (ComboBoxItem item in comboBox.Items)
            {
                // Tags are compared as text; if no item carries the tag, nothing is selected and
                // the combo box Tag is left as it was.
                if (string.Equals(item.Tag?.ToString(), presetTag, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = item;

                    if (presetTag == "custom")
                    {
                        // The custom number is kept as a boxed long on the combo box, because the
                        // item's Tag already holds the word "custom"; GetCurrentLimit reads it
                        // back.
                        comboBox.Tag = bytesPerSecond;
                    }

                    return;
                }
            }
        }

        private void DownloadLimitComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_initializingBandwidth)
            {
                return;
            }

            // The item being deselected is passed on so a cancelled custom dialog can restore it.
            HandleBandwidthSelection(DownloadLimitComboBox, "Download", e.RemovedItems.OfType<ComboBoxItem>().FirstOrDefault());
        }

        private void UploadLimitComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_initializingBandwidth)
            {
                return;
            }

            HandleBandwidthSelection(UploadLimitComboBox, "Upload", e.RemovedItems.OfType<ComboBoxItem>().FirstOrDefault());
        }

        private void HandleBandwidthSelection(ComboBox comboBox, string limitType, ComboBoxItem? previousItem)
        {
            if (comboBox.SelectedItem is not ComboBoxItem item)
            {
                return;
            }

            var tag = item.Tag?.ToString();

            // Presets need no work here; their value is read from the item Tag when Save runs.
            if (!string.Equals(tag, "custom", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ShowCustomBandwidthDialog(comboBox, limitType, previousItem);
        }

        private void ShowCustomBandwidthDialog(ComboBox comboBox, string limitType, ComboBoxItem? previousItem)
        {
            // "Custom..." is already selected here, so the earlier choice is read from the item
            // selected before it: a preset, or else the previous custom value. A cancel restores it.
            var currentLimit = long.TryParse(previousItem?.Tag?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long previousLimit)
                ? previousLimit
                : GetCurrentLimit(comboBox);

            // The limit type builds the title, such as "Global Download", and the earlier limit
            // sets the dialog's starting value.
            var dialog = new CustomSpeedLimitWindow($"Global {limitType}", currentLimit)
            {
                Owner = this
            };

            if (dialog.ShowDialog() == true)
            {
                // The new value is stored before the custom item is reselected, so GetCurrentLimit
                // finds it at Save.
                comboBox.Tag = dialog.LimitBytesPerSecond;

                _initializingBandwidth = true;

                try
                {
                    foreach (ComboBoxItem item in comboBox.Items)
                    {
                        if (string.Equals(item.Tag?.ToString(), "custom", StringComparison.OrdinalIgnoreCase))
                        {
                            comboBox.SelectedItem = item;
                            break;
                        }
                    }
                }
                finally
                {
                    _initializingBandwidth = false;
                }

                return;
            }

            // On cancel the earlier limit is reselected: a previous preset of 512000 picks that
            // item again, and a previous custom 300000, read from the combo box Tag because
            // "custom" does not parse, picks "custom" with the same value. With no earlier
            // selection and no stored custom value the limit is 0, so the "0" item is chosen.
            _initializingBandwidth = true;

            try
            {
                SelectBandwidthPreset(comboBox, currentLimit);
            }
            finally
            {
                _initializingBandwidth = false;
            }
        }

        /// <summary>
        /// Turns the current selection into bytes per second: no selection, a missing custom value
        /// or an unparsable tag all give 0.
        /// </summary>
        private static long GetCurrentLimit(ComboBox comboBox)
        {
            if (comboBox.SelectedItem is not ComboBoxItem item)
            {
                return 0;
            }

            var tag = item.Tag?.ToString();

            if (string.Equals(tag, "custom", StringComparison.OrdinalIgnoreCase))
            {
                return comboBox.Tag is long customLimit ? customLimit : 0;
            }

            return long.TryParse(tag, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed)
                ? parsed
                : 0;
        }

        /// <summary>
        /// Checks run in order, and each failure shows a warning and returns, leaving the dialog
        /// open and the properties unchanged.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (MaxDownloadsComboBox.SelectedItem is not ComboBoxItem item)
            {
                MessageBox.Show(
                    "Please select the maximum number of simultaneous downloads.",
                    "AllTorrent Settings",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            if (!int.TryParse(item.Tag?.ToString(), out int selectedValue))
            {
                MessageBox.Show(
                    "Invalid maximum download setting.",
                    "AllTorrent Settings",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            var selectedFolder = DefaultDownloadFolderTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(selectedFolder))
            {
                MessageBox.Show(
                    "Please select a default download folder.",
                    "AllTorrent Settings",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // A missing folder is created now; any exception from creation is reported as a
            // warning rather than thrown.
            if (!Directory.Exists(selectedFolder))
            {
                try
                {
                    Directory.CreateDirectory(selectedFolder);
                }
                catch
                {
                    MessageBox.Show(
                        "The selected download folder could not be created.",
                        "AllTorrent Settings",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }
            }

            var selectedDownloadLimit = GetCurrentLimit(DownloadLimitComboBox);
            var selectedUploadLimit = GetCurrentLimit(UploadLimitComboBox);

            // A custom value comes from CustomSpeedLimitWindow, so both limits are checked here
            // before anything is kept.
            if (selectedDownloadLimit < 0 || selectedUploadLimit < 0)
            {
                MessageBox.Show(
                    "Invalid bandwidth limit.",
                    "AllTorrent Settings",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // All four properties are assigned together only after every check passes, so a caller
            // never sees a partial update.
            MaxActiveDownloads = selectedValue;
            GlobalDownloadLimit = selectedDownloadLimit;
            GlobalUploadLimit = selectedUploadLimit;
            DefaultDownloadFolder = selectedFolder;

            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling leaves the properties at the values set in the constructor.
            DialogResult = false;
        }
    }
}
