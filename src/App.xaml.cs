using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Tordadex.Common.Logging;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.Licensing;
using Tordadex.MsiEditor.Wpf.ViewModels;
using Tordadex.MsiEditor.Wpf.Views;
using TranslationByMarkupExtension;

namespace Tordadex.MsiEditor.Wpf
{
    /// <summary>
    /// The start of the program: language, highlighting, registry clean-up, the handling of
    /// unhandled exceptions, the licence form or the main window, and the package named on the
    /// command line.
    /// </summary>
    public partial class App : Application
    {
        private const string TransformArgumentPrefix = "mst:";

        /// <summary>
        /// What the command line names for MainWindowViewModel.OpenFile: a path, the pair
        /// {transform, package}, or null when it names nothing.
        /// </summary>
        private object fileArgument;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            this.DispatcherUnhandledException += this.OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += this.OnDomainUnhandledException;

            // The logger needs no set-up; this first line makes the log folder that the error
            // window's "open log" command lists.
            Logger.Log(LogLevel.Info, "MSI Editor starts");

            TranslationManager.Instance.CurrentLanguage = new CultureInfo(GeneralConfig.CurentUICulture);

            // The resources of App.xaml are loaded by now; the highlighting settings replace some.
            GeneralConfig.LoadHighlightingConfig();
            GeneralConfig.CleanRegistryKeyWithProcessId();

            this.fileArgument = GetFileArgument(e.Args);

            if (!TordadexLicense.Details.IsLicensed)
            {
                // The form shows GeneralConfig.MainWindow itself when the user goes on.
                TordadexLicense.Details.IsShowingOnStart = true;
                var licenseForm = new LicenseForm();
                licenseForm.Closed += this.LicenseFormClosed;
                licenseForm.Show();
            }
            else
            {
                GeneralConfig.MainWindow.Show();
                this.TakeMainWindow(GeneralConfig.MainWindow);
            }
        }

        /// <summary>
        /// The arguments as MainWindowViewModel.CreateNewInstanceOrActivateExisted writes them:
        /// "file", or mst:"transform" "package", which arrive as "mst:transform" and "package".
        /// </summary>
        private static object GetFileArgument(string[] args)
        {
            if (args.Length == 2 && args[0].StartsWith(TransformArgumentPrefix, StringComparison.Ordinal))
            {
                return new[] { args[0].Substring(TransformArgumentPrefix.Length), args[1] };
            }

            return args.Length > 0 ? args[0] : null;
        }

        /// <summary>
        /// After the start-up licence form: the main window is there only if the form showed it;
        /// otherwise nothing is open and the program ends.
        /// </summary>
        private void LicenseFormClosed(object sender, EventArgs e)
        {
            MainWindowView mainWindow = this.Windows.OfType<MainWindowView>().FirstOrDefault();
            if (mainWindow == null)
            {
                this.Shutdown();
                return;
            }

            this.TakeMainWindow(mainWindow);
        }

        /// <summary>
        /// Makes the shown main window the one whose closing ends the program, and opens the
        /// package of the command line once the window has loaded (its Loaded handler applies
        /// the settings first).
        /// </summary>
        private void TakeMainWindow(MainWindowView mainWindow)
        {
            this.MainWindow = mainWindow;
            this.ShutdownMode = ShutdownMode.OnMainWindowClose;

            if (this.fileArgument != null)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => GeneralConfig.MainWindowViewModel.OpenFile(this.fileArgument)));
            }
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;
            this.ShowExitError(e.Exception);
        }

        /// <summary>
        /// Raised on the failing thread, before the process ends: the window is shown on the UI
        /// thread.
        /// </summary>
        private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() => this.ShowExitError(e.ExceptionObject as Exception)));
        }

        /// <summary>
        /// Marks the internal error, so that closing the main window asks nothing, shows the error
        /// window and ends the program. Only the first error shows a window.
        /// </summary>
        private void ShowExitError(Exception exception)
        {
            if (GeneralConfig.IsInternalErrorAppeared)
            {
                return;
            }

            GeneralConfig.IsInternalErrorAppeared = true;
            Logger.Log(LogLevel.Error, exception, "Unhandled exception");

            var viewModel = new ExitErrorWindowViewModel(ResxTranslationProvider.TranslateFromResource("MessageTitleError"), exception == null ? string.Empty : exception.Message);
            new ExitErrorWindow(viewModel).ShowDialog();
            this.Shutdown();
        }
    }
}
