/*
 * Defines two language values: English (0) and German (1).
 */
namespace Tordadex.MsiEditor.Wpf.Configuration
{
	public enum LanguageType
	{
		English,
		German
	}
}
