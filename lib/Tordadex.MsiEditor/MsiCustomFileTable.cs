/*
 * Builds the file view: one row for each live File row whose component sits in a selected
 * directory, and one for each live IniFile row whose DirProperty is selected. The base table calls
 * BuildRows from Fill when the selection is set or a change is reported for one of the four source
 * tables (or for no table). It keeps each view row paired with its real row, and edits reach the
 * real row only through the columns OriginalColumn maps. The target path comes from the lookup
 * maps and is read-only.
 */
using System.Collections.Generic;
using System.Linq;
using Tordadex.MsiEditor.Lookup.MsiStandartTables;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// The files and INI files of the selected directories (a file is in its component's
    /// directory, an INI file in its DirProperty), with their target paths.
    /// </summary>
    public class MsiCustomFileTable : MsiCustomTable
    {
        internal MsiCustomFileTable(Msi msi)
            : base(
                msi,
                MsiCustomTables.FileSystem,
                "FileSystem",
                new[]
                {
                    Column("File", "s72", 0, true, true), Column("Name", "l255", 1), Column("Size", "I4", 2), Column("Version", "S72", 3),
                    Column("Language", "S20", 4), Column("Component", "S72", 5), Column("TargetPath", "S0", 6, false, true)
                })
        {
        }

        /// <summary>
        /// Component and Directory are listed because whether a file is shown depends on its
        /// component's directory.
        /// </summary>
        protected override string[] SourceTables
        {
            get { return new[] { "File", "IniFile", "Component", "Directory" }; }
        }

        protected override IEnumerable<KeyValuePair<MsiRow, MsiRow>> BuildRows()
        {
            Dictionary<string, MsiRow> components = this.Msi.LookupMaps.LiveRows("Component").ToDictionary(row => row.Keys[0].ToString());
            var lookupMaps = this.Msi.LookupMaps;
            foreach (MsiRow file in this.Msi.LookupMaps.LiveRows("File"))
            {
                MsiRow component;
                // A file is left out when its Component_ names no live component, or when that
                // component's Directory_ is not selected.
                if (components.TryGetValue(file["Component_"].ToString(), out component) && this.SelectedIds.Contains(component["Directory_"].ToString()))
                {
                    var item = lookupMaps == null || lookupMaps.FileMap == null ? null : lookupMaps.FileMap[file.Keys[0].ToString()];
                    // The seven names follow the view's columns, and the trailing null gives
                    // DBNull; Row then puts the target path in that slot.
                    yield return this.Row(file, this.ValuesOf(file, "File", "FileName", "FileSize", "Version", "Language", "Component_", null), item == null ? null : item.FileTargetPath);
                }
            }

            foreach (MsiRow ini in this.Msi.LookupMaps.LiveRows("IniFile").Where(row => this.SelectedIds.Contains(row["DirProperty"].ToString())))
            {
                var item = lookupMaps == null || lookupMaps.IniFileMap == null ? null : lookupMaps.IniFileMap[ini.Keys[0].ToString()];
                yield return this.Row(ini, this.ValuesOf(ini, "IniFile", "FileName", null, null, null, "Component_", null), item == null ? null : item.FileTargetPath);
            }
        }

        protected override string OriginalColumn(string tableName, string columnName)
        {
            switch (columnName)
            {
                case "Name": return "FileName";
                case "Component": return "Component_";
                // Example: editing Size on an IniFile row gives null, so the base Edit ignores it,
                // while on a File row it writes FileSize. File and TargetPath always map to null.
                case "Size": return tableName == "File" ? "FileSize" : null;
                case "Version":
                case "Language": return tableName == "File" ? columnName : null;
                default: return null;
            }
        }

        private KeyValuePair<MsiRow, MsiRow> Row(MsiRow original, object[] values, string targetPath)
        {
            values[6] = (object)targetPath ?? System.DBNull.Value;
            return new KeyValuePair<MsiRow, MsiRow>(new MsiCustomFileRow(this, values, original), original);
        }
    }
}
