/*
 * A modal dialog for editing one speed limit. It shows the current limit in megabytes per second
 * (1,048,576 bytes each) and parses the entry back to bytes per second. On Apply it stores the
 * result in LimitBytesPerSecond and sets DialogResult to true; invalid input keeps the dialog
 * open.
 */
using System.Globalization;
using System.Windows;

namespace TorrentClient
{
    public partial class CustomSpeedLimitWindow : Window
    {
        /// <summary>
        /// Valid only after Apply has closed the dialog with DialogResult true; 0 stands for
        /// unlimited.
        /// </summary>
        public long LimitBytesPerSecond { get; private set; }

        /// <summary>
        /// limitType fills the title and, lower-cased, the description: "Download" gives "Custom
        /// Download Limit" and "Enter the maximum download speed." The text is pre-selected so
        /// typing replaces it.
        /// </summary>
        public CustomSpeedLimitWindow(string limitType, long currentLimit)
        {
            InitializeComponent();

            TitleText.Text = "Custom " + limitType + " Limit";
            DescriptionText.Text =
                "Enter the maximum " + limitType.ToLowerInvariant() + " speed.";

            LimitTextBox.Text = FormatMegabytesPerSecond(currentLimit);
            LimitTextBox.SelectAll();
            LimitTextBox.Focus();
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (!TryParseMegabytesPerSecond(LimitTextBox.Text, out long bytesPerSecond))
            {
                MessageBox.Show(
                    "Please enter a valid speed.\n\nExample: 2 or 7.5\n\nEnter 0 for Unlimited.",
                    "Invalid Speed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                LimitTextBox.Focus();
                LimitTextBox.SelectAll();

                return;
            }

            LimitBytesPerSecond = bytesPerSecond;
            // Setting DialogResult closes a window shown with ShowDialog and returns true to its
            // caller.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private static bool TryParseMegabytesPerSecond(string? text, out long bytesPerSecond)
        {
            bytesPerSecond = 0;

            if (string.IsNullOrWhiteSpace(text))
                return false;

            // With the invariant culture a period is the decimal point, so "7,5" fails;
            // NumberStyles.Float also accepts exponents, such as "1e1" for 10.
            if (!double.TryParse(
                text.Trim(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double megabytesPerSecond))
            {
                return false;
            }

            if (megabytesPerSecond < 0)
                return false;

            double calculatedBytes =
                megabytesPerSecond * 1024.0 * 1024.0;

            // 7.5 becomes 7,864,320 bytes and passes, while 2048 gives 2,147,483,648, one more
            // than int.MaxValue, and is refused.
            if (calculatedBytes > int.MaxValue)
                return false;

            // Rounding can turn a tiny entry into 0: 0.0000001 MB/s is about 0.1 bytes, which
            // becomes 0, meaning unlimited.
            bytesPerSecond = (long)Math.Round(calculatedBytes);

            return true;
        }

        /// <summary>
        /// For example, 1,572,864 bytes displays as "1.5". Values that are zero or negative display
        /// as "0"; six decimals keep even 1 byte per second from showing as "0" (unlimited).
        /// </summary>
        private static string FormatMegabytesPerSecond(long bytesPerSecond)
        {
            if (bytesPerSecond <= 0)
                return "0";

            double megabytesPerSecond =
                bytesPerSecond / 1024.0 / 1024.0;

            // The invariant format matches the parser, so the shown text parses back under the
            // same rules.
            return megabytesPerSecond.ToString(
                "0.######",
                CultureInfo.InvariantCulture);
        }
    }
}
