/*
 * A content control for one editable cell that flips between showing a value and editing it, and
 * passes the edited value on when editing ends. Its DataContext is computed by a multibinding that
 * feeds seven of its own properties through a converter. Keyboard focus within the control drives
 * IsInFocus, IsInFocus drives IsInEditMode, and a mouse down also turns IsInEditMode on;
 * IsReadOnly blocks both routes. When IsInEditMode turns false, the callback takes the
 * CellViewModelForTabs in DataContext, hands its value and row key to Helper.SetCellText and shows
 * the value as Content.
 */
namespace Tordadex.MsiEditor.Wpf.Controls
{
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;

    using Converters;

    using Tordadex.MsiEditor.Wpf.Configuration;
    using Tordadex.MsiEditor.Wpf.Helpers;
    using Tordadex.MsiEditor.Wpf.ViewModels;

    /// <summary>
    /// Control Content
    /// </summary>
    public class MsiContentControl : ContentControl
    {
        /// <summary>
        /// Constructor MsiContentControl
        /// </summary>
        public MsiContentControl()
        {
            // A mouse down anywhere on the control requests edit mode; OnMouseDown ignores it
            // while IsReadOnly is true.
            this.MouseDown += this.OnMouseDown;

            // The bindings are set in the constructor, so DataContext is computed from the start
            // and follows every change of the seven inputs; IsInFocus is bound here as well, which
            // is what lets keyboard focus switch edit mode.
            this.SetBindings();
        }

        /// <summary>
        /// TableName
        /// </summary>
        public static readonly DependencyProperty TableNameProperty = DependencyProperty.Register("TableName", typeof(string), typeof(MsiContentControl));

        /// <summary>
        /// FieldName
        /// </summary>
        public static readonly DependencyProperty FieldNameProperty = DependencyProperty.Register("FieldName", typeof(string), typeof(MsiContentControl));

        /// <summary>
        /// KeysValues
        /// </summary>
        public static readonly DependencyProperty KeysValuesProperty = DependencyProperty.Register("KeysValues", typeof(string), typeof(MsiContentControl));

        /// <summary>
        /// IsInEditMode
        /// </summary>
        public static readonly DependencyProperty IsInEditModeProperty = DependencyProperty.Register("IsInEditMode", typeof(bool), typeof(MsiContentControl), new UIPropertyMetadata(false, IsInEditModeChangedCallback));

        /// <summary>
        /// MsiViewModel
        /// </summary>
        public static readonly DependencyProperty MsiViewModelProperty = DependencyProperty.Register("MsiViewModel", typeof(MsiViewModel), typeof(MsiContentControl));

        /// <summary>
        /// IsInFocus
        /// </summary>
        public static readonly DependencyProperty IsInFocusProperty = DependencyProperty.Register("IsInFocus", typeof(bool), typeof(MsiContentControl), new UIPropertyMetadata(false, IsInFocusChangedCallback));

        /// <summary>
        /// IsReadOnly
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(MsiContentControl));

        /// <summary>
        /// IsNewRow
        /// </summary>
        public static readonly DependencyProperty IsNewRowProperty = DependencyProperty.Register("IsNewRow", typeof(bool), typeof(MsiContentControl));

        /// <summary>
        /// Is this row is new row?
        /// </summary>
        public bool IsNewRow
        {
            get
            {
                return (bool)this.GetValue(IsNewRowProperty);
            }

            set
            {
                this.SetValue(IsNewRowProperty, value);
            }
        }

        /// <summary>
        /// Is this content in read only mode
        /// </summary>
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

        /// <summary>
        /// Is in focus state
        /// </summary>
        public bool IsInFocus
        {
            get
            {
                return (bool)this.GetValue(IsInFocusProperty);
            }

            set
            {
                this.SetValue(IsInFocusProperty, value);
            }
        }

        /// <summary>
        /// Is Edit state
        /// </summary>
        public bool IsInEditMode
        {
            get
            {
                return (bool)this.GetValue(IsInEditModeProperty);
            }

            set
            {
                // WPF calls IsInEditModeChangedCallback only when the value actually changes, so
                // setting true while already true does nothing.
                this.SetValue(IsInEditModeProperty, value);
            }
        }

        /// <summary>
        /// Create string from all key cells
        /// </summary>
        public string KeysValues
        {
            get
            {
                // Only a stored string; nothing here assembles it. It is one input of the
                // DataContext multibinding, so changing it rebuilds the DataContext through the
                // converter.
                return (string)this.GetValue(KeysValuesProperty);
            }

            set
            {
                this.SetValue(KeysValuesProperty, value);
            }
        }

        /// <summary>
        /// MSI table name
        /// </summary>
        public string TableName
        {
            get
            {
                return (string)this.GetValue(TableNameProperty);
            }

            set
            {
                this.SetValue(TableNameProperty, value);
            }
        }

        /// <summary>
        /// MSI field name
        /// </summary>
        public string FieldName
        {
            get
            {
                return (string)this.GetValue(FieldNameProperty);
            }

            set
            {
                this.SetValue(FieldNameProperty, value);
            }
        }

        /// <summary>
        /// MsiViewModel
        /// </summary>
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

        /// <summary>
        /// Occurs when is in edit property changed
        /// </summary>
        /// <param name="dependencyObject">sender</param>
        /// <param name="dependencyPropertyChangedEventArgs">event args</param>
        private static void IsInEditModeChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            bool oldValue;
            // NewValue is a boxed bool whose text is "True" or "False", which TryParse reads, so
            // the local receives the new value; an unparsable value leaves it false.
            bool.TryParse(dependencyPropertyChangedEventArgs.NewValue.ToString(), out oldValue);

