/*
 * Code-behind whose constructor only calls InitializeComponent to load the view's XAML markup.
 */
namespace Tordadex.MsiEditor.Wpf.Views.Tabs
{
	/// <summary>
	///   Ярлыки
	/// </summary>
	public partial class ShortcutTabView
	{
		public ShortcutTabView()
		{
			InitializeComponent();
		}
	}
}
