/*
 * Like MsiCellComboBox, shows one MSI cell picked by TableName, KeysValues and FieldName, re-reads
 * it on property changes and on matching MsiChanged events, and writes it back through
 * Helper.SetCellText when keyboard focus leaves. With ShowNullInsteadEmptyString on, an empty cell
 * shows the <null> placeholder, which is cleared on focus and turned back into an empty string on
 * save. AddRemoveRow is passed through to SetCellText. Pressing Return moves focus to an ancestor,
 * which ends the edit through the same focus-loss path.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Tordadex.MsiEditor.Wpf.Helpers;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    public class MsiCellEditBox : TextBox
    {
        #region Constructors
        /// <summary>
        /// Placeholder shown for empty values; any text equal to it is saved as an empty string.
        /// </summary>
        protected const string NullString = "<null>";
        public MsiCellEditBox()
        {
            IsValid = true;
            IsUndoEnabled = false;
            // The Return-key handler is attached only when ResourceDictionaryGen with a
            // TextBoxPadding entry is found, so without it Return does not move focus.
            var resourcesDictionary = TryFindResource("ResourceDictionaryGen") as ResourceDictionary;
            if (resourcesDictionary != null && resourcesDictionary.Contains("TextBoxPadding"))
            {
                Style = resourcesDictionary["TextBoxPadding"] as Style;
                KeyDown += UserControlKeyDown;
            }
        }
        #endregion Constructors

        #region Private Methods

        private void UserControlKeyDown(object sender, KeyEventArgs e)
        {
            // Return walks up from the logical Parent through visual parents to the first
            // focusable element and focuses it; losing focus then runs the save in
            // OnIsKeyboardFocusedChanged. Other keys pass through untouched.
            if (e.Key != Key.Return)
            {
                return;
            }
            var textBox = sender as MsiCellEditBox;
            if (textBox != null)
            {
                DependencyObject parent = Parent;
                while (parent != null)
                {
                    var element = parent as UIElement;
                    if (element != null && element.Focusable)
                    {
                        element.Focus();
                        break;
                    }
                    parent = VisualTreeHelper.GetParent(parent);
                }
            }
        }
        #endregion Private Methods

        #region Public Properties 

        public bool ShowNullInsteadEmptyString
        {
            get
            {
                return (bool)GetValue(ShowNullInsteadEmptyStringProperty);
            }
            set
            {
                SetValue(ShowNullInsteadEmptyStringProperty, value);
            }
        }
        public bool IsValid { get; set; }

        public string FieldName
        {
            get
            {
                return (string)GetValue(FieldProperty);
            }

            set
            {
                SetValue(FieldProperty, value);
            }
        }

        public string TableName
        {
            get
            {
                return (string)GetValue(TableNameProperty);
            }

            set
            {
                SetValue(TableNameProperty, value);
            }
        }

        public string KeysValues
        {
            get
            {
                return (string)GetValue(KeysProperty);
            }

            set
            {
                SetValue(KeysProperty, value);
            }
        }

        public MsiViewModel MsiViewModel
        {
            get
            {
                return (MsiViewModel)GetValue(MsiProperty);
            }

            set
            {
                SetValue(MsiProperty, value);
            }
        }

        public bool AddRemoveRow
        {
            get
            {
                return (bool)GetValue(AddRemoveRowProperty);
            }

            set
            {
                SetValue(AddRemoveRowProperty, value);
            }
        }
        #endregion Public Properties 
        public static readonly DependencyProperty FieldProperty =
            DependencyProperty.Register("FieldName", typeof(string), typeof(MsiCellEditBox),
                new PropertyMetadata(PropertyChangedCallback));
        public static readonly DependencyProperty TableNameProperty =
            DependencyProperty.Register("TableName", typeof(string), typeof(MsiCellEditBox),
                new PropertyMetadata(PropertyChangedCallback));
        public static readonly DependencyProperty KeysProperty =
            DependencyProperty.Register("KeysValues", typeof(string), typeof(MsiCellEditBox),
                new PropertyMetadata(PropertyChangedCallback));
        public static readonly DependencyProperty MsiProperty =
            DependencyProperty.Register("MsiViewModel", typeof(MsiViewModel), typeof(MsiCellEditBox),
                new PropertyMetadata(null, PropertyChangedCallback));
        /// <summary>
        /// AddRemoveRow and ShowNullInsteadEmptyString have no change callback, so changing them
        /// does not refresh the text; the new value takes effect at the next refresh or focus
        /// change.
        /// </summary>
        public static readonly DependencyProperty AddRemoveRowProperty =
            DependencyProperty.Register("AddRemoveRow", typeof(bool), typeof(MsiCellEditBox));
         public static readonly DependencyProperty ShowNullInsteadEmptyStringProperty =
           DependencyProperty.Register("ShowNullInsteadEmptyString", typeof(bool), typeof(MsiCellEditBox), new UIPropertyMetadata(false));
       
        /// <summary>
        /// With ShowNullInsteadEmptyString on, a deleted row or a null or empty cell shows
        /// &lt;null&gt;; with it off, both show an empty string. Any other value shows as read.
        /// </summary>
        protected void RefreshText(MsiChangeType changeType)
        {
            if (changeType == MsiChangeType.RowDeleted)
            {
                Text = ShowNullInsteadEmptyString ? NullString : string.Empty;
                return;
            }
            var value = Helper.GetCellText(MsiViewModel, TableName, KeysValues, FieldName);
            Text = string.IsNullOrEmpty(value) && ShowNullInsteadEmptyString? NullString : value;
        }

        protected override void OnIsKeyboardFocusedChanged(DependencyPropertyChangedEventArgs e)
        {
            // On gaining focus the placeholder is cleared, so the user starts from an empty box.
            // On losing focus, an editable valid box saves, sending the placeholder as empty; an
            // empty box then shows the placeholder again, and an invalid one is reloaded from the
            // model. Example: an empty cell shows <null>, focus empties it, and leaving without
            // typing saves an empty string and shows <null> again.
            if ((bool)e.NewValue)
            {
                if (ShowNullInsteadEmptyString && Text.Equals(NullString))
                {
                    Text = string.Empty;
                }
                base.OnIsKeyboardFocusedChanged(e);
            }
            else
            {
                if (!IsReadOnly)
                {
                    if (IsValid)
                    {
                        Helper.SetCellText(MsiViewModel, TableName, KeysValues, FieldName, (ShowNullInsteadEmptyString && Text.Equals(NullString)) ? string.Empty : Text, 
                            AddRemoveRow);
                    }
                }
                if (ShowNullInsteadEmptyString && string.IsNullOrEmpty(Text)){
                    Text = NullString;
                }
                if (!IsValid)
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(() => RefreshText(MsiChangeType.RowChanged));
                }
                base.OnIsKeyboardFocusedChanged(e);
            }
        }

        /// <summary>
        /// Handles all four cell properties. For TableName the handler is removed from the current
        /// model, and for MsiViewModel from the old value, before subscribing again; any change
        /// re-reads the text.
        /// </summary>
        private static void PropertyChangedCallback(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var editBox = dependencyObject as MsiCellEditBox;
            if (editBox == null)
            {
                return;
            }
            // Each change to the table or view model first removes the handler from the model it
            // was added to, so at most one MsiChanged handler is attached.
            if (dependencyPropertyChangedEventArgs.Property.Name == "TableName"
                || dependencyPropertyChangedEventArgs.Property.Name == "MsiViewModel")
            {
                var oldModel = dependencyPropertyChangedEventArgs.Property.Name == "MsiViewModel" ? dependencyPropertyChangedEventArgs.OldValue as MsiViewModel : editBox.MsiViewModel;
                if (oldModel != null && oldModel.Msi != null)
                {
                    oldModel.Msi.MsiChanged -= editBox.OnMsiChanged;
                }
                editBox.SubscribeToTableChange();
            }
            DispatcherHelper.CheckBeginInvokeOnUI(() => editBox.RefreshText(MsiChangeType.RowChanged));
        }

        /// <summary>
        /// Needs a non-empty TableName and a view model with an Msi; otherwise nothing is
        /// subscribed and only property changes refresh the text.
        /// </summary>
        private void SubscribeToTableChange()
        {
            if (!string.IsNullOrEmpty(TableName))
            {
                if (MsiViewModel != null && MsiViewModel.Msi != null)
                {
                    MsiViewModel.Msi.MsiChanged += OnMsiChanged;
                }
            }
        }

        /// <summary>
        /// Transforms refresh every box regardless of table. Other events need a table and a row,
        /// and refresh only the box whose TableName and KeysValues match, compared in the
        /// dispatched action so the dependency properties are read on the UI thread.
        /// </summary>
        private void OnMsiChanged(MsiTable table, MsiRow row, MsiColumn column, MsiChangeType changeType)
        {
            if (changeType == MsiChangeType.TransformApplied)
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() => this.RefreshText(changeType));
                return;
            }

            if (table == null || row == null)
            {
                return;
            }

            var key = row.GetDictionaryKey();

            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                if (table.TableName == TableName && KeysValues == key)
                {
                    RefreshText(changeType);
                }
            });
        }
    }
}
