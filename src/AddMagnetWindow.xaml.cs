using System.Windows;

namespace TorrentClient
{
    public partial class AddMagnetWindow : Window
    {
        public string MagnetLink { get; private set; } = string.Empty;
        public string DownloadLocation { get; private set; } = string.Empty;

        public AddMagnetWindow(string downloadFolder)
        {
            InitializeComponent();

            FolderTextBox.Text = downloadFolder;
            MagnetTextBox.Focus();
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select download folder",
                UseDescriptionForTitle = true,
                SelectedPath = FolderTextBox.Text
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                FolderTextBox.Text = dialog.SelectedPath;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var link = MagnetTextBox.Text.Trim();

            if (!link.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    "Please enter a magnet link starting with \"magnet:?\".",
                    "Invalid Magnet Link",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                MagnetTextBox.Focus();
                return;
            }

            MagnetLink = link;
            DownloadLocation = FolderTextBox.Text.Trim();
            DialogResult = true;
        }
    }
}
