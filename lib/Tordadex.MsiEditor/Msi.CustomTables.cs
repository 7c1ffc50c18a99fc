namespace Tordadex.MsiEditor
{
    /// <summary>
    /// The views the tabs show over the real tables.
    /// </summary>
    public partial class Msi
    {
        private MsiCustomFileTable fileSystemCustomTable;
        private MsiCustomRegistryTable registryCustomTable;
        private MsiCustomPropertyTable propertyCustomTable;

        /// <summary>
        /// The row (not deleted) of <paramref name="tableName"/> with key <paramref name="key"/>, or
        /// null.
        /// </summary>
        internal MsiRow LiveRow(string tableName, string key)
        {
            MsiTable table = this.Tables[tableName];
            MsiRow row = table == null ? null : table.Rows.GetByKeys(key);
            return row == null || row.RowState == MsiRowState.Deleted ? null : row;
        }

        /// <summary>
        /// Gets the files and INI files of the directories selected in the files tab.
        /// </summary>
        public MsiCustomFileTable FileSystemCustomTable
        {
            get { return this.fileSystemCustomTable ?? (this.fileSystemCustomTable = new MsiCustomFileTable(this)); }
        }

        /// <summary>
        /// Gets the values of the keys selected in the registry tab.
        /// </summary>
        public MsiCustomRegistryTable RegistryCustomTable
        {
            get { return this.registryCustomTable ?? (this.registryCustomTable = new MsiCustomRegistryTable(this)); }
        }

        /// <summary>
        /// Gets the properties the properties tab shows.
        /// </summary>
        public MsiCustomPropertyTable PropertyCustomTable
        {
            get { return this.propertyCustomTable ?? (this.propertyCustomTable = new MsiCustomPropertyTable(this)); }
        }
    }
}
