/*
 * Edits an integer bit-mask cell through a text box and a drop-down list of checkable flag items.
 * SetBindingMode binds the text box and parses its text into attributeValue. It then fills
 * AttributesListBox from MaskedAttributes, filtered by the row's Type column when the table is
 * Control, with each item pre-checked from that value, and only then hooks the Checked and
 * Unchecked handlers. Toggling an item adds or subtracts its value, rewrites the text and sets
 * isEnterInContextMenu, so CellControlLostFocus skips one write through Value; any other focus
 * loss commits the typed text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;

#pragma warning disable 1591
#pragma warning disable 1572
#pragma warning disable 1573
#pragma warning disable 1587

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// Interaction logic for MaskedAttributesDataEditor.xaml.
    /// </summary>
    public partial class MaskedAttributesDataEditor
    {
        /// <summary>
        /// Current mask, set by parsing the text box in SetBindingMode and afterwards moved only by
        /// the Checked and Unchecked handlers.
        /// </summary>
        private int attributeValue;
        private ListBox AttributesListBox;
        /// <summary>
        /// Set by each item toggle and cleared by every CellControlLostFocus call, so it suppresses
        /// at most one commit.
        /// </summary>
        private bool isEnterInContextMenu;

        public int AttributeValue
        {
            get
            {
                return attributeValue;
            }

            set
            {
                attributeValue = value;
            }
        }

        public MaskedAttributesDataEditor()
        {
            InitializeComponent();
            // A ContextMenu's template is not applied until it is first shown; applying it here
            // lets FindName locate the ListBox part now, before SetBindingMode fills it. The
            // template must contain a ListBox named AttributesListBox.
            AttributesButton.ContextMenu.ApplyTemplate();
            AttributesListBox = AttributesButton.ContextMenu.Template.FindName("AttributesListBox", AttributesButton.ContextMenu) as ListBox;
        }

        private void AttributesButtonClick(object sender, RoutedEventArgs e)
        {
            // Placing the menu against the button and opening it from code makes a normal click
            // show the list, not only a right click.
            AttributesButton.ContextMenu.PlacementTarget = AttributesButton;
            AttributesButton.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Adds one checkable item per attribute, or a Separator for an entry with a null
        /// AttributeName, in collection order; a null collection adds nothing. Each item's check
        /// state comes from AttributeValue, so that value must be parsed before this runs.
        /// </summary>
        private void PopulateContextMenu(IEnumerable<Lookup.MaskedAttributeCollectionItem> attributes)
        {
            if (attributes != null)
            {
                foreach (Lookup.MaskedAttributeCollectionItem attribute in attributes)
                {
                    var maskedAttributeMenuItem = new MaskedAttributeMenuItem();
                    if (attribute.AttributeName != null)
                    {
                        maskedAttributeMenuItem.IsCheckable = true;
                        maskedAttributeMenuItem.Value = attribute.AttributeValue;
                        maskedAttributeMenuItem.Description = attribute.AttributeDescription;
                            // Example: a value of 255 shows as 0xFF, since the X format gives
                            // uppercase hex without leading zeros.
                            maskedAttributeMenuItem.HexValue = "0x" + attribute.AttributeValue.ToString("X");
                        maskedAttributeMenuItem.Header = attribute.AttributeName;
                        maskedAttributeMenuItem.OptionGroupType = attribute.GroupType;
                        maskedAttributeMenuItem.SetValue(MaskedAttributeMenuItem.OptionGroupNameProperty, attribute.AttributeGroup);
                        maskedAttributeMenuItem.IsChecked = IsFlagSet(AttributeValue, attribute.AttributeValue);
                        maskedAttributeMenuItem.Template = (ControlTemplate)Resources["MaskedAttributeMenuItemTemplate"];
                        AttributesListBox.Items.Add(maskedAttributeMenuItem);
                    }
                    else
                    {
                        AttributesListBox.Items.Add(new Separator());
                    }
                }
            }
        }

        private void PopulateControlContextMenu(IEnumerable<Lookup.MaskedAttributeCollectionItem> attributes, MsiRow cellRow)
        {
            // Control rows carry their control type in the Type column, and that text becomes the
            // filter.
            string dependencyControlName = cellRow["Type"].ToString();
            GenerateMaskedAttributeMenuItems(attributes, dependencyControlName);
        }

        /// <summary>
        /// Builds items the same way as PopulateContextMenu, but keeps only attributes whose
        /// AttributeGroup contains dependencyControlName as a substring or equals AllControls. A
        /// Separator is added only for an entry that passes this filter, so separators need a
        /// matching group too.
        /// </summary>
        private void GenerateMaskedAttributeMenuItems(IEnumerable<Lookup.MaskedAttributeCollectionItem> attributes, string dependencyControlName)
        {
            foreach (Lookup.MaskedAttributeCollectionItem attribute in attributes)
            {
                if ((attribute.AttributeGroup != null && attribute.AttributeGroup.Contains(dependencyControlName)) ||
                    attribute.AttributeGroup == "AllControls")
                {
                    var maskedAttributeMenuItem = new MaskedAttributeMenuItem();
                    if (attribute.AttributeName != null)
                    {
                        maskedAttributeMenuItem.IsCheckable = true;
                        maskedAttributeMenuItem.Value = attribute.AttributeValue;
                        maskedAttributeMenuItem.Description = attribute.AttributeDescription;
                        maskedAttributeMenuItem.HexValue = "0x" + attribute.AttributeValue.ToString("X");
                        maskedAttributeMenuItem.Header = attribute.AttributeName;
                        maskedAttributeMenuItem.OptionGroupType = attribute.GroupType;
                        maskedAttributeMenuItem.SetValue(MaskedAttributeMenuItem.OptionGroupNameProperty,
                                                         attribute.AttributeGroup);
                        maskedAttributeMenuItem.IsChecked = IsFlagSet(AttributeValue, attribute.AttributeValue);
                        maskedAttributeMenuItem.Template =
                            (ControlTemplate)Resources["MaskedAttributeMenuItemTemplate"];
                        AttributesListBox.Items.Add(maskedAttributeMenuItem);
                    }
                    else
                    {
                        AttributesListBox.Items.Add(new Separator());
                    }
                }
            }
        }

        private void MaskedAttributeMenuItemChecked(object sender, RoutedEventArgs e)
        {
            var maskedAttributeMenuItem = sender as MaskedAttributeMenuItem;
            if (maskedAttributeMenuItem != null)
            {
                // Checking adds the item's value, so a mask of 1 plus an item of 4 gives 5. The
                // item was unchecked before this, because the handlers are attached only after the
                // initial IsChecked values are set.
                AttributeValue += maskedAttributeMenuItem.Value;
                    AttributesTextBox.Text = AttributeValue.ToString(CultureInfo.InvariantCulture);
                // While this is true, the next focus loss does not write the text box back
                // through Value.
                isEnterInContextMenu = true;
            }
        }

        private void MaskedAttributeMenuItemUnchecked(object sender, RoutedEventArgs e)
        {
            var maskedAttributeMenuItem = sender as MaskedAttributeMenuItem;
            if (maskedAttributeMenuItem != null)
            {
                // Unchecking subtracts the same value, so a mask of 5 minus 4 returns to 1.
                AttributeValue -= maskedAttributeMenuItem.Value; 
                AttributesTextBox.Text = AttributeValue.ToString(CultureInfo.InvariantCulture);
                isEnterInContextMenu = true;
            }
        }

        /// <summary>
        /// Decides an item's initial check state. A positive mask checks every flag whose bits are
        /// all present: 5 with flag 4 gives 5&amp;4 = 4, true, and 5 with flag 2 gives 0, false. A
        /// zero flag counts as set under a positive mask. A zero mask checks only zero flags, and a
        /// negative mask checks only a -1 flag when the mask is also -1.
        /// </summary>
        private bool IsFlagSet(long value, long flagValue)
        {
            if (value == 0 && flagValue == 0)
            {
                return true;
            }

            if (value > 0)
            {
                if (flagValue == 0)
                {
                    return true;
                }

                return (value & flagValue) == flagValue;
            }

            if (value == -1 && flagValue == -1)
            {
                return true;
            }

            return false;
        }

        private void CellControlLostFocus(object sender, RoutedEventArgs e)
        {
            // Handled stops the event from bubbling further. The flag is reset on every call,
            // whether or not the commit ran.
            e.Handled = true;
            if (!isEnterInContextMenu)
            {
                Value = AttributesTextBox.Text;
            }
            isEnterInContextMenu = false;
        }

        protected override void SetBindingMode()
        {
            base.SetBindingMode();
            // The text box shares the editor's Binding, so its text is the cell value parsed next;
            // text that is not an integer leaves attributeValue at 0.
            AttributesTextBox.SetBinding(TextBox.TextProperty, Binding);
            int.TryParse(AttributesTextBox.Text, out attributeValue);
            // Only Control-table rows get the type-filtered list; a missing Table or CellRow falls
            // back to the full list.
            if (Table != null && Table.TableName == "Control" && CellRow != null)
            {
                PopulateControlContextMenu(MaskedAttributes, CellRow);
            }
            else
            {
                PopulateContextMenu(MaskedAttributes);
            }

            // Handlers are attached after every item's IsChecked was set above, so building the
            // list does not fire them and change AttributeValue.
            foreach (object child in AttributesListBox.Items)
            {
                var control = child as MaskedAttributeMenuItem;
                if (control != null)
                {
                    control.Unchecked += MaskedAttributeMenuItemUnchecked;
                    control.Checked += MaskedAttributeMenuItemChecked;
                }
            }
        }

        protected override void SetFocus()
        {
            AttributesTextBox.Focus();
        }

        public override void SetColumnName(string columnName)
        {
            base.SetColumnName(columnName);
            AttributesTextBox.ColumnName = columnName;
        }

        /// <summary>
        /// Opens the button's tooltip on click when it is a ToolTip object; InfoButton_MouseLeave
        /// closes it again.
        /// </summary>
        private void InfoButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null)
            {
                var toolTip = button.ToolTip as ToolTip;
                if (toolTip != null)
                {
                    toolTip.IsOpen = true;
                }
            }
        }

        private void InfoButton_MouseLeave(object sender, MouseEventArgs e)
        {
            var button = sender as Button;
            if (button != null)
            {
                var toolTip = button.ToolTip as ToolTip;
                if (toolTip != null)
                {
                    if (toolTip.IsOpen)
                    {
                        toolTip.IsOpen = false;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The same editor with its button restyled from CommonButtonStyle in ResourceDictionaryGen.
    /// Without that dictionary the default style stays, but a missing AttributesButton throws.
    /// </summary>
    public class MaskedAttributesDataEditorForTabs : MaskedAttributesDataEditor
    {
        public MaskedAttributesDataEditorForTabs()
        {

            var rd = TryFindResource("ResourceDictionaryGen") as ResourceDictionary;
            if (rd == null)
            {
                return;
            }
            var button = FindName("AttributesButton") as Button;
            if (button == null)
            {
                throw new Exception("Control wih name 'AttributesButton' doesn't exist in MaskedAttributesDataEditor control.");
            }
            button.Style = rd["CommonButtonStyle"] as Style;
        }
    }
}
