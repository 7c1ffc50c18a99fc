/*
 * Same pattern as the plain lookup editor, but for a combo box named SpecialLookup. The base class
 * takes the editable MsiTextBox part from the XAML template, binds the combo's Text, and passes
 * focus and the column name to that part. The tabs subclass replaces the style, template, item
 * container style and item template with resources, then reapplies the template. It keeps the new
 * part in its own field and forwards focus and the column name to it after the base class has done
 * the same.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Tordadex.MsiEditor.Schema;
using Tordadex.MsiEditor.Wpf.Configuration;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// Interaction logic for StringSpecialLookupDataEditor.xaml
    /// </summary>
    public partial class StringSpecialLookupDataEditor
    {
        /// <summary>
        /// The editable text part of the SpecialLookup template. It is null when the part is absent
        /// or of another type, hence the null checks.
        /// </summary>
        private MsiTextBox msiTextBox;

        public StringSpecialLookupDataEditor()
        {
            InitializeComponent();

            // Applying the template first makes FindName on it able to return the part.
            SpecialLookup.ApplyTemplate();

            msiTextBox = SpecialLookup.Template.FindName("PART_EditableTextBox", SpecialLookup) as MsiTextBox;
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

            // Binding Text keeps free-typed values as well as picked items flowing to the cell.
            SpecialLookup.SetBinding(ComboBox.TextProperty, Binding);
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

    public class StringSpecialLookupDataEditorForTabs : StringSpecialLookupDataEditor
    {
        /// <summary>
        /// Holds the part from the replacement template. The base field keeps referring to the
        /// discarded one.
        /// </summary>
        private MsiTextBox editableTextBox;

        public StringSpecialLookupDataEditorForTabs()
        {
            // A missing dictionary ends the constructor early. The default template stays, and
            // this field remains null.
            var resourceDictionary = this.TryFindResource("ResourceDictionaryGen") as ResourceDictionary;
            if (resourceDictionary == null)
                return;
            var lookup = FindName("SpecialLookup") as ComboBox;
            if (lookup == null)
                throw new Exception("Control wih name 'Lookup' doesn't exist in StringLookupDataEditor control.");
            lookup.Style = resourceDictionary["DarkBlueComboBoxStyle"] as Style;
            lookup.Template = this.TryFindResource("ComboBoxSpecialLookupTemplateForTabs") as ControlTemplate;
            lookup.ItemContainerStyle = resourceDictionary["DarkBlueComboBoxItemStyle"] as Style;
            // Unlike the plain lookup editor, the item template is also swapped for the tabs
            // variant.
            lookup.ItemTemplate = this.TryFindResource("ComboBoxSpecialLookupItemDataTemplateForTabs") as DataTemplate;
            lookup.IsEditable = true;
            // The template is re-applied after it is replaced, so the new part exists before it is
            // looked up.
            lookup.ApplyTemplate();
            editableTextBox = lookup.Template.FindName("PART_EditableTextBox", lookup) as MsiTextBox;
        }

        protected override void SetFocus()
        {
            // Base focuses its own part first; this box gets focus last and keeps it.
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
