using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Tordadex.MsiEditor.Exceptions;

namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// Applies a transform (.mst): the transform goes onto a copy of the package as it stands,
    /// and the differences between the copy and the package become row operations, which do and
    /// undo it. While <see cref="ApplyTransformInThread"/> is set, <see cref="Do"/> only asks the
    /// views (through the package) to run it on their worker thread.
    /// </summary>
    public class TransformOperation : BaseUndoRedo
    {
        public TransformOperation()
        {
            this.Type = OperationType.TransformationApply;
        }

        public TransformOperation(Msi msi, string mstPath)
            : this()
        {
            this.Msi = msi;
            this.FileName = mstPath;
            this.TableName = System.IO.Path.GetFileName(mstPath);
            this.Description = string.Format("Apply transform '{0}'", mstPath);
        }

        /// <summary>
        /// Gets or sets the transform file.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Gets or sets whether the transform comes from running a scriptlet.
        /// </summary>
        public bool IsASOperation { get; set; }

        /// <summary>
        /// Sets whether <see cref="Do"/> hands the operation to the views' worker thread.
        /// </summary>
        [XmlIgnore]
        public bool ApplyTransformInThread { get; set; }

        /// <summary>
        /// Gets the row operations the transform made, or null before it was applied.
        /// </summary>
        [XmlIgnore]
        public IList<BaseUndoRedo> Operations { get; private set; }

        /// <exception cref="MsiApplyTransformException">The file is no transform or does not fit.</exception>
        public override void Do()
        {
            if (this.ApplyTransformInThread)
            {
                this.Msi.OnApplyTransformInThread(this);
                return;
            }

            if (this.Operations == null)
            {
                Msi transformed = this.Msi.OpenTransformed(this.FileName);
                try
                {
                    this.Operations = MsiComparer.Compare(this.Msi, transformed);
                }
                finally
                {
                    transformed.Close();
                }
            }

            // The lookups follow all the changes once, with the TransformApplied change below.
            this.Msi.SuspendLookupUpdatesDuring(
                () =>
                {
                    foreach (BaseUndoRedo operation in this.Operations)
                    {
                        if (this.Msi.CancelLoadingTransform)
                        {
                            break;
                        }

                        operation.Do();
                    }
                },
                false);

            this.Msi.SetCurrentTransform(this);
            this.Msi.OnMsiChanged(null, null, null, MsiChangeType.TransformApplied);
        }

        /// <summary>
        /// Takes the transform's changes back. A transform read from a history file, whose changes
        /// this session never made, asks the views to reopen the package instead (with the first
        /// transform applied again when another one stays in force).
        /// </summary>
        public override void Undo()
        {
            TransformOperation previous = this.Msi.UndoRedoHistory.GetTransfromOperations().LastOrDefault(operation => operation != this);
            if (this.Operations == null)
            {
                if (previous != null)
                {
                    this.Msi.OnNeedReopenMsiMst();
                }
                else
                {
                    this.Msi.NeedReloadMsi();
                }

                return;
            }

            this.Msi.SuspendLookupUpdatesDuring(
                () =>
                {
                    foreach (BaseUndoRedo operation in Enumerable.Reverse(this.Operations))
                    {
                        operation.Undo();
                    }
                },
                false);

            this.Msi.SetCurrentTransform(previous);
            this.Msi.OnMsiChanged(null, null, null, MsiChangeType.TransformApplied);
        }

        /// <summary>
        /// Brings the lookups and views of a table the transform changed up to date.
        /// </summary>
        public void UpdateLookup(MsiTable table)
        {
            this.Msi.OnMsiChanged(table, null, null, MsiChangeType.Change);
            table.UpdateLayout();
        }

        internal override void Bind(Msi msi)
        {
            base.Bind(msi);
            this.Operations = null;
        }
    }
}
