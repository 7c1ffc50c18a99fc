/*
 * Shows the live Property rows that the filters let through, each copied into a plain row that
 * keeps its real row's state. Setting the filters, changing a filter flag, or a change to the
 * Property table rebuilds the rows through Fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tordadex.MsiEditor.Lookup.MsiStandartTables;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// The rows of the Property table that the filters let through.
    /// </summary>
    public class MsiCustomPropertyTable : MsiCustomTable
    {
        /// <summary>
        /// Null while no filters are set, and then every property is shown.
        /// </summary>
        private MsiCustomPropertyTableFilters filters;

        internal MsiCustomPropertyTable(Msi msi)
            : base(msi, MsiCustomTables.Propetry, "Property", new[] { Column("Property", "s72", 0, true, true), Column("Value", "l0", 1) })
        {
            this.Fill();
        }

        /// <summary>
        /// Sets the filters; the rows follow them.
        /// </summary>
        public MsiCustomPropertyTableFilters FiltersProperty
        {
            set
            {
                if (this.filters != null)
                {
                    // The old filters are unhooked first so that they no longer rebuild this view.
                    this.filters.SomePropertyIsChanged -= this.OnFiltersChanged;
                }

                this.filters = value;
                if (this.filters != null)
                {
                    this.filters.SomePropertyIsChanged += this.OnFiltersChanged;
                }

                this.Fill();
            }
        }

        protected override string[] SourceTables
        {
            get { return new[] { "Property" }; }
        }

        protected override IEnumerable<KeyValuePair<MsiRow, MsiRow>> BuildRows()
        {
            // Example: ALLUSERS has no lower-case letter, so it follows ShowPublic, and
            // ProductCode follows ShowPrivate.
            return this.Msi.LookupMaps.LiveRows("Property").Where(row => this.filters == null || this.filters.Shows(row.Keys[0].ToString()))
                .Select(row => new KeyValuePair<MsiRow, MsiRow>(new MsiRow(this, this.ValuesOf(row, "Property", "Value")) { RowState = row.RowState }, row)).ToList();
        }

        protected override string OriginalColumn(string tableName, string columnName)
        {
            // Only Value is edited through the view, because the Property key maps to null.
            return columnName == "Value" ? "Value" : null;
        }

        private void OnFiltersChanged(object sender, EventArgs e)
        {
            this.Fill();
        }
    }
}
