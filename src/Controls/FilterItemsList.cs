using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// The list of a column filter's entries (FilterItem): each entry is a check box with the
    /// entry's text, and checking it selects the entry.
    /// </summary>
    public class FilterItemsList : ItemsControl
    {
        public FilterItemsList()
        {
            var checkBox = new FrameworkElementFactory(typeof(CheckBox));
            checkBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
            checkBox.SetBinding(ContentControl.ContentProperty, new Binding("Text"));
            this.ItemTemplate = new DataTemplate(typeof(FilterItem)) { VisualTree = checkBox };
        }
    }
}
