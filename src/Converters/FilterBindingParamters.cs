/*
 * Holds a filter item together with a column name.
 */
namespace Tordadex.MsiEditor.Wpf.Converters
{
    public class FilterBindingParamters
    {
        public FilterItem FilterItem { get; set; }
        public string ColumnName { get; set; }
    }
}
