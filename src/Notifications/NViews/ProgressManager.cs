namespace Tordadex.MsiEditor.Wpf.Notifications.NViews
{
    using System;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;

    using TranslationByMarkupExtension;

    /// <summary>
    /// A please-wait window that runs on a thread of its own, so that it stays painted while the
    /// UI thread is busy with long work. BeginWaiting shows it, EndWaiting closes it and ends the
    /// thread.
    /// </summary>
    public class ProgressManager
    {
        private Dispatcher dispatcher;

        private Window window;

        /// <summary>
        /// Shows the window centred on the screen and returns once its thread is running.
        /// </summary>
        public void BeginWaiting()
        {
            // Read on the calling thread: the translations belong to the UI thread.
            string text = ResxTranslationProvider.TranslateFromResource("ProgressManager.PleaseWait");
            var started = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                this.window = new Window
                {
                    Title = text,
                    Width = 260,
                    SizeToContent = SizeToContent.Height,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStyle = WindowStyle.ToolWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ShowInTaskbar = false,
                    Topmost = true,
                    Content = new StackPanel
                    {
                        Margin = new Thickness(12),
                        Children =
                        {
                            new TextBlock { Text = text, Margin = new Thickness(0, 0, 0, 8) },
                            new ProgressBar { Height = 16, IsIndeterminate = true }
                        }
                    }
                };
                this.window.Closed += (sender, e) => Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                this.dispatcher = Dispatcher.CurrentDispatcher;
                this.window.Show();
                started.Set();
                Dispatcher.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            started.WaitOne();
            started.Close();
        }

        /// <summary>
        /// Closes the window; its thread ends after that.
        /// </summary>
        public void EndWaiting()
        {
            if (this.dispatcher != null)
            {
                this.dispatcher.BeginInvoke(new Action(() => this.window.Close()));
            }
        }
    }
}
