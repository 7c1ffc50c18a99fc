/*
 * Defines two operation kinds: Parse (0) and Import (1).
 */
namespace Tordadex.MsiEditor.Wpf.ViewModels
{
	public enum ImportOperationType
	{
		Parse, Import
	}
}
