/*
 * Declares a delegate whose handlers receive only IncorrectCellTypeEventArgs and no sender.
 */
using Tordadex.MsiEditor.Wpf.Controls;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
	public delegate void IncorrectCellEventHandler(IncorrectCellTypeEventArgs e);
}
