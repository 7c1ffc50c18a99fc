/*
 * Shows and edits one cell of an MSI table inside a combo box; TableName, KeysValues and FieldName
 * pick the cell within MsiViewModel. Every change to those properties re-reads the text through
 * Helper.GetCellText, and a table or view-model change also moves the MsiChanged subscription to
 * the current model. When keyboard focus leaves, editable valid text is written back through
 * Helper.SetCellText, and invalid text is replaced by the stored value. Refreshes go through
 * DispatcherHelper onto the UI thread.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Tordadex.MsiEditor.Wpf.Helpers;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    public class MsiCellComboBox : ComboBox
    {
        public static readonly DependencyProperty FieldNameProperty =
            DependencyProperty.Register("FieldName", typeof(string), typeof(MsiCellComboBox),
                new PropertyMetadata(PropertyChangedCallback));
        public static readonly DependencyProperty TableNameProperty =
            DependencyProperty.Register("TableName", typeof(string), typeof(MsiCellComboBox),
                new PropertyMetadata(PropertyChangedCallback));
        public static readonly DependencyProperty KeysValuesProperty =
            DependencyProperty.Register("KeysValues", typeof(string), typeof(MsiCellComboBox),
                new PropertyMetadata(PropertyChangedCallback));
        public static readonly DependencyProperty MsiViewModelProperty =
            DependencyProperty.Register("MsiViewModel", typeof(MsiViewModel), typeof(MsiCellComboBox),
                                        new PropertyMetadata(PropertyChangedCallback));

        /// <summary>
        /// The constructor binds this one-way to IsDropDownOpen, so its change callback runs
        /// whenever the drop-down opens or closes.
        /// </summary>
        public static readonly DependencyProperty IsPopUpOpenedProperty =
            DependencyProperty.Register("IsPopUpOpened", typeof(bool), typeof(MsiCellComboBox),
                                        new PropertyMetadata(IsPopUpOpenedPropertyChanged));
        public MsiCellComboBox()
        {
            // IsValid starts true, so focus loss commits until something sets it false.
            IsValid = true;
            this.Loaded += ComboBoxLoaded;
            var popUpOpenedBinding = new Binding("IsDropDownOpen") { Mode = BindingMode.OneWay, Source = this };
            this.SetBinding(MsiCellComboBox.IsPopUpOpenedProperty, popUpOpenedBinding);
        }

        public bool IsPopUpOpened
        {
            get
            {
                return (bool)GetValue(IsPopUpOpenedProperty);
            }

            set
            {
                SetValue(IsPopUpOpenedProperty, value);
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
                return (MsiViewModel)GetValue(MsiViewModelProperty);
            }

            set
            {
                SetValue(MsiViewModelProperty, value);
            }
        }

        public bool IsValid { get; set; }

        private void RefreshText(MsiChangeType changeType)
        {
            // A deleted row leaves nothing to read, so the text is cleared instead of looked up.
            if (changeType == MsiChangeType.RowDeleted)
            {
                Text = string.Empty;
                return;
            }
            Text = Helper.GetCellText(MsiViewModel, TableName, KeysValues, FieldName);
        }

        protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
        {
            // Acts only when focus leaves the combo box and everything inside it. A read-only box
            // never writes; invalid text is not written and is replaced by the stored value
            // through DispatcherHelper.
            if (!(bool)e.NewValue)
            {
                if (!IsReadOnly)
                {
                    if (IsValid)
                    {
                        Helper.SetCellText(MsiViewModel, TableName, KeysValues, FieldName, Text);
                    }
                }
                if (!IsValid)
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(() => RefreshText(MsiChangeType.RowChanged));
                }
            }
            base.OnIsKeyboardFocusWithinChanged(e);
        }
        /// <summary>
        /// Only a new value of true acts: opening the drop-down calls UpdateSource on the
        /// ItemsSource binding when one is set, and closing does nothing.
        /// </summary>
        private static void IsPopUpOpenedPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            bool isOpen;
            if (bool.TryParse(dependencyPropertyChangedEventArgs.NewValue.ToString(), out isOpen))
            {
                if (isOpen)
                {
                    var comboBox = dependencyObject as ComboBox;
                    if (comboBox == null)
                    {
                        return;
                    }
                    var bindingExpression = comboBox.GetBindingExpression(ItemsControl.ItemsSourceProperty);
                    if (bindingExpression != null)
                    {
                        bindingExpression.UpdateSource();
                    }
                }
            }
        }
        /// <summary>
        /// Shared by the four cell properties. For a TableName change the handler is removed from
        /// the current MsiViewModel, and for a MsiViewModel change from the old value; removing a
        /// handler that was never added has no effect. Every change, including FieldName and
        /// KeysValues, ends in a refresh.
        /// </summary>
        private static void PropertyChangedCallback(DependencyObject dependencyObject, 
            DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var comboBox = dependencyObject as MsiCellComboBox;
            if (comboBox == null)
            {
                return;
            }
            // Only a table or view-model change can make a subscription possible. Each such change
            // first removes the handler from the model it was added to, so at most one is attached.
            if (dependencyPropertyChangedEventArgs.Property.Name == "TableName"
                || dependencyPropertyChangedEventArgs.Property.Name == "MsiViewModel")
            {
                var oldModel = dependencyPropertyChangedEventArgs.Property.Name == "MsiViewModel" ? dependencyPropertyChangedEventArgs.OldValue as MsiViewModel : comboBox.MsiViewModel;
                if (oldModel != null && oldModel.Msi != null)
                {
                    oldModel.Msi.MsiChanged -= comboBox.OnMsiChanged;
                }
                comboBox.SubscribeToTableChange();
            }
            DispatcherHelper.CheckBeginInvokeOnUI(() => comboBox.RefreshText(MsiChangeType.RowChanged));
        }
        private void ComboBoxLoaded(object sender, RoutedEventArgs e)
        {
            // PART_EditableTextBox is found only when the template has one, as an editable
            // ComboBox's does; undo is then turned off there.
            var textBox = Template.FindName("PART_EditableTextBox", this) as TextBox;
            if (textBox != null)
            {
                textBox.IsUndoEnabled = false;
            }
        }

        /// <summary>
        /// Subscribes only when a table is named and the view model has an Msi; otherwise no change
        /// events reach this control until those are set.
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
        /// A transform can change any cell, so it refreshes unconditionally; other changes need a
        /// table and a row. The row key is computed here, while the table and key comparison runs
        /// in the dispatched action, where TableName and KeysValues are read on the UI thread as
        /// dependency properties require.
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
