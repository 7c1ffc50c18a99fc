/*
 * Reuses CellTextBlock's markup but removes its spacing and the label's assigned style. The base
 * constructor runs InitializeComponent before this body, which is what lets FindName reach the
 * named parts.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    public class CellTextBlockForTabs : CellTextBlock
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CellTextBlockForTabs"/> class.
        /// </summary>
        public CellTextBlockForTabs()
        {
            //find Label end TextBlock and set columns positions
            this.Margin = new Thickness(0, 0, 0, 0);
            // A missing part throws during construction, so a renamed element in the CellTextBlock
            // markup fails at once rather than later.
            Label lblText = this.FindName("lblText") as Label;
            if (lblText == null)
            {
                throw new Exception("Control wih name 'lblText' doesn't exist in CellTextBlock control.");
            }
            lblText.Style = null;
            // Stretch lets the label's content fill its full width.
            lblText.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            TextBlock tbTextBlock = this.FindName("tbText") as TextBlock;
            if (tbTextBlock == null)
            {
                throw new Exception("Control wih name 'tbText' doesn't exist in CellTextBlock control.");
            }
            tbTextBlock.Margin = new Thickness(0, 0, 0, 0);
            tbTextBlock.VerticalAlignment = VerticalAlignment.Center;
        }
    }
}
