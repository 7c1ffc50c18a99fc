using System.Collections.Generic;
using System.Linq;

namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// Several operations done and undone as one, in order and in reverse.
    /// </summary>
    public class GroupOperation : BaseUndoRedo
    {
        public GroupOperation()
        {
            this.Type = OperationType.UpdateRow;
            this.Operations = new List<BaseUndoRedo>();
            this.Details = new List<string>();
        }

        public GroupOperation(List<BaseUndoRedo> operations, Msi msi, string description, string tableName, List<string> details)
            : this()
        {
            this.Operations = operations;
            this.Msi = msi;
            this.Description = description;
            this.TableName = tableName;
            this.Details = details ?? new List<string>();
        }

        public List<BaseUndoRedo> Operations { get; set; }

        /// <summary>
        /// Gets or sets a line for each sub-operation, shown under the description.
        /// </summary>
        public List<string> Details { get; set; }

        public override void Do()
        {
            foreach (BaseUndoRedo operation in this.Operations)
            {
                operation.Do();
            }
        }

        public override void Undo()
        {
            foreach (BaseUndoRedo operation in Enumerable.Reverse(this.Operations))
            {
                operation.Undo();
            }
        }

        internal override void Bind(Msi msi)
        {
            base.Bind(msi);
            foreach (BaseUndoRedo operation in this.Operations)
            {
                operation.Bind(msi);
            }
        }

        internal override void Mark()
        {
            foreach (BaseUndoRedo operation in this.Operations)
            {
                operation.Mark();
            }
        }
    }
}
