using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Tordadex.Common.Logging;

namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// The history of the operations done on one open package. <see cref="Do"/> records an
    /// operation (the caller applies it with the operation's own Do); undo and redo move through
    /// the list. The zero index is the point where the package was saved. The history is
    /// written to and read from the .mopr file with XmlSerializer.
    /// </summary>
    public class UndoRedoHistory
    {
        private int zeroIndex;

        public UndoRedoHistory()
        {
            this.Operations = new List<BaseUndoRedo>();
        }

        /// <summary>
        /// Raised when an operation is recorded.
        /// </summary>
        public event Action<BaseUndoRedo> OperationAdded;

        /// <summary>
        /// Raised when undo or redo moved: the last operation in force, or null.
        /// </summary>
        public event Action<BaseUndoRedo> OperationChanged;

        /// <summary>
        /// Raised by <see cref="Reload"/>: every operation, and the last one in force.
        /// </summary>
        public event Action<List<BaseUndoRedo>, BaseUndoRedo> OperationReload;

        /// <summary>
        /// Gets or sets the operations in order; those before <see cref="CurrentIndex"/> are in
        /// force.
        /// </summary>
        public List<BaseUndoRedo> Operations { get; set; }

        /// <summary>
        /// Gets or sets how many operations are in force.
        /// </summary>
        public int CurrentIndex { get; set; }

        /// <summary>
        /// Gets or sets the package code of the package the history belongs to.
        /// </summary>
        public string PackageCode { get; set; }

        /// <summary>
        /// Gets or sets whether the history was saved with a transform applied, which must be
        /// applied again before it.
        /// </summary>
        public bool NeedApplyingTransform { get; set; }

        public int Count
        {
            get { return this.Operations.Count; }
        }

        [XmlIgnore]
        public bool CanUndo
        {
            get { return this.CurrentIndex > 0; }
        }

        [XmlIgnore]
        public bool CanRedo
        {
            get { return this.CurrentIndex < this.Operations.Count; }
        }

        /// <summary>
        /// Gets whether the package stands as it was saved.
        /// </summary>
        [XmlIgnore]
        public bool IsZeroState
        {
            get { return this.CurrentIndex == this.zeroIndex; }
        }

        private BaseUndoRedo Current
        {
            get { return this.CurrentIndex > 0 ? this.Operations[this.CurrentIndex - 1] : null; }
        }

        /// <summary>
        /// Records an operation after those in force; the undone ones after them are dropped.
        /// </summary>
        public void Do(BaseUndoRedo operation)
        {
            this.Operations.RemoveRange(this.CurrentIndex, this.Operations.Count - this.CurrentIndex);
            if (this.zeroIndex > this.CurrentIndex)
            {
                this.zeroIndex = -1;
            }

            this.Operations.Add(operation);
            this.CurrentIndex++;
            if (this.OperationAdded != null)
            {
                this.OperationAdded(operation);
            }
        }

        /// <summary>
        /// Undoes the last operation in force; with <paramref name="view"/> the package then shows
        /// the table it changed.
        /// </summary>
        public void Undo(bool view = true)
        {
            if (!this.CanUndo)
            {
                return;
            }

            BaseUndoRedo operation = this.Operations[--this.CurrentIndex];
            operation.Undo();
            this.Moved(view ? operation : null);
        }

        /// <summary>
        /// Does again the first undone operation; with <paramref name="view"/> the package then
        /// shows the table it changed.
        /// </summary>
        public void Redo(bool view = true)
        {
            if (!this.CanRedo)
            {
                return;
            }

            BaseUndoRedo operation = this.Operations[this.CurrentIndex++];
            operation.Do();
            this.Moved(view ? operation : null);
        }

        /// <summary>
        /// Undoes or redoes until <paramref name="operation"/> is the last one in force.
        /// </summary>
        public void ReloadTill(BaseUndoRedo operation)
        {
            int target = this.Operations.IndexOf(operation) + 1;
            if (target == 0)
            {
                return;
            }

            this.MoveTo(target);
        }

        /// <summary>
        /// Undoes every operation.
        /// </summary>
        public void UndoHistory()
        {
            this.MoveTo(0);
        }

        public void SetsZeroIndex(int index)
        {
            this.zeroIndex = index;
        }

        /// <summary>
        /// The package was saved: it stands as the operations in force leave it.
        /// </summary>
        public void ReloadZeroIndex()
        {
            this.zeroIndex = this.CurrentIndex;
        }

        /// <summary>
        /// Forgets every operation; the package as it stands becomes the saved point.
        /// </summary>
        public void ClearStack()
        {
            this.Operations.Clear();
            this.CurrentIndex = 0;
            this.zeroIndex = 0;
        }

        /// <summary>
        /// The transform operations in force, in order.
        /// </summary>
        public List<TransformOperation> GetTransfromOperations()
        {
            return this.Operations.Take(this.CurrentIndex).OfType<TransformOperation>().ToList();
        }

        /// <summary>
        /// The file of the first transform in force, or null.
        /// </summary>
        public string IsContainsTransformOperation()
        {
            TransformOperation transform = this.GetTransfromOperations().FirstOrDefault();
            return transform == null ? null : transform.FileName;
        }

        public bool Exist(TransformOperation operation)
        {
            return this.Contains(operation);
        }

        public bool Contains(BaseUndoRedo operation)
        {
            return this.Operations.Contains(operation);
        }

        /// <summary>
        /// The operation before <paramref name="operation"/>, or null.
        /// </summary>
        public BaseUndoRedo GetPreviousOperation(BaseUndoRedo operation)
        {
            int index = this.Operations.IndexOf(operation);
            return index > 0 ? this.Operations[index - 1] : null;
        }

        public string GetUnicIdentifier()
        {
            return this.PackageCode;
        }

        /// <summary>
        /// Tells the views the whole list again.
        /// </summary>
        public void Reload()
        {
            if (this.OperationReload != null)
            {
                this.OperationReload(this.Operations.ToList(), this.Current);
            }
        }

        /// <summary>
        /// Writes the history to <paramref name="path"/>.
        /// </summary>
        public void Serialize(string path)
        {
            using (var writer = new StreamWriter(path))
            {
                new XmlSerializer(typeof(UndoRedoHistory)).Serialize(writer, this);
            }
        }

        /// <summary>
        /// Reads a history written by <see cref="Serialize"/>, or null when the file cannot be
        /// read as one.
        /// </summary>
        public UndoRedoHistory DeSerialize(string path)
        {
            try
            {
                using (var reader = new StreamReader(path))
                {
                    return (UndoRedoHistory)new XmlSerializer(typeof(UndoRedoHistory)).Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, "Unable to read the operation history '{0}'", path);
                return null;
            }
        }

        /// <summary>
        /// Binds a history read from a file to the package and does its operations in force
        /// again, on a package that does not have them.
        /// </summary>
        public void ReloadHistory(MsiTableCollection tables)
        {
            Msi msi = tables.Select(table => table.Msi).FirstOrDefault();
            foreach (BaseUndoRedo operation in this.Operations.Take(this.CurrentIndex))
            {
                operation.Bind(msi);
                operation.Do();
            }

            BaseUndoRedo.BindAll(this.Operations.Skip(this.CurrentIndex), msi);
        }

        /// <summary>
        /// Binds a history read from a file to a package that has its operations in force
        /// already, and marks the cells they changed; the package counts as saved.
        /// </summary>
        public void ReloadHistoryAsMarked(MsiTableCollection tables)
        {
            Msi msi = tables.Select(table => table.Msi).FirstOrDefault();
            BaseUndoRedo.BindAll(this.Operations, msi);
            BaseUndoRedo.MarkAll(this.Operations.Take(this.CurrentIndex));

            this.zeroIndex = this.CurrentIndex;
        }

        private void MoveTo(int target)
        {
            if (this.CurrentIndex == target)
            {
                return;
            }

            while (this.CurrentIndex > target)
            {
                this.Operations[--this.CurrentIndex].Undo();
            }

            while (this.CurrentIndex < target)
            {
                this.Operations[this.CurrentIndex++].Do();
            }

            this.Moved(null);
        }

        private void Moved(BaseUndoRedo viewed)
        {
            if (viewed != null)
            {
                viewed.View();
            }

            if (this.OperationChanged != null)
            {
                this.OperationChanged(this.Current);
            }
        }
    }
}
