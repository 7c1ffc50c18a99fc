/*
 * A TextBox used as the editor for grid cells, new-row form fields and tab cell fields, which
 * validates every text change against the column rules of whatever view model is its DataContext
 * and reports failures in a tooltip below the box. OnTextChanged picks the validation path by
 * DataContext type, and each path ends in ValidateSimpleTypes or soft-validation checks. A failed
 * check opens the tooltip through SetToolTipConten, which sets IsErrorValue; that flag then blocks
 * Return in OnPreviewKeyDown and makes OnLostFocus roll a grid cell back to OldText. OldText is
 * the text to return to: captured on the first change, refreshed from the row for grid cells, and
 * restored by Escape.
 */
namespace Tordadex.MsiEditor.Wpf.Controls
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;

    using Tordadex.MsiEditor.SoftValidation;
    using Tordadex.MsiEditor.Wpf.Configuration;
    using Tordadex.MsiEditor.Wpf.ViewModels;

    /// <summary>
    /// MsiTextBox for cell (DataGrid cell, MSI Line, Popup edit field)
    /// </summary>
    public class MsiTextBox : TextBox
    {
        /// <summary>
        /// for change checking
        /// </summary>
        private bool isModify;

        /// <summary>
        /// MsiTextBox constructor
        /// </summary>
        public MsiTextBox()
        {
            // A null OldText lets the first OnTextChanged capture the initial text as the value to
            // return to.
            this.OldText = null;

            // One tooltip is created per box and reused for every message; it opens below the box,
            // and its PlacementTarget is how OnTextChanged checks whether this box has focus.
            this.ToolTipText = new ToolTip
            {
                PlacementTarget = this,
                Placement = PlacementMode.Bottom
            };

            // align textBox content to center, 
            // to have a chance to scroll to end of textBox contents before animation happened to focus often doesn't work 
            this.VerticalAlignment = VerticalAlignment.Stretch;
            this.VerticalContentAlignment = VerticalAlignment.Center;
        }

        /// <summary>
        /// Gets or sets old Text before modify
        /// </summary>
        public string OldText { get; set; }

        /// <summary>
        /// Gets or sets IsErrorValue
        /// </summary>
        public bool IsErrorValue { get; set; }

        /// <summary>
        /// Gets or sets tooltip that shows relative to TextBox
        /// </summary>
        private ToolTip ToolTipText { get; set; }

        /// <summary>
        /// Gets or sets ColumnMsi
        /// </summary>
        private MsiColumn ColumnMsi { get; set; }

    /// <summary>
        /// Gets or sets ColumnName
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>
        /// Occurs when text changed
        /// </summary>
        /// <param name="e">event params</param>
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            // isModify is set on the first text change and not reset here, so the selection rules
            // below apply only to the first change of the box's life.
            if (!this.isModify)
            {
                this.isModify = true;
                // Text of two or more characters is selected whole; a single character is selected
                // too unless OldText is the empty string, and a null OldText still selects;
                // otherwise the caret goes to the end. Example: first text "7" with OldText ""
                // puts the caret after the 7.
                if (this.Text != null && this.Text.Length > 1)
                {
                    this.SelectAll();
                }
                else if (this.Text != null && this.Text.Length == 1 && this.OldText != string.Empty)
                {
                    this.SelectAll();
                }
                else if (this.Text != null)
                {
                    this.Select(this.Text.Length, 0);
                }

                // In a new-row form a single character always leaves the caret after it,
                // overriding the select-all above, so typing continues after it instead of
                // replacing it.
                if (this.DataContext is NewRowViewModel && this.Text != null && this.Text.Length == 1)
                {
                    this.Select(this.Text.Length, 0);
                }
            }

            // OldText is only filled while null, so it keeps the first text seen rather than
            // following each keystroke.
            if (this.OldText == null)
            {
                this.OldText = this.Text;
            }

            // Every change clears the error flag and closes the tooltip first; the validation
            // below sets them again if the new text still fails.
            this.DisposeToolTipContent();

            var errorText = string.Empty;
            // The path is chosen by DataContext type: a grid row, a new-row form field or a tab
            // cell; any other context is not validated and errorText stays empty.
            if (this.DataContext is MsiRowView)
            {
                this.GridValidation(out errorText);
            }
            else if (this.DataContext is NewRowViewModel)
            {
                this.NewFormValidation(out errorText);
            }
            else if (this.DataContext is CellViewModelForTabs)
            {
                var cellViewModel = this.DataContext as CellViewModelForTabs;
                this.ValidateTextBoxValue(this.Text, cellViewModel.IsRequired, cellViewModel.IsKeyColumn, cellViewModel.Type, cellViewModel.Size, out errorText);
            }

            // set showing tooltip 
            if (!string.IsNullOrEmpty(errorText))
            {
                // An error on empty text is shown only in the new-row form; in a grid or tab cell
                // an emptied field with an error just leaves the tooltip closed and IsErrorValue
                // false.
                if (!string.IsNullOrEmpty(this.Text) || this.DataContext is NewRowViewModel)
                {
                    this.SetToolTipConten(errorText);
                }
            }
            else
            {
                if (string.IsNullOrEmpty(this.Text))
                {
                    var msiRowView = this.DataContext as MsiRowView;
                    if (msiRowView != null)
                    {
                        // ColumnMsi is looked up by ColumnName here, replacing any column
                        // GridValidation found.
                        this.ColumnMsi = msiRowView.Row.Table.Columns[this.ColumnName];
                        // The required warning for a grid row appears only while this box has
                        // focus and the column is required.
                        if (this.ToolTipText.PlacementTarget.IsFocused && this.ColumnMsi.ColumnInfo.IsRequired)
                        {
                            this.SetToolTipConten(TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueIsRequired"));

                            // Set need detail message
                            msiRowView.Row.ErrorAvaliable = this.IsErrorValue;
                        }
                    }

                    // For form and tab cell contexts the warning depends on the view model's
                    // Value, not Text: it appears when that Value is non-null and prints as an
                    // empty string.
                    var newRowViewModel = this.DataContext as NewRowViewModel;
                    if (newRowViewModel != null && newRowViewModel.IsRequired && newRowViewModel.Value != null && string.IsNullOrEmpty(newRowViewModel.Value.ToString()))
                    {
                        this.SetToolTipConten(TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueIsRequired"));
                    }

                    var cellVM = this.DataContext as CellViewModelForTabs;
                    if (cellVM != null && cellVM.IsRequired && cellVM.Value != null && string.IsNullOrEmpty(cellVM.Value.ToString()))
                    {
                        this.SetToolTipConten(TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueIsRequired"));
                    }
                }
            }

            base.OnTextChanged(e);
        }

        /// <summary>
        /// Occurs when text box get focus
        /// </summary>
        /// <param name="routedEventArgs">event params</param>
        protected override void OnGotFocus(RoutedEventArgs routedEventArgs)
        {
            // Only grid rows refresh OldText from the row here; other contexts keep what the first
            // text change stored.
            this.SetOldValueOnFocus();
        }

        /// <summary>
        /// Occurs when key down
        /// </summary>
        /// <param name="e">event args</param>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape puts back OldText; the Text change reruns OnTextChanged, so validation
                // and the tooltip follow the restored value.
                this.Text = this.OldText;
            }

            base.OnKeyDown(e);
        }

        /// <summary>
        /// Occurs when preview key down
        /// </summary>
        /// <param name="e">event args</param>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // if value in textBox is uncorrect we lock field
            if (e.Key == Key.Return && this.IsErrorValue)
            {
                // With an error pending, Return is marked handled in the preview phase, so the
                // bubbling KeyDown handlers of this box and its containers do not get it and
                // Return cannot commit the value; other keys are not handled.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Validate new row view model value
        /// </summary>
        /// <param name="value">value</param>
        /// <param name="dataContext">data context</param>
        /// <param name="errorText">error text</param>
        public void ValidateTextBoxValueForNewRowViewModel(string value, NewRowViewModel dataContext, out string errorText)
        {
            var isRequired = dataContext.IsRequired;
            var isKeyColumn = dataContext.IsKeyColumn;
            var type = dataContext.Type;
            var columnType = dataContext.SoftValidationColumnType;

            // An empty value falls back to the view model's Value, and the as cast gives null for
            // a Value that is not a string, which the required check then treats as missing.
            var valueString = (string.IsNullOrEmpty(value) ? dataContext.Value : value) as string;

            if (isRequired)
            {
                // The literal text "<null>" counts as no value for required fields.
                if (string.IsNullOrEmpty(valueString) || valueString == "<null>")
                {
                    errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueIsRequired");
                    return;
                }
            }

            // A new SoftValidationConfig is built from the configured XML path on each call.
            var softValidationConfig = new SoftValidationConfig(GeneralConfig.SoftValidationConfigXmlPath);

            // Identifier and DefaultDir columns are checked only by the soft-validation rules,
            // which set errorText themselves; every other column type goes to ValidateSimpleTypes
            // with the view model's key flag, type and size.
            switch (columnType)
            {
                case ValidationColumnType.Identifier:
                    softValidationConfig.ValidateIdentifier(valueString, out errorText);
                    break;

                case ValidationColumnType.DefaultDir:
                    softValidationConfig.ValidateDefaultDirValue(valueString, out errorText);
                    break;                    

                default:
                    this.ValidateSimpleTypes(valueString, isKeyColumn, type, dataContext.Size, out errorText);
                    break;
            }
        }

        /// <summary>
        /// Textbox value validating
        /// </summary>
        /// <param name="value">test value for validation</param>
        /// <param name="isRequired">for required fields correcting validation</param>
        /// <param name="isKeyColumn">for key columns correcting validation</param>
        /// <param name="type">type of value</param>
        /// <param name="size">size</param>
        /// <param name="errorText">error text if validation fails</param>
        public void ValidateTextBoxValue(string value, bool isRequired, bool isKeyColumn, Type type, int size, out string errorText)
        {
            // A required field that is empty or "<null>" fails at once; otherwise the result comes
            // from ValidateSimpleTypes, which has no required rule of its own.
            if (isRequired)
            {
                if (string.IsNullOrEmpty(value) || value == "<null>")
                {
                    errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueIsRequired");
                    return;
                }
            }

            this.ValidateSimpleTypes(value, isKeyColumn, type, size, out errorText);
        }

        /// <summary>
        /// Validate simples msi types (non-custom msi type)
        /// </summary>
        /// <param name="value">output value validation</param>
        /// <param name="isKeyColumn">is key column</param>
        /// <param name="type">output value type</param>
        /// <param name="size">size</param>
        /// <param name="errorText">validation error text</param>
        public void ValidateSimpleTypes(string value, bool isKeyColumn, Type type, int size, out string errorText)
        {
            // errorText starts empty, so a branch that returns early or a type that matches no
            // block reports success; at most one block below matches, since each compares type
            // with a different single type.
            errorText = string.Empty;

            // for short values
            if (type == typeof(short))
            {
                // Empty numeric input passes here; a required empty field has already failed in
                // both callers.
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                // Text that CheckIntForChars flags gets the not-a-number message and skips the
                // range checks.
                if (ValidationHelper.CheckIntForChars(value))
                {
                    errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueNotNum");
                    return;
                }

                // Two messages separate the range cases: a value the helper accepts for int but
                // not short gets the greater-than-short message, and one it rejects for both gets
                // the is-not-short message.
                var valueIsInt = ValidationHelper.CheckNumForType(value, typeof(int));
                var valueIsShort = ValidationHelper.CheckNumForType(value, typeof(short));
                if (valueIsInt && !valueIsShort)
                {
                    errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueGreaterShort");
                }
                else if (!valueIsShort)
                {
                    errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueIsNotShort");
                }
            }

            // for int values
            if (type == typeof(int))
            {
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                if (ValidationHelper.CheckIntForChars(value))
                {
                    errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueNotNum");
                    return;
                }

                // The same scheme one size up: accepted for long but not int, or rejected for
                // both.
                var valueIsLong = ValidationHelper.CheckNumForType(value, typeof(long));
                var valueIsInt = ValidationHelper.CheckNumForType(value, typeof(int));
                if (valueIsLong && !valueIsInt)
                {
                    errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueGreaterInt");
                }
                else if (!valueIsInt)
                {
                    errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueIsNotInt");
                }
            }

            // for long values
            if (type == typeof(long))
            {
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                if (ValidationHelper.CheckIntForChars(value))
                {
                    errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueNotNum");
                    return;
                }

                var valueIsLong = ValidationHelper.CheckNumForType(value, typeof(long));
                if (!valueIsLong)
                {
                    errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueNotLong");
                }
            }

            // for string values
            if (type == typeof(string))
            {
                // Strings are checked only in key columns, for a clash with the key of another
                // row.
                var view = this.DataContext as MsiRowView;
                if (isKeyColumn)
                {
                    if (this.DataContext is MsiRowView)
                    {
                        var msiRow = view.Row;
                        var table = view.Row.Table;

                        // oldKeys holds the row's current keys; keys then gets the typed value at
                        // this column's position among the key columns.
                        object[] keys = msiRow.Keys;
                        var oldKeys = new object[keys.Length];
                        for (var i = 0; i < keys.Length; i++)
                        {
                            oldKeys[i] = keys[i];
                        }

                        keys[table.KeyColumns.IndexOf(table.Columns[this.ColumnName])] = value;

                        // For "<null>" the copy receives the same value, so no position differs
                        // and no duplicate lookup is made.
                        if (value == "<null>")
                        {
                            oldKeys[table.KeyColumns.IndexOf(table.Columns[this.ColumnName])] = value;
                        }

                        // Only a key position that actually changed triggers a lookup, so an
                        // unchanged key makes none. Example: keys ("A","B") with the second
                        // changed to "C" looks up ("A","C") and reports ErrorValueSameName if such
                        // a row exists.
                        for (int i = 0; i < keys.Length; i++)
                        {
                            if (oldKeys[i].ToString() != keys[i].ToString())
                            {
                                var changedRow = table.Rows.GetByKeys(MsiRow.GetDictionaryKey(keys));
                                if (changedRow != null)
                                {
                                    errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueSameName");
                                }
                            }
                        }
                    }
                    else if (this.DataContext is NewRowViewModel)
                    {
                        var newRowVM = this.DataContext as NewRowViewModel;
                        // The form's key is its key-column values joined with dots, e.g. "Dir" and
                        // "Comp" give "Dir.Comp", and it is looked up among the table's existing
                        // rows.
                        string key = string.Join(".", newRowVM.NewRowViewModels.Where(x => x.IsKeyColumn).Select(x => x.Value));

                        if (newRowVM.Table.Rows.DictionaryOfRows.ContainsKey(key))
                        {
                            errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueSameName");
                        }
                    }
                }
            }

            // for MsiBinay value
            if (type == typeof(MsiBinary))
            {
                // For binary columns only the literal "<null>" is rejected; the second condition
                // holds whenever the first does.
                if (value == "<null>" && !string.IsNullOrEmpty(value))
                {
                    errorText = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueIsNull");
                }
            }
        }

        /// <summary>
        /// validation in msiFile and MsiGridSetup
        /// </summary>
        /// <param name="errorText">validation error text</param>
        private void GridValidation(out string errorText)
        {
            errorText = string.Empty;

            var msiRowView = this.DataContext as MsiRowView;
            if (msiRowView != null)
            {
                // Inside a CellControl or directly in a Grid, the column is found by ColumnName.
                var cellControl = this.Parent as CellControl;
                if (cellControl != null)
                {
                    this.ColumnMsi = msiRowView.Row.Table.Columns[this.ColumnName];
                }

                if (this.Parent is Grid)
                {
                    this.ColumnMsi = msiRowView.Row.Table.Columns[this.ColumnName];
                }

                // Otherwise ColumnMsi, which persists between calls, is kept if already set; if
                // not, columns from index Keys.Length up are scanned and the first whose current
                // value equals OldText, or is DBNull when OldText is "<null>", is taken, and with
                // no match the last column scanned stays. Example: 2 keys and 5 columns checks
                // indexes 2, 3 and 4.
                if (this.ColumnMsi == null)
                {
                    for (int i = ((Array)msiRowView.Row.Keys).Length; i < msiRowView.Row.Table.Columns.Count; i++)
                    {
                        this.ColumnMsi = msiRowView.Row.Table.Columns[i];
                        var curValue = msiRowView[i].Value;

                        if (this.OldText.Equals(curValue.ToString()) || (this.OldText.Equals("<null>") && curValue == DBNull.Value))
                        {
                            break;
                        }
                    }
                }

                // With no column found, errorText stays empty and the text counts as valid.
                if (this.ColumnMsi != null)
                {
                    this.ValidateTextBoxValue(this.Text, this.ColumnMsi.ColumnInfo.IsRequired, this.ColumnMsi.IsKeyColumn, this.ColumnMsi.ColumnInfo.Type, this.ColumnMsi.ColumnInfo.Size, out errorText);
                }

                // The row's error flag is set when non-empty text fails validation, the case in
                // which OnTextChanged then records the error and shows its message.
                msiRowView.Row.ErrorAvaliable = !string.IsNullOrEmpty(errorText) && !string.IsNullOrEmpty(this.Text);
            }
        }

        /// <summary>
        /// validation in newRowForm
        /// </summary>
        /// <param name="errorText">validation error text</param>
        private void NewFormValidation(out string errorText)
        {
            errorText = string.Empty;

            var viewModel = this.DataContext as NewRowViewModel;
            if (viewModel == null)
            {
                return;
            }

            this.ValidateTextBoxValueForNewRowViewModel(this.Text, viewModel, out errorText);
            // The message is also stored on the view model's ErrorText, empty when the value
            // passes.
            viewModel.ErrorText = errorText;
        }

        /// <summary>
        /// Occurs when textBox lost focus
        /// </summary>
        /// <param name="e">event args</param>
        protected override void OnLostFocus(RoutedEventArgs e)
        {
            // Tab cells validate the view model's Value rather than Text; on failure Value goes
            // back to OldValue, the tooltip closes and the rest of this method is skipped.
            var cvmVal = this.DataContext as CellViewModelForTabs;
            if (cvmVal != null)
            {
                string errorText;
                this.ValidateTextBoxValue(Convert.ToString(cvmVal.Value), cvmVal.IsRequired, cvmVal.IsKeyColumn, cvmVal.Type, cvmVal.Size, out errorText);
                if (!string.IsNullOrEmpty(errorText))
                {
                    cvmVal.Value = cvmVal.OldValue;
                    this.DisposeToolTipContent();
                    base.OnLostFocus(e);
                    return;
                }
            }

            var msiRowView = this.DataContext as MsiRowView;
            // A grid box that still holds an error rolls back before focus leaves.
            if (msiRowView != null && this.IsErrorValue)
            {
                // OldText is refreshed from the row first, so the comparison below is against the
                // value the row currently stores.
                this.SetOldValueOnFocus();
                // When the text already equals the stored value and the row has OldKeyValue, the
                // text is taken from OldKeyValue at this column's IndexOf, or from OldText when
                // ColumnName is null.
                if (this.Text.Equals(this.OldText) && msiRowView.Row.OldKeyValue != null)
                {
                    if (this.ColumnName != null)
                    {
                        var keyColumnIndex = msiRowView.Row.Table.Columns[this.ColumnName].IndexOf;
                        this.Text = ((object[])msiRowView.Row.OldKeyValue)[keyColumnIndex].ToString();
                    }
                    else
                    {
                        this.Text = this.OldText;
                    }
                }
                else
                {
                    // Otherwise an emptied required column shows the required message before the
                    // text is reset to the stored value.
                    if (this.ColumnMsi.ColumnInfo.IsRequired && string.IsNullOrEmpty(this.Text))
                    {
                        this.SetToolTipConten(TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueIsRequired"));
                    }

                    this.Text = this.OldText;
                }

                // Each Text assignment above reruns OnTextChanged; the row is then marked with
                // ErrorAvaliable whatever branch ran.
                msiRowView.Row.ErrorAvaliable = true;
            }

            // DisposeToolTipContent does not clear Content, so once any message has been shown
            // this fades the tooltip on later focus losses too; only a box that never had a
            // message closes it directly.
            if (this.IsErrorValue || this.ToolTipText.Content != null)
            {
                this.AnimateToolTip();
            }
            else
            {
                this.DisposeToolTipContent();
            }

            // OldText is refreshed last, so the next edit of a grid cell starts from the value
            // stored after this focus loss.
            this.SetOldValueOnFocus();
            
            base.OnLostFocus(e);
        }

        /// <summary>
        /// Set ToolTip text
        /// </summary>
        /// <param name="text">text tor ToolTip</param>
        private void SetToolTipConten(string text)
        {
            // A new message drops the fade of an earlier one, which holds the opacity at 0.
            this.ToolTipText.BeginAnimation(OpacityProperty, null);
            this.ToolTipText.Content = text;
            this.ToolTipText.IsOpen = true;
            // IsErrorValue is what OnPreviewKeyDown and OnLostFocus test; the size check below may
            // clear it again.
            this.IsErrorValue = true;

            var row = this.DataContext as MsiRowView;
            var cell = this.Parent as CellControl;
            // The size rule applies only in a grid CellControl bound to a row, with the column
            // taken from the CellControl's ColumnName.
            if (cell != null && row != null)
            {
                var column = row.Row.Table.Columns[cell.ColumnName];
                // Text longer than a string column's Size keeps the tooltip open but does not mark
                // an error. Return then still commits, and lost focus does not roll back. The Size
                // of an integer column counts bytes, not characters, so it is not compared.
                if (column != null && column.ColumnInfo.Type == typeof(string) && this.Text.Length > column.ColumnInfo.Size)
                {
                    this.IsErrorValue = false;
                } 
            }
        }

        /// <summary>
        /// Dispose ToolTip
        /// </summary>
        private void DisposeToolTipContent()
        {
            // Only the flag and the open state are reset; Content keeps the last message.
            this.IsErrorValue = false;
            this.ToolTipText.IsOpen = false;
        }

        /// <summary>
        /// Animate ToolTip (fading)
        /// </summary>
        private void AnimateToolTip()
        {
            // Opacity is animated from 100 to 0 over 1500 ms, and the storyboard then holds the
            // end value.
            var animation = new DoubleAnimation(100, 0, new Duration(new TimeSpan(0, 0, 0, 0, 1500)));
            var storyBoard = new Storyboard();
            storyBoard.Children.Add(animation);
            Storyboard.SetTargetProperty(animation, new PropertyPath(OpacityProperty));
            this.ToolTipText.BeginStoryboard(storyBoard);
        }

        /// <summary>
        /// Set Old Text on focus if its a field of type String
        /// For null value and empty string values
        /// </summary>
        private void SetOldValueOnFocus()
        {
            // Only grid rows have a stored value to read; other contexts keep OldText as it is.
            var article = this.DataContext as MsiRowView;
            if (article == null)
            {
                return;
            }

            var column = article.Row.Table.Columns[this.ColumnName];
            var value = article[column.IndexOf];
            // The cell value is turned into a string; DBNull.Value gives an empty string, so a
            // null cell and an empty one both leave OldText empty.
            this.OldText = value.Value.ToString();
        }
    }
}
