using System;
using Tordadex.MsiEditor.SoftValidation;
using Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// A column of a table.
    /// </summary>
    public class MsiColumn
    {
        private bool showHex;

        public MsiColumn(string columnName, MsiColumnInfo columnInfo, int index, bool isKeyColumn)
        {
            this.ColumnName = columnName;
            this.ColumnInfo = columnInfo;
            this.IndexOf = index;
            this.IsKeyColumn = isKeyColumn;
        }

        public string ColumnName { get; private set; }

        public MsiColumnInfo ColumnInfo { get; private set; }

        /// <summary>
        /// Gets the type of the values: string, short, int or <see cref="MsiBinary"/>.
        /// </summary>
        public Type DataType
        {
            get { return this.ColumnInfo.Type; }
        }

        /// <summary>
        /// Gets the position of the column in its table (and in each row's values).
        /// </summary>
        public int IndexOf { get; private set; }

        public bool IsKeyColumn { get; private set; }

        /// <summary>
        /// Gets the table of the column.
        /// </summary>
        public MsiTable Table { get; internal set; }

        /// <summary>
        /// Gets the kind of the column in the package's lookup configuration, None when it has
        /// none.
        /// </summary>
        public MsiXmlColumnType LookupType
        {
            get
            {
                LookupConfig config = this.Table == null ? null : this.Table.Msi.LookupConfig;
                MsiXmlColumn column = config == null ? null : config[this.Table.TableName, this.ColumnName];
                return column == null ? MsiXmlColumnType.None : column.ColumnType;
            }
        }

        /// <summary>
        /// Gets or sets whether the grid shows no editor for this column.
        /// </summary>
        public bool IsReadOnly { get; set; }

        /// <summary>
        /// Gets what the soft validation of the package checks this column's values as.
        /// </summary>
        public ValidationColumnType SoftValidationColumnType
        {
            get
            {
                SoftValidationConfig config = this.Table == null ? null : this.Table.Msi.SoftValidationConfig;
                return config == null ? ValidationColumnType.None : config.GetColumnType(this.Table.TableName, this.ColumnName);
            }
        }

        /// <summary>
        /// Gets or sets whether integer values are shown in hexadecimal.
        /// </summary>
        public bool ShowHex
        {
            get
            {
                return this.showHex;
            }

            set
            {
                this.showHex = value;
                if (this.Table != null)
                {
                    this.Table.DefaultView.TriggerShowHex = value;
                }
            }
        }
    }
}
