using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// A text box that checks its text against error rules on every change and shows an icon with
    /// the first failing rule's message.
    /// </summary>
    public partial class CustomValidationControl
    {
        /// <summary>
        /// The text when focus entered the control; restored when focus leaves with an error and
        /// DisallowInvalidValue is set.
        /// </summary>
        private string oldValue;

        public CustomValidationControl()
        {
            // Per instance: a collection given as metadata default would be shared by all.
            this.ErrorValidationRules = new Collection<ValidationRule>();

            this.oldValue = string.Empty;

            this.InitializeComponent();
        }

        #region DependencyProperty

        public static readonly DependencyProperty ErrorToolTipProperty = DependencyProperty.Register(
            "ErrorToolTip",
            typeof(string),
            typeof(CustomValidationControl));

        public static readonly DependencyProperty HasErrorProperty = DependencyProperty.Register(
            "HasError",
            typeof(bool),
            typeof(CustomValidationControl));

        /// <summary>
        /// Any change reruns all rules; the inner text box writes here on every keystroke.
        /// </summary>
        public static readonly DependencyProperty MainTextProperty = DependencyProperty.Register(
            "MainText",
            typeof(string),
            typeof(CustomValidationControl),
            new PropertyMetadata(null, MainTextPropertyChangedCallback));

        /// <summary>
        /// Assigning a new rule collection revalidates the current text.
        /// </summary>
        public static readonly DependencyProperty ErrorValidationRulesProperty = DependencyProperty.Register(
            "ErrorValidationRules",
            typeof(Collection<ValidationRule>),
            typeof(CustomValidationControl),
            new PropertyMetadata(null, MainTextPropertyChangedCallback));

        public static readonly DependencyProperty DisallowInvalidValueProperty = DependencyProperty.Register(
            "DisallowInvalidValue",
            typeof(bool),
            typeof(CustomValidationControl));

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

        #region Property Changed Handler

        /// <summary>
        /// Only the first failing rule is reported, and later rules do not run.
        /// </summary>
        private static void MainTextPropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var control = dependencyObject as CustomValidationControl;
            if (control == null)
            {
                return;
            }

            control.HasError = false;
            control.ErrorToolTip = string.Empty;

            ValidationResult errorResult = FirstFailure(control.ErrorValidationRules, control.MainText);
            if (errorResult != null)
            {
                control.HasError = true;
                control.ErrorToolTip = errorResult.ErrorContent == null ? string.Empty : errorResult.ErrorContent.ToString();
            }
        }

        /// <summary>
        /// The first rule that fails, or null; later rules do not run.
        /// </summary>
        private static ValidationResult FirstFailure(Collection<ValidationRule> rules, string text)
        {
            return rules == null ? null : rules.Select(rule => rule.Validate(text, CultureInfo.CurrentCulture)).FirstOrDefault(result => !result.IsValid);
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Keyboard focus events bubble, so this also runs when focus moves inside the control.
        /// </summary>
        private void CustomValidationControlGotFocus(object sender, RoutedEventArgs e)
        {
            this.oldValue = this.MainText;
        }

        /// <summary>
        /// When focus leaves the whole control, an invalid text is put back if it must be, and then
        /// an outer MainText binding that updates on lost focus is pushed to its source.
        /// </summary>
        private void CustomValidationControlOnIsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                return;
            }

            if (this.DisallowInvalidValue && this.HasError)
            {
                this.MainText = this.oldValue;
            }

            BindingExpression expression = this.GetBindingExpression(MainTextProperty);
            if (expression != null && expression.ParentBinding.UpdateSourceTrigger == UpdateSourceTrigger.LostFocus)
            {
                expression.UpdateSource();
            }
        }

        #endregion
    }
}
