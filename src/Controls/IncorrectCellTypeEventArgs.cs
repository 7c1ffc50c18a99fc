/*
 * Carries a row index, a column index and the new text, all fixed by the constructor and exposed
 * read-only, while rowR is a separate settable MsiRow.
 */
namespace Tordadex.MsiEditor.Wpf.Controls
{
    public class IncorrectCellTypeEventArgs
    {
        private int column;
        private int row;
        private string newValue;

        public int Row
        {
            get { return row; }
        }

        public int Column
        {
            get { return column; }
        }

        public string NewValue
        {
            get { return newValue; }
        }

        public MsiRow rowR { get; set; }

        /// <summary>
        /// The arguments are stored as given, with no range check.
        /// </summary>
        public IncorrectCellTypeEventArgs(int rowIndex, int columnIndex, string newVal)
        {
            row = rowIndex;
            column = columnIndex;
            newValue = newVal;
        }
    }
}
