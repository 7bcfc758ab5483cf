/*
 * Lets only one launcher instance run at a time by holding a named mutex. If another instance
 * already owns the mutex, it shows a notice and shuts down. Otherwise it sets the HTTPS protocol
 * defaults and then continues with normal WPF startup.
 */
using System.Windows;

using System.Threading; // For Mutex

namespace JalviBex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Kept in a static field so the named mutex stays owned for as long as this instance runs.
        /// </summary>
        private static Mutex? _mutex = null;

        protected override void OnStartup(StartupEventArgs e)
        {
            const string appName = "RennoTix_KalOnline_Launcher_Instance";
            _mutex = new Mutex(true, appName, out bool createdNew);

            if (!createdNew)
            {
                // App is already running
                MessageBox.Show("Starfall KalOnline Launcher is already running!", "Launcher Running", MessageBoxButton.OK, MessageBoxImage.Information);
                this.Shutdown();
                // Returning here skips base.OnStartup, so Startup event handlers never run for the
                // duplicate instance.
                return;
            }

            // Force TLS 1.1/1.2 for HTTPS connections
            try
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.Expect100Continue = true;
            }
            catch { }

            base.OnStartup(e);
        }
    }
}
