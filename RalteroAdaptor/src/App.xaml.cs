/*
 * On startup, creates the logger with its default folder and then shuts the application down if
 * another process with the same name is already running.
 */
using System.Windows;

namespace RalteroAdaptor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void RunProcessAtOnce()
        {
        
            // The list includes this process, so a count above one means another copy is running;
            // the logger is created first so this exit is recorded.
            System.Diagnostics.Process[] existingProcesses = System.Diagnostics.Process.GetProcessesByName(System.Diagnostics.Process.GetCurrentProcess().ProcessName);
            if (existingProcesses.Length > 1)
            {
                Logers.Instance.Info("Process Already Exists! -> Terminate!");
                Current.Shutdown();
            }
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Logers.CreateInstance();

            RunProcessAtOnce();
        }
    }
}
