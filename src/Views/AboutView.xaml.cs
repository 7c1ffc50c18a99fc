namespace Tordadex.MsiEditor.Wpf.Views
{
    #region Using Directives

    using System.Windows;
    using ViewModels;

    #endregion Using Directives

    /// <summary>
    /// The about.
    /// </summary>
    public partial class AboutView
    {
        #region Fields

        /// <summary>
        /// The view model.
        /// </summary>
        private readonly AboutViewModel viewModel = new AboutViewModel();

        #endregion Fields

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the About class.
        /// </summary>
        public AboutView()
        {
            this.InitializeComponent();

            // The view model is created with the window, so each about box gets its own instance.
            this.DataContext = this.viewModel;

            // Lets the view model close the window without holding a reference to it.
            this.viewModel.RequestClose += (s, e) => this.Close();
        }
        #endregion Constructors and Destructors

        #region Methods

        /// <summary>
        /// The on closing.
        /// </summary>
        /// <param name="e">
        /// The event args.
        /// </param>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Focus is handed back to the owner before closing so the main window does not lose
            // activation.
            if (this.Owner != null)
            {
                this.Owner.Focus();
            }

            base.OnClosing(e);
        }

        #endregion Methods
    }
}
