/*
 * Hosts an editable combo-box whose MainText is checked against two ordered lists of validation
 * rules, one for warnings and one for errors, and exposes the outcome as HasWarning, HasError and
 * tooltip text. Validation runs in MainTextPropertyChangedCallback whenever MainText changes or
 * either rule collection is replaced. Focus handlers work together through the oldValue field:
 * gaining focus records the current text, and losing it restores that text if DisallowInvalidValue
 * is set and an error is showing. When the MainText binding uses a LostFocus trigger, the value is
 * pushed to its source explicitly once keyboard focus leaves the control and everything inside it.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// Interaction logic for CustomValidationComboBox.xaml
    /// </summary>
    public partial class CustomValidationComboBox
    {
        /// <summary>
        /// Text captured when the control gained focus, restored on focus loss when the current
        /// text has an error and invalid values are disallowed.
        /// </summary>
        private string oldValue;

        public CustomValidationComboBox()
        {
            // Each instance gets its own collections, because the registered default is null.
            // Assigning them runs the validation callback, which finds no rules and leaves every
            // flag cleared.
            this.WarningValidationRules = new Collection<ValidationRule>();
            this.ErrorValidationRules = new Collection<ValidationRule>();

            // Starts empty so a focus-loss revert that happens before any GotFocus writes an empty
            // string rather than null.
            this.oldValue = string.Empty;

            this.InitializeComponent();
        }

        #region DependencyProperty

        public static readonly DependencyProperty WarningToolTipProperty = DependencyProperty.Register(
            "WarningToolTip",
            typeof(string),
            typeof(CustomValidationComboBox));

        public static readonly DependencyProperty ErrorToolTipProperty = DependencyProperty.Register(
            "ErrorToolTip",
            typeof(string),
            typeof(CustomValidationComboBox));

        /// <summary>
        /// HasWarning and HasError are written only by the validation callback, through private CLR
        /// setters, and are read by the focus handlers to decide whether to revert.
        /// </summary>
        public static readonly DependencyProperty HasWarningProperty = DependencyProperty.Register(
            "HasWarning",
            typeof(bool),
            typeof(CustomValidationComboBox));

        public static readonly DependencyProperty HasErrorProperty = DependencyProperty.Register(
            "HasError",
            typeof(bool),
            typeof(CustomValidationComboBox));

        /// <summary>
        /// Every change to MainText re-runs validation against both rule lists.
        /// </summary>
        public static readonly DependencyProperty MainTextProperty = DependencyProperty.Register(
            "MainText",
            typeof(string),
            typeof(CustomValidationComboBox),
            new PropertyMetadata(null, MainTextPropertyChangedCallback));

        /// <summary>
        /// Uses the same callback as MainText, so assigning a new collection re-validates the
        /// current text. Adding or removing rules inside an existing collection does not raise this
        /// callback.
        /// </summary>
        public static readonly DependencyProperty WarningValidationRulesProperty = DependencyProperty.Register(
            "WarningValidationRules",
            typeof(Collection<ValidationRule>),
            typeof(CustomValidationComboBox),
            new PropertyMetadata(null, MainTextPropertyChangedCallback));

        public static readonly DependencyProperty ErrorValidationRulesProperty = DependencyProperty.Register(
            "ErrorValidationRules",
            typeof(Collection<ValidationRule>),
            typeof(CustomValidationComboBox),
            new PropertyMetadata(null, MainTextPropertyChangedCallback));

        public static readonly DependencyProperty DisallowInvalidValueProperty = DependencyProperty.Register(
            "DisallowInvalidValue",
            typeof(bool),
            typeof(CustomValidationComboBox));

        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource",
            typeof(IEnumerable),
            typeof(CustomValidationComboBox));

        public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register(
            "ItemTemplate",
            typeof(DataTemplate),
            typeof(CustomValidationComboBox));

        public static readonly DependencyProperty MsiViewModelProperty = DependencyProperty.Register(
            "MsiViewModel",
            typeof(MsiViewModel),
            typeof(CustomValidationComboBox));

        public static readonly DependencyProperty ShowSpinnerProperty = DependencyProperty.Register(
            "ShowSpinner",
            typeof(bool),
            typeof(CustomValidationComboBox),
            new UIPropertyMetadata(false));

        /// <summary>
        /// Opening the popup triggers IsPopUpOpenedPropertyChanged, which pushes the ItemsSource
        /// binding back to its source.
        /// </summary>
        public static readonly DependencyProperty IsPopUpOpenedProperty = DependencyProperty.Register(
            "IsPopUpOpened",
            typeof(bool),
            typeof(CustomValidationComboBox),
            new PropertyMetadata(IsPopUpOpenedPropertyChanged));

        public bool IsPopUpOpened
        {
            get
            {
                return (bool)this.GetValue(IsPopUpOpenedProperty);
            }

            set
            {
                this.SetValue(IsPopUpOpenedProperty, value);
            }
        }

        public bool ShowSpinner
        {
            get
            {
                return (bool)this.GetValue(ShowSpinnerProperty);
            }

            set
            {
                this.SetValue(ShowSpinnerProperty, value);
            }
        }

        public MsiViewModel MsiViewModel
        {
            get
            {
                return (MsiViewModel)this.GetValue(MsiViewModelProperty);
            }

            set
            {
                this.SetValue(MsiViewModelProperty, value);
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

        public string MainText
        {
            get
            {
                return (string)this.GetValue(MainTextProperty);
            }

            set
            {
                this.SetValue(MainTextProperty, value);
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

        public IEnumerable ItemsSource
        {
            get
            {
                return (IEnumerable)this.GetValue(ItemsSourceProperty);
            }

            set
            {
                this.SetValue(ItemsSourceProperty, value);
            }
        }

        public DataTemplate ItemTemplate
        {
            get
            {
                return (DataTemplate)this.GetValue(ItemTemplateProperty);
            }

            set
            {
                this.SetValue(ItemTemplateProperty, value);
            }
        }

        #endregion

        #region Property Changed Handler

        /// <summary>
        /// Reacts only to the popup opening. The new boxed bool is turned into "True" or "False"
        /// and parsed back, so a false value or a failed parse does nothing, and closing is
        /// ignored.
        /// </summary>
        private static void IsPopUpOpenedPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            bool isOpen;
            if (bool.TryParse(dependencyPropertyChangedEventArgs.NewValue.ToString(), out isOpen))
            {
                if (isOpen)
                {
                    var comboBox = dependencyObject as CustomValidationComboBox;
                    if (comboBox == null)
                    {
                        return;
                    }

                    // If ItemsSource is set directly rather than bound, there is no expression and
                    // nothing happens.
                    var expression = comboBox.GetBindingExpression(ItemsSourceProperty);
                    if (expression != null)
                    {
                        expression.UpdateSource();
                    }
                }
            }
        }

        /// <summary>
        /// Resets all four result properties, then runs the warning rules and the error rules
        /// separately against MainText using the current culture, so a value can carry a warning
        /// and an error at the same time.
        /// </summary>
        private static void MainTextPropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var currentTextBox = dependencyObject as CustomValidationComboBox;

            if (currentTextBox == null)
            {
                return;
            }

            // Clearing first means a value that passes every rule ends with no flags and empty
            // tooltips, even if the previous value failed.
            currentTextBox.HasError = false;
            currentTextBox.HasWarning = false;
            currentTextBox.WarningToolTip = string.Empty;
            currentTextBox.ErrorToolTip = string.Empty;

            if (currentTextBox.WarningValidationRules != null)
            {
                // The Select is lazy, so rules run one at a time in collection order and the break
                // stops the rest from running. With rules A (valid), B (invalid, "x") and C
                // (invalid, "y"), HasWarning becomes true, the tooltip is "x", and C is never
                // validated.
                foreach (var warningResult in currentTextBox.WarningValidationRules
                    .Select(warningValidationRule => warningValidationRule.Validate(currentTextBox.MainText, CultureInfo.CurrentCulture))
                    .Where(result => !result.IsValid))
                {
                    // Inside this loop IsValid is always false, so this always sets HasWarning to
                    // true.
                    currentTextBox.HasWarning = !warningResult.IsValid;
                    // A failing result with no ErrorContent still raises the flag but leaves the
                    // tooltip empty.
                    currentTextBox.WarningToolTip = warningResult.ErrorContent == null ? string.Empty : warningResult.ErrorContent.ToString();

                    // We need break here cause of must show only first rule validation.
                    break;
                }
            }

            // Error rules go through the same first-failure-wins scan, independent of what the
            // warning rules found.
            if (currentTextBox.ErrorValidationRules != null)
            {
                foreach (var errorResult in currentTextBox.ErrorValidationRules
                    .Select(errorValidationRules => errorValidationRules.Validate(currentTextBox.MainText, CultureInfo.CurrentCulture))
                    .Where(result => !result.IsValid))
                {
                    currentTextBox.HasError = !errorResult.IsValid;
                    currentTextBox.ErrorToolTip = errorResult.ErrorContent == null ? string.Empty : errorResult.ErrorContent.ToString();

                    // We need break here cause of must show only first rule validation.
                    break;
                }
            }
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Reverting MainText re-runs validation, so the flags then reflect the restored text. If
        /// that text also fails, HasError stays set.
        /// </summary>
        private void CustomValidationComboBoxLostFocus(object sender, RoutedEventArgs e)
        {
            if (this.DisallowInvalidValue
                && this.HasError)
            {
                this.MainText = this.oldValue;
            }
        }

        /// <summary>
        /// Called each time the control gains focus, so every editing session reverts to the text
        /// it started with.
        /// </summary>
        private void CustomValidationComboBoxGotFocus(object sender, RoutedEventArgs e)
        {
            this.oldValue = this.MainText;
        }

        /// <summary>
        /// Fires for focus changes anywhere inside the control. Gaining focus within is ignored,
        /// and only the moment focus leaves the whole control is handled.
        /// </summary>
        private void CustomValidationComboBoxOnIsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                return;
            }

            BindingExpression expr = this.GetBindingExpression(MainTextProperty);
            // Only bindings declared with an explicit LostFocus trigger are pushed here. Other
            // triggers are left to the binding engine.
            if (expr != null && expr.ParentBinding.UpdateSourceTrigger == UpdateSourceTrigger.LostFocus)
            {
                if (this.DisallowInvalidValue
                    && this.HasError)
                {
                    // The revert happens before UpdateSource, so with DisallowInvalidValue set the
                    // source receives the old text instead of the text that failed an error rule.
                    this.MainText = this.oldValue;
                }

                // Writes whatever MainText now holds to the bound source.
                expr.UpdateSource();
            }
        }
        #endregion
    }
}
