/*
 * Defines the numeric modes for data editors: Hex (0) or Decimal (1).
 */
namespace Tordadex.MsiEditor.Wpf.Controls.DataEditors
{
	public enum NumericMode
	{
		Hex,
		Decimal
	}
}
