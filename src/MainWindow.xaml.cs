/*
 * Runs the main window of the downloader. It binds the task list to the job collection of the
 * PatentGrabber passed in, starts downloads from the number box, and turns per-job page counts
 * into a progress bar and taskbar progress. Job changes, download completion and the update check
 * arrive on other threads, so their UI changes go through Dispatcher.Invoke. Context-menu handlers
 * act on the job bound to the clicked row, and the Extract dialog appends the numbers it found to
 * the input box.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using NLog;
using PatentWaiter.Windows;

namespace PatentWaiter
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Set by each constructor call, so it refers to the window created last.
		/// </summary>
		public static MainWindow ActiveInstance;

		private static Logger logger = LogManager.GetCurrentClassLogger();

		private PatentGrabber patentGrabber;

		public MainWindow(PatentGrabber patentGrabber)
		{
			ActiveInstance = this;
			// The grabber is stored before InitializeComponent, because WPF raises OnInitialized
			// during that call and OnInitialized binds to the grabber's job list.
			this.patentGrabber = patentGrabber;
			InitializeComponent();
		}

		public void UpdateLicensing()
		{
			Application.Current.Resources["AppName"] = "Patent Waiter";
			Title = "Patent Waiter";
			VersionText.Text = $"{Properties.Settings.Default.Name} ver. {Properties.Settings.Default.Version}";
		}

		protected override void OnInitialized(EventArgs e)
		{
			if (Properties.Settings.Default.EnableConsole)
			{
				ConsoleManager.Show();
			}
			else
			{
				ConsoleManager.Hide();
			}

			base.OnInitialized(e);

			UpdateLicensing();

			// The pool thread only queues the call: Dispatcher.Invoke runs
			// AuthenticationManager.Initialize on the UI thread, once that thread is free again
			// after this initialization.
			Task.Run(() =>
			{
				Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action) (() =>
				{       
					AuthenticationManager.Initialize();
				}));
			});

			DownloadButton.IsEnabled = PatentNumbersTextBox.Text.Length > 0;

			TaskList.ItemsSource = patentGrabber.Jobs;
			// Clear is enabled only while the list holds at least one job, and this is rechecked
			// on every add or remove.
			patentGrabber.Jobs.CollectionChanged += (object sender, NotifyCollectionChangedEventArgs args) =>
			{
				ObservableCollection<PatentJob> collection = (ObservableCollection<PatentJob>)sender;
				ClearButton.IsEnabled = collection.Count > 0;
			};

			// An empty setting falls back to the Downloads folder of the user profile, and that
			// choice is saved at once.
			if (Properties.Settings.Default.PdfDownloadPath == "")
			{
				Properties.Settings.Default.PdfDownloadPath = Environment.ExpandEnvironmentVariables(@"%USERPROFILE%\Downloads");
				Properties.Settings.Default.Save();
			}
		}

		private void AboutMenu_OnClick(object sender, RoutedEventArgs e)
		{
			new AboutWindow().Show();
		}

		private void ExitMenu_OnClick(object sender, RoutedEventArgs e)
		{
			Application.Current.Shutdown();
		}

		private void DownloadButton_OnClick(object sender, RoutedEventArgs e)
		{
			// ignore progress of other finished downloads as long as new patents are downloaded 
		    foreach (PatentJob job in patentGrabber.Jobs.Where(j => j.Status != PatentJob.JobStatus.WaitingForStart))
		    {
		        job.IgnoreProgress = true;
		    }

		    // ContinueWith without options runs when the task ends, whether it succeeded or
		    // failed, and it runs on a pool thread, which is why DownloadFinished goes through the
		    // dispatcher.
		    patentGrabber.StartAsync(PatentNumbersTextBox.Text).ContinueWith(t => DownloadFinished());

			// progress bar
			TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
			foreach (PatentJob job in patentGrabber.Jobs)
			{
				// Removing before adding keeps each job at a single subscription, so a job left
				// from an earlier click does not report every change twice.
				job.PropertyChanged -= JobOnPropertyChanged;
				job.PropertyChanged += JobOnPropertyChanged;
			}
		}

		/// <summary>
		/// Recomputes totals over every job not marked IgnoreProgress on each change of any
		/// subscribed job. It can run off the UI thread, so UI writes are marshalled. Example: 10
		/// and 5 pages with 4 and 5 processed give 9 of 15, so the taskbar shows 0.6 and the bar
		/// shows 9 with a maximum of 15.
		/// </summary>
		private void JobOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
		{
			int sumPages = patentGrabber.Jobs.Where(j => !j.IgnoreProgress).Sum(j => j.NumberOfPages);
            int processedSum = patentGrabber.Jobs.Where(j => !j.IgnoreProgress).Sum(j => j.ProcessedPages);

            if (sumPages == 0 && processedSum == 0)
			{
               Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action) (() =>
                {       
                    progressBar.Maximum = 100;
					progressBar.Value = 0;
                }));
                return;
			}

			// Once processed pages reach the total, the taskbar value stays as it is until
			// DownloadFinished clears the taskbar state.
			if (processedSum < sumPages)
			{
				Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action) (() =>
				{       
					TaskbarItemInfo.ProgressValue = (double)processedSum / sumPages;
				}));
			}

			if (sumPages > 0)
			{               
				Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action) (() =>
				{       
					progressBar.Maximum = sumPages;
					progressBar.Value = processedSum;
				}));
			}
		}

        
        private void DownloadFinished()
		{
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action) (() =>
            {       
                TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
            }));
		}

		private void Job_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Only a double-click on a successful job whose PDF still exists does anything.
			if (e.ClickCount == 2)
			{
				PatentJob job = (PatentJob) ((Grid) sender).DataContext;
                if (job.Status == PatentJob.JobStatus.Successful || job.Status == PatentJob.JobStatus.SuccessfulWarning)
				{
                    if (File.Exists(job.PdfPath))
                    {
                        Process.Start(job.PdfPath);
                    }
				}
			}
		}

        private void PatentNumbersTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
	        DownloadButton.IsEnabled = PatentNumbersTextBox.Text.Length > 0;
        }

		private void ClearButton_Click(object sender, RoutedEventArgs e)
		{
			// ToArray takes a snapshot first, because removing from the collection while the Where
			// query enumerates it would throw. Jobs still waiting to start are kept.
			foreach (PatentJob job in patentGrabber.Jobs.Where(j => j.Status != PatentJob.JobStatus.WaitingForStart).ToArray())
			{
				patentGrabber.Jobs.Remove(job);
			}
		}

		private void SettingsMenu_OnClick(object sender, RoutedEventArgs e)
		{
			SettingsWindow settingsWindow = new SettingsWindow();
			settingsWindow.ShowDialog();
		}

		private void MainWindow_OnClosing(object sender, CancelEventArgs e)
		{
			Application.Current.Shutdown(0);
		}

		private void AbortButton_OnClick(object sender, RoutedEventArgs e)
		{
			MenuItem menuItem = sender as MenuItem;
			PatentJob job = menuItem.DataContext as PatentJob;
			// The job is marked as failed and left out of progress at once on the UI thread, while
			// Abort runs on a pool thread so the UI does not wait for it.
			job.IgnoreProgress = true;
			job.Status = PatentJob.JobStatus.Error;
            Task.Run(() =>
            {
                job.Abort();
            });
		}

		private void RemoveButton_OnClick(object sender, RoutedEventArgs e)
		{
			MenuItem menuItem = sender as MenuItem;
			PatentJob job = menuItem.DataContext as PatentJob;
			patentGrabber.Jobs.Remove(job);
		}

		private void CopyButton_OnClick(object sender, RoutedEventArgs e)
		{
			MenuItem menuItem = sender as MenuItem;
			PatentJob job = menuItem.DataContext as PatentJob;
			Clipboard.SetText(job.PatentNumber.ToString());
		}

		private void ExtractButton_OnClick(object sender, RoutedEventArgs e)
		{
			ExtractWindow extractWindow = new ExtractWindow();
			bool? dialogResult = extractWindow.ShowDialog();
			if (dialogResult.HasValue && dialogResult.Value)
			{
				foreach (string number in extractWindow.Numbers.Where(n => n.Enabled).Select(n => n.Number))
				{
					// Each number goes on its own line: a newline is added first unless the box is
					// empty or already ends in one. For example, "EP1" followed by "US2" gives two
					// lines.
					if (PatentNumbersTextBox.Text.EndsWith(Environment.NewLine) || PatentNumbersTextBox.Text == "")
					{
						PatentNumbersTextBox.Text += number;
					}
					else
					{
						PatentNumbersTextBox.Text += Environment.NewLine + number;
					}
				}
				PatentNumbersTextBox.Focus();
				PatentNumbersTextBox.Select(PatentNumbersTextBox.Text.Length, 0);
			}
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// The icon stays out of the panel unless a newer version is reported.
			UpdateButtonStackPanel.Children.Remove(UpdateIcon);
			Task.Run(() =>
			{
				string latestVersion = UpdateManager.Instance.GetLatestVersion();
				if (!string.IsNullOrEmpty(latestVersion))
				{

					// Each version needs at least three dot-separated integer parts, or the parse
					// or indexing throws inside the task and no update is shown. Major, minor and
					// patch are compared in turn, and the first difference decides. For example,
					// 1.4.0 is newer than 1.3.9 because 4 > 3.
					int[] latestVersionNumbers = latestVersion.Split('.').Select(int.Parse).ToArray();
					int[] currentVersionNumbers = Properties.Settings.Default.Version.Split('.').Select(int.Parse).ToArray();
					if (latestVersionNumbers[0] > currentVersionNumbers[0] || (latestVersionNumbers[0] == currentVersionNumbers[0] && latestVersionNumbers[1] > currentVersionNumbers[1]) || (latestVersionNumbers[0] == currentVersionNumbers[0] && latestVersionNumbers[1] == currentVersionNumbers[1] && latestVersionNumbers[2] > currentVersionNumbers[2]))
					{
						Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action) (() =>
						{
							UpdateButtonStackPanel.Children.Add(UpdateIcon);
							CheckUpdateButton.Header = "_Update available!";
							// The menu icon is a copy made by serialising and re-parsing
							// UpdateIcon, since a WPF element can have only one parent and the
							// original is already in the panel.
							Image newIcon = XamlReader.Parse(XamlWriter.Save(UpdateIcon)) as Image;
							newIcon.HorizontalAlignment = HorizontalAlignment.Center;
							CheckUpdateButton.Icon = newIcon;
						}));
						
					}
				}
			});

			
		}

		private void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
		{
			Windows.UpdateWindow updateWindow = new Windows.UpdateWindow();
			updateWindow.ShowDialog();
		}

		private void Job_OnMouseMove(object sender, MouseEventArgs e)
		{
			// Dragging a row offers its PDF path as a file drop whenever a path is set, whatever
			// the job's status.
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				Grid grid = sender as Grid;
				PatentJob patentJob = grid.DataContext as PatentJob;
				if (patentJob != null && !string.IsNullOrEmpty(patentJob.PdfPath))
				{
					DataObject data = new DataObject();
					data.SetFileDropList(new StringCollection() { patentJob.PdfPath });
					DragDrop.DoDragDrop(grid, data, DragDropEffects.Copy | DragDropEffects.Move);
				}
			}
		}

	}
}
