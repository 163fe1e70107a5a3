using System.Windows;

namespace PatentWaiter.Windows
{
    /// <summary>
    /// Shows the running version beside the latest release and its changelog.
    /// </summary>
    public partial class UpdateWindow : Window
    {
        public UpdateWindow()
        {
            InitializeComponent();

            CurrentVersionText.Text = "Current version: " + Properties.Settings.Default.Version;
            // Both are null when the update server cannot be reached.
            LatestVersionText.Text = "Latest version: " + (UpdateManager.Instance.GetLatestVersion() ?? "unknown");
            ChangelogTextBox.Text = UpdateManager.Instance.GetLatestVersionChangelog() ?? "";
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
