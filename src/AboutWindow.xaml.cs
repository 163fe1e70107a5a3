/*
 * Shows the about dialog, filling its version label from application settings once the window is
 * initialized, and opens clicked hyperlinks outside the window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace PatentWaiter
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            VersionText.Content = Properties.Settings.Default.Name + " Version " + Properties.Settings.Default.Version;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marking the event handled stops the window from also trying to navigate to the link
            // itself.
            e.Handled = true;
        }

    }
}
