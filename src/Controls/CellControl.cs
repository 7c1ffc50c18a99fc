/*
 * Base WPF control for editing one table cell. It holds the cell's value and column metadata as
 * dependency properties and re-checks the value whenever it changes. A change to Value goes
 * through ValuePropertyChanged to OnValuePropertyChanged, which calls ValidateCellValue, refreshes
 * HexValue, upper-cases GUID text, runs soft validation, pushes error and state flags onto the
 * owning row, and finally calls the SetStyle hook. The DataContext decides which path applies: an
 * MsiRowView for an existing row, or a NewRowViewModel for a row being added. On Loaded the
 * control focuses itself, builds a two-way Binding on Value, and binds CommandParameter to the
 * table name, selected row index and column name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

using Tordadex.MsiEditor.Lookup;
using Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure;
using Tordadex.MsiEditor.Lookup.LookupMaps;
using Tordadex.MsiEditor.Lookup.LookupMaps.Interfaces;
using Tordadex.MsiEditor.SoftValidation;
using Tordadex.MsiEditor.Wpf.Converters;
using Tordadex.MsiEditor.Wpf.ViewModels;
using Tordadex.MsiEditor.Wpf.Views;
using TranslationByMarkupExtension;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// Subclasses supply the visible editor by overriding SetStyle, SetFocus, SetBindingMode,
    /// OnModePropertyChanged and OnValuePropertyChanged; the base SetStyle and
    /// OnModePropertyChanged do nothing.
    /// </summary>
    public class CellControl : UserControl
    {
        #region Constructors

        public CellControl()
        {
            // Setup runs on Loaded, when the control is in the visual tree and the FindAncestor
            // bindings in SetCommandBinding can resolve. WPF may raise Loaded more than once, and
            // each time both bindings are rebuilt.
            Loaded += OnLoaded;
        }

        #endregion Constructors

        #region Dependency properties

        public static readonly DependencyProperty ColumnNameProperty = DependencyProperty.Register(
            "ColumnName", typeof(string), typeof(CellControl), new UIPropertyMetadata(null));

        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register(
            "CommandParameter",
            typeof(object),
            typeof(CellControl),
            new UIPropertyMetadata(null));

        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
            "Command",
            typeof(ICommand),
            typeof(CellControl),
            new UIPropertyMetadata(null));

        /// <summary>
        /// The change callback mirrors ErrorText into the row's data-validation flag through
        /// OnErrorTextPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty ErrorTextProperty = DependencyProperty.Register(
            "ErrorText",
            typeof(string),
            typeof(CellControl),
            new FrameworkPropertyMetadata(null, ErrorTextPropertyChanged));

        public static readonly DependencyProperty IsKeyColumnProperty = DependencyProperty.Register(
            "IsKeyColumn",
            typeof(bool),
            typeof(CellControl),
            new UIPropertyMetadata(false));

        public static readonly DependencyProperty IsRequiredProperty = DependencyProperty.Register(
            "IsRequired",
            typeof(bool),
            typeof(CellControl),
            new UIPropertyMetadata(false));

        /// <summary>
        /// Defaults to CellMode.Display. Each change calls the OnModePropertyChanged hook, and
        /// SetBindingMode reads it to choose the update trigger.
        /// </summary>
        public static readonly DependencyProperty ModeProperty =
            DependencyProperty.Register("CellMode", typeof(CellMode),
            typeof(CellControl),
            new FrameworkPropertyMetadata(CellMode.Display, ModePropertyChanged));

        /// <summary>
        /// Maximum text length for string columns. A value of 0 turns off the length check in
        /// ValidateCellValue.
        /// </summary>
        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
            "Size",
            typeof(int),
            typeof(CellControl),
            new UIPropertyMetadata(0));

        public static readonly DependencyProperty TypeProperty = DependencyProperty.Register(
            "Type",
            typeof(Type),
            typeof(CellControl),
            new UIPropertyMetadata(null));

        /// <summary>
        /// Every change goes through ValuePropertyChanged, including changes from bindings and
        /// UnsafeUpdate. A null new value is ignored there.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value",
            typeof(object),
            typeof(CellControl),
            new FrameworkPropertyMetadata(null, ValuePropertyChanged));

        public static readonly DependencyProperty IsMultiStringProperty = DependencyProperty.Register(
            "IsMultiString",
            typeof(bool),
            typeof(CellControl),
            new UIPropertyMetadata(false));

        /// <summary>
        /// Drives GUID upper-casing in OnValuePropertyChanged.
        /// </summary>
        public static readonly DependencyProperty IsGuidProperty = DependencyProperty.Register(
            "IsGuidProperty",
            typeof(bool),
            typeof(CellControl),
            new UIPropertyMetadata(false));

        public static readonly DependencyProperty MaskedAttributesProperty = DependencyProperty.Register(
            "MaskedAttributes",
            typeof(ObservableCollection<MaskedAttributeCollectionItem>),
            typeof(CellControl),
            new UIPropertyMetadata(null));

        #endregion Dependency properties

        #region Properties

        /// <summary>
        /// Built by SetBindingMode on each Loaded. Nothing in this class attaches it to a target,
        /// so a subclass applies it to its own editor.
        /// </summary>
        public Binding Binding { get; set; }

        public string ColumnName
        {
            get { return (string)GetValue(ColumnNameProperty); }
            set { SetValue(ColumnNameProperty, value); }
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public string ErrorText
        {
            get { return (string)GetValue(ErrorTextProperty); }
            set { SetValue(ErrorTextProperty, value); }
        }

        public bool IsKeyColumn
        {
            get { return (bool)GetValue(IsKeyColumnProperty); }
            set { SetValue(IsKeyColumnProperty, value); }
        }

        public bool IsMultiString
        {
            get { return (bool)GetValue(IsMultiStringProperty); }
            set { SetValue(IsMultiStringProperty, value); }
        }

        /// <summary>
        /// Computed from IsMultiString, with no change notification of its own.
        /// </summary>
        public bool IsSingleString
        {
            get { return !IsMultiString; }
        }

        public bool IsGuid
        {
            get
            {
                return (bool)GetValue(IsGuidProperty);
            }
            set
            {
                SetValue(IsGuidProperty, value);
            }
        }

        /// <summary>
        /// True only while UnsafeUpdate is setting Value.
        /// </summary>
        public bool IsUnsafeMode { get => isUnsafeMode; }

        /// <summary>
        /// For short, int and long columns, OnValuePropertyChanged stores the hex text with a "0x"
        /// prefix here. OnHexValueChanged instead stores the edited text with any valid prefix
        /// removed, until the next value change rewrites it.
        /// </summary>
        public string HexValue { get; set; }

        public bool IsRequired
        {
            get { return (bool)GetValue(IsRequiredProperty); }
            set { SetValue(IsRequiredProperty, value); }
        }

        public CellMode Mode
        {
            get { return (CellMode)GetValue(ModeProperty); }
            set { SetValue(ModeProperty, value); }
        }

        public int Size
        {
            get { return (int)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }

        public Type Type
        {
            get { return (Type)GetValue(TypeProperty); }
            set { SetValue(TypeProperty, value); }
        }

        public object Value
        {
            get
            {
                return GetValue(ValueProperty);
            }
            set
            {
                // Only assignments through this wrapper record PreviousValue; bindings and
                // UnsafeUpdate call SetValue directly and leave it unchanged. Both the old and the
                // new value must be strings, so a change to or from a non-string value records
                // nothing.
                var oldValue = Value as string;
                var newValue = value as string;

                if (oldValue != null && newValue != null)
                {
                    if (oldValue != newValue)
                    {
                        PreviousValue = oldValue;
                    }
                }

                SetValue(ValueProperty, value);
            }
        }

        /// <summary>
        /// The last distinct string value replaced through the Value setter; null until the first
        /// such change.
        /// </summary>
        public string PreviousValue { get; set; }

        /// <summary>
        /// Set by the host. If Table or its Msi is null, soft validation, row-state updates and
        /// lookups are skipped; if CellRow is null, the changed-cell tracking is skipped.
        /// </summary>
        public MsiTable Table { get; set; }
        public MsiRow CellRow { get; set; }
        public SpecialLookupType SpecialLookupType { get; set; }

        public ObservableCollection<MaskedAttributeCollectionItem> MaskedAttributes
        {
            get { return (ObservableCollection<MaskedAttributeCollectionItem>)GetValue(MaskedAttributesProperty); }
            set { SetValue(MaskedAttributesProperty, value); }
        }

        #endregion Properties

        #region Protected virtual methods

        protected virtual void OnModePropertyChanged()
        {
        }

        protected virtual void OnValuePropertyChanged()
        {
            // ErrorText is cleared first so that a value which now passes shows no stale message;
            // later steps may set it again.
            ErrorText = null;
            // Value is not null here when called from ValuePropertyChanged, which only forwards
            // non-null values.
            var valueString = Value.ToString();

            if (!string.IsNullOrEmpty(valueString) && valueString.Contains(Environment.NewLine))
            {
                // Once set, IsMultiString is not reset here when the line breaks are removed
                // again.
                IsMultiString = true;
            }

            string errorText;
            // ValidateCellValue can set ErrorText itself for duplicate keys, so a true result does
            // not mean ErrorText is still null.
            bool validateResult = ValidateCellValue(out errorText);
            if (!validateResult)
            {
                ErrorText = errorText;
            }

            #region Hex value for specific types

            // A failed parse leaves 0, so non-numeric text gives "0x0". Negative values use two's
            // complement at the type's width: -1 gives "0xFFFF" in a short column and "0xFFFFFFFF"
            // in an int column, while 255 gives "0xFF".
            if (Type == typeof(short))
            {
                short numberString;
                short.TryParse(valueString, out numberString);
                HexValue = "0x" + numberString.ToString("X");
            }
            else if (Type == typeof(int))
            {
                int numberString;
                int.TryParse(valueString, out numberString);
                HexValue = "0x" + numberString.ToString("X");
            }
            else if (Type == typeof(long))
            {
                long numberString;
                long.TryParse(valueString, out numberString);
                HexValue = "0x" + numberString.ToString("X");
            }

            #endregion Hex value for specific types

            #region ToUpper for Guids

            Guid newGuid;

            // Assigning the upper-cased text re-enters this handler through the setter. The nested
            // pass finds no lower case and stops, and this outer pass then carries on with the
            // original lower-case valueString.
            if (IsGuid && Guid.TryParse(valueString, out newGuid))
            {
                bool hasLowerCases = valueString.Any(char.IsLower);
                if (hasLowerCases)
                {
                    Value = Value.ToString().ToUpper();
                }
            }

            var newRowVm = this.DataContext as NewRowViewModel;
            // For a new row whose lookup type is Guid, text that does not parse gets the
            // not-a-GUID message, replacing any earlier message. The text is upper-cased whether
            // it parses or not.
            if (newRowVm != null && newRowVm.LookupType == MsiXmlColumnType.Guid)
            {
                Guid newGuidValue;
                if (!Guid.TryParse(valueString, out newGuidValue))
                {
                    ErrorText = ResxTranslationProvider.TranslateFromResource("ErrorValueIsNotGuid");
                }

                var hasLowerCases = valueString.Any(char.IsLower);
                if (hasLowerCases)
                {
                    Value = Value.ToString().ToUpper();
                }
            }

            #endregion ToUpper for Guids

            #region [Masked value] - SoftValidation

            // The value "<null>" is skipped. A failure with details marks the row and stores the
            // details on the cell view. A pass, or a failure without details, clears the flag, but
            // only for rows not in the New state, so a New row keeps a flag set earlier.
            if (Table != null && Table.Msi != null && Table.Msi.SoftValidationConfig != null
                && !string.IsNullOrEmpty(ColumnName) && valueString != "<null>")
            {
                string details;
                bool result = Table.Msi.SoftValidationConfig.Validate(
                    Table,
                    Table.Columns[ColumnName],
                    valueString,
                    Table.Columns[ColumnName].SoftValidationColumnType,
                    out details,
                    Table.Msi);

                if (!result && !string.IsNullOrEmpty(details))
                {
                    var rowView = this.DataContext as MsiRowView;
                    if (rowView != null)
                    {
                        rowView.Row.SetSoftValidationError(ColumnName, true);
                        rowView[ColumnName].SoftValidationResult = details;
                    }
                }
                else
                {
                    var error = this.DataContext as MsiRowView;
                    if (error != null && error.Row.RowState != MsiRowState.New)
                    {
                        error.Row.SetSoftValidationError(ColumnName, false);
                        error[ColumnName].SoftValidationResult = details;
                    }
                }
            }
            #endregion

            // When the edited text differs from the text stored in CellRow for this column, the
            // cell is marked changed and its ICE error and warning flags are dropped. Rows in the
            // Error state are left untouched.
            if (Table != null && Table.Msi != null && !string.IsNullOrEmpty(ColumnName) && CellRow != null)
            {
                var rowView = this.DataContext as MsiRowView;
                if (rowView != null && rowView.RowState != MsiRowState.Error)
                {
                    string initValue = CellRow[ColumnName].ToString();
                    if (!initValue.Equals(valueString))
                    {
                        CellRow.UpdateCellState(ColumnName, true);
                        rowView.Row.SetIceValidationError(ColumnName, false);
                        rowView.Row.SetIceValidationWarning(ColumnName, false);
                    }
                }
            }
            // Runs last so the style sees the final ErrorText and flags.
            SetStyle();
        }

        /// <summary>
        /// Converts hex text typed by the user back into a decimal Value for short, int and long
        /// columns; other types are ignored. A leading 0x is stripped only when the whole text is a
        /// valid hex literal, so "0xFF" becomes "FF", while "0xZZ" is kept and then fails to parse.
        /// </summary>
        protected void OnHexValueChanged(string newValue)
        {
            if (Type == typeof(short) || Type == typeof(int) || Type == typeof(long))
            {
                var regex = new Regex(@"^0x[0-9A-Fa-f]+$");
                if (regex.IsMatch(newValue))
                {
                    newValue = newValue.Remove(0, 2);
                }

                // The stored HexValue usually carries the 0x prefix, so a stripped input nearly
                // always differs and is written back without the prefix.
                if (HexValue != newValue)
                {
                    HexValue = newValue;

                    // Hex parsing of a signed type reads the digits as two's complement. In a
                    // short column "FFFF" sets Value to "-1" and "7F" gives "127", while "1FFFF"
                    // overflows, fails, and leaves Value unchanged even though HexValue already
                    // holds the new text. Setting Value re-runs OnValuePropertyChanged, which
                    // rewrites HexValue in its prefixed form.
                    if (Type == typeof(short))
                    {
                        short numberShort;
                        bool parsedUnsign = short.TryParse(newValue, NumberStyles.HexNumber, null, out numberShort);

                        if (parsedUnsign)
                        {
                            Value = numberShort.ToString(CultureInfo.InvariantCulture);
                        }
                    }

                    if (Type == typeof(int))
                    {
                        int numberInt;
                        bool parsedUnsign = int.TryParse(newValue, NumberStyles.HexNumber, null, out numberInt);

                        if (parsedUnsign)
                        {
                            Value = numberInt.ToString(CultureInfo.InvariantCulture);
                        }
                    }

                    if (Type == typeof(long))
                    {
                        long numberLong;
                        bool parsedUnsign = long.TryParse(newValue, NumberStyles.HexNumber, null, out numberLong);
                        if (parsedUnsign)
                        {
                            Value = numberLong.ToString(CultureInfo.InvariantCulture);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// If you need to change validation rules, then you need to modify this method<br />
        ///   If the column is required, then you need to: <br />
        /// * Add "if(!string.IsNullOrEmpty(value) && !IsRequired) - check for empty strings in the beginning of validation for all types<br />
        /// </summary>
        public bool ValidateCellValue(out string errorText)
        {
            // Returns true when errorText stays empty. The checks run in order and a later message
            // replaces an earlier one, so a required column can end with a type or length message
            // instead of the required message.
            var valueString = Value.ToString();
            errorText = string.Empty;

            if (IsRequired)
            {
                if (string.IsNullOrEmpty(valueString.Trim()) || valueString == "<null>")
                {
                    errorText = ResxTranslationProvider.TranslateFromResource("ErrorValueIsRequired");
                }
            }

            // For optional columns the "<null>" marker is valid before any type check runs.
            if (!IsRequired && valueString == "<null>")
            {
                return true;
            }

            // Only one type branch can match. For optional numeric columns, empty text is valid.
            // Text that fails CheckIntForChars returns at once with the not-a-number message.
            if (Type == typeof(short))
            {
                if (!IsRequired && string.IsNullOrEmpty(valueString))
                {
                    return true;
                }

                if (ValidationHelper.CheckIntForChars(valueString))
                {
                    errorText = ResxTranslationProvider.TranslateFromResource("ErrorValueNotNum");
                    return false;
                }

                bool resultInt = ValidationHelper.CheckNumForType(valueString, typeof(int));
                bool resultShort = ValidationHelper.CheckNumForType(valueString, typeof(short));

                // A value accepted as int but not as short gets the more specific
                // greater-than-short message; any other short failure gets the generic message.
                // Neither case returns early; the false result comes from the non-empty errorText
                // at the end.
                if (resultInt && !resultShort)
                {
                    errorText = ResxTranslationProvider.TranslateFromResource("ErrorValueGreaterShort");
                }
                else if (!resultShort)
                {
                    errorText = ResxTranslationProvider.TranslateFromResource("ErrorValueIsNotShort");
                }
            }

            if (Type == typeof(int))
            {
                if (!IsRequired && string.IsNullOrEmpty(valueString))
                {
                    return true;
                }

                if (ValidationHelper.CheckIntForChars(valueString))
                {
                    errorText = ResxTranslationProvider.TranslateFromResource("ErrorValueNotNum");
                    return false;
                }

                bool resultLong = ValidationHelper.CheckNumForType(valueString, typeof(long));
                bool resultInt = ValidationHelper.CheckNumForType(valueString, typeof(int));

                // Same pattern one size up, comparing the long and int checks.
                if (resultLong && !resultInt)
                {
                    errorText = ResxTranslationProvider.TranslateFromResource("ErrorValueGreaterInt");
                }
                else if (!resultInt)
                {
                    errorText = ResxTranslationProvider.TranslateFromResource("ErrorValueIsNotInt");
                }
            }

            if (Type == typeof(long))
            {
                if (!IsRequired && string.IsNullOrEmpty(valueString))
                {
                    return true;
                }

                if (ValidationHelper.CheckIntForChars(valueString))
                {
                    errorText = ResxTranslationProvider.TranslateFromResource("ErrorValueNotNum");
                    return false;
                }

                bool result = ValidationHelper.CheckNumForType(valueString, typeof(long));
                if (!result)
                {
                    errorText = ResxTranslationProvider.TranslateFromResource("ErrorValueNotLong");
                }
            }

            if (Type == typeof(string))
            {
                #region Check on size

                var rowViewModel = DataContext as MsiRowView;

                // A Size of 0 means no limit. For example, with Size 72 a 73-character value gets
                // the too-long message, while "<null>" and empty text are never measured.
                if (Size != 0
                    && valueString != "<null>"
                    && !string.IsNullOrEmpty(valueString)
                    && valueString.Length > Size)
                {
                    errorText = ResxTranslationProvider.TranslateFromResource("ErrorValueIsTooLong");
                }

                #endregion Check on size

                #region Check Primary keys on equal

                if (IsKeyColumn)
                {
                    // For an existing row, the candidate key is the row's keys with this column's
                    // slot replaced by the new Value. For example, keys (A, B) with the second key
                    // column edited to C give (A, C), which is then looked up among the table's
                    // rows.
                    if (DataContext is MsiRowView)
                    {
                        var lastRow = rowViewModel.Row;
                        var table = rowViewModel.Row.Table;
                        var dw = table.DefaultView;

                        object[] pkValues = lastRow.Keys;
                        var currentRowKey = new object[((object[])lastRow.Keys).Length];
                        for (int i = 0; i < pkValues.Length; i++)
                        {
                            currentRowKey[i] = pkValues[i];
                        }

                        // The slot index is this column's position among the table's key columns,
                        // not among all columns.
                        pkValues[table.KeyColumns.IndexOf(table.Columns[ColumnName])] = Value;
                        if (Value.ToString() == "<null>")
                        {
                            // A "<null>" value is written into the copy too, so that slot compares
                            // equal and no lookup happens.
                            currentRowKey[table.KeyColumns.IndexOf(table.Columns[ColumnName])] = Value;
                        }

                        // Only the edited slot can differ, so the lookup runs at most once. It
                        // runs only when the value differs from the row's current key, which keeps
                        // the row from matching itself.
                        for (int j = 0; j < pkValues.Length; j++)
                        {
                            if (currentRowKey[j].ToString() != pkValues[j].ToString())
                            {
                                var row = table.Rows.GetByKeys(MsiRow.GetDictionaryKey(pkValues));
                                if (row != null)
                                {
                                    // Sets ErrorText directly rather than errorText, so the method
                                    // can still return true while the cell shows the duplicate
                                    // message.
                                    ErrorText = ResxTranslationProvider.TranslateFromResource("ErrorValueSameName");
                                }
                            }
                        }
                    }
                    else if (DataContext is NewRowViewModel)
                    {
                        var newRowViewModel = DataContext as NewRowViewModel;

                        // A new row's key is its key-column values joined with "."; for example,
                        // "A" and "B" give "A.B", which is checked against the table's row
                        // dictionary.
                        var keyValue = string.Join(".", newRowViewModel.NewRowViewModels.Where(x => x.IsKeyColumn).Select(x => x.Value));
                        if (newRowViewModel.Table.Rows.DictionaryOfRows.ContainsKey(keyValue))
                        {
                            foreach (var nrvm in newRowViewModel.NewRowViewModels.Where(x => x.IsKeyColumn))
                            {
                                // Every key column of the new row gets the duplicate message, not
                                // only this cell.
                                nrvm.ErrorText = Wpf.Properties.Resources.ErrorOnAddNewRowDuplicate;
                            }

                            SetStyle();
                        }
                        else
                        {
                            // Clears only the duplicate message and leaves any other error on the
                            // key columns.
                            foreach (var nrvm in newRowViewModel.NewRowViewModels.Where(x =>
                                x.IsKeyColumn && x.ErrorText == Wpf.Properties.Resources.ErrorOnAddNewRowDuplicate))
                            {
                                nrvm.ErrorText = null;
                            }
                        }
                    }
                }

                #endregion Check Primary keys on equal

                #region [Masked value] - SoftValidation

                if (DataContext is NewRowViewModel)
                {
                    var viewModel = DataContext as NewRowViewModel;
                    // A new config is read from the configured path on every check.
                    var softValidation = new SoftValidationConfig(Configuration.GeneralConfig.SoftValidationConfigXmlPath);
                    var value = viewModel.Value as string;
                    if (!string.IsNullOrEmpty(value) && string.IsNullOrEmpty(errorText))
                    {
                        switch (viewModel.SoftValidationColumnType)
                        {
                            case ValidationColumnType.Identifier:
                                // Runs only when no earlier check left a message. Only
                                // Identifier and Directory_ columns get this check.
                                softValidation.ValidateIdentifier(viewModel.Value as string, out errorText);
                                break;
                            case ValidationColumnType.Directory_:
                                softValidation.ValidateDefaultDirValue(value, out errorText);
                                break;
                        }
                    }
                }

                #endregion [Masked value] - SoftValidation
            }

            // Reached only for required columns, because optional "<null>" values returned
            // earlier. The inner check always passes for "<null>", so the required message is
            // replaced by the null-value message.
            if (Type == typeof(MsiBinary) && valueString == "<null>")
            {
                if(!string.IsNullOrEmpty(valueString))
                {
                    errorText = ResxTranslationProvider.TranslateFromResource("ErrorValueIsNull");
                }
            }

            return string.IsNullOrEmpty(errorText);
        }

        /// <summary>
        /// Returns lookup suggestions for formatted text being typed. It returns null when the
        /// table has no lookup maps or no marker is found; for example, text containing "[%"
        /// returns the environment variables.
        /// </summary>
        protected ObservableCollection<SpecialLookupCollectionItem> OnFormattedValueChanged(string addedText)
        {
            if (Table == null || Table.Msi == null || Table.Msi.LookupMaps == null)
            {
                return null;
            }

            var key = IntelliSenceParseText(addedText);

            if (key == FormattedKeyType.Default)
            {
                return null;
            }

            switch (key)
            {
                case FormattedKeyType.Property:
                    // Property suggestions merge the document's property map, shown as the name
                    // plus " = value", with the stored special property lookups, sorted together.
                    // For example, a property X with value 1 becomes ("X", " = 1").
                    var resultCollection =
                        Table.Msi.LookupMaps.PropertyMap.Select(property => new SpecialLookupCollectionItem(property.Key, " = " + property.Value)).
                        ToArray().ToList();

                    resultCollection.AddRange(Table.Msi.LookupHelper.SpecialLookupStorage[SpecialLookupType.Property]);
                    resultCollection = LookupHelper.SortCollection(resultCollection);
                    return new ObservableCollection<SpecialLookupCollectionItem>(resultCollection);

                case FormattedKeyType.Environment:
                    return Table.Msi.LookupMaps.GetEnvironmentVariables();

                case FormattedKeyType.Config:
                    return Table.Msi.LookupHelper.SpecialLookupStorage[SpecialLookupType.Config];

                case FormattedKeyType.ExistingFolder:
                    return Table.Msi.LookupHelper.SpecialLookupStorage[SpecialLookupType.Directory];

                case FormattedKeyType.File:
                    return Table.Msi.LookupHelper.SpecialLookupStorage[SpecialLookupType.File];

                case FormattedKeyType.FileDisk:
                    // Rebuilt from the file map on each call, pairing each short file name with
                    // its target path.
                    var structure = new ObservableCollection<SpecialLookupCollectionItem>();
                    foreach (var kvp in Table.Msi.LookupMaps.FileMap)
                    {
                        structure.Add(new SpecialLookupCollectionItem(kvp.Value.ShortFileName, kvp.Value.FileTargetPath));
                    }

                    return structure;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Markers are tested in list order, not by their position in the text, and the bare "["
        /// comes last because every other marker contains it. So "[X] and [#" yields
        /// ExistingFolder, since "[#" is tested before "[". With no marker found, FirstOrDefault
        /// returns the enum's default value.
        /// </summary>
        private FormattedKeyType IntelliSenceParseText(string addedText)
        {
            var formattedKeys = new[] { "[%", "[~", "[#", "[$", "[!", "[" };

            return formattedKeys.Where(addedText.Contains).Select(formattedKey => GetKeyType(formattedKey)).FirstOrDefault();
        }

        /// <summary>
        /// Maps a marker string to its lookup kind; any other string maps to Default.
        /// </summary>
        private FormattedKeyType GetKeyType(string key)
        {
            switch (key)
            {
                case "[%":
                    return FormattedKeyType.Environment;

                case "[~":
                    return FormattedKeyType.Config;

                case "[#":
                    return FormattedKeyType.ExistingFolder;

                case "[$":
                    return FormattedKeyType.File;

                case "[!":
                    return FormattedKeyType.FileDisk;

                case "[":
                    return FormattedKeyType.Property;

                default:
                    return FormattedKeyType.Default;
            }
        }

        /// <summary>
        /// Mirrors ErrorText into the row's data-validation flag for rows not in the New state:
        /// null clears the flag, and any other value, even an empty string, sets it.
        /// </summary>
        protected virtual void OnErrorTextPropertyChanged()
        {
            var rowView = this.DataContext as MsiRowView;
            if (rowView != null && rowView.Row.RowState != MsiRowState.New)
            {
                if (ErrorText == null)
                {
                    rowView.Row.SetDataValidationError(ColumnName, false);
                }
                else
                {
                    rowView.Row.SetDataValidationError(ColumnName, true);
                }
            }
        }

        protected virtual void SetBindingMode()
        {
            // In Insert mode every keystroke is pushed into Value, with no exception validation.
            // Other modes push on lost focus and treat exceptions raised while updating Value as
            // validation errors.
            Binding = new Binding("Value")
            {
                Source = this,
                Mode = BindingMode.TwoWay,
                ValidatesOnExceptions = true,
                UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
            };

            if (Mode == CellMode.Insert)
            {
                Binding.ValidatesOnExceptions = false;
                Binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
            }
        }

        protected virtual void SetFocus()
        {
            // Virtual so a subclass can move focus to its inner editor.
            Focus();
        }

        protected virtual void SetStyle()
        {
        }

        #endregion Protected virtual methods

        private static void ModePropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            // Forwards mode changes to the instance hook.
            var cell = source as CellControl;
            if (cell != null && e.NewValue != null)
            {
                cell.OnModePropertyChanged();
            }
        }

        private static void ErrorTextPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            var cell = source as CellControl;
            if (cell != null)
            {
                cell.OnErrorTextPropertyChanged();
            }
        }
        /// <summary>
        /// Read by ValuePropertyChanged to tell an UnsafeUpdate apart from a normal change.
        /// </summary>
        bool isUnsafeMode;

        private static void ValuePropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            var cell = source as CellControl;

            // During UnsafeUpdate the handler returns early unless ErrorText is exactly the empty
            // string. A null ErrorText is not equal to string.Empty, so it also skips.
            if (cell != null && cell.ErrorText != string.Empty && cell.isUnsafeMode == true)
            {
                return;
            }

            // A null new value runs no validation, so the previous ErrorText, HexValue and row
            // flags stay as they were.
            if (cell != null && e.NewValue != null)
            {
                cell.OnValuePropertyChanged();
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Order: focus first, then the value binding, then the command-parameter binding.
            SetFocus();
            SetBindingMode();
            SetCommandBinding();
        }

        private void SetCommandBinding()
        {
            // CellParametersConverter receives three values in this order: the table name from the
            // nearest TablesTabView's DataContext, SelectedIndex from the DataContext of the
            // nearest Selector (not the Selector's own property), and this cell's ColumnName.
            var binding = new MultiBinding { Converter = new CellParametersConverter() };

            var tableNameBinding = new Binding("DataContext.SelectedTableName")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(TablesTabView), 1)
            };
            binding.Bindings.Add(tableNameBinding);

            var rowIndexBinding = new Binding("DataContext.SelectedIndex")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(System.Windows.Controls.Primitives.Selector), 1)
            };
            binding.Bindings.Add(rowIndexBinding);

            var cellNameBinding = new Binding("ColumnName") { Source = this };
            binding.Bindings.Add(cellNameBinding);

            // Replaces any CommandParameter value set locally, for example in markup.
            SetBinding(CommandParameterProperty, binding);
        }

        /// <summary>
        /// Sets value to existing cell without rule validation. Should be used with caution!
        /// </summary>
        /// <param name="newValue">Value to set</param>
        public void UnsafeUpdate(object newValue)
        {
            // Sets the dependency value directly, so the CLR setter's PreviousValue tracking is
            // skipped. The flag is reset once SetValue returns.
            isUnsafeMode = true;
            this.SetValue(ValueProperty, newValue);
            isUnsafeMode = false;
        }

        public virtual void SetColumnName(string p)
        {
            // Virtual so a subclass can react when the column name is assigned.
            ColumnName = p;
        }
    }
}
