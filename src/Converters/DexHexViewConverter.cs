/*
 * Empty class: a parameterless constructor and no conversion members.
 */
using System.Windows;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.Helpers;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    public class DexHexViewConverter
    {
		public DexHexViewConverter()
        {
        }
    }
}
