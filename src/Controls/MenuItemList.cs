using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// Shows the items of its ItemsSource as entries of the menu it is placed in, right after
    /// itself; the list itself stays hidden. Each entry runs Command with the entry's MenuItem as
    /// the parameter. An entry's Header is its item, or the item's property named by HeaderPath,
    /// and ItemTemplate is the entry's header template.
    /// </summary>
    public class MenuItemList : MenuItem
    {
        public static readonly DependencyProperty HeaderPathProperty = DependencyProperty.Register(
            "HeaderPath",
            typeof(string),
            typeof(MenuItemList),
            new PropertyMetadata(null, HeaderPathPropertyChanged));

        /// <summary>
        /// The entries this list put into the parent menu.
        /// </summary>
        private readonly List<MenuItem> entries = new List<MenuItem>();

        public MenuItemList()
        {
            this.Visibility = Visibility.Collapsed;
            this.Loaded += (sender, e) => this.UpdateEntries();
        }

        public string HeaderPath
        {
            get
            {
                return (string)this.GetValue(HeaderPathProperty);
            }

            set
            {
                this.SetValue(HeaderPathProperty, value);
            }
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            this.UpdateEntries();
        }

        private static void HeaderPathPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            ((MenuItemList)dependencyObject).UpdateEntries();
        }

        /// <summary>
        /// Replaces the entries in the parent menu by one entry per current item, in order. Until
        /// the list is placed in a menu there is nothing to update.
        /// </summary>
        private void UpdateEntries()
        {
            var parent = this.Parent as ItemsControl;
            if (parent == null)
            {
                return;
            }

            foreach (MenuItem entry in this.entries)
            {
                parent.Items.Remove(entry);
            }

            this.entries.Clear();

            int index = parent.Items.IndexOf(this);
            foreach (object item in this.Items)
            {
                var entry = new MenuItem { Header = item };
                if (this.HeaderPath != null)
                {
                    entry.SetBinding(HeaderProperty, new Binding(this.HeaderPath) { Source = item });
                }

                entry.SetBinding(HeaderTemplateProperty, new Binding("ItemTemplate") { Source = this });
                entry.SetBinding(CommandProperty, new Binding("Command") { Source = this });
                entry.CommandParameter = entry;
                parent.Items.Insert(++index, entry);
                this.entries.Add(entry);
            }
        }
    }
}
