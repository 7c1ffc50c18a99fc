/*
 * Builds the registry view from the live Registry rows whose own keys are in the selected ids. It
 * refills when the selection is set or when the Registry table changes.
 */
using System.Collections.Generic;
using System.Linq;
using Tordadex.MsiEditor.Lookup.MsiStandartTables;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// The values of the selected registry keys: the Registry rows whose ids are selected.
    /// </summary>
    public class MsiCustomRegistryTable : MsiCustomTable
    {
        internal MsiCustomRegistryTable(Msi msi)
            : base(
                msi,
                MsiCustomTables.Registry,
                "Registry",
                new[] { Column("Registry", "s72", 0, true, true), Column("Name", "L255", 1), Column("Value", "L0", 2), Column("Component", "s72", 3) })
        {
        }

        protected override string[] SourceTables
        {
            get { return new[] { "Registry" }; }
        }

        protected override IEnumerable<KeyValuePair<MsiRow, MsiRow>> BuildRows()
        {
            // The selected ids here are Registry keys, not directories as in the file view.
            return this.Msi.LookupMaps.LiveRows("Registry").Where(row => this.SelectedIds.Contains(row.Keys[0].ToString()))
                .Select(row => new KeyValuePair<MsiRow, MsiRow>(new MsiCustomRegistryRow(this, this.ValuesOf(row, "Registry", "Name", "Value", "Component_"), row), row)).ToList();
        }

        protected override string OriginalColumn(string tableName, string columnName)
        {
            // Component maps to Component_, and the Registry key maps to null so it is never
            // edited. Name and Value map to themselves.
            return columnName == "Component" ? "Component_" : columnName == "Registry" ? null : columnName;
        }
    }
}
