namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    using System.Windows.Input;

    /// <summary>
    /// An entry of the "go to" lists of the feature and component panels: the text shown and the
    /// command that runs when the entry is chosen.
    /// </summary>
    public class GoToCommandItem
    {
        public ICommand Command { get; set; }

        public string UIText { get; set; }
    }
}
