/*
 * Validates the text of the inner MsiEditBox on every text change against an ordered list of
 * warning rules and an ordered list of error rules, and publishes the first failure of each list
 * through HasWarning, HasError and the matching tooltip text. When ShowNullInsteadEmptyString is
 * set, the literal text "<null>" is validated as an empty string. When DisallowInvalidValue is
 * set, the error outcome is also written to MsiEditBox.IsValid. The table, field, key, view-model,
 * row and read-only properties are plain dependency properties that this class stores but never
 * reads.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    public partial class CustomValidationMsiCellEditBox
    {
        #region DependencyProperty

        public static readonly DependencyProperty WarningToolTipProperty = DependencyProperty.Register(
            "WarningToolTip",
            typeof(string),
            typeof(CustomValidationMsiCellEditBox));

        public static readonly DependencyProperty ErrorToolTipProperty = DependencyProperty.Register(
            "ErrorToolTip",
            typeof(string),
            typeof(CustomValidationMsiCellEditBox));

        public static readonly DependencyProperty HasWarningProperty = DependencyProperty.Register(
            "HasWarning",
            typeof(bool),
            typeof(CustomValidationMsiCellEditBox));

        public static readonly DependencyProperty HasErrorProperty = DependencyProperty.Register(
            "HasError",
            typeof(bool),
            typeof(CustomValidationMsiCellEditBox));

        /// <summary>
        /// Unlike the combo box, neither rule property has a change callback, so a replaced
        /// collection takes effect only at the next text change.
        /// </summary>
        public static readonly DependencyProperty WarningValidationRulesProperty = DependencyProperty.Register(
            "WarningValidationRules",
            typeof(Collection<ValidationRule>),
            typeof(CustomValidationMsiCellEditBox));

        public static readonly DependencyProperty ErrorValidationRulesProperty = DependencyProperty.Register(
            "ErrorValidationRules",
            typeof(Collection<ValidationRule>),
            typeof(CustomValidationMsiCellEditBox));

        /// <summary>
        /// Read only in OnTextChanged to decide whether the error result is copied to
        /// MsiEditBox.IsValid.
        /// </summary>
        public static readonly DependencyProperty DisallowInvalidValueProperty = DependencyProperty.Register(
            "DisallowInvalidValue",
            typeof(bool),
            typeof(CustomValidationMsiCellEditBox));

        /// <summary>
        /// FieldName, TableName and KeysValues only store values here and are never read by this
        /// class's own code.
        /// </summary>
        public static readonly DependencyProperty FieldNameProperty = DependencyProperty.Register(
            "FieldName",
            typeof(String),
            typeof(CustomValidationMsiCellEditBox));

        public static readonly DependencyProperty TableNameProperty = DependencyProperty.Register(
            "TableName",
            typeof(String),
            typeof(CustomValidationMsiCellEditBox));

        public static readonly DependencyProperty KeysValuesProperty = DependencyProperty.Register(
            "KeysValues",
            typeof(String),
            typeof(CustomValidationMsiCellEditBox));

        /// <summary>
        /// Registered under the name "MsiViewModel", the name bindings and the MsiViewModel CLR
        /// property use.
        /// </summary>
        public static readonly DependencyProperty MyPropertyProperty = DependencyProperty.Register(
            "MsiViewModel",
            typeof(MsiViewModel),
            typeof(CustomValidationMsiCellEditBox));

        public static readonly DependencyProperty AddRemoveRowProperty = DependencyProperty.Register(
            "AddRemoveRow",
            typeof(bool),
            typeof(CustomValidationMsiCellEditBox));

        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
            "IsReadOnly",
            typeof(bool),
            typeof(CustomValidationMsiCellEditBox));

        /// <summary>
        /// When true, the literal text "&lt;null&gt;" in the edit box is validated as an empty
        /// string.
        /// </summary>
        public static readonly DependencyProperty ShowNullInsteadEmptyStringProperty = DependencyProperty.Register(
            "ShowNullInsteadEmptyString",
            typeof(bool),
            typeof(CustomValidationMsiCellEditBox),
            new UIPropertyMetadata(false));

        /// <summary>
        /// Per-instance empty collections, because the registered defaults are null. No validation
        /// runs here, so the flags keep their false defaults until the first text change.
        /// </summary>
        public CustomValidationMsiCellEditBox()
        {
            this.WarningValidationRules = new Collection<ValidationRule>();
            this.ErrorValidationRules = new Collection<ValidationRule>();

            this.InitializeComponent();
        }

        public bool ShowNullInsteadEmptyString
        {
            get
            {
                return (bool)this.GetValue(ShowNullInsteadEmptyStringProperty);
            }

            set
            {
                this.SetValue(ShowNullInsteadEmptyStringProperty, value);
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return (bool)this.GetValue(IsReadOnlyProperty);
            }

            set
            {
                this.SetValue(IsReadOnlyProperty, value);
            }
        }

        public string WarningToolTip
        {
            get
            {
                return (string)this.GetValue(WarningToolTipProperty);
            }

            private set
            {
                this.SetValue(WarningToolTipProperty, value);
            }
        }

        public string ErrorToolTip
        {
            get
            {
                return (string)this.GetValue(ErrorToolTipProperty);
            }

            private set
            {
                this.SetValue(ErrorToolTipProperty, value);
            }
        }

        public String FieldName
        {
            get
            {
                return (String)this.GetValue(FieldNameProperty);
            }

            set
            {
                this.SetValue(FieldNameProperty, value);
            }
        }

        public String TableName
        {
            get
            {
                return (String)this.GetValue(TableNameProperty);
            }

            set
            {
                this.SetValue(TableNameProperty, value);
            }
        }

        public String KeysValues
        {
            get
            {
                return (String)this.GetValue(KeysValuesProperty);
            }

            set
            {
                this.SetValue(KeysValuesProperty, value);
            }
        }

        public MsiViewModel MsiViewModel
        {
            get
            {
                return (MsiViewModel)this.GetValue(MyPropertyProperty);
            }

            set
            {
                this.SetValue(MyPropertyProperty, value);
            }
        }

        public bool AddRemoveRow
        {
            get
            {
                return (bool)this.GetValue(AddRemoveRowProperty);
            }

            set
            {
                this.SetValue(AddRemoveRowProperty, value);
            }
        }

        public bool HasWarning
        {
            get
            {
                return (bool)this.GetValue(HasWarningProperty);
            }

            private set
            {
                this.SetValue(HasWarningProperty, value);
            }
        }

        public bool HasError
        {
            get
            {
                return (bool)this.GetValue(HasErrorProperty);
            }

            private set
            {
                this.SetValue(HasErrorProperty, value);
            }
        }

        public Collection<ValidationRule> WarningValidationRules
        {
            get
            {
                return (Collection<ValidationRule>)this.GetValue(WarningValidationRulesProperty);
            }

            set
            {
                this.SetValue(WarningValidationRulesProperty, value);
            }
        }

        public Collection<ValidationRule> ErrorValidationRules
        {
            get
            {
                return (Collection<ValidationRule>)this.GetValue(ErrorValidationRulesProperty);
            }

            set
            {
                this.SetValue(ErrorValidationRulesProperty, value);
            }
        }

        public bool DisallowInvalidValue
        {
            get
            {
                return (bool)this.GetValue(DisallowInvalidValueProperty);
            }

            set
            {
                this.SetValue(DisallowInvalidValueProperty, value);
            }
        }
        #endregion
        #region Event Handlers
        /// <summary>
        /// Runs on every edit of MsiEditBox, so the flags and tooltips always describe the box's
        /// current text rather than a bound value.
        /// </summary>
        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            var validationText = this.MsiEditBox.Text;
            // The match is exact and case-sensitive, and it applies only when the option is on.
            // With the option off, "<null>" is validated as the eight-character string.
            if (this.ShowNullInsteadEmptyString && string.Equals(validationText, "<null>"))
            {
                validationText = string.Empty;
            }

            // Reset before validating so text that passes every rule clears any earlier warning or
            // error.
            this.HasError = false;
            this.HasWarning = false;
            this.WarningToolTip = string.Empty;
            this.ErrorToolTip = string.Empty;

            if (this.WarningValidationRules != null)
            {
                // Rules run lazily in order and the break stops at the first failure. With rules
                // valid, invalid "a", invalid "b", only "a" is shown and the third rule never
                // runs.
                foreach (var warningResult in this.WarningValidationRules
                    .Select(warningValidationRule => warningValidationRule.Validate(validationText, CultureInfo.CurrentCulture))
                    .Where(result => !result.IsValid))
                {
                    // This is always true inside the loop, because the Where keeps only failing
                    // results.
                    this.HasWarning = !warningResult.IsValid;
                    this.WarningToolTip = warningResult.ErrorContent == null ? string.Empty : warningResult.ErrorContent.ToString();

                    // We need break here cause of must show only first rule validation.
                    break;
                }
            }

            if (this.ErrorValidationRules != null)
            {
                // Error rules are scanned independently of the warning rules, so both flags can be
                // set by the same text.
                foreach (var errorResult in this.ErrorValidationRules
                    .Select(errorValidationRules => errorValidationRules.Validate(validationText, CultureInfo.CurrentCulture))
                    .Where(result => !result.IsValid))
                {
                    this.HasError = !errorResult.IsValid;
                    this.ErrorToolTip = errorResult.ErrorContent == null ? string.Empty : errorResult.ErrorContent.ToString();

                    // We need break here cause of must show only first rule validation.
                    break;
                }
            }

            // With DisallowInvalidValue off, MsiEditBox.IsValid is never written here and keeps
            // whatever value it last had.
            if (this.DisallowInvalidValue)
            {
                // A text with only warnings still counts as valid. Only a failing error rule sets
                // IsValid to false.
                this.MsiEditBox.IsValid = !this.HasError;
            }
        }
        #endregion
    }
}
