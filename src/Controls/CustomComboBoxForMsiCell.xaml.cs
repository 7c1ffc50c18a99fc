/*
 * Wraps the editable combo box MsiCellComboBoxControl for an MSI table cell and validates its text
 * as the user types. On load it hooks the template's editable text box. Each text change runs the
 * warning rules and then the error rules against the current text, and records the first failing
 * rule of each kind in HasWarning/WarningToolTip and HasError/ErrorToolTip. The inner combo box is
 * marked invalid only when an error rule fails. Cell identity, items and display settings are
 * exposed as dependency properties for markup to bind.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using Tordadex.MsiEditor.Wpf.Helpers;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// Interaction logic for CustomComboBoxForMsiCell.xaml
    /// </summary>
    public partial class CustomComboBoxForMsiCell
    {
        /// <summary>
        /// The tooltip and flag properties are written by ValidateCurrentText through private CLR
        /// setters, and templates read them.
        /// </summary>
        public static readonly DependencyProperty WarningToolTipProperty =
          DependencyProperty.Register("WarningToolTip", typeof(string), typeof(CustomComboBoxForMsiCell));

        public static readonly DependencyProperty ErrorToolTipProperty =
          DependencyProperty.Register("ErrorToolTip", typeof(string), typeof(CustomComboBoxForMsiCell));

        public static readonly DependencyProperty HasWarningProperty =
            DependencyProperty.Register("HasWarning", typeof(bool), typeof(CustomComboBoxForMsiCell));

        public static readonly DependencyProperty HasErrorProperty =
            DependencyProperty.Register("HasError", typeof(bool), typeof(CustomComboBoxForMsiCell));

        /// <summary>
        /// Rules are tried in collection order, and only the first failing rule in each collection
        /// counts.
        /// </summary>
        public static readonly DependencyProperty WarningValidationRulesProperty =
            DependencyProperty.Register("WarningValidationRules", typeof(Collection<ValidationRule>), typeof(CustomComboBoxForMsiCell));

        public static readonly DependencyProperty ErrorValidationRulesProperty =
             DependencyProperty.Register("ErrorValidationRules", typeof(Collection<ValidationRule>), typeof(CustomComboBoxForMsiCell));

        public static readonly DependencyProperty DisallowInvalidValueProperty =
            DependencyProperty.Register("DisallowInvalidValue", typeof(bool), typeof(CustomComboBoxForMsiCell));

        public static readonly DependencyProperty FieldNameProperty =
            DependencyProperty.Register("FieldName", typeof(string), typeof(CustomComboBoxForMsiCell));

        public static readonly DependencyProperty TableNameProperty =
            DependencyProperty.Register("TableName", typeof(string), typeof(CustomComboBoxForMsiCell));

        public static readonly DependencyProperty KeysValuesProperty =
            DependencyProperty.Register("KeysValues", typeof(string), typeof(CustomComboBoxForMsiCell));

        /// <summary>
        /// The field name differs from the registered name "MsiViewModel", and bindings and the CLR
        /// property both use the registered name.
        /// </summary>
        public static readonly DependencyProperty MyPropertyProperty =
            DependencyProperty.Register("MsiViewModel", typeof(MsiViewModel), typeof(CustomComboBoxForMsiCell));

        public static readonly DependencyProperty AddRemoveRowProperty =
            DependencyProperty.Register("AddRemoveRow", typeof(bool), typeof(CustomComboBoxForMsiCell));

        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(CustomComboBoxForMsiCell));

        public static readonly DependencyProperty ItemsSourceProperty =
           DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(CustomComboBoxForMsiCell));

        public static readonly DependencyProperty ItemTemplateProperty =
            DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(CustomComboBoxForMsiCell));

        /// <summary>
        /// ShowSpinner is the only property registered with an explicit default, which is false.
        /// </summary>
        public static readonly DependencyProperty ShowSpinnerProperty =
            DependencyProperty.Register("ShowSpinner", typeof(bool), typeof(CustomComboBoxForMsiCell), new UIPropertyMetadata(false));

        public CustomComboBoxForMsiCell()
        {
            // Each instance gets its own empty rule collections, so markup can add rules to them
            // without replacing them first.
            WarningValidationRules = new Collection<ValidationRule>();
            ErrorValidationRules = new Collection<ValidationRule>();

            InitializeComponent();
            
            // The editable text box exists only once the combo box template is applied, so it is
            // looked up in Loaded rather than here.
            MsiCellComboBoxControl.Loaded += MsiCellComboBoxControlLoaded;
        }

        public bool ShowSpinner
        {
          get
          {
            return (bool)GetValue(ShowSpinnerProperty);
          }

          set
          {
            SetValue(ShowSpinnerProperty, value);
          }
        }

        public bool IsReadOnly
        {
            get
            {
                return (bool)GetValue(IsReadOnlyProperty);
            }

            set
            {
                SetValue(IsReadOnlyProperty, value);
            }
        }


        public string WarningToolTip
        {
            get
            {
                return (string)GetValue(WarningToolTipProperty);
            }

            private set
            {
                SetValue(WarningToolTipProperty, value);
            }
        }

        public string ErrorToolTip
        {
          get
          {
            return (string)GetValue(ErrorToolTipProperty);
          }

          private set
          {
            SetValue(ErrorToolTipProperty, value);
          }
        }

        public string FieldName
        {
            get
            {
                return (string)GetValue(FieldNameProperty);
            }

            set
            {
                SetValue(FieldNameProperty, value);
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
                return (string)GetValue(KeysValuesProperty);
            }

            set
            {
                SetValue(KeysValuesProperty, value);
            }
        }

        public MsiViewModel MsiViewModel
        {
            get
            {
                return (MsiViewModel)GetValue(MyPropertyProperty);
            }

            set
            {
                SetValue(MyPropertyProperty, value);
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

        public bool HasWarning
        {
            get
            {
                return (bool)GetValue(HasWarningProperty);
            }

            private set
            {
                SetValue(HasWarningProperty, value);
            }
        }

        public bool HasError
        {
          get
          {
            return (bool)GetValue(HasErrorProperty);
          }

          private set
          {
            SetValue(HasErrorProperty, value);
          }
        }

        public Collection<ValidationRule> WarningValidationRules
        {
            get
            {
                return (Collection<ValidationRule>)GetValue(WarningValidationRulesProperty);
            }

            set
            {
                SetValue(WarningValidationRulesProperty, value);
            }
        }

        public Collection<ValidationRule> ErrorValidationRules
        {
          get
          {
            return (Collection<ValidationRule>)GetValue(ErrorValidationRulesProperty);
          }

          set
          {
            SetValue(ErrorValidationRulesProperty, value);
          }
        }        

        public IEnumerable ItemsSource
        {
          get
          {
            return (IEnumerable)GetValue(ItemsSourceProperty);
          }

          set
          {
            SetValue(ItemsSourceProperty, value);
          }
        }        

        public DataTemplate ItemTemplate
        {
          get
          {
            return (DataTemplate)GetValue(ItemTemplateProperty);
          }

          set
          {
            SetValue(ItemTemplateProperty, value);
          }
        }
        
        /// <summary>
        /// If the template has no PART_EditableTextBox, for example when the combo box is not
        /// editable, no handler is attached and validation never runs.
        /// </summary>
        private void MsiCellComboBoxControlLoaded(object sender, System.Windows.RoutedEventArgs e)
        {                      
          var textBox = MsiCellComboBoxControl.Template.FindName("PART_EditableTextBox", MsiCellComboBoxControl) as TextBox;

          if (textBox != null)
          {
            textBox.TextChanged +=  TextBoxTextChanged;
          }
        }
        
        #region Validation

        /// <summary>
        /// Resets both flags and the warning tooltip, then evaluates the warning and error rules
        /// independently, so one text can raise a warning and an error at once. For example, if
        /// warning rule A passes and warning rule B fails with "too long", and the error list is
        /// empty, the result is HasWarning true, WarningToolTip "too long" and HasError false.
        /// </summary>
        private void ValidateCurrentText()
        {
          HasError = false;
          HasWarning = false;
          WarningToolTip = string.Empty;

          if (WarningValidationRules != null)
          {
            // Select is lazy, so the break after the first failure also means later rules in the
            // list are never evaluated.
            foreach (var result in WarningValidationRules
                                   .Select(warningValidationRule => warningValidationRule.Validate(MsiCellComboBoxControl.Text, CultureInfo.CurrentCulture))
                                   .Where(result => !result.IsValid))
            {
              // This always assigns true, since Where lets through only failed results. A null
              // ErrorContent gives an empty tooltip.
              HasWarning = !result.IsValid;
              WarningToolTip = result.ErrorContent != null ? result.ErrorContent.ToString() : string.Empty;
              break;
            }
          }

          // Error rules use the same first-failure logic, writing to HasError and ErrorToolTip.
          if (ErrorValidationRules != null)
          {
            foreach (var result in ErrorValidationRules
                .Select(errorValidationRules => errorValidationRules.Validate(MsiCellComboBoxControl.Text, CultureInfo.CurrentCulture))
                .Where(result => !result.IsValid))
            {
              HasError = !result.IsValid;
              ErrorToolTip = result.ErrorContent != null ? result.ErrorContent.ToString() : string.Empty;
              break;
            }
          }
        }

        /// <summary>
        /// Runs on every text change, including each keystroke and each change caused by selecting
        /// an item.
        /// </summary>
        private void TextBoxTextChanged(object sender, TextChangedEventArgs e)
        {
          ValidateCurrentText();
          // Only error rules make the inner combo box invalid; warnings leave IsValid true and
          // appear through HasWarning and WarningToolTip.
          MsiCellComboBoxControl.IsValid = !HasError;
        }
        #endregion Validation
    }
}
