/*
 * Shows an About dialog whose version text is set once in the constructor from GetVersion, after
 * InitializeComponent has created the named VersionText element; the Close button only closes the
 * window.
 */
using System.Windows;

namespace TorrentClient
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();

            VersionText.Text = "Version " + GetVersion();
        }

        /// <summary>
        /// The package version when the app runs packaged; otherwise Package.Current throws and the
        /// assembly version is shown.
        /// </summary>
        private static string GetVersion()
        {
            try
            {
                var version = Windows.ApplicationModel.Package.Current.Id.Version;
                return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
            }
            catch
            {
                return System.Reflection.Assembly.GetExecutingAssembly()
                    .GetName()
                    .Version?
                    .ToString(3) ?? "1.0.0";
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
