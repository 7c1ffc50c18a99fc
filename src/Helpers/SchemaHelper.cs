/*
 * Builds a list of schema numbers from TableBase.SchemaStorage the first time it is read and
 * caches it. Every later read returns that same list, so schemas that become available after the
 * first read are not added.
 */
using System.Collections.Generic;
using Tordadex.MsiEditor.Schema;

namespace Tordadex.MsiEditor.Wpf.Helpers
{
    public static class SchemaHelper
    {
        private static List<short> schemas;

        public static List<short> Schemas
        {
            get
            {
                // Once the list exists, even an empty one, it is returned without looking at the
                // storage again.
                if (schemas != null)
                {
                    return schemas;
                }

                schemas = new List<short>();
                if (TableBase.SchemaStorage != null && TableBase.SchemaStorage.AvailableSchemas != null)
                {
                    schemas.AddRange(TableBase.SchemaStorage.AvailableSchemas);    
                }

                return schemas;
            }
        }
    }
}
