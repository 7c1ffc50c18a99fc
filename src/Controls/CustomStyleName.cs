/*
 * Lists twenty-two style names, numbered 0 to 21 in declaration order. By prefix they fall into
 * cell, row, table and data-grid-cell styles, and cell styles have the most variants.
 */
namespace Tordadex.MsiEditor.Wpf.Controls
{
	public enum CustomStyleName
	{
		CellStyle,
		CellSelectedStyle,
		CellErrorStyle,
		CellWarningStyle,
		CellSoftValStyle,
		CellModifiedStyle,
		RowAddedStyle,
		RowDeletedStyle,
		RowSelectedStyle,
		TableAddedStyle,
		TableDeletedStyle,
		TableModifiedStyle,
		TableErrorStyle,
		TableWarningStyle,
		TableSelectedStyle,
		TableEmptyStyle,
		DataGridCellSelectedStyle,
		CellDefaultStyle,
		CellStandardStyle,
		CellAdvertiserStyle,
		CellInheritedStyle,
		CellOldStyle
	}
}
