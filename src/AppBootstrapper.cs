/*
 * Starts Caliburn.Micro and shows the main window.
 */
using System.Windows;
using Caliburn.Micro;
using GoogleParser.ViewModels;

namespace GoogleParser
{
    /// <summary>
    /// Caliburn.Micro bootstrapper that starts the program.
    /// </summary>
    public class AppBootstrapper : BootstrapperBase
    {
        public AppBootstrapper()
        {
            // Initialize hooks Caliburn.Micro into the application, so OnStartup runs when it
            // starts.
            Initialize();
        }

        /// <summary>
        /// Caliburn.Micro finds the root window by name: MainWindowView.
        /// </summary>
        protected override void OnStartup(object sender, StartupEventArgs e) => DisplayRootViewFor<MainWindowViewModel>();
    }
}
