using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// A text box that writes its text to the bound source whenever it loses keyboard focus.
    /// A plain text box updates only on logical focus loss, which does not happen when the user
    /// clicks a menu or toolbar, so a command run from there would miss the last edit.
    /// </summary>
    public class FocusLostTextBox : TextBox
    {
        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);

            BindingExpression expression = this.GetBindingExpression(TextProperty);
            if (expression != null)
            {
                expression.UpdateSource();
            }
        }
    }
}
