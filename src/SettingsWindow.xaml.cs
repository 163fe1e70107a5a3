/*
 * Edits four application settings. The constructor copies them into the controls, Save writes them
 * back and persists them, and Discard closes without writing anything.
 */
using System.Windows;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;

namespace PatentWaiter
{
	public partial class SettingsWindow : Window
	{
		public SettingsWindow()
		{
			InitializeComponent();

			DownloadPathTextBox.Text = Properties.Settings.Default.PdfDownloadPath;
			ConsoleCheckBox.IsChecked = Properties.Settings.Default.EnableConsole;
			DebugModeCheckBox.IsChecked = Properties.Settings.Default.DebugMode;
			ExpertModeCheckBox.IsChecked = Properties.Settings.Default.ExpertMode;
		}

		private void Discard_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void Save_Click(object sender, RoutedEventArgs e)
		{
			// A path that does not exist gets a warning and the old path is kept, but the checkbox
			// values are still saved and the window still closes.
			if (System.IO.Directory.Exists(DownloadPathTextBox.Text))
			{
				Properties.Settings.Default.PdfDownloadPath = DownloadPathTextBox.Text;
			}
			else
			{
				MessageBox.Show(this, "PDF Download path does not exist.", "Invalid path",
					MessageBoxButton.OK, MessageBoxImage.Warning);
			}

			Properties.Settings.Default.EnableConsole = ConsoleCheckBox.IsChecked.Value;
			Properties.Settings.Default.DebugMode = DebugModeCheckBox.IsChecked.Value;
			Properties.Settings.Default.ExpertMode = ExpertModeCheckBox.IsChecked.Value;
			Properties.Settings.Default.Save();

			// Console visibility is applied immediately rather than only at the next start, where
			// the main window's OnInitialized applies it.
			if (Properties.Settings.Default.EnableConsole)
			{
				ConsoleManager.Show();
			}
			else
			{
				ConsoleManager.Hide();
			}

			Close();
		}

		private void SelectFolder_Click(object sender, RoutedEventArgs e)
        {
	        using (var folderBrowserDialog = new FolderBrowserDialog())
	        {
		        if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
		        {
			        DownloadPathTextBox.Text = folderBrowserDialog.SelectedPath;
		        }
	        }
        }
	}
}
