/*
 * Modal prompt whose two buttons each set one flag and close the dialog, so the caller reads
 * RateRequested or SnoozeRequested after ShowDialog returns; closing it any other way leaves both
 * flags false.
 */
using System.Windows;

namespace TorrentClient
{
    public partial class RateAppWindow : Window
    {
        public bool RateRequested { get; private set; }
        public bool SnoozeRequested { get; private set; }

        public RateAppWindow()
        {
            InitializeComponent();
        }

        private void Rate_Click(object sender, RoutedEventArgs e)
        {
            RateRequested = true;
            DialogResult = true;
        }

        private void NotNow_Click(object sender, RoutedEventArgs e)
        {
            SnoozeRequested = true;
            DialogResult = false;
        }
    }
}
