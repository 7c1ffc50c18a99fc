/*
 * Supplies autocomplete suggestions for a text box from a collection of lookup items.
 * IntelliSenseListBox refills its Items either with the entries whose text starts with the typed
 * prefix or with the whole collection. Each prefix match becomes an AutoCompleteEntry holding a
 * TextBlock with the matched part in blue followed by the rest. AutoCompleteTextBlock shows a
 * given set of inlines by copying them into its own Inlines whenever its TextBlockInlines property
 * changes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Collections.ObjectModel;
using Tordadex.MsiEditor.Lookup;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    public class IntelliSenseListBox : ListBox
    {
        private ObservableCollection<SpecialLookupCollectionItem> autoSuggestionList = new ObservableCollection<SpecialLookupCollectionItem>();

        public IntelliSenseListBox()
        {
            // The built-in keyboard text search is turned off, because TextBoxTextChanged chooses
            // which items are shown.
            this.IsTextSearchEnabled = false;
        }

        public ObservableCollection<SpecialLookupCollectionItem> AutoSuggestionList
        {
            get { return autoSuggestionList; }
            set { autoSuggestionList = value; }
        }

        public void TextBoxTextChanged(string text)
        {
            // Items are cleared first, so a null suggestion list leaves the box empty.
            this.Items.Clear();

            if (autoSuggestionList == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(text))
            {
                //create new list items for matches
                foreach (SpecialLookupCollectionItem lookupItem in autoSuggestionList)
                {
                    string sValue = lookupItem.Text;

                    if (sValue.StartsWith(text, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The split point is text.Length: typing "ins" against "InstallFiles"
                        // gives the highlight "Ins" and the normal part "tallFiles", keeping the
                        // item's own casing.
                        string sNormal = sValue.Substring(text.Length);
                        string sHighLight = sValue.Substring(0, text.Length);
                        AutoCompleteEntry entry = new AutoCompleteEntry(sValue, sNormal, sHighLight, lookupItem.InfoField);
                        this.Items.Add(entry);
                    }
                }
            }

            // When the text is empty or nothing matched, every suggestion is added as its raw
            // SpecialLookupCollectionItem rather than as an AutoCompleteEntry, so Items can hold
            // either type.
            if (autoSuggestionList.Count > 0 && !this.HasItems)
            {
                foreach (SpecialLookupCollectionItem lookupItem in autoSuggestionList)
                {
                    this.Items.Add(lookupItem);
                }
            }
        }

        /// <summary>
        /// Lists every suggestion unfiltered, as raw items, replacing anything shown before.
        /// </summary>
        public void ShowAutoSuggestionList()
        {            
            this.Items.Clear();

            if (autoSuggestionList == null)
            {
                return;
            }

            foreach (SpecialLookupCollectionItem lookupItem in autoSuggestionList)
            {
                this.Items.Add(lookupItem);    
            }            
        }        
    }

    public class AutoCompleteEntry
    {
        private TextBlock tbEntry;
        public string Text
        {
            get { return text; }
        }

        public string InfoField
        {
            get { return infoField; }
        }

        public TextBlock TbEntry
        {
            get { return tbEntry; }
        }

        private string text;
        private string infoField;
        
        public AutoCompleteEntry(string text, string normalPart, string highlightedPart, string infoField)
        {
            this.text = text;
            this.infoField = infoField;
            tbEntry = new TextBlock();
            // The highlighted prefix Run comes first in RoyalBlue, and the rest keeps the default
            // foreground.
            tbEntry.Inlines.Add(new Run { Text = highlightedPart, Foreground = new SolidColorBrush(Colors.RoyalBlue) });
            tbEntry.Inlines.Add(new Run { Text = normalPart });
        }

        #region " overrides "
        /// <summary>
        /// Returns the full item text, not only the highlighted part.
        /// </summary>
        public override string ToString()
        {
            return Text;
        }
        #endregion
    }

    public class AutoCompleteTextBlock : TextBlock
    {
        #region " properties "
        public InlineCollection TextBlockInlines
        {
            get { return (InlineCollection)GetValue(TextBlockInlinesProperty); }
            set { SetValue(TextBlockInlinesProperty, value); }
        } 
        #endregion

        #region " DependencyProperty "
        public static readonly DependencyProperty TextBlockInlinesProperty =
            DependencyProperty.Register("TextBlockInlines", typeof(InlineCollection),
            typeof(AutoCompleteTextBlock), new FrameworkPropertyMetadata(null,
            new PropertyChangedCallback(OnTextBlockInlinesPropertyChanged)));
        #endregion

        #region " callbacks "
        /// <summary>
        /// Setting Text to empty first drops the previous content, so inlines do not pile up across
        /// changes. The new inlines are copied into an array and then added one by one.
        /// </summary>
        private static void OnTextBlockInlinesPropertyChanged(DependencyObject source,
            DependencyPropertyChangedEventArgs e)
        {
            AutoCompleteTextBlock AutoCompleteTextBlock = source as AutoCompleteTextBlock;

            if (AutoCompleteTextBlock != null)
            {
                AutoCompleteTextBlock.Text= ""; //first clear text
                Inline[] inlines = AutoCompleteTextBlock.TextBlockInlines.ToArray();

                for (int i = 0; i < inlines.Length; i++)
                {
                    AutoCompleteTextBlock.Inlines.Add(inlines[i]);
                }
            }
        } 
        #endregion
    }
}
