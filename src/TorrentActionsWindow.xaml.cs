/*
 * Dialog for a single torrent that turns button clicks into events for its owner to handle, and
 * lets the user choose download and upload limits from combo boxes whose items carry
 * byte-per-second tags. Current limits are read from the torrent's manager settings when the
 * window opens and mapped to a preset item or to the "custom" item. Picking "custom" opens a
 * dialog for the value, which is kept in the combo box's own Tag. The chosen limits are only sent,
 * through SpeedLimitsChanged, when the apply button is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using TorrentClient.Models;

namespace TorrentClient
{
    /// <summary>
    /// Carries the two rates chosen in the window when the user applies speed limits.
    /// </summary>
    public sealed class SpeedLimitsChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Bytes per second. 0 means unlimited.
        /// </summary>
        public long DownloadLimit { get; }

        /// <summary>
        /// Bytes per second. 0 means unlimited.
        /// </summary>
        public long UploadLimit { get; }

        public SpeedLimitsChangedEventArgs(long downloadLimit, long uploadLimit)
        {
            DownloadLimit = downloadLimit;
            UploadLimit = uploadLimit;
        }
    }

    public partial class TorrentActionsWindow : Window
    {
        /// <summary>
        /// Set while selections are changed from code, so the SelectionChanged handlers return
        /// early and those changes cannot open the custom-limit dialog.
        /// </summary>
        private bool _initializingLimits;

        public TorrentItem Torrent { get; }

        /// <summary>
        /// Read at the moment of removal, so it reflects the check box state when Remove is
        /// clicked.
        /// </summary>
        public bool DeleteFolder =>
            DeleteFolderCheckBox.IsChecked == true;

        public event EventHandler? StartRequested;
        public event EventHandler? PauseRequested;
        public event EventHandler? StopRequested;
        public event EventHandler? OpenFolderRequested;
        public event EventHandler<bool>? RemoveRequested;
        public event EventHandler<SpeedLimitsChangedEventArgs>? SpeedLimitsChanged;

        public TorrentActionsWindow(TorrentItem torrent)
        {
            InitializeComponent();

            Torrent = torrent;

            TorrentNameText.Text = torrent.Name;
            // The status text is set once here and is not refreshed while the window stays open.
            TorrentStatusText.Text = $"Status: {torrent.Status}";

            LoadCurrentSpeedLimits();
        }

        private void LoadCurrentSpeedLimits()
        {
            // The flag is cleared in finally so that a failing read still leaves the selection
            // handlers active.
            _initializingLimits = true;

            try
            {
                int currentDownload = Torrent.Manager.Settings.MaximumDownloadRate;
                int currentUpload = Torrent.Manager.Settings.MaximumUploadRate;

                SelectLimit(DownloadLimitComboBox, currentDownload);
                SelectLimit(UploadLimitComboBox, currentUpload);
            }
            finally
            {
                _initializingLimits = false;
            }
        }

        /// <summary>
        /// Selects the item whose Tag equals the preset for this rate, or the "custom" item for any
        /// other rate, storing the raw rate in the combo box Tag; for example 300000 matches no
        /// preset, so "custom" is selected and comboBox.Tag becomes 300000L. If no item carries the
        /// target tag, the selection is left unchanged.
        /// </summary>
        private static void SelectLimit(ComboBox comboBox, int bytesPerSecond)
        {
            string targetTag = bytesPerSecond switch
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
                string? tag = item.Tag?.ToString();

                if (string.Equals(tag, targetTag, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = item;

                    if (targetTag == "custom")
                    {
                        comboBox.Tag = (long)bytesPerSecond;
                    }

                    return;
                }
            }
        }

        private void DownloadLimitComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_initializingLimits)
            {
                return;
            }

            // The removed item is passed on so a cancelled custom dialog can fall back to the
            // previous choice.
            HandleLimitSelection(DownloadLimitComboBox, "Download", e.RemovedItems.OfType<ComboBoxItem>().FirstOrDefault());
        }

        private void UploadLimitComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_initializingLimits)
            {
                return;
            }

            HandleLimitSelection(UploadLimitComboBox, "Upload", e.RemovedItems.OfType<ComboBoxItem>().FirstOrDefault());
        }

        /// <summary>
        /// Preset choices need no action here; they are read by GetCurrentLimit when the limits are
        /// applied.
        /// </summary>
        private void HandleLimitSelection(ComboBox comboBox, string limitType, ComboBoxItem? previousItem)
        {
            if (comboBox.SelectedItem is not ComboBoxItem selectedItem)
            {
                return;
            }

            string? tag = selectedItem.Tag?.ToString();

            if (!string.Equals(tag, "custom", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ShowCustomLimitDialog(comboBox, limitType, previousItem);
        }

        private void ShowCustomLimitDialog(ComboBox comboBox, string limitType, ComboBoxItem? previousItem)
        {
            // "Custom..." is already selected here, so the earlier rate is read from the item
            // selected before it: a preset, or else the previously stored custom value (0 if none
            // exists yet).
            long currentLimit = long.TryParse(
                previousItem?.Tag?.ToString(),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out long previousLimit)
                ? previousLimit
                : GetCurrentLimit(comboBox);

            var dialog = new CustomSpeedLimitWindow(limitType, currentLimit)
            {
                Owner = this
            };

            bool? result = dialog.ShowDialog();

            if (result == true)
            {
                // Stores the entered value where GetCurrentLimit looks for custom rates.
                comboBox.Tag = dialog.LimitBytesPerSecond;

                // The custom item is reselected under the flag so this step cannot reopen the
                // dialog; the return inside try still runs the finally.
                _initializingLimits = true;

                try
                {
                    foreach (ComboBoxItem item in comboBox.Items)
                    {
                        string? tag = item.Tag?.ToString();

                        if (string.Equals(tag, "custom", StringComparison.OrdinalIgnoreCase))
                        {
                            comboBox.SelectedItem = item;
                            return;
                        }
                    }
                }
                finally
                {
                    _initializingLimits = false;
                }
            }
            else
            {
                // On cancel the selection moves back to the item matching the earlier rate, for
                // example a previous 512000 preset, without reopening the dialog.
                _initializingLimits = true;

                try
                {
                    // SelectLimit takes an int, so rates above int.MaxValue are clamped before the
                    // lookup.
                    SelectLimit(comboBox, (int)Math.Min(currentLimit, int.MaxValue));
                }
                finally
                {
                    _initializingLimits = false;
                }
            }
        }

        /// <summary>
        /// Returns the rate for the current selection: the stored custom value for "custom", the
        /// parsed tag for a preset, and 0 (unlimited) when nothing is selected, the tag is not an
        /// integer, or no custom value has been stored as a long.
        /// </summary>
        private static long GetCurrentLimit(ComboBox comboBox)
        {
            if (comboBox.SelectedItem is not ComboBoxItem selectedItem)
            {
                return 0;
            }

            string? tag = selectedItem.Tag?.ToString();

            if (string.Equals(tag, "custom", StringComparison.OrdinalIgnoreCase))
            {
                if (comboBox.Tag is long customLimit)
                {
                    return customLimit;
                }

                return 0;
            }

            if (long.TryParse(
                tag,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out long parsedLimit))
            {
                return parsedLimit;
            }

            return 0;
        }

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            StartRequested?.Invoke(this, EventArgs.Empty);
        }

        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            PauseRequested?.Invoke(this, EventArgs.Empty);
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            StopRequested?.Invoke(this, EventArgs.Empty);
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            // The removal event fires before the window closes, passing whether the folder should
            // be deleted too.
            RemoveRequested?.Invoke(this, DeleteFolder);
            Close();
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderRequested?.Invoke(this, EventArgs.Empty);
        }

        private void ApplySpeedLimits_Click(object sender, RoutedEventArgs e)
        {
            long downloadLimit = GetCurrentLimit(DownloadLimitComboBox);
            long uploadLimit = GetCurrentLimit(UploadLimitComboBox);

            // The confirmation is shown whether or not any handler is subscribed.
            SpeedLimitsChanged?.Invoke(this, new SpeedLimitsChangedEventArgs(downloadLimit, uploadLimit));

            MessageBox.Show(
                "Speed limits applied.",
                "ValnoNix",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Closes the window on request from code outside it.
        /// </summary>
        public void CloseAfterRemoval()
        {
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
