using System.Collections.Generic;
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
    public class PasteTableOperation : BaseUndoRedo
    {
        private MsiTableInfo tableInfo;
        private MsiTable addedTable;
        private GroupOperation rowOperations;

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

        public override void Do()
        {
            if (this.rowOperations == null)
            {
                this.Prepare();
            }

            if (this.addedTable != null && this.Msi.Tables[this.TableName] == null)
            {
                this.Msi.AddTable(this.addedTable);
            }

            this.rowOperations.Do();
            if (!this.Msi.UndoRedoHistory.Contains(this))
            {
                this.Msi.UndoRedoHistory.Do(this);
            }
        }

        public override void Undo()
        {
            this.rowOperations.Undo();
            if (this.addedTable != null && this.Msi.Tables[this.TableName] == this.addedTable)
            {
                this.Msi.RemoveTable(this.addedTable);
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

        internal override void Bind(Msi msi)
        {
            base.Bind(msi);
            this.rowOperations = null;
            this.addedTable = null;
        }

        private void Prepare()
        {
            if (this.tableInfo == null)
            {
                using (var reader = new StringReader(this.TableInfoXml))
                {
                    this.tableInfo = (MsiTableInfo)new XmlSerializer(typeof(MsiTableInfo)).Deserialize(reader);
                }
            }

            MsiTable table = this.Msi.Tables[this.TableName];
            if (table == null)
            {
                table = this.addedTable = MsiTable.NewTable(
                    this.Msi,
                    this.TableName,
                    this.tableInfo.Columns.Select((column, index) => new MsiColumn(column.Name, new MsiColumnInfo(column.Definition), index, column.IsKey)));
            }

            var operations = new List<BaseUndoRedo>();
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
                    operations.Add(new AddRowOperation(row));
                    continue;
                }

                foreach (MsiColumn column in table.Columns.Where(column => !column.IsKeyColumn && column.DataType != typeof(MsiBinary) && !Equals(existing[column.IndexOf], row[column.IndexOf])))
                {
                    operations.Add(new EditCellOperation(existing, column, existing[column.IndexOf], row[column.IndexOf]));
                }
            }

            this.rowOperations = new GroupOperation(operations, this.Msi, this.Description, this.TableName, null);
        }
    }
}
