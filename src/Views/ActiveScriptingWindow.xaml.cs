namespace Tordadex.MsiEditor.Wpf.Views
{
    #region Using Directives

    using System.Windows;
    using System.Windows.Controls;

    using Tordadex.MsiEditor.Wpf.ViewModels;

    #endregion Using Directives

    /// <summary>
    /// The active scripting.
    /// </summary>
    public partial class ActiveScriptingWindow
    {
        #region Fields

        /// <summary>
        /// Sorting using a sort enum, headerClicked and direction.
        /// </summary>
        private GridViewColumnHeader lastHeaderClicked = null;

        /// <summary>
        /// Sorting using a sort enum, headerClicked and direction.
        /// </summary>
        private System.ComponentModel.ListSortDirection lastDirection = System.ComponentModel.ListSortDirection.Ascending;

        #endregion Fields

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the ActiveScriptingWindow class.
        /// </summary>
        public ActiveScriptingWindow()
        {
            this.InitializeComponent();
            this.SizeChanged += this.SaveStateWindowSizeChanged;
            this.GetWindowSize();
        }
        #endregion Constructors and Destructors

        #region Methods

        /// <summary>
        /// The window_ closing.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing only hides the window and cancels the close, so one instance is reused and
            // its view model keeps its state. Collapsed is the state the Tools menu command
            // (MainWindowViewModel.ActiveScriptingForm) looks for to show the window again.
            this.Visibility = Visibility.Collapsed;
            var context = this.DataContext as ActiveScriptingViewModel;
            if (context != null)
            {
                context.IsWindowShowing = false;
            }

            if (this.Owner != null)
            {
                this.Owner.Focus();
            }

            e.Cancel = true;
        }

        /// <summary>
        /// The lw scripts_ selection changed.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void lwScripts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var context = this.DataContext as ActiveScriptingViewModel;
            if (lwScripts.Items.Count <= 0)
            {
                return;
            }

            if (context == null)
            {
                return;
            }

            // SelectedIndex maps straight into Scripts, which holds while the list is bound to
            // that same collection.
            context.SelectedScript = lwScripts.SelectedIndex != -1 ? context.Scripts[lwScripts.SelectedIndex] : null;

            if (context.SelectedScript != null)
            {
                FieldsListBox.ItemsSource = context.SelectedScript.Properties;
            }
        }

        /// <summary>
        /// The window_ is visible changed.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var visible = (bool)e.NewValue;
            var context = this.DataContext as ActiveScriptingViewModel;
            if (context == null)
            {
                return;
            }

            if (visible) 
            {
                // The handle is created while shown and released while hidden, and the lists are
                // unbound so a hidden window holds no items.
                context.CreateHandle();
                lwScripts.ItemsSource = context.Scripts;
                lwErrorsList.ItemsSource = context.Messages;
            }
            else 
            {
                context.ReleaseHandle();
                lwScripts.ItemsSource = null;
                lwErrorsList.ItemsSource = null;
                FieldsListBox.ItemsSource = null;
            }
        }

        /// <summary>
        /// The refresh_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            var context = this.DataContext as ActiveScriptingViewModel;
            if (context == null)
            {
                return;
            }

            // Messages are cleared before refreshing so only output from the new handle remains;
            // the property list is cleared because the selection may no longer exist.
            context.Messages.Clear();
            context.RefreshHandle();
            FieldsListBox.ItemsSource = null;
        }

        /// <summary>
        /// The window loaded.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e1">
        /// The e 1.
        /// </param>
        private void WindowLoaded(object sender, RoutedEventArgs e1)
        {
            var context = this.DataContext as ActiveScriptingViewModel;
            if (context == null)
            {
                return;
            }

            context.RequestClose += (s, e) =>
                {
                    this.Close();
                };
        }
        #endregion Methods

        /// <summary>
        /// The save the state of the window.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// <see cref="SizeChangedEventArgs"/>.
        /// </param>
        protected void SaveStateWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Each size change is passed on as it happens, so the stored size follows the last
            // resize.
            this.SetWindowResized(e.NewSize);
        }

        /// <summary>
        /// The window resize and position.
        /// </summary>
        protected void GetWindowSize()
        {
        }

        /// <summary>
        /// The save window resize and position.
        /// </summary>
        /// <param name="size">
        /// The size.
        /// </param>
        protected void SetWindowResized(Size size)
        {
        }
    }
}
