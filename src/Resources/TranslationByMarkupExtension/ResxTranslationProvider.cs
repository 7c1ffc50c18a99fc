namespace Tordadex.MsiEditor.Wpf.Resources.TranslationByMarkupExtension
{
    /// <summary>
    /// The provider as code in Tordadex.MsiEditor.Wpf names it when it writes
    /// <c>Resources.TranslationByMarkupExtension.ResxTranslationProvider</c>; it forwards to the
    /// global <see cref="global::TranslationByMarkupExtension.ResxTranslationProvider"/>.
    /// </summary>
    public static class ResxTranslationProvider
    {
        /// <summary>Translates a key into the current language of the TranslationManager.</summary>
        public static string TranslateFromResource(string key)
        {
            return global::TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource(key);
        }
    }
}
