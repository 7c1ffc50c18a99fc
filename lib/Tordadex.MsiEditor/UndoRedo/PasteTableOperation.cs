using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// Pastes a copied table (<see cref="MsiTableInfo"/>): a package without that table gets it,
    /// with the copied rows; in a package that has it, rows with a key it has already take the
    /// copied values and the others are added. <see cref="Do"/> records the operation in the
    /// package's history the first time; undo takes the table or the rows back.
    /// </summary>
    public class PasteTableOperation : GroupOperation
    {
        private MsiTableInfo tableInfo;
        private MsiTable addedTable;

        public PasteTableOperation()
        {
            this.Type = OperationType.CreateTable;
        }

        public PasteTableOperation(MsiTableInfo tableInfo, Msi msi, string tableInfoXml)
            : this()
        {
            this.tableInfo = tableInfo;
            this.Msi = msi;
            this.TableInfoXml = tableInfoXml;
            this.TableName = tableInfo.TableName;
            this.Description = string.Format("Paste table '{0}': {1} row(s)", tableInfo.TableName, tableInfo.Rows.Count);
        }

        /// <summary>
        /// Gets or sets the copied table as its XML.
        /// </summary>
        public string TableInfoXml { get; set; }

        /// <summary>
        /// Gets or sets whether the paste adds its table to the package.
        /// </summary>
        public bool AddsTable { get; set; }

        public override void Do()
        {
            if (this.tableInfo != null && this.Operations.Count == 0)
            {
                this.Prepare();
            }
            else if (this.AddsTable && this.addedTable == null && this.Msi.Tables[this.TableName] == null)
            {
                // A history read from its file, on a package without the table.
                this.addedTable = this.NewTable();
            }

            if (this.addedTable != null && this.Msi.Tables[this.TableName] == null)
            {
                this.Msi.AddTable(this.addedTable);
            }

            base.Do();
            if (!this.Msi.UndoRedoHistory.Contains(this))
            {
                this.Msi.UndoRedoHistory.Do(this);
            }
        }

        public override void Undo()
        {
            base.Undo();
            MsiTable table = this.Msi.Tables[this.TableName];
            if (this.AddsTable && table != null && (this.addedTable == null || table == this.addedTable))
            {
                this.addedTable = table;
                this.Msi.RemoveTable(table);
            }
        }

        /// <summary>
        /// Brings the pasted table's view up to date.
        /// </summary>
        public void Initialize()
        {
            MsiTable table = this.Msi.Tables[this.TableName];
            if (table != null)
            {
                table.UpdateLayout();
            }
        }

        /// <summary>
        /// A table with the copied table's columns, not in the package yet.
        /// </summary>
        private MsiTable NewTable()
        {
            if (this.tableInfo == null)
            {
                using (var reader = new StringReader(this.TableInfoXml))
                {
                    this.tableInfo = (MsiTableInfo)new XmlSerializer(typeof(MsiTableInfo)).Deserialize(reader);
                }
            }

            return MsiTable.NewTable(
                this.Msi,
                this.TableName,
                this.tableInfo.Columns.Select((column, index) => new MsiColumn(column.Name, new MsiColumnInfo(column.Definition), index, column.IsKey)));
        }

        private void Prepare()
        {
            MsiTable table = this.Msi.Tables[this.TableName];
            if (table == null)
            {
                table = this.addedTable = this.NewTable();
                this.AddsTable = true;
            }

            foreach (string[] values in this.tableInfo.Rows)
            {
                MsiRow row = table.NewRow();
                foreach (MsiColumn column in table.Columns.Where(column => column.IndexOf < values.Length))
                {
                    row.SetValue(column, values[column.IndexOf]);
                }

                MsiRow existing = this.addedTable == null ? table.Rows.GetByKeys(row.GetDictionaryKey()) : null;
                if (existing == null)
                {
                    this.Operations.Add(new AddRowOperation(row));
                    continue;
                }

                if (existing.RowState == MsiRowState.Deleted)
                {
                    // A row cut from the table comes back.
                    this.Operations.Add(new AddRowOperation(existing));
                }

                foreach (MsiColumn column in table.Columns.Where(column => !column.IsKeyColumn && column.DataType != typeof(MsiBinary) && !Equals(existing[column.IndexOf], row[column.IndexOf])))
                {
                    this.Operations.Add(new EditCellOperation(existing, column, existing[column.IndexOf], row[column.IndexOf]));
                }
            }
        }
    }
}
