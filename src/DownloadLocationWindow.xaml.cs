/*
 * Asks the user whether to use a default download folder or pick another one, and reports the
 * choice through DownloadFolder and IsConfirmed. The caller checks IsConfirmed after the window
 * closes, because every path out of the window simply closes it.
 */
using System.IO;
using System.Windows;

namespace TorrentClient
{
    public partial class DownloadLocationWindow : Window
    {
        public DownloadLocationWindow(string defaultFolder)
        {
            InitializeComponent();

            // A blank argument falls back to the Downloads folder under the user profile.
            DownloadFolder = string.IsNullOrWhiteSpace(defaultFolder)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")
                : defaultFolder;

            DefaultFolderText.Text = DownloadFolder;
        }

        public string DownloadFolder { get; private set; }
        /// <summary>
        /// Stays false if the window is closed any other way than the two confirming buttons.
        /// </summary>
        public bool IsConfirmed { get; private set; }

        private void UseDefault_Click(object sender, RoutedEventArgs e)
        {
            IsConfirmed = true;
            Close();
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select download folder",
                UseDescriptionForTitle = true,
                SelectedPath = DownloadFolder
            };

            // Cancelling the folder picker keeps this window open with the earlier folder.
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                DownloadFolder = dialog.SelectedPath;
                DefaultFolderText.Text = DownloadFolder;
                IsConfirmed = true;
                Close();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            IsConfirmed = false;
            Close();
        }
    }
}
