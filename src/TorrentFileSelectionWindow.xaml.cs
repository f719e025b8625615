/*
 * Window for choosing which files of a torrent to download and the folder to save them in. Files
 * are shown from a plain list, so the grid is refreshed by hand after each bulk change and the
 * summary is recomputed. Two task sources let async callers await the outcome: one completes when
 * a file choice is confirmed or abandoned, the other when a folder is picked through the browser
 * or the window closes.
 */
using System.IO;
using System.Windows;
using TorrentClient.Models;
using MonoTorrent;

namespace TorrentClient
{
    public partial class TorrentFileSelectionWindow : Window
    {
        public string DownloadFolder { get; private set; }
        public List<TorrentFileItem> Files { get; private set; } = new();

        /// <summary>
        /// Continuations run asynchronously, so awaiting code does not resume inline inside the
        /// click handler that completes the task. Each source is completed with TrySetResult, so
        /// only its first outcome counts.
        /// </summary>
        private readonly TaskCompletionSource<bool> _selectionCompleted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource<bool> _folderSelected = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public TorrentFileSelectionWindow()
        {
            InitializeComponent();

            FileGrid.ItemsSource = Files;

            // The default folder is Downloads under the user profile until it is browsed or set.
            DownloadFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads");

            FolderPathText.Text = DownloadFolder;

            UpdateSelectionSummary();
        }

        private void FileCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateSelectionSummary();
        }

        public TorrentFileSelectionWindow(Torrent torrent) : this()
        {
            SetTorrent(torrent);
        }

        public void SetTorrent(Torrent torrent)
        {
            // Replaces any earlier list and marks every file selected by default.
            Files.Clear();

            foreach (var file in torrent.Files)
            {
                Files.Add(new TorrentFileItem
                {
                    Path = file.Path,
                    Size = file.Length,
                    Selected = true
                });
            }

            // Files is a List, which raises no collection-change notifications, so the grid is
            // refreshed explicitly after refilling it.
            FileGrid.Items.Refresh();

            StatusText.Text = $"Metadata received. {Files.Count} file(s) found.";

            UpdateSelectionSummary();
        }

        public Task<bool> WaitForSelectionAsync()
        {
            return _selectionCompleted.Task;
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var file in Files)
            {
                file.Selected = true;
            }

            FileGrid.Items.Refresh();

            UpdateSelectionSummary();
        }

        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (var file in Files)
            {
                file.Selected = false;
            }

            FileGrid.Items.Refresh();

            UpdateSelectionSummary();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _selectionCompleted.TrySetResult(false);
            Close();
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            if (!Files.Any(x => x.Selected))
            {
                MessageBox.Show(
                    "Please select at least one file.",
                    "Select Files",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            _selectionCompleted.TrySetResult(true);

            Close();
        }

        private void UpdateSelectionSummary()
        {
            // For example, two selected files of 1536 and 512 bytes give "2 files selected • 2.00
            // KB".
            var selected = Files.Where(x => x.Selected).ToList();
            var count = selected.Count;
            var bytes = selected.Sum(x => x.Size);

            SelectionSummaryText.Text =
                $"{count} file{(count == 1 ? "" : "s")} selected • {FormatBytes(bytes)}";

            // Disabling Add keeps an empty selection from being confirmed through the button.
            AddButton.IsEnabled = count > 0;
        }
        private void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select download folder",
                UseDescriptionForTitle = true,
                SelectedPath = DownloadFolder
            };

            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            DownloadFolder = dialog.SelectedPath;

            FolderPathText.Text = DownloadFolder;

            // Only a folder chosen through the browser completes this task with true;
            // SetDownloadFolder leaves it untouched.
            _folderSelected.TrySetResult(true);
        }

        public Task<bool> WaitForFolderAsync()
        {
            return _folderSelected.Task;
        }

        public void SetDownloadFolder(string folderPath)
        {
            DownloadFolder = folderPath;
            FolderPathText.Text = DownloadFolder;
        }

        /// <summary>
        /// Uses binary units with two decimals; 1536 bytes falls below 1024 * 1024 and prints as
        /// 1.50 KB.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024)
            {
                return $"{bytes} B";
            }

            if (bytes < 1024 * 1024)
            {
                return $"{bytes / 1024.0:0.00} KB";
            }

            if (bytes < 1024 * 1024 * 1024)
            {
                return $"{bytes / 1024.0 / 1024.0:0.00} MB";
            }

            return $"{bytes / 1024.0 / 1024.0 / 1024.0:0.00} GB";
        }
        protected override void OnClosed(EventArgs e)
        {
            // Closing by any route completes both tasks with false unless they already hold a
            // result, so awaiting callers are released when the window closes.
            _folderSelected.TrySetResult(false);

            _selectionCompleted.TrySetResult(false);

            base.OnClosed(e);
        }
    }
}
