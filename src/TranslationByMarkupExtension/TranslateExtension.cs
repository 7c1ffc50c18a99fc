using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace TranslationByMarkupExtension
{
    /// <summary>
    /// XAML markup extension that shows the translated text of a key, e.g.
    /// <c>Title="{t:Translate AboutView.Title}"</c> with
    /// <c>xmlns:t="clr-namespace:TranslationByMarkupExtension"</c>. It binds to the indexer of
    /// <see cref="TranslationManager.Instance"/>, so the text follows a change of language.
    /// </summary>
    [MarkupExtensionReturnType(typeof(object))]
    public class TranslateExtension : MarkupExtension
    {
        public TranslateExtension()
        {
        }

        public TranslateExtension(string key)
        {
            this.Key = key;
        }

        /// <summary>The resource key to translate.</summary>
        [ConstructorArgument("key")]
        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var binding = new Binding("[" + this.Key + "]")
            {
                Source = TranslationManager.Instance,
                Mode = BindingMode.OneWay
            };
            return binding.ProvideValue(serviceProvider);
        }
    }
}
