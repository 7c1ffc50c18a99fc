using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// The list of a column filter's entries (FilterItem).
    /// </summary>
    public class FilterItemsList : ItemsControl
    {
    }
}
