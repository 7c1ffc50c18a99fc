using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Tordadex.Common.Logging;
using Tordadex.MsiEditor.Lookup.LookupMaps;

namespace Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure
{
    /// <summary>
    /// The lookup configuration (LookupConfig.xml beside the program): which columns of the
    /// standard tables refer to which tables, which are formatted, GUIDs or bit flags, the
    /// special lists their editors offer, and the standard folders.
    /// </summary>
    [XmlRoot("LookupConfig")]
    public class LookupConfig
    {
        private Dictionary<string, MsiXmlColumn> columnsByName;

        public LookupConfig()
        {
            this.Columns = new List<MsiXmlColumn>();
            this.RootDirectories = new List<RootDirectory>();
            this.ConfigItems = new List<MsiXmlConfigItem>();
        }

        [XmlArray("Columns")]
        [XmlArrayItem("Column")]
        public List<MsiXmlColumn> Columns { get; set; }

        /// <summary>
        /// Gets or sets the standard folders that a package can have, with their parents.
        /// </summary>
        [XmlArray("RootDirectories")]
        [XmlArrayItem("Directory")]
        public List<RootDirectory> RootDirectories { get; set; }

        /// <summary>
        /// Gets or sets the constants of formatted text.
        /// </summary>
        [XmlArray("ConfigItems")]
        [XmlArrayItem("Item")]
        public List<MsiXmlConfigItem> ConfigItems { get; set; }

        /// <summary>
        /// Gets the configuration of a column, or null when it has none.
        /// </summary>
        public MsiXmlColumn this[string tableName, string columnName]
        {
            get
            {
                if (this.columnsByName == null)
                {
                    var byName = new Dictionary<string, MsiXmlColumn>();
                    foreach (MsiXmlColumn column in this.Columns)
                    {
                        byName[Key(column.Table, column.Name)] = column;
                    }

                    this.columnsByName = byName;
                }

                MsiXmlColumn result;
                return this.columnsByName.TryGetValue(Key(tableName, columnName), out result) ? result : null;
            }
        }

        /// <summary>
        /// Reads the configuration file, or answers null when it cannot be read.
        /// </summary>
        public static LookupConfig Deserialize(string path)
        {
            try
            {
                using (var reader = new StreamReader(path))
                {
                    return (LookupConfig)new XmlSerializer(typeof(LookupConfig)).Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, "Unable to read the lookup configuration '{0}'", path);
                return null;
            }
        }

        /// <summary>
        /// The configured columns that hold keys of <paramref name="tableName"/>.
        /// </summary>
        internal IEnumerable<MsiXmlColumn> ColumnsReferring(string tableName)
        {
            return this.Columns.Where(column => column.RefersTo(tableName));
        }

        /// <summary>
        /// Whether <paramref name="directoryId"/> is a standard folder (or TARGETDIR).
        /// </summary>
        internal bool IsRootDirectory(string directoryId)
        {
            return this.RootDirectories.Any(directory => directory.DirecotryId == directoryId);
        }

        private static string Key(string tableName, string columnName)
        {
            return tableName + "." + columnName;
        }
    }
}
