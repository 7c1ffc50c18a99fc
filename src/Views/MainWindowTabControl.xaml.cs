using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.Views
{
    /// <summary>
    /// Interaction logic for MainWindowTabControl.xaml
    /// </summary>
    public partial class MainWindowTabControl : UserControl
    {
        /// <summary>
        /// Tab layout only; the tabs carry no code-behind logic.
        /// </summary>
        public MainWindowTabControl()
        {
            InitializeComponent();
        }
    }
}
