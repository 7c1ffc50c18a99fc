/*
 * Has the same members as the DataEditors NumericMode but is a distinct type, so converting
 * between them needs a cast.
 */
namespace Tordadex.MsiEditor.Wpf.Controls.NewRowViewDataEditors
{
	public enum NumericMode
	{
		Hex,
		Decimal
	}
}
