/*
 * Starts the application by building the main window around a new PatentGrabber and showing it.
 */
using System.Windows;

namespace PatentWaiter;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        MainWindow mainWindow = new MainWindow(new PatentGrabber());
        mainWindow.Show();
    }
}
