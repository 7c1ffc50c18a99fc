/*
 * Defines three style kinds: cell, row and table, numbered 0 to 2.
 */
namespace Tordadex.MsiEditor.Wpf.Controls
{
	public enum CustomStyleType
	{
		CellStyleType,
		RowStyleType,
		TableStyleType
	}
}
