/*
 * Builds lookup maps from the live rows of a package's tables and keeps them current. Update folds
 * the names of the changed tables into MapParts flags through PartsOf, then rebuilds each flagged
 * part in dependency order. Directories come first, because components resolve their folder
 * through the directory map; components come next, because files take their path from the
 * component map; features follow, because the feature tree lists only known components. Each
 * rebuild fills a fresh map and then swaps it in. The directory and feature trees take state from
 * the old tree through TreeItemBase.CopyState, while the registry tree reuses its old items by
 * path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Tordadex.MsiEditor.Helpers;
using Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure;
using Tordadex.MsiEditor.Lookup.LookupMaps.Interfaces;

namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// The maps of a package built from its tables: directories (with target paths and the
    /// directory tree), features and components (with the feature tree), files, INI files,
    /// registry values (with the registry tree), shortcuts, properties and ODBC data sources.
    /// <see cref="Msi"/> builds them when the package is loaded and brings the parts a table
    /// feeds up to date when its rows change. Deleted rows are left out.
    /// </summary>
    public class LookupMaps
    {
        /// <summary>
        /// Config falls back to this shared instance when the package has no lookup configuration
        /// of its own.
        /// </summary>
        private static readonly LookupConfig EmptyConfig = new LookupConfig();

        internal LookupMaps(Msi msi)
        {
            this.Msi = msi;
            // Every map starts empty with its tree collection already set, so readers before the
            // first Update see empty collections rather than null.
            this.DirectoryMap = new DirectoryMap { DirectoryTree = new ObservableCollection<DirectoryTreeItem>() };
            this.FeatureMap = new FeatureMap { FeatureTree = new ObservableCollection<FeatureTreeItem>(), UpdatedComponentTreeItems = new List<ComponentTreeItem>() };
            this.ComponentMap = new ComponentMap();
            this.RegistryMap = new RegistryMap { RegistryTree = new List<RegistryTreeItem>() };
            this.FileMap = new FileMap(LookupMapType.Include);
            this.IniFileMap = new FileMap(LookupMapType.IniFile);
            this.OdbcDataSourceMap = new Dictionary<string, object>();
            this.PropertyMap = new Dictionary<string, string>();
            this.ShortCutItemList = new List<ShortcutItem>();
        }

        /// <summary>
        /// Raised when a table's change brought the maps up to date.
        /// </summary>
        public event EventHandler<UpdateEventArgs> OnMapsUpdated;

        /// <summary>
        /// Set by Update and never reset.
        /// </summary>
        public bool IsLoaded { get; private set; }

        public DirectoryMap DirectoryMap { get; private set; }

        public FeatureMap FeatureMap { get; private set; }

        public ComponentMap ComponentMap { get; private set; }

        public RegistryMap RegistryMap { get; private set; }

        public FileMap FileMap { get; private set; }

        public FileMap IniFileMap { get; private set; }

        /// <summary>
        /// Gets the rows of the ODBCDataSource table by key.
        /// </summary>
        public Dictionary<string, object> OdbcDataSourceMap { get; private set; }

        /// <summary>
        /// Gets the values of the Property table by property.
        /// </summary>
        public Dictionary<string, string> PropertyMap { get; private set; }

        public IEnumerable<ShortcutItem> ShortCutItemList { get; private set; }

        internal Msi Msi { get; private set; }

        internal LookupConfig Config
        {
            get { return this.Msi.LookupConfig ?? EmptyConfig; }
        }

        /// <summary>
        /// The map of the File or the IniFile table, or null for another table.
        /// </summary>
        public IFileMap GetFileMap(string tableName)
        {
            switch (tableName)
            {
                case "File":
                    return this.FileMap;
                case "IniFile":
                    return this.IniFileMap;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The environment variables of this machine, with their values, by name.
        /// </summary>
        public ObservableCollection<SpecialLookupCollectionItem> GetEnvironmentVariables()
        {
            // Reads the current process's environment block on each call and returns a new
            // collection, ordered by name ignoring case through SortCollection.
            return new ObservableCollection<SpecialLookupCollectionItem>(LookupHelper.SortCollection(Environment.GetEnvironmentVariables().Cast<DictionaryEntry>()
                .Select(variable => new SpecialLookupCollectionItem((string)variable.Key, (string)variable.Value))));
        }

        /// <summary>
        /// Brings up to date the parts that <paramref name="tableNames"/> feed (a null name: all)
        /// and answers which.
        /// </summary>
        internal MapParts Update(IEnumerable<string> tableNames)
        {
            // The flags of all names are ORed together: {"File", "Registry"} gives Files |
            // ComponentChildren | Registry. An empty list gives None, so nothing is rebuilt but
            // IsLoaded is still set, and any null name gives All.
            MapParts parts = tableNames.Aggregate(MapParts.None, (all, tableName) => all | this.PartsOf(tableName));
            if ((parts & MapParts.Directories) != 0)
            {
                // Must run before the component rebuild, since BuildComponents resolves each
                // component's folder through FolderPath, which reads DirectoryMap.
                this.BuildDirectories();
            }

            if ((parts & MapParts.Components) != 0)
            {
                // Must run before BuildFiles, which looks up each file's component in ComponentMap
                // to get its folder.
                this.BuildComponents();
            }

            if ((parts & MapParts.Files) != 0)
            {
                this.BuildFiles();
            }

            if ((parts & MapParts.Features) != 0)
            {
                // A full feature rebuild also builds every component's children through
                // BuildFeatureItem, so the in-place update below runs only when features are not
                // rebuilt. A "File" change alone takes that branch; a "Component" change rebuilds
                // the whole tree.
                this.BuildFeatures();
            }
            else if ((parts & MapParts.ComponentChildren) != 0)
            {
                this.UpdateComponentChildren();
            }

            if ((parts & MapParts.Registry) != 0)
            {
                this.BuildRegistry();
            }

            if ((parts & MapParts.Shortcuts) != 0)
            {
                // ToList runs before the assignment, so the old list is still searched: an item
                // whose row is the same object is kept, a new row gets a new item, and items of
                // rows that are gone drop out.
                this.ShortCutItemList = this.LiveRows("Shortcut").Select(row => this.ShortCutItemList.FirstOrDefault(item => item.CurrentMsiRow == row) ?? new ShortcutItem(row)).ToList();
            }

            if ((parts & MapParts.Properties) != 0)
            {
                // A new dictionary is filled and then swapped in; for two rows naming the same
                // property the later one wins, and a null value is stored as an empty string.
                var properties = new Dictionary<string, string>();
                foreach (MsiRow row in this.LiveRows("Property"))
                {
                    properties[Text(row["Property"])] = Text(row["Value"]) ?? string.Empty;
                }

                this.PropertyMap = properties;
            }

            if ((parts & MapParts.OdbcDataSources) != 0)
            {
                // Each value is the row itself, keyed by its first key column as text.
                this.OdbcDataSourceMap = this.LiveRows("ODBCDataSource").ToDictionary(row => Text(row.Keys[0]), row => (object)row);
            }

            this.IsLoaded = true;
            return parts;
        }

        /// <summary>
        /// The parts of the maps that the rows of <paramref name="tableName"/> feed; all for null.
        /// </summary>
        internal MapParts PartsOf(string tableName)
        {
            // A table also feeds every part that reads the parts it feeds: a Directory change
            // alters components' folders and files' paths, and a Component change alters files'
            // paths and the feature tree's components.
            switch (tableName)
            {
                case null:
                    // A null name stands for a change to all tables, as at load.
                    return MapParts.All;
                case "Directory":
                    return MapParts.Directories | MapParts.Components | MapParts.Files;
                case "Component":
                    return MapParts.Components | MapParts.Files | MapParts.Features;
                case "Feature":
                case "FeatureComponents":
                    return MapParts.Features;
                case "File":
                case "IniFile":
                    // These tables hold rows that can appear under components in the feature tree,
                    // so they also flag ComponentChildren.
                    return MapParts.Files | MapParts.ComponentChildren;
                case "Registry":
                    return MapParts.Registry | MapParts.ComponentChildren;
                case "Shortcut":
                    return MapParts.Shortcuts | MapParts.ComponentChildren;
                case "Property":
                    return MapParts.Properties;
                case "ODBCDataSource":
                    return MapParts.OdbcDataSources | MapParts.ComponentChildren;
                default:
                    // Any other table matters only when the configuration has a column of it
                    // referring to Component; its rows then appear under components.
                    return this.Config.ColumnsReferring("Component").Any(column => column.Table == tableName) ? MapParts.ComponentChildren : MapParts.None;
            }
        }

        internal void RaiseMapsUpdated(string tableName)
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave a null delegate to invoke.
            EventHandler<UpdateEventArgs> handler = this.OnMapsUpdated;
            if (handler != null)
            {
                handler(this, new UpdateEventArgs(tableName, true));
            }
        }

        /// <summary>
        /// The roots of the tree that holds items of <paramref name="treeItemType"/>.
        /// </summary>
        internal IEnumerable TreeOf(TreeItemType treeItemType)
        {
            // Feature, Component and ComponentChild items all live in the feature tree, so every
            // type other than Directory and Registry maps to it.
            switch (treeItemType)
            {
                case TreeItemType.Directory:
                    return this.DirectoryMap.DirectoryTree;
                case TreeItemType.Registry:
                    return this.RegistryMap.RegistryTree;
                default:
                    return this.FeatureMap.FeatureTree;
            }
        }

        /// <summary>
        /// The rows of a table that are not deleted; none while the table is missing or not read.
        /// </summary>
        internal List<MsiRow> LiveRows(string tableName)
        {
            MsiTable table = this.Msi.Tables[tableName];
            // A table still loading yields nothing. Deleted rows are filtered out, and each call
            // returns a new list.
            return table == null || table.IsTableloading ? new List<MsiRow>() : table.Rows.Where(row => row.RowState != MsiRowState.Deleted).ToList();
        }

        private static string Text(object value)
        {
            // DBNull, which an empty cell holds, is treated the same as null.
            return value == null || value is DBNull ? null : value.ToString();
        }

        /// <summary>
        /// The target path of a folder named by a directory key or a standard folder.
        /// </summary>
        private string FolderPath(string directoryId)
        {
            // A directory key resolves to its target path. A key missing from the Directory table
            // resolves to itself only when it is a configured root, so a configured
            // "WindowsFolder" without a row gives "WindowsFolder"; otherwise the result is null.
            DirectoryPath directory = this.DirectoryMap[directoryId];
            if (directory != null)
            {
                return directory.FullTargetPath;
            }

            return this.Config.IsRootDirectory(directoryId) ? directoryId : null;
        }

        private void BuildDirectories()
        {
            // For a key used by several rows the first row wins, and rows without a key are
            // skipped.
            var map = new DirectoryMap();
            foreach (MsiRow row in this.LiveRows("Directory"))
            {
                string id = Text(row["Directory"]);
                string parentId = Text(row["Directory_Parent"]);
                string targetName = new MsiPath(Text(row["DefaultDir"])).LongName;
                if (id != null && !map.ContainsKey(id))
                {
                    // A directory that is its own parent is treated as having none, and a "."
                    // target is stored as null, meaning the directory adds no folder of its own.
                    map.Add(id, new DirectoryPath(id, row, parentId == id ? null : parentId, targetName == "." ? null : targetName));
                }
            }

            foreach (DirectoryPath directory in map.Values)
            {
                // Parents are linked only after every row is in the map, because a parent's row
                // can come after its child's; a missing parent gives null.
                directory.Parent = map[directory.ParentId];
            }

            // One set is shared by all resolutions, so a directory already visited, even
            // unresolved, is not walked again.
            var resolving = new HashSet<DirectoryPath>();
            foreach (DirectoryPath directory in map.Values)
            {
                this.ResolveTargetPath(directory, resolving);
            }

            map.DirectoryTree = new ObservableCollection<DirectoryTreeItem>(this.BuildDirectoryTree(map));
            // The old tree is still the one in DirectoryMap here, so state is copied before the
            // new map replaces it.
            TreeItemBase.CopyState(this.DirectoryMap.DirectoryTree, map.DirectoryTree);
            foreach (RootDirectory root in this.Config.RootDirectories)
            {
                // Each configured root is flagged by whether the package's Directory table has a
                // directory with that key.
                root.IsExistInCurrentMsi = map.ContainsKey(root.DirecotryId);
            }

            this.DirectoryMap = map;
        }

        /// <summary>
        /// Resolves a directory's target path as Windows Installer does, with the installer's own
        /// folders (a root, a standard folder) standing for themselves; a broken or circular chain
        /// of parents leaves null.
        /// </summary>
        private string ResolveTargetPath(DirectoryPath directory, HashSet<DirectoryPath> resolving)
        {
            // The method returns early when the path is already set, or when the directory is
            // already in the set. For A whose parent is B and B whose parent is A, resolving A
            // reaches A again through B, so both stay null.
            if (directory.FullTargetPath != null || !resolving.Add(directory))
            {
                return directory.FullTargetPath;
            }

            // With "ProgramFilesFolder" configured as a root, its path is "ProgramFilesFolder"
            // whatever its parent, and a child with target name "App" gets
            // "ProgramFilesFolder\App".
            if (directory.ParentId == null || this.Config.IsRootDirectory(directory.MapItemId))
            {
                directory.FullTargetPath = directory.MapItemId;
            }
            else if (directory.Parent != null)
            {
                string parentPath = this.ResolveTargetPath(directory.Parent, resolving);
                if (parentPath != null)
                {
                    // A "." directory takes its parent's path unchanged, so it names the same
                    // folder.
                    directory.FullTargetPath = directory.TargetName == null ? parentPath : parentPath + "\\" + directory.TargetName;
                }
            }

            return directory.FullTargetPath;
        }

        private IEnumerable<DirectoryTreeItem> BuildDirectoryTree(DirectoryMap map)
        {
            // Only directories with an existing parent are listed as children. A directory whose
            // parent is absent, itself, or missing becomes a root, named by its key and marked as
            // a system folder.
            ILookup<string, DirectoryPath> children = map.Values.Where(directory => directory.Parent != null).ToLookup(directory => directory.ParentId);
            var placed = new HashSet<DirectoryPath>();
            List<DirectoryTreeItem> roots = map.Values.Where(directory => directory.Parent == null).OrderBy(directory => directory.MapItemId, StringComparer.OrdinalIgnoreCase)
                .Select(directory => new DirectoryTreeItem(this, directory.MapItemId, null, directory, true)).ToList();
            foreach (DirectoryTreeItem root in roots)
            {
                // Directories in a cycle of parents are never roots and never reached from one, so
                // they stay out of the tree and keep a null FullTreePath.
                placed.Add(root.Directories[0].DirectoryPath);
                this.FillDirectoryItem(root, children, placed);
            }

            return roots;
        }

        /// <summary>
        /// Adds to <paramref name="item"/> the folders of its directories' children; a child whose
        /// target is "." joins the item itself.
        /// </summary>
        private void FillDirectoryItem(DirectoryTreeItem item, ILookup<string, DirectoryPath> children, HashSet<DirectoryPath> placed)
        {
            var subItems = new List<DirectoryTreeItem>();
            // An index loop is used because AddDirectory appends to Directories inside the loop.
            // Joined "." children are visited too, so with App holding BIN "." and BIN holding
            // Data, Data lands under App.
            for (int index = 0; index < item.Directories.Count; index++)
            {
                DirectoryPath directory = item.Directories[index].DirectoryPath;
                // Every directory joined to the folder gets the folder's tree path.
                directory.FullTreePath = item.FullPathInTree;
                foreach (DirectoryPath child in children[directory.MapItemId].OrderBy(child => child.MapItemId, StringComparer.OrdinalIgnoreCase))
                {
                    if (!placed.Add(child))
                    {
                        continue;
                    }

                    bool isSystemFolder = this.Config.IsRootDirectory(child.MapItemId);
                    // A non-root child with a "." target joins this item instead of getting its
                    // own.
                    if (!isSystemFolder && child.TargetName == null)
                    {
                        item.AddDirectory(child);
                        continue;
                    }

                    string name = isSystemFolder ? child.MapItemId : child.TargetName;
                    // Configured roots always get their own item. Other children with the same
                    // target name, ignoring case, under one folder share an item, so D1 and D2
                    // both named "Common" form one "Common" item listing both.
                    DirectoryTreeItem sameFolder = isSystemFolder ? null : subItems.FirstOrDefault(subItem => !subItem.IsSystemFolder && string.Equals(subItem.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (sameFolder != null)
                    {
                        sameFolder.AddDirectory(child);
                    }
                    else
                    {
                        subItems.Add(new DirectoryTreeItem(this, name, item, child, isSystemFolder));
                    }
                }
            }

            // Children are sorted by name only after all are collected, and each sub-item is
            // filled afterwards, so children of merged directories gather under the shared item.
            item.Children = subItems.OrderBy(subItem => subItem.Name, StringComparer.OrdinalIgnoreCase).Cast<TreeItemBase>().ToList();
            foreach (DirectoryTreeItem subItem in subItems)
            {
                this.FillDirectoryItem(subItem, children, placed);
            }
        }

        private void BuildComponents()
        {
            var map = new ComponentMap();
            foreach (MsiRow row in this.LiveRows("Component"))
            {
                string id = Text(row["Component"]);
                string directory = Text(row["Directory_"]);
                object attributes = row["Attributes"];
                // For a key used by several rows the last row wins. An Attributes value that is
                // not a short gives 0, and a component without a Directory_ gets a null folder.
                map[id] = new ComponentMapItem(id, row, attributes is short ? (short)attributes : 0, Text(row["KeyPath"]), directory == null ? null : this.FolderPath(directory));
            }

            this.ComponentMap = map;
        }

        private void BuildFiles()
        {
            var files = new FileMap(LookupMapType.Include);
            foreach (MsiRow row in this.LiveRows("File"))
            {
                string id = Text(row["File"]);
                ComponentMapItem component = this.ComponentMap[Text(row["Component_"])];
                var name = new MsiPath(Text(row["FileName"]));
                // With component folder "ProgramFilesFolder\App" and FileName
                // "app~1.exe|application.exe", the path is
                // "ProgramFilesFolder\App\application.exe". A missing component or an unresolved
                // folder gives null.
                files[id] = new FileMapItem(id, row, name.ShortName, component == null || component.ComponentInfo == null ? null : component.ComponentInfo + "\\" + name.LongName);
            }

            var iniFiles = new FileMap(LookupMapType.IniFile);
            foreach (MsiRow row in this.LiveRows("IniFile"))
            {
                string id = Text(row["IniFile"]);
                // An empty DirProperty means "WindowsFolder", which resolves only when it exists
                // as a directory or is a configured root.
                string folder = this.FolderPath(Text(row["DirProperty"]) ?? "WindowsFolder");
                var name = new MsiPath(Text(row["FileName"]));
                iniFiles[id] = new FileMapItem(id, row, name.ShortName, folder == null ? null : folder + "\\" + name.LongName);
            }

            this.FileMap = files;
            // Both file maps are swapped in together, after both are built.
            this.IniFileMap = iniFiles;
        }

        private void BuildFeatures()
        {
            var map = new FeatureMap();
            foreach (MsiRow row in this.LiveRows("Feature"))
            {
                string id = Text(row["Feature"]);
                string parentId = Text(row["Feature_Parent"]);
                object display = row["Display"];
                object level = row["Level"];
                object attributes = row["Attributes"];
                // Self-parents are cleared as for directories. A Display that is not a short gives
                // null, and a Level or Attributes that is not a short gives 0.
                map[id] = new FeatureMapItem(id, row)
                {
                    FeatureParentId = parentId == id ? null : parentId,
                    FeatureTitle = Text(row["Title"]),
                    FeatureDescription = Text(row["Description"]),
                    FeatureDisplayLevel = display is short ? (short?)display : null,
                    FeatureLevel = level is short ? (short)level : (short)0,
                    FeatureAttributes = attributes is short ? (short)attributes : (short)0
                };
            }

            foreach (FeatureMapItem feature in map.Values)
            {
                // Linked after all rows are in, since a parent's row can follow its child's.
                feature.Parent = map[feature.FeatureParentId];
            }

            // Several FeatureComponents rows can list one feature, so they are grouped by feature.
            ILookup<string, string> components = this.LiveRows("FeatureComponents").ToLookup(row => Text(row["Feature_"]), row => Text(row["Component_"]));
            // The component links are read once here and shared by every component item of the
            // tree.
            ILookup<string, MsiRowLink> links = this.ComponentLinks();
            // Features caught in a cycle of parents never have a null Parent, so they are neither
            // top items nor reached, and are left out of the tree.
            var placed = new HashSet<FeatureMapItem>();
            map.FeatureTree = new ObservableCollection<FeatureTreeItem>(OrderFeatures(map.Values.Where(feature => feature.Parent == null))
                .Select(feature => this.BuildFeatureItem(feature, null, map, components, links, placed)).ToList());
            map.UpdatedComponentTreeItems = new List<ComponentTreeItem>();
            TreeItemBase.CopyState(this.FeatureMap.FeatureTree, map.FeatureTree);
            this.FeatureMap = map;
        }

        private static IEnumerable<FeatureMapItem> OrderFeatures(IEnumerable<FeatureMapItem> features)
        {
            // Ordered by Display, then by key ignoring case. A null Display sorts last through
            // short.MaxValue, so Display 2, null, 1 is ordered 1, 2, null.
            return features.OrderBy(feature => feature.FeatureDisplayLevel ?? short.MaxValue).ThenBy(feature => feature.MapItemId, StringComparer.OrdinalIgnoreCase);
        }

        private FeatureTreeItem BuildFeatureItem(FeatureMapItem feature, TreeItemBase parent, FeatureMap map, ILookup<string, string> components, ILookup<string, MsiRowLink> links, HashSet<FeatureMapItem> placed)
        {
            placed.Add(feature);
            var item = new FeatureTreeItem(this, feature.MapItemId, parent);
            var children = new List<TreeItemBase>();
            // ToList fixes the sub-features before recursion adds to placed, so later additions
            // cannot change this feature's list.
            foreach (FeatureMapItem subFeature in OrderFeatures(map.Values.Where(candidate => candidate.Parent == feature && !placed.Contains(candidate))).ToList())
            {
                children.Add(this.BuildFeatureItem(subFeature, item, map, components, links, placed));
            }

            // Components come after sub-features. Only those in ComponentMap are listed, each
            // once, sorted by key ignoring case.
            foreach (string component in components[feature.MapItemId].Where(component => this.ComponentMap.ContainsKey(component)).Distinct().OrderBy(component => component, StringComparer.OrdinalIgnoreCase))
            {
                var componentItem = new ComponentTreeItem(this, component, item);
                componentItem.Children = this.ComponentChildren(componentItem, links);
                children.Add(componentItem);
            }

            item.Children = children;
            return item;
        }

        /// <summary>
        /// The rows that belong to components through a configured foreign key (other than the
        /// feature links), by component.
        /// </summary>
        private ILookup<string, MsiRowLink> ComponentLinks()
        {
            var links = new List<KeyValuePair<string, MsiRowLink>>();
            // References from FeatureComponents and from the Component table itself are left out,
            // so only other tables' rows become component children.
            foreach (MsiXmlColumn reference in this.Config.ColumnsReferring("Component").Where(column => column.Table != "FeatureComponents" && column.Table != "Component"))
            {
                MsiTable table = this.Msi.Tables[reference.Table];
                MsiColumn column = table == null ? null : table.Columns[reference.Name];
                if (column != null)
                {
                    // Each link records the row and the column that holds the component key.
                    links.AddRange(this.LiveRows(reference.Table).Select(row => new KeyValuePair<string, MsiRowLink>(Text(row[column.IndexOf]), new MsiRowLink(row, "Component", column.ColumnName, false))));
                }
            }

            // Rows whose component cell is empty are dropped.
            return links.Where(link => link.Key != null).ToLookup(link => link.Key, link => link.Value);
        }

        private List<TreeItemBase> ComponentChildren(ComponentTreeItem component, ILookup<string, MsiRowLink> links)
        {
            // The component's links are grouped into one child per table, sorted by table name
            // ignoring case.
            return links[component.Name].GroupBy(link => link.TableName).OrderBy(table => table.Key, StringComparer.OrdinalIgnoreCase)
                .Select(table => (TreeItemBase)new ComponentChildTreeItem(this, table.Key, component, table)).ToList();
        }

        /// <summary>
        /// Gives the component items of the feature tree their present children, in place, and
        /// lists those whose children changed.
        /// </summary>
        private void UpdateComponentChildren()
        {
            ILookup<string, MsiRowLink> links = this.ComponentLinks();
            var updated = new List<ComponentTreeItem>();
            foreach (ComponentTreeItem component in TreeItemBase.Walk(this.FeatureMap.FeatureTree).OfType<ComponentTreeItem>())
            {
                List<TreeItemBase> children = this.ComponentChildren(component, links);
                // The rebuilt children are compared with the current ones by a text of table names
                // and row keys, such as "File:F1,F2;Registry:R1". When the texts match, the
                // existing child items stay in place.
                component.NeedToUpdateCurrentComponentTreeItem = Signature(children) != Signature(component.Children);
                if (component.NeedToUpdateCurrentComponentTreeItem)
                {
                    component.Children = children;
                    updated.Add(component);
                }
            }

            // The list is replaced on each run, so it names only the components changed by the
            // latest update.
            this.FeatureMap.UpdatedComponentTreeItems = updated;
        }

        private static string Signature(IEnumerable<TreeItemBase> children)
        {
            return string.Join(";", children.Cast<ComponentChildTreeItem>().Select(child => child.Name + ":" + string.Join(",", child.LinkedRows.Select(link => link.Row.GetDictionaryKey()))));
        }

        private void BuildRegistry()
        {
            var map = new RegistryMap();
            // The old tree's items are indexed by path so that items at unchanged paths are
            // reused.
            Dictionary<string, TreeItemBase> items = TreeItemBase.Walk(this.RegistryMap.RegistryTree).ToDictionary(item => item.FullPathInTree);
            // One root per RegistryHive value, ordered by its number; each is built even when no
            // row uses it.
            List<RegistryTreeItem> roots = Enum.GetValues(typeof(RegistryHive)).Cast<RegistryHive>().OrderBy(hive => (int)hive)
                .Select(hive => this.RegistryItem(items, hive.ToString(), null, hive)).ToList();
            foreach (MsiRow row in this.LiveRows("Registry"))
            {
                object root = row["Root"];
                // The Root cell is matched to a hive by number. A row whose Root is not a short or
                // matches no hive is skipped and kept out of the map.
                RegistryTreeItem item = root is short ? roots.FirstOrDefault(hive => (int)hive.RegistryHive == (short)root) : null;
                if (item == null)
                {
                    continue;
                }

                // The key's parts are walked from the hive down, reusing a child whose name
                // matches ignoring case and creating a missing one.
                foreach (string name in RegistryTreeItem.SplitKey(Text(row["Key"])))
                {
                    RegistryTreeItem subKey = (RegistryTreeItem)item.Children.FirstOrDefault(child => string.Equals(child.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (subKey == null)
                    {
                        subKey = this.RegistryItem(items, name, item, item.RegistryHive);
                        item.Children.Add(subKey);
                    }

                    item = subKey;
                }

                string id = Text(row["Registry"]);
                // When two rows share an id the map keeps the later one, yet each row is added to
                // the item of its own key.
                map[id] = new RegistryMapItem(id, row);
                item.AddMapItem(map[id]);
            }

            foreach (TreeItemBase item in TreeItemBase.Walk(roots))
            {
                // Children are sorted only after all rows are placed, through every level of the
                // tree.
                item.Children.Sort((first, second) => StringComparer.OrdinalIgnoreCase.Compare(first.Name, second.Name));
            }

            map.RegistryTree = roots;
            this.RegistryMap = map;
        }

        /// <summary>
        /// The item of the tree before at the same path, emptied, so that it keeps its states and
        /// whoever holds it sees its new children; a new item when there was none.
        /// </summary>
        private RegistryTreeItem RegistryItem(Dictionary<string, TreeItemBase> items, string name, RegistryTreeItem parent, RegistryHive hive)
        {
            TreeItemBase item;
            // The lookup path is the parent's FullPathInTree, a backslash and the name, or the
            // hive name for a root. An old item is found only when that text equals its
            // FullPathInTree.
            if (!items.TryGetValue(parent == null ? name : parent.FullPathInTree + "\\" + name, out item))
            {
                // With no old item at that path, a new item is made.
                return new RegistryTreeItem(this, name, parent, hive);
            }

            ((RegistryTreeItem)item).Clear();
            // The old item is returned after being emptied, and is filled again by the rows that
            // follow.
            return (RegistryTreeItem)item;
        }
    }
}
