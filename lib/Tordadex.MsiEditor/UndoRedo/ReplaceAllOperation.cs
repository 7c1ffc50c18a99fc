using System.Collections.Generic;
using System.Linq;

namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// The cell edits of one "replace all", undone as one.
    /// </summary>
    public class ReplaceAllOperation : GroupOperation
    {
        public ReplaceAllOperation()
        {
        }

        public ReplaceAllOperation(List<EditCellOperation> operations, Msi msi)
            : base(operations.Cast<BaseUndoRedo>().ToList(), msi, string.Format("Replace all: {0} cell(s)", operations.Count), operations.Count > 0 ? operations[0].TableName : null, null)
        {
        }

        /// <summary>
        /// Does the edits; the group has brought the lookups up to date, the grids follow.
        /// </summary>
        public override void Do()
        {
            base.Do();
            this.UpdateLayouts();
        }

        /// <summary>
        /// Undoes the edits; the group has brought the lookups up to date, the grids follow.
        /// </summary>
        public override void Undo()
        {
            base.Undo();
            this.UpdateLayouts();
        }

        /// <summary>
        /// Brings the lookups up to date after the edits, which did not update them one by one.
        /// </summary>
        public void UpdateLookups()
        {
            this.Msi.FlushLookupUpdates();
            this.UpdateLayouts();
        }

        /// <summary>
        /// Shows the rows of the edited tables again.
        /// </summary>
        private void UpdateLayouts()
        {
            foreach (MsiTable table in this.Operations.Select(operation => this.Msi.Tables[operation.TableName]).Where(table => table != null).Distinct())
            {
                table.UpdateLayout();
            }
        }
    }
}
