/*
 * Adds autocomplete for bracketed keys typed into a text box. The code tracks each edit in
 * currentKey, the text typed since the last '[', and in resolvedKey, which is currentKey with the
 * '[' and any format prefix character removed. After each text change it asks
 * OnFormattedValueChanged for candidates and shows or filters the suggestion list from the text
 * box template, but only while the caret is inside the key's span. Choosing an item with the
 * mouse, or moving through the list with Up/Down while isKeyBoardNavigation is set, replaces the
 * resolved part in the text with the item value and a closing ']'. Selecting text rebuilds the key
 * from the selection, and caret moves by arrow keys or the mouse clear or restore the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Tordadex.MsiEditor.Lookup;
using Tordadex.MsiEditor.Wpf.Helpers;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// Interaction logic for IntellisenceDataEditor.xaml
    /// </summary>
    public partial class IntelliSenceDataEditor
    {
        /// <summary>
        /// Default margin is Thickness(0, -3, 0, -2) unless a style or binding sets another.
        /// </summary>
        public static readonly DependencyProperty CustomMarginProperty = DependencyProperty.Register("CustomMargin",
                                                                                                            typeof(Thickness),
                                                                                                            typeof(IntelliSenceDataEditor),
                                                                                                            new UIPropertyMetadata(
                                                                                                                    new Thickness
                                                                                                                            (0, -3, 0, -2)));
        /// <summary>
        /// Set when Return is pressed while the popup is open, so the lost-focus handler returns
        /// before it can mark the event handled.
        /// </summary>
        private bool isEnterInPopUp;
        /// <summary>
        /// Caret position to restore after a mouse-chosen suggestion has been written into the
        /// text.
        /// </summary>
        private int lastCaretIndex;
        /// <summary>
        /// Key being typed, from its '[' onward, such as "[%Te". It is emptied when a ']' is typed
        /// or a suggestion is inserted by mouse.
        /// </summary>
        private string currentKey = "";
        /// <summary>
        /// currentKey after ResolveKey, such as "Te" for "[%Te"; this is the part a chosen
        /// suggestion replaces.
        /// </summary>
        private string resolvedKey = "";
        private IntelliSenseListBox IntelliSenseList;
        /// <summary>
        /// True only while Up/Down change the list selection, so the text edits made for that
        /// selection skip key tracking in the text-changed handler.
        /// </summary>
        private bool isKeyBoardNavigation;
        /// <summary>
        /// Text as it was after the previous change; deletions are located against it because Text
        /// already holds the edit when TextChanged runs.
        /// </summary>
        private string lastModifiedText;

        public IntelliSenceDataEditor()
        {
            InitializeComponent();
            // The template must be applied before FindName, or the list inside it does not exist
            // yet and the lookup returns null.
            this.IntelliSenceText.ApplyTemplate();
            this.IntelliSenseList = this.IntelliSenceText.Template.FindName("IntelliSenseList", this.IntelliSenceText) as IntelliSenseListBox;
            this.IntelliSenseList.SelectionChanged += this.IntelliSenceListSelectionChanged;
        }

        public Thickness CustomMargin
        {
            get { return (Thickness)GetValue(CustomMarginProperty); }
            set { SetValue(CustomMarginProperty, value); }
        }

        /// <summary>
        /// Sends focus to the inner text box after the base focus logic.
        /// </summary>
        protected override void SetFocus()
        {
            base.SetFocus();
            this.IntelliSenceText.Focus();
        }

        /// <summary>
        /// Binds the inner text box's Text to the inherited Binding. For a new-row view model it
        /// also takes the Table from that view model.
        /// </summary>
        protected override void SetBindingMode()
        {
            base.SetBindingMode();
            this.IntelliSenceText.SetBinding(TextBox.TextProperty, this.Binding);
            if (this.DataContext is NewRowViewModel)
            {
                this.Table = (this.DataContext as NewRowViewModel).Table;
            }
        }

        public override void SetColumnName(string columnName)
        {
            // The inner MsiTextBox gets the column name as well as the base editor.
            base.SetColumnName(columnName);
            this.IntelliSenceText.ColumnName = columnName;
        }

        private void IntelliSenceTextChanged(object sender, TextChangedEventArgs e)
        {
            MsiTextBox IntelliSenceText = sender as MsiTextBox;
            if (IntelliSenceText == null)
            {
                return;
            }
            // Text edits made by keyboard navigation already keep currentKey in step themselves,
            // so the tracking is skipped for them.
            if (!this.isKeyBoardNavigation)
            {
                string text = IntelliSenceText.Text;
                foreach (TextChange change in e.Changes)
                {
                    // If we delete char we want to update key params
                    if (change.RemovedLength == 1)
                    {
                        // Position of the deleted character inside currentKey. For example, in old
                        // text "ab[%Te" the key starts at 2, and deleting 'T' at offset 4 gives 2,
                        // which turns "[%Te" into "[%e".
                        int offset = GetOffsetFromKey(IntelliSenceText.CaretIndex, change.Offset);
                        // A single-character delete is handled here alone; the range-removal
                        // block below takes longer removals.
                        if (this.currentKey.Length - 1 >= 0 && offset >= 0 && offset < currentKey.Length)
                        {
                            this.currentKey = this.currentKey.Remove(offset, change.RemovedLength);
                        }
                        this.resolvedKey = this.ResolveKey(this.currentKey);
                    }
                    // If we cut or delete selection
                    else if (change.RemovedLength > 0)
                    {
                        int offset = GetOffsetFromKey(IntelliSenceText.CaretIndex, change.Offset);
                        if (offset + change.RemovedLength <= this.currentKey.Length && offset >= 0)
                        {
                            this.currentKey = this.currentKey.Remove(offset, change.RemovedLength);
                            this.resolvedKey = this.ResolveKey(this.currentKey);
                        }
                    }

                    // If we type symbol we update key param
                    if (change.AddedLength == 1)
                    {
                        // The added character sits at change.Offset in the new text. It is
                        // appended to the end of currentKey whatever its position, and spaces are
                        // never added.
                        int offset = change.Offset;
                        if (text[offset] != ' ')
                        {
                            // An opening bracket starts a new key and drops whatever was tracked
                            // before.
                            if (text[offset] == '[')
                            {
                                this.currentKey = "";
                            }
                            this.currentKey += text[offset];
                            this.resolvedKey = this.ResolveKey(this.currentKey);
                        }
                        // A closing bracket completes the key, so both values are emptied and no
                        // suggestions remain in scope.
                        if (this.currentKey != "" && this.currentKey.Last() == ']')
                        {
                            this.currentKey = "";
                            this.resolvedKey = "";
                            continue;
                        }
                    }
                }
                // Fill items collection and switch visibility of listbox
                ObservableCollection<SpecialLookupCollectionItem> formattedCollection = this.OnFormattedValueChanged(this.currentKey);
                IntelliSenseList.AutoSuggestionList = formattedCollection;
                if (formattedCollection != null && this.CaretIsInScope(this.IntelliSenceText.CaretIndex))
                {
                    if (string.IsNullOrEmpty(this.resolvedKey))
                    {
                        IntelliSenseList.ShowAutoSuggestionList();
                    }
                    else
                    {
                        IntelliSenseList.TextBoxTextChanged(this.resolvedKey);
                    }
                }
                else
                {
                    this.IntelliSenseList.Items.Clear();
                }
            }
            // This is stored even during keyboard navigation, so the next deletion is measured
            // against the text as it now stands.
            lastModifiedText = IntelliSenceText.Text;
        }

        private void IntelliSenceListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            IntelliSenseListBox intellisense = sender as IntelliSenseListBox;
            if (intellisense == null)
            {
                return;
            }
            // Mouse path with no selected text: the resolvedKey characters just before the caret
            // are replaced by the value plus ']'. For example, "x[%Te" with the caret at 5 and
            // value "TempFolder" removes "Te" from index 3 and yields "x[%TempFolder]" with the
            // caret at 14. The start check skips the removal when the caret is closer to the start
            // than resolvedKey is long.
            if (intellisense.SelectedValue != null && this.isKeyBoardNavigation == false)
            {
                if (string.IsNullOrEmpty(this.IntelliSenceText.SelectedText))
                {
                    int carretIndex = this.IntelliSenceText.CaretIndex;
                    string key = intellisense.SelectedValue + "]";
                    int startToRemove = carretIndex - this.resolvedKey.Length;
                    if (startToRemove >= 0)
                    {
                        carretIndex -= this.resolvedKey.Length;
                        this.IntelliSenceText.Text = this.IntelliSenceText.Text.Remove(startToRemove, resolvedKey.Length);
                    }
                    this.IntelliSenceText.Text = this.IntelliSenceText.Text.Insert(carretIndex, key);
                    this.currentKey = "";
                    this.lastCaretIndex = carretIndex + key.Length;
                }
                else if (!string.IsNullOrEmpty(this.IntelliSenceText.SelectedText))
                {
                    string key = intellisense.SelectedValue.ToString();
                    // The caret goes one place past the inserted value, after the character that
                    // follows it. For example, in "[%Temp]" with "Temp" selected at index 2 and
                    // value "TempFolder", the caret lands at 13, after the ']'.
                    this.lastCaretIndex = this.IntelliSenceText.SelectionStart + key.Length + 1;
                    // Only the selection is replaced, not other matches of the same text.
                    this.IntelliSenceText.Text = this.IntelliSenceText.Text.Remove(this.IntelliSenceText.SelectionStart, this.IntelliSenceText.SelectionLength).Insert(this.IntelliSenceText.SelectionStart, key);
                }
                this.IntelliSenceText.CaretIndex = this.lastCaretIndex;
                this.IntelliSenceText.Focus();
            }
            else if (intellisense.SelectedValue != null && this.isKeyBoardNavigation)
            {
                // Keyboard path: the caret is moved to the end of the key occurrence nearest it,
                // since the inserted value and its ']' extend past the caret. With currentKey
                // empty, GetNearestIndexOfKey gives 0 and the position becomes 1.
                int currentCaretIndex = this.IntelliSenceText.CaretIndex;
                int nearestKeyIndex = this.GetNearestIndexOfKey(currentCaretIndex) + 1;
                int actualCaretIndex = this.currentKey.Length == 0 ? nearestKeyIndex : (nearestKeyIndex + this.currentKey.Length - 1);
                if (currentCaretIndex != actualCaretIndex)
                {
                    currentCaretIndex = actualCaretIndex;
                }
                string key = intellisense.SelectedValue + "]";
                int startToRemove = currentCaretIndex - this.resolvedKey.Length;
                if (startToRemove >= 0)
                {
                    currentCaretIndex -= this.resolvedKey.Length;
                    this.IntelliSenceText.Text = this.IntelliSenceText.Text.Remove(startToRemove, resolvedKey.Length);
                }
                // currentKey is kept holding the inserted value and resolvedKey becomes that value
                // with its ']', so the next Up/Down swaps it out. For example, "[%TempFolder]"
                // becomes "[%WindowsFolder]" when the next item is reached.
                if(!this.currentKey.Contains(this.resolvedKey) || string.IsNullOrEmpty(this.resolvedKey))
                {
                    this.currentKey += key;
                }                
                else
                {
                    this.currentKey = this.currentKey.Replace(this.resolvedKey, key);
                }
                this.resolvedKey = key;
                this.IntelliSenceText.Text = this.IntelliSenceText.Text.Insert(currentCaretIndex, key);
                // The caret stops just before the inserted ']' so it stays inside the key's span
                // and the list remains usable.
                this.IntelliSenceText.CaretIndex = currentCaretIndex + key.Length - 1;
                // Cleared only after both text edits, so the text-changed handler ignored them
                // while the flag was still set.
                this.isKeyBoardNavigation = false;
                this.IntelliSenceText.Focus();
            }                    
        }                

        private void IntelliSenceTextSelectionChanged(object sender, RoutedEventArgs e)
        {
            //If we have selected text
            if (!string.IsNullOrEmpty(this.IntelliSenceText.SelectedText))
            {
                if (!this.isKeyBoardNavigation)
                {
                    // The key is read from one character before the selection through its end, so
                    // a format character right before the selection is included. For example,
                    // selecting "Temp" in "[%Temp]" reads "%Temp", which becomes "[%Temp" with
                    // resolvedKey "Temp". If the selection starts at 0, or that span reaches the
                    // text length, key stays empty.
                    int startIndexKeySearch = this.IntelliSenceText.SelectionStart - 1;
                    int lengthkeyToSearch = this.IntelliSenceText.SelectedText.Length + 1;
                    string key = string.Empty;
                    string[] formatStrings = { "%", "~", "#", "$", "!" };
                    if (startIndexKeySearch >= 0 && lengthkeyToSearch < this.IntelliSenceText.Text.Length)
                    {
                        key = this.IntelliSenceText.Text.Substring(startIndexKeySearch, lengthkeyToSearch);
                    }
                    foreach (string item in formatStrings)
                    {
                        // At most one '[' is added, because after the first insertion the key
                        // contains one.
                        if (key.Contains(item) && !key.Contains("["))
                        {
                            key = key.Insert(0, "[");
                        }
                    }
                    this.currentKey = key;
                    var formattedCollection = this.OnFormattedValueChanged(this.currentKey);
                    this.resolvedKey = this.ResolveKey(this.currentKey);
                    this.IntelliSenseList.AutoSuggestionList = formattedCollection;
                    // Same show, filter or clear rule as in the text-changed handler.
                    if (formattedCollection != null && this.CaretIsInScope(this.IntelliSenceText.CaretIndex))
                    {
                        if (string.IsNullOrEmpty(this.resolvedKey))
                        {
                            this.IntelliSenseList.ShowAutoSuggestionList();
                        }
                        else
                        {
                            this.IntelliSenseList.TextBoxTextChanged(this.resolvedKey);
                        }
                    }
                    else
                    {
                        this.IntelliSenseList.Items.Clear();
                    }
                }
            }            
        }
                      
        private void IntelliSenceTextKeyDown(object sender, KeyEventArgs e)
        {
            string key = e.Key.ToString();
            // Reset on every key press, so only a Return pressed while the popup is open lets the
            // following lost focus pass.
            this.isEnterInPopUp = false;           
            if (key.Equals("Return"))
            {
                Popup popup = Helper.FindFirstChild<Popup>(this);
                if (popup != null && popup.IsOpen)
                {
                    this.isEnterInPopUp = true;
                }
            }
            if (key.Equals("Down"))
            {
                this.isKeyBoardNavigation = true;
                // Down wraps from the last item to the first, and starts at the first when nothing
                // is selected. Each index change raises SelectionChanged at once while the flag is
                // set.
                if (this.IntelliSenseList.SelectedIndex >= 0 && this.IntelliSenseList.SelectedIndex < this.IntelliSenseList.Items.Count - 1)
                {
                    this.IntelliSenseList.SelectedIndex++;
                }
                else if (this.IntelliSenseList.SelectedIndex == -1 || this.IntelliSenseList.SelectedIndex == this.IntelliSenseList.Items.Count - 1)
                {
                    this.IntelliSenseList.SelectedIndex = 0;
                }
                this.IntelliSenseList.ScrollIntoView(this.IntelliSenseList.SelectedItem);
                // Cleared here too: an unchanged selection raises no SelectionChanged to clear it.
                this.isKeyBoardNavigation = false;
            }
            else if (key.Equals("Up"))
            {
                this.isKeyBoardNavigation = true;
                // Up wraps from the first item to the last, and starts at the last when nothing is
                // selected.
                if (this.IntelliSenseList.SelectedIndex > 0)
                {
                    this.IntelliSenseList.SelectedIndex--;
                }
                else if (this.IntelliSenseList.SelectedIndex == -1 || this.IntelliSenseList.SelectedIndex == 0)
                {
                    this.IntelliSenseList.SelectedIndex = this.IntelliSenseList.Items.Count - 1;
                }
                this.IntelliSenseList.ScrollIntoView(this.IntelliSenseList.SelectedItem);
                this.isKeyBoardNavigation = false;
            }
            else if (key.Equals("Left"))
            {
                // KeyDown runs before the caret moves, so scope is checked at the position one
                // step left. Leaving the key clears the list, and returning to it re-fills the
                // list from resolvedKey.
                if (!(this.CaretIsInScope(this.IntelliSenceText.CaretIndex - 1)))
                {
                    this.IntelliSenseList.Items.Clear();
                    return;
                }
                else if (this.IntelliSenseList.Items.Count == 0)
                {
                    this.IntelliSenseList.TextBoxTextChanged(this.resolvedKey);
                }
            }
            else if(key.Equals("Right"))
            {
                // Same as Left, checked at the position one step right.
                if (!(this.CaretIsInScope(this.IntelliSenceText.CaretIndex + 1)))
                {
                    this.IntelliSenseList.Items.Clear();
                    return;
                }
                else if (this.IntelliSenseList.Items.Count == 0)
                {
                    this.IntelliSenseList.TextBoxTextChanged(this.resolvedKey);
                }
            }
        }

        private void IntelliSenceTextMouseUp(object sender, MouseButtonEventArgs e)
        {
            // The click has already placed the caret, so its current position decides whether the
            // list is cleared or re-filled.
            if (!(this.CaretIsInScope(this.IntelliSenceText.CaretIndex)))
            {
                this.IntelliSenseList.Items.Clear();
                return;
            }
            else if (this.IntelliSenseList.Items.Count == 0)
            {
                this.IntelliSenseList.TextBoxTextChanged(this.resolvedKey);
            }
        }

        /// <summary>
        /// Strips every occurrence of each prefix, not only a leading one, in array order. The
        /// two-character forms go first so that "[%Temp" gives "Temp"; removing "[" first would
        /// leave "%Temp".
        /// </summary>
        private string ResolveKey(string key)
        {
            string[] formatStrings = { "[%", "[~", "[#", "[$", "[!", "[" };
            return formatStrings.Aggregate(key, (current, formattedKey) => current.Replace(formattedKey, ""));
        }

        /// <summary>
        /// The caret is in scope from one place after the key's start through its last character.
        /// For example, with "[%Te" at index 2 of "ab[%Te", positions 3 through 6 qualify. An empty
        /// currentKey gives the range 1 through 0, so it is never in scope.
        /// </summary>
        private bool CaretIsInScope(int caretIndex)
        {
            int nearestIndexOfKey = this.GetNearestIndexOfKey(caretIndex) + 1;
            if (caretIndex < nearestIndexOfKey || caretIndex > nearestIndexOfKey + this.currentKey.Length - 1)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds each literal occurrence of currentKey in the current text, with Regex.Escape
        /// making brackets and symbols match as themselves. It returns the start of one chosen by
        /// its distance from the caret, or 0 when the key is empty or has no occurrence.
        /// </summary>
        private int GetNearestIndexOfKey(int caretIndex)
        {
            if(string.IsNullOrEmpty(this.currentKey))
            {
                return 0;
            }
            int nearestOffsetDelta = Int32.MaxValue;
            int nearestOffset = 0;
            string pattern = Regex.Escape(this.currentKey);
            Regex reg = new Regex(pattern);
            List<int> indexes = reg.Matches(this.IntelliSenceText.Text).Cast<Match>().Select(match => match.Index).ToList();
            foreach (int index in indexes)
            {
                int offsetDelta = caretIndex - index;
                if (offsetDelta < 0)
                {
                    offsetDelta = offsetDelta * -1;
                }
                if (offsetDelta < nearestOffsetDelta)
                {
                    nearestOffsetDelta = caretIndex - index;
                    nearestOffset = index;
                }
            }
            return nearestOffset;
        }
        
        /// <summary>
        /// Same search, made over the given text instead of the box's current Text.
        /// </summary>
        private int GetNearestIndexOfKey(int caretIndex, string text)
        {
            if (string.IsNullOrEmpty(this.currentKey))
            {
                return 0;
            }
            int nearestOffsetDelta = Int32.MaxValue;
            int nearestOffset = 0;
            string pattern = Regex.Escape(this.currentKey);
            Regex reg = new Regex(pattern);
            List<int> indexes = reg.Matches(text).Cast<Match>().Select(match => match.Index).ToList();
            foreach (int index in indexes)
            {
                int offsetDelta = caretIndex - index;
                if (offsetDelta < 0)
                {
                    offsetDelta = offsetDelta * -1;
                }
                if (offsetDelta < nearestOffsetDelta)
                {
                    nearestOffsetDelta = caretIndex - index;
                    nearestOffset = index;
                }
            }
            return nearestOffset;
        }

        private int GetOffsetFromKey(int caretIndex, int changeOffset)
        {            
            // Looks up the key in the text before the edit, because the key's position in the new
            // text may already have shifted. Subtracting gives the change's index within
            // currentKey, which is negative when the change lies before the key.
            int nearestOffset = this.GetNearestIndexOfKey(caretIndex, this.lastModifiedText);
            return changeOffset - nearestOffset;
        }

        private void IntelliSenceTextLostFocus(object sender, RoutedEventArgs e)
        {
            // For a new-row view model the lost-focus event is always marked handled, even when
            // Return was pressed in the popup.
            if (this.DataContext is NewRowViewModel)
            {
                e.Handled = true;
            }
            if (this.isEnterInPopUp)
            {
                return;
            }
            // While the suggestion popup is open, marking the event handled keeps the loss of
            // focus from reaching parent elements.
            Popup popup = Helper.FindFirstChild<Popup>(this);
            if (popup != null && popup.IsOpen)
            {
                e.Handled = true;
            }
        }
    }
}
