using System;
using System.IO;
using System.Linq;
using Tordadex.MsiEditor.Exceptions;
using Tordadex.MsiEditor.UndoRedo;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// Transforms and comparing: the package's changes as a transform against its file, a
    /// transform applied as row operations, another package compared with this one.
    /// </summary>
    public partial class Msi
    {
        private TransformOperation currentTransform;

        /// <summary>
        /// Raised by a transform operation that should be applied on the UI's worker thread.
        /// </summary>
        public event Action<TransformOperation> ApplyTransformInTheadEvent;

        /// <summary>
        /// Asks the views to reopen the package from its file.
        /// </summary>
        public event Action<Msi> NeedReopenMsi;

        /// <summary>
        /// Asks the views to reopen the package and apply its first transform again.
        /// </summary>
        public event Action<Msi> NeedReopenMsiMst;

        /// <summary>
        /// Raised when <see cref="IsMstLocked"/> changes.
        /// </summary>
        public event Action IsMstLockedChange;

        /// <summary>
        /// Raised when a comparison ends; the flag tells whether it ran.
        /// </summary>
        public event Action<bool> ComparingFinished;

        /// <summary>
        /// Gets or sets whether the transform being applied should stop.
        /// </summary>
        public bool CancelLoadingTransform { get; set; }

        /// <summary>
        /// Gets or sets whether the package is being reopened with its transform.
        /// </summary>
        public bool IsReopening { get; set; }

        /// <summary>
        /// Gets or sets whether the package shows its differences with another package.
        /// </summary>
        public bool IsAlredyComparedMsi { get; set; }

        /// <summary>
        /// Gets whether the last comparison found no difference.
        /// </summary>
        public bool IsEmptyComparation { get; private set; }

        /// <summary>
        /// Gets whether a transform is applied to the package.
        /// </summary>
        public bool ChangedByTransform
        {
            get { return this.currentTransform != null; }
        }

        /// <summary>
        /// Gets the last transform applied to the package, or null.
        /// </summary>
        public TransformOperation CurrentTransformOpearion
        {
            get { return this.currentTransform; }
        }

        /// <summary>
        /// Gets whether the file of the applied transform cannot be written, so that its changes
        /// can only be saved as another transform.
        /// </summary>
        public bool IsMstLocked { get; private set; }

        public void ApplyTransformInThreadClearSubscribers()
        {
            this.ApplyTransformInTheadEvent = null;
        }

        public void ClearComparingEventInvokes()
        {
            this.ComparingFinished = null;
        }

        /// <summary>
        /// Asks the views to reopen the package from its file.
        /// </summary>
        public void NeedReloadMsi()
        {
            this.OnDispatcher(() =>
            {
                if (this.NeedReopenMsi != null)
                {
                    this.NeedReopenMsi(this);
                }
            });
        }

        /// <summary>
        /// Reads the package again from its file, dropping every change in memory.
        /// </summary>
        public void Reopen()
        {
            this.Close();
            this.removedTables.Clear();
            this.SetCurrentTransform(null);
            this.IsAlredyComparedMsi = false;
            this.Load(this.OriginalMsiFilePath);
            BaseUndoRedo.BindAll(this.UndoRedoHistory.Operations, this);

            if (this.dispatcher != null)
            {
                this.LoadToEnd(this.dispatcher);
            }
        }

        /// <summary>
        /// Writes the changes of the package as a transform against its file.
        /// </summary>
        /// <exception cref="MsiException">There is nothing to save, or the transform could not be
        /// written.</exception>
        public void SaveTransform(string path)
        {
            string copy = this.NewTempFile(".msi");
            this.WriteCopy(copy);
            lock (this.SyncRoot)
            {
                uint changed;
                MsiPInvoke.Check(MsiPInvoke.MsiOpenDatabaseW(copy, MsiPInvoke.MsiDbOpenReadOnly, out changed), "MsiOpenDatabase: " + copy);
                try
                {
                    uint result = MsiPInvoke.MsiDatabaseGenerateTransformW(changed, this.database, path, 0, 0);
                    if (result == MsiPInvoke.ErrorNoData)
                    {
                        throw new MsiException("The package has no changes to save as a transform.");
                    }

                    MsiPInvoke.Check(result, "MsiDatabaseGenerateTransform");
                    MsiPInvoke.Check(MsiPInvoke.MsiCreateTransformSummaryInfoW(changed, this.database, path, 0, 0), "MsiCreateTransformSummaryInfo");
                }
                finally
                {
                    MsiPInvoke.Close(changed);
                }
            }
        }

        /// <summary>
        /// Opens the package at <paramref name="path"/> with every table read, to be compared
        /// with <paramref name="baseMsi"/>.
        /// </summary>
        public void LoadAll(string path, Msi baseMsi)
        {
            this.TempFolder = baseMsi.TempFolder;
            this.Load(path);
            foreach (MsiTable table in this.Tables)
            {
                table.Load();
            }

            this.IsLoading = false;
        }

        /// <summary>
        /// Shows the differences with <paramref name="other"/> as changes of this package: its
        /// added, deleted and changed rows and added tables.
        /// </summary>
        public void Compare(Msi other)
        {
            var operations = MsiComparer.Compare(this, other);
            other.Close();
            // The lookups follow all the changes once, with the TransformApplied change below.
            this.SuspendLookupUpdatesDuring(
                () =>
                {
                    foreach (BaseUndoRedo operation in operations)
                    {
                        operation.Do();
                    }
                },
                false);

            this.IsEmptyComparation = operations.Count == 0;
            this.OnMsiChanged(null, null, null, MsiChangeType.TransformApplied);

            // The views wait for the end of a comparison as for the end of an opening.
            this.OnDispatcher(() =>
            {
                if (this.ComparingFinished != null)
                {
                    this.ComparingFinished(true);
                }

                if (this.ResetCursorEvent != null)
                {
                    this.ResetCursorEvent();
                }
            });
        }

        /// <summary>
        /// Raises <see cref="ApplyTransformInTheadEvent"/> for <paramref name="operation"/>.
        /// </summary>
        internal void OnApplyTransformInThread(TransformOperation operation)
        {
            if (this.ApplyTransformInTheadEvent != null)
            {
                this.ApplyTransformInTheadEvent(operation);
            }
        }

        internal void OnNeedReopenMsiMst()
        {
            this.OnDispatcher(() =>
            {
                if (this.NeedReopenMsiMst != null)
                {
                    this.NeedReopenMsiMst(this);
                }
            });
        }

        /// <summary>
        /// Notes the transform now in force (null for none).
        /// </summary>
        internal void SetCurrentTransform(TransformOperation operation)
        {
            this.currentTransform = operation;
            bool locked = operation != null && File.Exists(operation.FileName) && (File.GetAttributes(operation.FileName) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
            if (locked != this.IsMstLocked)
            {
                this.IsMstLocked = locked;
                if (this.IsMstLockedChange != null)
                {
                    this.IsMstLockedChange();
                }
            }
        }

        /// <summary>
        /// A new file name in the temporary folder.
        /// </summary>
        internal string NewTempFile(string extension)
        {
            Directory.CreateDirectory(this.TempFolder);
            return Path.Combine(this.TempFolder, Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>
        /// Writes the package as it stands in memory into a copy at <paramref name="path"/>; the
        /// package itself goes on unchanged.
        /// </summary>
        internal void WriteCopy(string path)
        {
            lock (this.SyncRoot)
            {
                File.Copy(this.OriginalMsiFilePath, path, true);
                File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
                uint copy;
                MsiPInvoke.Check(MsiPInvoke.MsiOpenDatabaseW(path, MsiPInvoke.MsiDbOpenTransact, out copy), "MsiOpenDatabase: " + path);
                uint own = this.database;
                try
                {
                    this.database = copy;
                    new MsiWriter(this).Write(this.removedTables);
                    this.SummaryInformation.Write(copy);
                    MsiPInvoke.Check(MsiPInvoke.MsiDatabaseCommit(copy), "MsiDatabaseCommit");
                }
                finally
                {
                    this.database = own;
                    MsiPInvoke.Close(copy);
                }
            }
        }

        /// <summary>
        /// Applies a transform to a copy of the package as it stands and opens the result.
        /// </summary>
        /// <exception cref="MsiApplyTransformException">The file is no transform or does not fit.</exception>
        internal Msi OpenTransformed(string transformPath)
        {
            string copy = this.NewTempFile(".msi");
            try
            {
                this.WriteCopy(copy);
            }
            catch (MsiException ex)
            {
                throw new MsiApplyTransformException(string.Format("The package could not be copied to apply '{0}'.", transformPath), ex);
            }

            lock (this.SyncRoot)
            {
                uint handle;
                MsiPInvoke.Check(MsiPInvoke.MsiOpenDatabaseW(copy, MsiPInvoke.MsiDbOpenTransact, out handle), "MsiOpenDatabase: " + copy);
                try
                {
                    uint result = MsiPInvoke.MsiDatabaseApplyTransformW(handle, transformPath, 0);
                    if (result != MsiPInvoke.ErrorSuccess)
                    {
                        throw new MsiApplyTransformException(string.Format("The transform '{0}' could not be applied (error {1}).", transformPath, result));
                    }

                    MsiPInvoke.Check(MsiPInvoke.MsiDatabaseCommit(handle), "MsiDatabaseCommit");
                }
                finally
                {
                    MsiPInvoke.Close(handle);
                }
            }

            var transformed = new Msi(new UndoRedoHistory(), this.LookupConfig);
            transformed.LoadAll(copy, this);
            return transformed;
        }
    }
}
