using System.ComponentModel;
using System.Globalization;

namespace TranslationByMarkupExtension
{
    /// <summary>
    /// Holds the language of the user interface and translates keys into it. The indexer lets
    /// XAML bind to a key (<see cref="TranslateExtension"/>); changing
    /// <see cref="CurrentLanguage"/> raises PropertyChanged for the indexer, so those bindings
    /// show the new language at once.
    /// </summary>
    public class TranslationManager : INotifyPropertyChanged
    {
        private static readonly TranslationManager instance = new TranslationManager();
        private CultureInfo currentLanguage = CultureInfo.CurrentUICulture;

        private TranslationManager()
        {
            this.TranslationProvider = new ResxTranslationProvider("Tordadex.MsiEditor.Wpf.Resources.Translations", typeof(TranslationManager).Assembly);
        }

        /// <summary>The one manager of the program.</summary>
        public static TranslationManager Instance
        {
            get { return instance; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The language texts are translated into; at first the UI culture of the starting thread.
        /// </summary>
        public CultureInfo CurrentLanguage
        {
            get
            {
                return this.currentLanguage;
            }

            set
            {
                this.currentLanguage = value;

                // "Item[]" is the name WPF bindings listen to for a change of every indexer value.
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Item[]"));
                }
            }
        }

        /// <summary>
        /// Where the texts come from: by default the Translations resources of this assembly.
        /// </summary>
        public ResxTranslationProvider TranslationProvider { get; set; }

        /// <summary>The text of a key in the current language; the binding path of TranslateExtension.</summary>
        public string this[string key]
        {
            get
            {
                return this.Translate(key);
            }
        }

        /// <summary>Translates a key into <see cref="CurrentLanguage"/>.</summary>
        public string Translate(string key)
        {
            return this.TranslationProvider.Translate(key, this.CurrentLanguage);
        }
    }
}
