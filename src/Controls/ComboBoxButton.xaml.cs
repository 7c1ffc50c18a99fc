/*
 * Exposes a click command, button content and list settings (items, selected item, item template
 * and display path) as dependency properties for its markup to bind to. A mouse-down handler lets
 * a click on the item that is already selected still push SelectedItem to its binding source.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// Interaction logic for ComboBoxButton
    /// </summary>
    public partial class ComboBoxButton : UserControl
	{
		#region Properties
		
		/// <summary>
		/// Each property is registered without metadata, so its default is null and changes run no
		/// callback.
		/// </summary>
		public static readonly DependencyProperty ClickCommandProperty =
			DependencyProperty.Register("ClickCommand", typeof(ICommand), typeof(ComboBoxButton));
        
        public static readonly DependencyProperty ButtonContentProperty =
            DependencyProperty.Register("ButtonContent", typeof(object), typeof(ComboBoxButton));

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(System.Collections.IEnumerable), typeof(ComboBoxButton));

        /// <summary>
        /// OnMouseDown compares the clicked item with SelectedItem and pushes SelectedItem to its
        /// binding source.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(object), typeof(ComboBoxButton));

        public static readonly DependencyProperty ItemTemplateProperty =
            DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(ComboBoxButton));

        public static readonly DependencyProperty DisplayMemberPathProperty =
            DependencyProperty.Register("DisplayMemberPath", typeof(string), typeof(ComboBoxButton));

		public ICommand ClickCommand
		{
			get { return (ICommand)GetValue(ClickCommandProperty); }
			set { SetValue(ClickCommandProperty, value); }
		}

        public object ButtonContent
        {
            get { return GetValue(ButtonContentProperty); }
            set { SetValue(ButtonContentProperty, value); }
        }

        public System.Collections.IEnumerable ItemsSource
        {
            get { return (System.Collections.IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        public string DisplayMemberPath
        {
            get { return (string)GetValue(DisplayMemberPathProperty); }
            set { SetValue(DisplayMemberPathProperty, value); }
        }

		#endregion Properties

		#region Ctors

		public ComboBoxButton()
		{
			InitializeComponent();
		}

		#endregion Ctors

		#region Event handling methods

        /// <summary>
        /// Climbs the visual tree to the nearest ComboBoxItem, returning the source itself when it
        /// is one. Returns null when the climb passes the root or the source is null.
        /// </summary>
        private static ComboBoxItem VisualUpwardSearch(DependencyObject source)
        {
            while (source != null && !(source is ComboBoxItem))
                source = VisualTreeHelper.GetParent(source);

            return source as ComboBoxItem;
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            
            // OriginalSource is the innermost element hit, such as text inside an item's template,
            // which is why the search goes upward. A source that is not a DependencyObject casts
            // to null, and the method then returns.
            DependencyObject originalSource = e.OriginalSource as DependencyObject;

            ComboBoxItem container = VisualUpwardSearch(originalSource);
            // Clicks outside any item, or on an item other than the selected one, are left to
            // normal selection handling.
            if (container == null || container.Content != SelectedItem)
                return;


            // Picking the already selected item changes no property, so no binding update would
            // occur. UpdateSource sends the current SelectedItem to the bound source again, and
            // with no binding on SelectedItem there is nothing to send.
            System.Windows.Data.BindingExpression be = GetBindingExpression(ComboBoxButton.SelectedItemProperty);

            if (be != null)
                be.UpdateSource();
        }
        #endregion Event handling methods
    }
}
