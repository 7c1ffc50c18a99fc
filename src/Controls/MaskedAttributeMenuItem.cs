using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// One flag of a masked attributes cell in the flag menu. Items whose OptionGroupType is set
    /// are options of one choice: checking one unchecks the other items of the same menu with
    /// the same OptionGroupName and OptionGroupType.
    /// </summary>
    public class MaskedAttributeMenuItem : MenuItem
    {
        public static readonly DependencyProperty OptionGroupNameProperty = DependencyProperty.Register(
            "OptionGroupName",
            typeof(string),
            typeof(MaskedAttributeMenuItem));

        /// <summary>
        /// Gets or sets the flag's value.
        /// </summary>
        public int Value { get; set; }

        /// <summary>
        /// Gets or sets the flag's value as the menu shows it, "0x" and hexadecimal digits.
        /// </summary>
        public string HexValue { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the kind of the flag's group; empty for a flag that is set on its own.
        /// </summary>
        public string OptionGroupType { get; set; }

        public string OptionGroupName
        {
            get
            {
                return (string)this.GetValue(OptionGroupNameProperty);
            }

            set
            {
                this.SetValue(OptionGroupNameProperty, value);
            }
        }

        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);

            var menu = this.Parent as ItemsControl;
            if (menu == null || string.IsNullOrEmpty(this.OptionGroupType))
            {
                return;
            }

            foreach (MaskedAttributeMenuItem other in menu.Items.OfType<MaskedAttributeMenuItem>()
                .Where(item => item != this && item.IsChecked && item.OptionGroupType == this.OptionGroupType && item.OptionGroupName == this.OptionGroupName))
            {
                other.IsChecked = false;
            }
        }
    }
}