            // Entering edit mode needs no work here; everything below runs only when edit mode
            // turns off, which is when the edited value is taken from the cell view model.
            if (oldValue)
            {
                return;
            }

            var contentControl = dependencyObject as MsiContentControl;
            if (contentControl == null)
            {
                return;
            }

            // Only a CellViewModelForTabs is handled; with any other DataContext the next check
            // returns without touching Content.
            var currCellViewModel = contentControl.DataContext as CellViewModelForTabs;
            // The main view model comes from the application's main window through a static
            // reference, not from this control's tree.
            var mainViewModel = GeneralConfig.MainWindow.DataContext as MainWindowViewModel;

            // Without the main view model or a current row the target view and row key for
            // Helper.SetCellText are missing, so only the displayed Content is refreshed from the
            // cell value.
            if (currCellViewModel == null || mainViewModel == null || currCellViewModel.CurrentRow == null)
            {
                if (currCellViewModel != null)
                {
                    contentControl.Content = currCellViewModel.Value.ToString();
                }

                return;
            }

            // set new value to mainViewModel for update DB in future
            Helper.SetCellText(
                mainViewModel.CurrentView, 
                currCellViewModel.Table.TableName, 
                string.Join(".", currCellViewModel.Table.KeyColumns.Select(keyColumn => currCellViewModel.CurrentRow[keyColumn.ColumnName].ToString())), 
                currCellViewModel.ColumnName, 
                currCellViewModel.Value.ToString(), 
                false);

            // Content is set after the value is recorded, so the display shows the same string
            // that was passed on; the key passed above joins the row's key column values with
            // dots, e.g. key values "Dir" and "Comp" give "Dir.Comp".
            contentControl.Content = currCellViewModel.Value.ToString();
        }

        /// <summary>
        /// Occurs when isInFocus property has changed
        /// </summary>
        /// <param name="dependencyObject">sender</param>
        /// <param name="dependencyPropertyChangedEventArgs">event args</param>
        private static void IsInFocusChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            bool isInFocus;
            var contentControl = dependencyObject as MsiContentControl;
            if (contentControl == null)
            {
                return;
            }

            // A focus change while the attributes context menu of a MaskedAttributesDataEditor
            // inside this control is open is ignored, so edit mode stays as it was.
            var contextMenuOpened = Helper.FindFirstChild<MaskedAttributesDataEditor>(contentControl);
            if (contextMenuOpened != null)
            {
                if (contextMenuOpened.AttributesContextMenu.IsOpen)
                {
                    return;
                }
            }

            // Focus gained turns edit mode on and focus lost turns it off, which runs
            // IsInEditModeChangedCallback and records the value; a read-only control is forced out
            // of edit mode whichever way focus moved.
            if (bool.TryParse(dependencyPropertyChangedEventArgs.NewValue.ToString(), out isInFocus))
            {
                if (contentControl.IsReadOnly)
                {
                    contentControl.IsInEditMode = false;
                    return;
                }
                contentControl.IsInEditMode = isInFocus;
            }
        }

        /// <summary>
        /// Mouse click on content occured
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="mouseButtonEventArgs">event args</param>
        private void OnMouseDown(object sender, MouseButtonEventArgs mouseButtonEventArgs)
        {
            if (this.IsReadOnly)
            {
                return;
            }

            // Edit mode is only switched on here; leaving it depends on focus moving away through
            // IsInFocus.
            this.IsInEditMode = true;
        }

        /// <summary>
        /// Set bindings
        /// </summary>
        private void SetBindings()
        {
            // The converter receives the values in the order they are added below: MsiViewModel,
            // KeysValues, TableName, FieldName, the control itself, IsNewRow and IsVisible;
            // reordering the Add calls changes what each converter slot receives.
            var binding = new MultiBinding { Converter = new MvcCreateNewSingleCellEditViewModel() };
            var mvbBinding1 = new Binding("MsiViewModel") { Mode = BindingMode.OneWay, Source = this };
            var mvbBinding2 = new Binding("KeysValues") { Mode = BindingMode.OneWay, Source = this };
            var mvbBinding3 = new Binding("TableName") { Mode = BindingMode.OneWay, Source = this };
            var mvbBinding4 = new Binding("FieldName") { Mode = BindingMode.OneWay, Source = this };
            // With no path and Source set to this, the control object itself is passed as a
            // converter input.
            var mvbBinding5 = new Binding { Mode = BindingMode.OneWay, Source = this };
            var mvbBinding6 = new Binding("IsNewRow") { Mode = BindingMode.OneWay, Source = this };
            // IsVisible is an input so the DataContext is recomputed whenever the control is shown
            // or hidden.
            var mvbBinding7 = new Binding("IsVisible") { Mode = BindingMode.OneWay, Source = this };
            binding.Bindings.Add(mvbBinding1);
            binding.Bindings.Add(mvbBinding2);
            binding.Bindings.Add(mvbBinding3);
            binding.Bindings.Add(mvbBinding4);
            binding.Bindings.Add(mvbBinding5);
            binding.Bindings.Add(mvbBinding6);
            binding.Bindings.Add(mvbBinding7);
            this.SetBinding(DataContextProperty, binding);

            // OneWay from IsKeyboardFocusWithin: focus entering or leaving the control or any
            // descendant flips IsInFocus and so drives IsInFocusChangedCallback.
            var onFocusBinding = new Binding("IsKeyboardFocusWithin") { Mode = BindingMode.OneWay, Source = this };
            this.SetBinding(IsInFocusProperty, onFocusBinding);
        }
    }
}
