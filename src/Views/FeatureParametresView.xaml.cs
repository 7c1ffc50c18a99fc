namespace Tordadex.MsiEditor.Wpf.Views
{
    using Tordadex.MsiEditor.Wpf.ViewModels;

    /// <summary>
    /// The properties panel of a feature, the sibling of ComponentParametersView.
    /// MvcCreateViewModelForFeatureParametres loads the selected feature into the view model.
    /// </summary>
    public partial class FeatureParametresView
    {
        public FeatureParametresView()
        {
            this.InitializeComponent();
            // Each instance builds its own view model, replacing any DataContext inherited from
            // the parent.
            this.DataContext = new FeatureParametersViewModel();
        }
    }
}
