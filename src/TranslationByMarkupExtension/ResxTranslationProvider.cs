using System.Globalization;
using System.Reflection;
using System.Resources;

namespace TranslationByMarkupExtension
{
    /// <summary>
    /// Reads translated texts from the .resx resources embedded in an assembly: the neutral
    /// (English) resources and their culture satellites (de-DE).
    /// </summary>
    public class ResxTranslationProvider
    {
        private readonly ResourceManager resourceManager;

        /// <param name="baseName">The manifest base name, e.g. "Tordadex.MsiEditor.Wpf.Resources.Translations".</param>
        /// <param name="assembly">The assembly that embeds the neutral resources.</param>
        public ResxTranslationProvider(string baseName, Assembly assembly)
        {
            this.resourceManager = new ResourceManager(baseName, assembly);
        }

        /// <summary>
        /// Translates a key into the current language of <see cref="TranslationManager.Instance"/>.
        /// </summary>
        public static string TranslateFromResource(string key)
        {
            return TranslationManager.Instance.Translate(key);
        }

        /// <summary>
        /// Returns the text of a key in the given culture, falling back to the neutral resources.
        /// A key that no resource has comes back as the key itself, so it shows up on screen
        /// and the callers that format the text do not fail on null.
        /// </summary>
        public string Translate(string key, CultureInfo culture)
        {
            return this.resourceManager.GetString(key, culture) ?? key;
        }
    }
}
