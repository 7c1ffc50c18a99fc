/*
 * Edits a string cell through an editable combo box named Lookup, whose template holds an
 * MsiTextBox part that receives focus and the column name. The base class fetches that part once
 * the XAML is loaded. The tabs subclass then swaps in resource-based styles and a new template,
 * fetches the new part, and forwards focus and the column name to it as well.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Tordadex.MsiEditor.Schema;
using Tordadex.MsiEditor.Wpf.Configuration;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// Interaction logic for StringLookupDataEditor.xaml
    /// </summary>
    public partial class StringLookupDataEditor
    {
        /// <summary>
        /// The editable text part from the combo box's template. It is null if the part is missing
        /// or is not an MsiTextBox, so each use checks for null.
        /// </summary>
        private MsiTextBox msiTextBox;

        public StringLookupDataEditor()
        {
            InitializeComponent();

            // The template must be applied before Template.FindName can find the named part;
            // otherwise the lookup returns null.
            Lookup.ApplyTemplate();

            msiTextBox = Lookup.Template.FindName("PART_EditableTextBox", Lookup) as MsiTextBox;
        }

        protected override void SetFocus()
        {
            base.SetFocus();

            if (msiTextBox != null)
            {
                msiTextBox.Focus();
            }
        }

        protected override void SetBindingMode()
        {
            base.SetBindingMode();

            // Bound to Text rather than to the selection, so typed values that match no item still
            // reach the binding.
            Lookup.SetBinding(ComboBox.TextProperty, Binding);
        }

        public override void SetColumnName(string columnName)
        {
            base.SetColumnName(columnName);

            if (msiTextBox != null)
            {
                msiTextBox.ColumnName = columnName;
            }
        }
    }

    public class StringLookupDataEditorForTabs : StringLookupDataEditor
    {
        /// <summary>
        /// The part from the tabs template. The base field still points at the part of the template
        /// that was replaced.
        /// </summary>
        private MsiTextBox editableTextBox;

        public StringLookupDataEditorForTabs()
        {
            // When the resource dictionary is not found, the default template stays and this field
            // stays null, so the overrides only do the base work.
            var resourceDictionary = this.TryFindResource("ResourceDictionaryGen") as ResourceDictionary;
            if(resourceDictionary == null)
                return;
            var lookup = FindName("Lookup") as ComboBox;
            if (lookup == null)
                throw new Exception("Control wih name 'Lookup' doesn't exist in StringLookupDataEditor control.");
            lookup.Style = resourceDictionary["DarkBlueComboBoxStyle"] as Style;
            lookup.Template = this.TryFindResource("ComboBoxSpecialLookupTemplateForTabs") as ControlTemplate;
            lookup.ItemContainerStyle = resourceDictionary["DarkBlueComboBoxItemStyle"] as Style;
            lookup.IsEditable = true;
            // The template was replaced, so it is applied again before the new part can be found.
            lookup.ApplyTemplate();
            editableTextBox = lookup.Template.FindName("PART_EditableTextBox", lookup) as MsiTextBox;
        }

        protected override void SetFocus()
        {
            // The base call focuses the old part first. This box is focused last, so it ends up
            // holding focus.
            base.SetFocus();

            if (editableTextBox != null)
            {
                editableTextBox.Focus();
            }
        }

        /// <summary>
        /// The column name goes to the box from the tabs template too, as it is the one shown.
        /// </summary>
        public override void SetColumnName(string columnName)
        {
            base.SetColumnName(columnName);

            if (editableTextBox != null)
            {
                editableTextBox.ColumnName = columnName;
            }
        }
    }
}
