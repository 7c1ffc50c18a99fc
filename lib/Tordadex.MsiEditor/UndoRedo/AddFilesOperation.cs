using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tordadex.MsiEditor.FileOperations;
using Tordadex.MsiEditor.Lookup.LookupMaps;

namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// Adds files and folders as one operation, from what <see cref="BuildOperations"/> worked
    /// out: the tables first, then the rows (each by an <see cref="AddRowOperation"/>), then the
    /// changed cells. A new embedded cabinet is written into the package's temporary folder and
    /// goes into the package's _Streams when it is written. Undo takes everything back, the
    /// cabinet too. The operations are kept in <see cref="Operations"/>, which the history file
    /// holds.
    /// </summary>
    public class AddFilesOperation : BaseUndoRedo
    {
        private readonly List<EditCellOperation> editCellOperations;
        private readonly List<BaseUndoRedo> addTablesOperations;
        private readonly List<MsiRow> newRows;
        private bool isBuilt;

        public AddFilesOperation()
        {
            this.Type = OperationType.AddNekRows;
            this.Operations = new List<BaseUndoRedo>();
        }

        public AddFilesOperation(List<EditCellOperation> editCellOperations, List<BaseUndoRedo> addTablesOperations, List<MsiRow> newRows, Msi msi)
            : this()
        {
            this.editCellOperations = editCellOperations;
            this.addTablesOperations = addTablesOperations;
            this.newRows = newRows;
            this.Msi = msi;
            List<MsiRow> files = newRows.Where(row => row.Table.TableName == "File").ToList();
            this.TableName = files.Count > 0 ? "File" : newRows.Select(row => row.Table.TableName).Concat(editCellOperations.Select(operation => operation.TableName)).FirstOrDefault();
            MsiRow component = files.Count == 0 ? null : newRows.FirstOrDefault(row => row.Table.TableName == "Component" && Equals(row["Component"], files[0]["Component_"]));
            this.DirectoryKey = newRows.Where(row => row.Table.TableName == "Directory").Select(row => (string)row["Directory"]).FirstOrDefault() ?? (component == null ? null : (string)component["Directory_"]);
            this.Description = string.Format("Add files: {0} file(s), {1} new row(s), {2} changed cell(s)", files.Count, newRows.Count, editCellOperations.Count);
        }

        /// <summary>
        /// Gets or sets the operations that make the change, in order.
        /// </summary>
        public List<BaseUndoRedo> Operations { get; set; }

        /// <summary>
        /// Gets or sets the directory that showing the operation selects in the directory tree: the
        /// first new folder, else the folder of the first file's new component.
        /// </summary>
        public string DirectoryKey { get; set; }

        /// <summary>
        /// Gets or sets the stream name of the new embedded cabinet, or null.
        /// </summary>
        public string CabinetName { get; set; }

        /// <summary>
        /// Gets or sets the file the new cabinet was written to.
        /// </summary>
        public string CabinetFile { get; set; }

        public override void Do()
        {
            if (!this.isBuilt && this.newRows != null)
            {
                this.WriteCabinet();
            }

            this.Msi.SuspendLookupUpdatesDuring(() =>
            {
                if (!this.isBuilt && this.newRows != null)
                {
                    this.Build();
                }
                else
                {
                    foreach (BaseUndoRedo operation in this.Operations)
                    {
                        operation.Do();
                    }
                }
            }, true);

            if (this.CabinetName != null && File.Exists(this.CabinetFile))
            {
                this.Msi.AddStream(this.CabinetName, this.CabinetFile);
            }
        }

        public override void Undo()
        {
            this.Msi.SuspendLookupUpdatesDuring(() =>
            {
                foreach (BaseUndoRedo operation in Enumerable.Reverse(this.Operations))
                {
                    operation.Undo();
                }
            }, true);

            if (this.CabinetName != null)
            {
                this.Msi.RemoveStream(this.CabinetName);
            }
        }

        /// <summary>
        /// Shows the operation's table (the File table when files were added) and selects its
        /// directory in the directory tree.
        /// </summary>
        public override void View()
        {
            base.View();
            DirectoryPath directory = this.DirectoryKey == null || !this.Msi.LookupMaps.IsLoaded ? null : this.Msi.LookupMaps.DirectoryMap[this.DirectoryKey];
            if (directory != null)
            {
                IEnumerable roots = this.Msi.LookupMaps.DirectoryMap.DirectoryTree;
                TreeItemBase item = TreeItemBase.FindTreeItem(roots, directory.FullTreePath);
                if (item != null)
                {
                    TreeItemBase.SelectItemInTree(roots, item);
                }
            }
        }

        internal override void Bind(Msi msi)
        {
            base.Bind(msi);
            BindAll(this.Operations, msi);
        }

        internal override void Mark()
        {
            MarkAll(this.Operations);
        }

        /// <summary>
        /// Writes the new embedded cabinet, if there is one, before the package changes.
        /// </summary>
        private void WriteCabinet()
        {
            foreach (MsiRow row in this.newRows.Where(row => row.Table.TableName == "Media"))
            {
                List<KeyValuePair<string, string>> files = BuildOperations.CabinetFiles(row);
                if (files != null)
                {
                    string file = this.Msi.NewTempFile(".cab");
                    CabinetBuilder.Create(file, files, true);
                    this.CabinetName = ((string)row["Cabinet"]).Substring(1);
                    this.CabinetFile = file;
                }
            }
        }

        /// <summary>
        /// Does the operations the first time: adds the tables, then each row (in the package's
        /// table of its name), then changes the cells.
        /// </summary>
        private void Build()
        {
            foreach (BaseUndoRedo operation in this.addTablesOperations)
            {
                operation.Do();
                this.Operations.Add(operation);
            }

            foreach (MsiRow row in this.newRows)
            {
                MsiTable table = this.Msi.Tables[row.Table.TableName];
                MsiRow target = row;
                if (table != row.Table)
                {
                    target = table.NewRow();
                    foreach (MsiColumn column in table.Columns)
                    {
                        target.SetValue(column, row[column.IndexOf]);
                    }
                }

                var operation = new AddRowOperation(target);
                operation.Do();
                this.Operations.Add(operation);
            }

            foreach (EditCellOperation operation in this.editCellOperations)
            {
                operation.Do();
                this.Operations.Add(operation);
            }

            this.isBuilt = true;
        }
    }
}
