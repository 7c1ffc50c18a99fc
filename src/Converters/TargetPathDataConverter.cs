/*
 * Turns a table row plus the loaded lookup maps into a display value about where that row ends up:
 * the full target path of a Directory row, the target path of a File or IniFile row, or the
 * component info of a Component row. Each case reads the row's own key column and looks it up in
 * the matching map. When the key or its path is missing, it returns a translated error text,
 * mostly followed by the key, and rows of other tables, empty keys or absent maps give null.
 */
using System;
using System.Windows.Data;
using Tordadex.MsiEditor.Wpf.ViewModels;
using Tordadex.MsiEditor.Lookup.LookupMaps;
using Tordadex.MsiEditor.Lookup.LookupMaps.Interfaces;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    /// <summary>
    /// Getting the target path info for a row.
    /// </summary>
    public class TargetPathDataConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values != null)
            {
                MsiRowView rowView = values[0] as MsiRowView;
                LookupMaps lookupMaps = values[1] as LookupMaps;

                // Nothing is shown until the maps report they have loaded; before that, and for a
                // binding of the wrong type, the result is null.
                if (rowView == null || lookupMaps == null || !lookupMaps.IsLoaded)
                    return null;

                // We convert cell content depends on column type
                string tableName = rowView.Row.Table.TableName;

                if (!string.IsNullOrEmpty(tableName))
                {
                    switch (tableName)
                    {
                        // If it's Directory table we must return Target object to that path
                        case "Directory":
                            string dirName = "Directory";
                            DirectoryMap directoryMap = lookupMaps.DirectoryMap;
                            // The Directory table's key column is also named Directory, and
                            // ToString on that cell gives the key to look up.
                            string directoryKey = rowView.Row[dirName].ToString();

                            if (directoryMap == null || string.IsNullOrEmpty(directoryKey))
                                break;

                            DirectoryPath path = directoryMap[directoryKey];

                            // A key absent from the map gives the translated
                            // ErrorDirectoryLookupNoDir text, a space and the key, so a missing
                            // key such as MYDIR shows that message followed by " MYDIR".
                            if (path == null)
                                return TranslationByMarkupExtension.ResxTranslationProvider
                                         .TranslateFromResource("ErrorDirectoryLookupNoDir") + " " + directoryKey;

                            // A known directory whose FullTargetPath is null gets the
                            // ErrorDirectoryLookupNoPath text and the key instead.
                            return path.FullTargetPath ?? string.Format("{0} {1}",
                                                                        TranslationByMarkupExtension.
                                                                            ResxTranslationProvider.
                                                                            TranslateFromResource(
                                                                                "ErrorDirectoryLookupNoPath"),
                                                                        directoryKey);
                        case "File":
                        case "IniFile":
                            // If it's a File table we must return targetpath depends on File's component
                            IFileMap fileMap = lookupMaps.GetFileMap(tableName);
                            if (fileMap == null) break;
                            // The map's type decides both which key column is read and which error
                            // text is used: an Include map reads the File column and reports
                            // ErrorFileLookupNoComponent, while any other type reads IniFile and
                            // reports ErrorDirectoryLookupNoDir.
                            string tablePrimary = fileMap.MapType == LookupMapType.Include ? "File" : "IniFile";
                            string value = rowView.Row[tablePrimary].ToString();

                            if (string.IsNullOrEmpty(value))
                                break;

                            var result = fileMap[value];
                            // A found entry with no FileTargetPath and a key the map does not hold
                            // both produce the same text: the type-chosen error message, a space
                            // and the key.
                            if (result != null)
                                return result.FileTargetPath ?? string.Format("{0} {1}",
                                                                              TranslationByMarkupExtension.
                                                                                  ResxTranslationProvider.
                                                                                  TranslateFromResource(
                                                                                      fileMap.MapType ==
                                                                                      LookupMapType.Include
                                                                                          ? "ErrorFileLookupNoComponent"
                                                                                          : "ErrorDirectoryLookupNoDir"),
                                                                              value);

                            return string.Format("{0} {1}",
                                                 TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource
                                                     (fileMap.MapType == LookupMapType.Include
                                                          ? "ErrorFileLookupNoComponent"
                                                          : "ErrorDirectoryLookupNoDir"),
                                                 value);
                        case "Component":
                            // For component we show component info from lookupmaps
                            const string componentName = "Component";
                            ComponentMap componentMap = lookupMaps.ComponentMap;
                            string componentKey = rowView.Row[componentName].ToString();

                            if (componentMap == null || string.IsNullOrEmpty(componentKey))
                                break;

                            ComponentMapItem component = componentMap[componentKey];

                            // Unlike the other cases, a missing component reports
                            // ErrorComponentKeyNotFound without appending the key.
                            if (component == null)
                                return TranslationByMarkupExtension.ResxTranslationProvider
                                    .TranslateFromResource("ErrorComponentKeyNotFound");

                            return component.ComponentInfo;
                    }
                }
            }

            // Reached by every break above (absent map or empty key) and by any table other than
            // the four handled.
            return null;
        }

        /// <summary>
        /// Convert back - not implemented
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
                                    System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
