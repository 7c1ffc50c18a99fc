using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// Interaction logic for GuidDataEditor.xaml
    /// </summary>
    public partial class GuidDataEditor : CellControl
    {
        /// <summary>
        /// private string to remember last valid value
        /// </summary>
        private string oldText;

        /// <summary>
        /// Gets or sets ToolTipText
        /// </summary>
        private ToolTip ToolTipText { get; set; }

        /// <summary>
        /// oldText starts null until the text the cell is bound with is recorded as the fallback
        /// value. The tooltip sits below the text box and is not focusable, so opening it
        /// does not take focus from typing.
        /// </summary>
        public GuidDataEditor()
        {
            InitializeComponent();
            oldText = null;
            ToolTipText = new ToolTip
            {
                PlacementTarget = txtGuid,
                Placement = PlacementMode.Bottom,
                Focusable = false,
            };
        }

        /// <summary>
        /// Actions which perform on click at button "Generate".
        /// </summary>
        /// <param name="sender">The Sender.</param>
        /// <param name="e">The event args.</param>
        private void BtnGenerateClick(object sender, RoutedEventArgs e)
        {
            /// Set value of "Guid" control.
            txtGuid.Text = "{" + Guid.NewGuid().ToString().ToUpper() + "}";

            /// Select all text in "Guid" control.
            txtGuid.SelectAll();
        }

        /// <summary>
        /// Actions which perform on lost focus.
        /// </summary>
        /// <param name="sender">The Sender.</param>
        /// <param name="e">The event args.</param>
        private void CellControlLostFocus(object sender, RoutedEventArgs e)
        {
            // Marked handled so the LostFocus routed event does not bubble on to parent elements.
            e.Handled = true;
            // Upper-cased before brace completion, so typed "1a2b…-…" is stored as "{1A2B…-…}".
            string stringValue = txtGuid.Text.ToUpper();
            /// Complete braces only if there is text in "Guid" control.
            if (!string.IsNullOrEmpty(stringValue))
            {
                /// Append "{" to string value.
                if (!stringValue.StartsWith("{"))
                {
                    // Braces are added independently: "{ABC" gets only "}" and "ABC}" gets only
                    // "{".
                    stringValue = "{" + stringValue;
                }

                /// Append "}" to string value.
                if (!stringValue.EndsWith("}"))
                {
                    stringValue += "}";
                }
            }

            /// Set current value if IsValid() is true.
            Value = IsValid(false, stringValue) ? stringValue : oldText;

            // The tooltip closes on every lost focus. Invalid text is replaced by oldText, which
            // is the text the cell was bound with.
            DisposeToolTipContent();
        }

        /// <summary>
        /// Validation of current value.
        /// </summary>
        /// <param name="showToolTip">True is need to display tooltip, false if isn't</param>
        /// <param name="text">The Value</param>
        /// <returns>True if valid input text, false if invalid</returns>
        private bool IsValid(bool showToolTip, string text)
        {
            // validation on empty text
            if (text == string.Empty)
            {
                // additional validation to check if text is required
                if (IsRequired)
                {
                    // Only required cells reject empty text. Empty text in an optional cell falls
                    // through and counts as valid.
                    if (showToolTip)
                    {
                        // show tooltip is neccessary
                        SetToolTipConten(TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueIsRequired"));
                    }

                    return false;
                }
            }
            else
            {
                // Guid.TryParse accepts several layouts, with or without braces and hyphens, so
                // any of them passes here.
                Guid val;

                // validation on text to check if it's GUID type
                if (!Guid.TryParse(text, out val))
                {
                    if (showToolTip)
                    {
                        // show tooltip is neccessary
                        SetToolTipConten(TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorValueIsNotGuid"));
                    }

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sets tool tip content.
        /// </summary>
        /// <param name="text">The text.</param>
        private void SetToolTipConten(string text)
        {
            ToolTipText.Content = text;
            ToolTipText.IsOpen = true;
        }

        /// <summary>
        /// Disposes the tool tip content.
        /// </summary>
        private void DisposeToolTipContent()
        {
            ToolTipText.Content = string.Empty;
            ToolTipText.IsOpen = false;
        }

        /// <summary>
        /// Text changed event handler.
        /// </summary>
        /// <param name="sender">param not used.</param>
        /// <param name="e">param not used.</param>
        private void TxtGuidTextChanged(object sender, TextChangedEventArgs e)
        {
            // Set only once, from the bound text, and never updated afterwards. Reverts on
            // lost focus always return to that first text.
            if (oldText == null)
            {
                oldText = txtGuid.Text;
            }

            // Empty text is not validated while typing, so an already open tooltip stays open
            // until focus leaves.
            if (!string.IsNullOrEmpty(txtGuid.Text))
            {
                if (IsValid(true, txtGuid.Text))
                {
                    DisposeToolTipContent();
                }
            }
        }

        /// <summary>
        /// New rows push every keystroke to the source. Existing rows update the source only when
        /// focus leaves.
        /// </summary>
        protected override void SetBindingMode()
        {
            base.SetBindingMode();

            // Set the binding mode depending on the underlying data context (value object)
            if (DataContext is NewRowViewModel)
            {
                this.Binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
            }
            else
            {
                this.Binding.UpdateSourceTrigger = UpdateSourceTrigger.LostFocus;
            }

            ////Setting binding only for TextProperty instead of SelectedValuePath for Value
            this.txtGuid.SetBinding(TextBox.TextProperty, this.Binding);

            // Empty bound text raises no TextChanged, so the fallback is taken here, before typing.
            if (oldText == null)
            {
                oldText = txtGuid.Text;
            }
        }

        protected override void SetFocus()
        {
            txtGuid.Focus();
        }

        public override void SetColumnName(string columnName)
        {
            base.SetColumnName(columnName);
            // The inner text box gets the column name too, not only this cell control.
            this.txtGuid.ColumnName = columnName;
        }
    }
}
