/*
 * Defines seven tab kinds, from ApplicationTab (0) to TablesTab (6).
 */
namespace Tordadex.MsiEditor.Wpf.Helpers
{
	public enum EditorTabType
	{
		ApplicationTab,
		FilesTab,
		RegistryTab,
		ShortcutsTab,
		FeaturesTab,
		PropertiesTab,
		TablesTab
	}
}
