/*
 * Defines three cell modes: Display (0), Edit (1) and Insert (2).
 */
namespace Tordadex.MsiEditor.Wpf.Controls
{
	public enum CellMode
	{
		Display,
		Edit,
		Insert
	}
}
