/*
 * Tests for the lookup layer built over an opened package: the directory, feature/component,
 * registry, shortcut and property maps; the foreign-key lookup lists; the XML lookup
 * configuration; and tree edits that rewrite rows through undoable operations. Most tests open a
 * copy of the sample package with the lookups fully loaded, make a change through an operation or
 * a tree item's EditedName, and then check both the rows and the rebuilt maps, often undoing to
 * see both return. AddRows wraps several row additions in one GroupOperation, so the maps are
 * rebuilt once per batch, which one test checks by counting events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Tordadex.MsiEditor.Lookup;
using Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure;
using Tordadex.MsiEditor.Lookup.LookupMaps;
using Tordadex.MsiEditor.UndoRedo;
using Xunit;

namespace Tordadex.MsiEditor.Tests
{
    public class LookupTests
    {
        [Fact]
        public void LoadingBuildsTheTreesAndListsFromTheRows()
        {
            Msi msi = TestPackage.Open(TestPackage.Copy());
            var raised = new List<string>();
            // The handlers record the order of the update events. The expected order is Directory,
            // Feature with RebuildTree true, Registry, Shortcut, Property.
            msi.DirectoryMapsUpdated += (sender, e) => raised.Add("Directory");
            msi.FeatureMapsUpdated += (sender, e) => raised.Add("Feature" + e.RebuildTree);
            msi.RegistryMapsUpdated += (sender, e) => raised.Add("Registry");
            msi.ShortcutUpdated += (sender, e) => raised.Add("Shortcut");
            msi.PropertyMapsUpdated += (sender, e) => raised.Add("Property");
            TestPackage.LoadToEnd(msi);
            LookupMaps maps = msi.LookupMaps;

            Assert.True(maps.IsLoaded && msi.LookupHelper.IsLoaded);
            Assert.Equal(new[] { "Directory", "FeatureTrue", "Registry", "Shortcut", "Property" }, raised);

            DirectoryTreeItem root = maps.DirectoryMap.DirectoryTree.Single();
            Assert.Equal("TARGETDIR", root.Name);
            Assert.Equal(new[] { "ProgramFilesFolder", "ProgramMenuFolder" }, root.Children.Select(item => item.Name));
            var sample = (DirectoryTreeItem)root.Children[0].Children.Single();
            // Depth counts from the root at 0, so TARGETDIR is 0, ProgramFilesFolder 1 and Sample
            // 2. Name is the long name from DefaultDir, and DirectoryId is the row key.
            Assert.Equal(new object[] { "Sample", "INSTALLDIR", false, 2 }, new object[] { sample.Name, sample.DirectoryId, sample.IsSystemFolder, sample.Depth });
            Assert.True(((DirectoryTreeItem)root.Children[0]).IsSystemFolder);
            DirectoryPath installDir = maps.DirectoryMap["INSTALLDIR"];
            // FullTargetPath starts at the system folder and leaves out TARGETDIR, while
            // FullTreePath includes it.
            Assert.Equal(@"ProgramFilesFolder\Sample", installDir.FullTargetPath);
            Assert.Equal(@"TARGETDIR\ProgramFilesFolder\Sample", installDir.FullTreePath);
            Assert.Equal("TARGETDIR", maps.DirectoryMap["ProgramFilesFolder"].Parent.MapItemId);
            // The tree item and the map share one DirectoryPath object, not copies.
            Assert.Same(installDir, ((ExpandedDirId)sample.IdList.Single()).DirectoryPath);
            // An unknown id gives null instead of throwing.
            Assert.Null(maps.DirectoryMap["NoSuchDirectory"]);
            Assert.Equal(@"ProgramFilesFolder\Sample\readme.txt", maps.FileMap["ReadmeFile"].FileTargetPath);
            Assert.Same(maps.FileMap, maps.GetFileMap("File"));
            // The configured root folders are flagged by whether the package has a Directory row
            // for them; the sample has none for DesktopFolder.
            Assert.True(msi.LookupConfig.RootDirectories.Single(folder => folder.DirecotryId == "ProgramFilesFolder").IsExistInCurrentMsi);
            Assert.False(msi.LookupConfig.RootDirectories.Single(folder => folder.DirecotryId == "DesktopFolder").IsExistInCurrentMsi);

            FeatureTreeItem feature = maps.FeatureMap.FeatureTree.Single();
            var component = (ComponentTreeItem)feature.Children.Single();
            Assert.Equal(new[] { "MainFeature", "MainComponent" }, new[] { feature.Name, component.Name });
            // A component's children are grouped by table, one child for each table with rows that
            // point at the component.
            Assert.Equal(new[] { "File", "Registry", "Shortcut" }, component.Children.Select(child => child.Name));
            MsiRowLink link = ((ComponentChildTreeItem)component.Children[0]).LinkedRows.Single();
            // The link's Target is the foreign-key column in the linked table, here Component_ in
            // File.
            Assert.Equal(new[] { "File", "Component_", "ReadmeFile" }, new[] { link.TableName, link.Target, link.Row["File"] });
            Assert.Equal(new object[] { "Main feature", (short)1, null }, new object[] { maps.FeatureMap["MainFeature"].FeatureTitle, maps.FeatureMap["MainFeature"].FeatureLevel, maps.FeatureMap["MainFeature"].Parent });
            Assert.Equal("ReadmeFile", maps.ComponentMap["MainComponent"].KeyPath);
            // ComponentInfo holds the target path of the component's directory.
            Assert.Equal(@"ProgramFilesFolder\Sample", maps.ComponentMap["MainComponent"].ComponentInfo);

            RegistryTreeItem hive = maps.RegistryMap.RegistryTree.Single(item => item.Name == "HKLM");
            // FindTreeItem follows a backslash-separated path of item names, starting from a root
            // item.
            var key = (RegistryTreeItem)TreeItemBase.FindTreeItem(maps.RegistryMap.RegistryTree, @"HKLM\Software\Sample Maker\Sample");
            Assert.Equal(RegistryHive.HKLM, key.RegistryHive);
            // The enum's numeric value is the same one the Registry table uses for that root.
            Assert.Equal((short)2, (short)key.RegistryHive);
            Assert.Equal("SampleRegistry", key.MapItemList.Single().MapItemId);
            // Values hang on the leaf key, not on the hive; FindMapItemsInSubKeys gathers them
            // from the items below.
            Assert.Same(key.MapItemList.Single(), hive.FindMapItemsInSubKeys().Single());
            Assert.Empty(hive.MapItemList);

            Assert.Same(msi.Tables["Shortcut"].Rows.GetByKeys("ReadmeShortcut"), maps.ShortCutItemList.Single().CurrentMsiRow);
            Assert.Equal("Sample value", maps.PropertyMap["SAMPLEPROPERTY"]);
        }

        [Fact]
        public void RenamingADirectorySetsItsNameAndThePathsUnderItFollowUntilUndone()
        {
            Msi msi = OpenLoaded();
            MsiRow installDir = msi.Tables["Directory"].Rows.GetByKeys("INSTALLDIR");
            TreeItemBase sample = TreeItemBase.FindTreeItem(msi.LookupMaps.DirectoryMap.DirectoryTree, @"TARGETDIR\ProgramFilesFolder\Sample");

            // "Sample App" does not fit 8.3, so DefaultDir becomes a "short|long" pair. The whole
            // rename is stored as one GroupOperation, the file paths under the folder are worked
            // out again, and the renamed item is selected.
            sample.EditedName = "Sample App";

            Assert.Equal("SAMPLE~1|Sample App", installDir["DefaultDir"]);
            Assert.IsType<GroupOperation>(msi.UndoRedoHistory.Operations.Single());
            Assert.Equal(@"ProgramFilesFolder\Sample App\readme.txt", msi.LookupMaps.FileMap["ReadmeFile"].FileTargetPath);
            TreeItemBase renamed = TreeItemBase.FindTreeItem(msi.LookupMaps.DirectoryMap.DirectoryTree, @"TARGETDIR\ProgramFilesFolder\Sample App");
            Assert.True(renamed.IsSelected);

            // Undo puts back the plain "Sample" value and the old file path, and Redo selects the
            // renamed item again.
            msi.UndoRedoHistory.Undo();

            Assert.Equal("Sample", installDir["DefaultDir"]);
            Assert.Equal(@"ProgramFilesFolder\Sample\readme.txt", msi.LookupMaps.FileMap["ReadmeFile"].FileTargetPath);

            msi.UndoRedoHistory.Redo();

            Assert.True(TreeItemBase.FindTreeItem(msi.LookupMaps.DirectoryMap.DirectoryTree, @"TARGETDIR\ProgramFilesFolder\Sample App").IsSelected);
        }

        [Fact]
        public void RenamingAComponentRenamesTheRowsAndFormattedTextsThatReferToIt()
        {
            Msi msi = OpenLoaded();
            MsiRow registry = msi.Tables["Registry"].Rows.GetByKeys("SampleRegistry");
            // First puts the formatted reference [$MainComponent] into Value, so the rename must
            // also rewrite formatted text and not only foreign-key columns.
            new EditCellOperation(registry, registry.Table.Columns["Value"], registry["Value"], "[$MainComponent]bin").Do();
            TreeItemBase component = msi.LookupMaps.FeatureMap.FeatureTree.Single().Children.Single();

            // Renaming changes the Component key and every Component_ reference in File, Registry
            // and Shortcut. It also changes the FeatureComponents row, whose two-column key is
            // looked up as "MainFeature.Core".
            component.EditedName = "Core";

            Assert.NotNull(msi.Tables["Component"].Rows.GetByKeys("Core"));
            Assert.Equal("Core", msi.Tables["File"].Rows.GetByKeys("ReadmeFile")["Component_"]);
            Assert.Equal("Core", registry["Component_"]);
            Assert.Equal("[$Core]bin", registry["Value"]);
            Assert.Equal("Core", msi.Tables["Shortcut"].Rows.GetByKeys("ReadmeShortcut")["Component_"]);
            Assert.NotNull(msi.Tables["FeatureComponents"].Rows.GetByKeys("MainFeature.Core"));
            Assert.Equal(new[] { "Core" }, msi.LookupMaps.ComponentMap.Keys);
            Assert.True(TreeItemBase.FindTreeItem(msi.LookupMaps.FeatureMap.FeatureTree, @"MainFeature\Core").IsSelected);

            msi.UndoRedoHistory.Undo();

            Assert.Null(msi.Tables["Component"].Rows.GetByKeys("Core"));
            Assert.Equal("MainComponent", registry["Component_"]);
            Assert.Equal("[$MainComponent]bin", registry["Value"]);
            Assert.NotNull(msi.Tables["FeatureComponents"].Rows.GetByKeys("MainFeature.MainComponent"));
            Assert.Equal("MainComponent", msi.LookupMaps.FeatureMap.FeatureTree.Single().Children.Single().Name);
        }

        [Fact]
        public void DeletingFromTheFeatureTreeDeletesTheLinkedRowsAsOneUndoableOperation()
        {
            Msi msi = OpenLoaded();
            // Each of these tables is expected to hold one row tied to MainComponent; MsiFileHash
            // is tied to it through its File row.
            string[] linked = { "Component", "File", "Registry", "Shortcut", "FeatureComponents", "MsiFileHash" };

            // The linked rows are marked Deleted rather than removed, and all of them make one
            // history entry. The Directory row the component points at stays unchanged.
            msi.LookupMaps.FeatureMap.FeatureTree.Single().Children.Single().DeleteLinkedMapItems();

            Assert.All(linked, table => Assert.Equal(MsiRowState.Deleted, msi.Tables[table].Rows[0].RowState));
            Assert.Equal(1, msi.UndoRedoHistory.Count);
            Assert.Empty(msi.LookupMaps.ComponentMap);
            Assert.Empty(msi.LookupMaps.FeatureMap.FeatureTree.Single().Children);
            Assert.Empty(msi.LookupMaps.ShortCutItemList);
            Assert.Equal(MsiRowState.NotChanged, msi.Tables["Directory"].Rows.GetByKeys("INSTALLDIR").RowState);

            msi.UndoRedoHistory.Undo();

            Assert.All(linked, table => Assert.Equal(MsiRowState.NotChanged, msi.Tables[table].Rows[0].RowState));
            Assert.Equal("MainComponent", msi.LookupMaps.FeatureMap.FeatureTree.Single().Children.Single().Name);

            // A feature takes its component links and the shortcuts advertised to it, not its components.
            msi.LookupMaps.FeatureMap.FeatureTree.Single().DeleteLinkedMapItems();

            // Deleting the feature marks its Feature, FeatureComponents and Shortcut rows, and
            // leaves the Component row as it is.
            Assert.All(new[] { "Feature", "FeatureComponents", "Shortcut" }, table => Assert.Equal(MsiRowState.Deleted, msi.Tables[table].Rows[0].RowState));
            Assert.Equal(MsiRowState.NotChanged, msi.Tables["Component"].Rows[0].RowState);
            Assert.Empty(msi.LookupMaps.FeatureMap.FeatureTree);
        }

        [Fact]
        public void ForeignKeyColumnsListTheKeysOfTheirTablesAndFollowNewRows()
        {
            Msi msi = OpenLoaded();
            LookupHelper helper = msi.LookupHelper;
            var updated = new List<string>();
            helper.LookupStorage.OnLookupsUpdate += (sender, e) => updated.Add(e.TableName);
            // The indexer returns a live ObservableCollection; the same instance is checked again
            // after a row is added and is expected to have changed in place.
            ObservableCollection<string> components = helper.LookupStorage["File", "Component_"];

            Assert.Equal(new[] { "MainComponent" }, components);
            Assert.Equal(new[] { "MainFeature" }, helper.LookupStorage[LookupCollectionType.Feature]);
            // FileName is not a foreign key, so it has no lookup list.
            Assert.Null(helper.LookupStorage["File", "FileName"]);
            Assert.Equal(MsiXmlColumnType.ExtraInfo, msi.Tables["File"].Columns["Component_"].LookupType);
            // Each special item pairs a key with an InfoField. For KeyPath, that is the key of a
            // File or Registry row and the name of its table.
            Assert.Equal(new[] { "ReadmeFile:File", "SampleRegistry:Registry" }, helper.SpecialLookupStorage["Component", "KeyPath"].Select(item => item.Text + ":" + item.InfoField));
            Assert.Contains(helper.SpecialLookupStorage["Component", "Directory_"], item => item.Text == "INSTALLDIR" && item.InfoField == @"ProgramFilesFolder\Sample");
            // Every column that points at Component shares one collection instance.
            Assert.Same(helper.SpecialLookupStorage[SpecialLookupType.Component], helper.SpecialLookupStorage["CreateFolder", "Component_"]);

            // After the new row is added, "Extra" is sorted in ahead of MainComponent, one update
            // event names the Component table, and the special item carries the target path of the
            // row's directory as its info.
            MsiRow row = msi.Tables["Component"].NewRow();
            row["Component"] = "Extra";
            row["Directory_"] = "INSTALLDIR";
            row["Attributes"] = (short)0;
            new AddRowOperation(row).Do();

            Assert.Equal(new[] { "Extra", "MainComponent" }, components);
            Assert.Equal(new[] { "Component" }, updated);
            Assert.Contains(helper.SpecialLookupStorage[SpecialLookupType.Component], item => item.Text == "Extra" && item.InfoField == @"ProgramFilesFolder\Sample");
        }

        [Fact]
        public void TheConfigurationGivesTheAttributeItemsOfAMaskedColumn()
        {
            Msi msi = TestPackage.Open(TestPackage.Copy());
            MsiXmlColumn attributes = msi.LookupConfig["Component", "Attributes"];

            Assert.Equal(MsiXmlColumnType.Masked, attributes.ColumnType);
            // The configuration says Masked, while the column reports its lookup type as Bitfield.
            Assert.Equal(MsiXmlColumnType.Bitfield, msi.Tables["Component"].Columns["Attributes"].LookupType);
            var items = LookupHelper.GenerateMaskedAttributesCollection(attributes.AttributeGroups);
            // The items list each attribute with its value, its group and the group's type. Two
            // entries have no AttributeName; one of them sits at index 3, in the "Key path" group.
            Assert.Equal(new object[] { "LocalOnly", 0, "Run location", "Exclusive" }, new object[] { items[0].AttributeName, items[0].AttributeValue, items[0].AttributeGroup, items[0].GroupType });
            Assert.Equal(new object[] { "SourceOnly", 1 }, new object[] { items[1].AttributeName, items[1].AttributeValue });
            Assert.Null(items[3].AttributeName);
            Assert.Equal("Key path", items[3].AttributeGroup);
            Assert.Equal(2, items.Count(item => item.AttributeName == null));
            Assert.Contains(items, item => item.AttributeName == "Permanent" && item.AttributeValue == 16 && item.GroupType == "Flags");
            // A null group list gives an empty collection, not an exception.
            Assert.Empty(LookupHelper.GenerateMaskedAttributesCollection(null));

            Assert.Equal(new[] { "Component" }, msi.LookupConfig["File", "Component_"].References.Select(reference => reference.Table));
            Assert.Null(msi.LookupConfig["File", "NoSuchColumn"]);
            Assert.Equal(MsiXmlColumnType.None, msi.Tables["File"].Columns["FileName"].LookupType);
            string broken = Path.Combine(TestPackage.NewFolder(), "LookupConfig.xml");
            File.WriteAllText(broken, "<LookupConfig><Columns>");
            // Both malformed XML and a missing file make Deserialize return null.
            Assert.Null(LookupConfig.Deserialize(broken));
            Assert.Null(LookupConfig.Deserialize(Path.Combine(TestPackage.NewFolder(), "missing.xml")));
        }

        [Fact]
        public void DirectoriesResolveLikeWindowsInstallerAndShareTheFolderTheyResolveTo()
        {
            Msi msi = OpenLoaded();
            int directoryEvents = 0;
            msi.DirectoryMapsUpdated += (sender, e) => directoryEvents++;

            // The rows cover a "short|long" name, a "target:source" name in a different letter
            // case, "." for the parent's own folder, a parent that does not exist, and two
            // directories that are each other's parent.
            AddRows(
                msi,
                "Directory",
                new object[] { "DOCS", "INSTALLDIR", "DOCS|Documents" },
                new object[] { "DOCS2", "INSTALLDIR", "documents:src" },
                new object[] { "HERE", "INSTALLDIR", "." },
                new object[] { "ORPHAN", "MISSING", "Orphan" },
                new object[] { "LOOPA", "LOOPB", "A" },
                new object[] { "LOOPB", "LOOPA", "B" });

            DirectoryMap map = msi.LookupMaps.DirectoryMap;
            // Six rows added as one group raise one directory event.
            Assert.Equal(1, directoryEvents);
            Assert.Equal(@"ProgramFilesFolder\Sample\Documents", map["DOCS"].FullTargetPath);
            Assert.Equal(@"ProgramFilesFolder\Sample\documents", map["DOCS2"].FullTargetPath);
            // "." resolves to the parent's path.
            Assert.Equal(@"ProgramFilesFolder\Sample", map["HERE"].FullTargetPath);
            // A row with a missing parent gets no path and no Parent, and the two rows that form a
            // loop get no paths at all.
            Assert.Null(map["ORPHAN"].FullTargetPath);
            Assert.Null(map["ORPHAN"].Parent);
            Assert.Null(map["LOOPA"].FullTargetPath);
            Assert.Null(map["LOOPA"].FullTreePath);
            var sample = (DirectoryTreeItem)TreeItemBase.FindTreeItem(map.DirectoryTree, @"TARGETDIR\ProgramFilesFolder\Sample");
            // Directories that resolve to the same folder share one tree item. DOCS and DOCS2
            // share one even though "Documents" and "documents" differ in case.
            Assert.Equal(new[] { "INSTALLDIR", "HERE" }, sample.IdList.Cast<ExpandedDirId>().Select(id => id.DirectoryPath.MapItemId));
            var documents = (DirectoryTreeItem)sample.Children.Single();
            Assert.Equal(new[] { "DOCS", "DOCS2" }, documents.IdList.Cast<ExpandedDirId>().Select(id => id.DirectoryPath.MapItemId));
            // The row with a missing parent becomes its own root, listed before TARGETDIR, while
            // the two rows that form a loop give no root.
            Assert.Equal(new[] { "ORPHAN", "TARGETDIR" }, map.DirectoryTree.Select(item => item.Name));

            // Renaming a shared item rewrites every row behind it. DOCS2 keeps its ":src" source
            // part, and "Help" fits 8.3, so no "short|long" pair is made.
            documents.EditedName = "Help";

            Assert.Equal("Help:src", msi.Tables["Directory"].Rows.GetByKeys("DOCS2")["DefaultDir"]);
            Assert.Equal(@"ProgramFilesFolder\Sample\Help", msi.LookupMaps.DirectoryMap["DOCS"].FullTargetPath);
        }

        [Fact]
        public void TheFeatureTreeShowsSubFeaturesAndUpdatesComponentChildrenInPlace()
        {
            Msi msi = OpenLoaded();
            var rebuilds = new List<bool>();
            msi.FeatureMapsUpdated += (sender, e) => rebuilds.Add(e.RebuildTree);
            AddRows(msi, "Feature", new object[] { "SubFeature", "MainFeature", null, null, (short)2, (short)1, null, (short)0 });
            FeatureTreeItem main = msi.LookupMaps.FeatureMap.FeatureTree.Single();
            // The feature is expanded so the test can check that the expanded state survives the
            // tree rebuild after the rename below.
            main.IsExpanded = true;
            // Sub-features are listed before components, so index 1 is the component.
            TreeItemBase component = main.Children[1];

            Assert.Equal(new[] { "SubFeature", "MainComponent" }, main.Children.Select(child => child.Name));
            Assert.Same(msi.LookupMaps.FeatureMap["MainFeature"], msi.LookupMaps.FeatureMap["SubFeature"].Parent);
            Assert.Equal(@"MainFeature\SubFeature", main.Children[0].FullPathInTree);

            // The CreateFolder row raises a feature update with RebuildTree false. The same
            // component item is updated in place, listed in UpdatedComponentTreeItems, and given a
            // CreateFolder child sorted first.
            AddRows(msi, "CreateFolder", new object[] { "INSTALLDIR", "MainComponent" });

            Assert.Equal(new[] { true, false }, rebuilds);
            Assert.Same(component, msi.LookupMaps.FeatureMap.UpdatedComponentTreeItems.Single());
            Assert.True(((ComponentTreeItem)component).NeedToUpdateCurrentComponentTreeItem);
            Assert.Equal(new[] { "CreateFolder", "File", "Registry", "Shortcut" }, component.Children.Select(child => child.Name));

            main.Children[0].EditedName = "Extras";

            Assert.True(msi.LookupMaps.FeatureMap.FeatureTree.Single().IsExpanded);
            Assert.Equal("Extras", msi.LookupMaps.FeatureMap.FeatureTree.Single().Children[0].Name);
        }

        [Fact]
        public void RenamingARegistryKeyRenamesItInTheKeysOfItsValues()
        {
            Msi msi = OpenLoaded();
            MsiRow registry = msi.Tables["Registry"].Rows.GetByKeys("SampleRegistry");

            // Renaming a middle key segment rewrites the Key column of each value beneath it, so
            // "Software\Sample Maker\Sample" becomes "Software\Maker\Sample".
            TreeItemBase.FindTreeItem(msi.LookupMaps.RegistryMap.RegistryTree, @"HKLM\Software\Sample Maker").EditedName = "Maker";

            Assert.Equal(@"Software\Maker\Sample", registry["Key"]);
            Assert.NotNull(TreeItemBase.FindTreeItem(msi.LookupMaps.RegistryMap.RegistryTree, @"HKLM\Software\Maker\Sample"));
            // A hive item cannot be renamed; setting its name throws NotSupportedException.
            Assert.Throws<NotSupportedException>(() => msi.LookupMaps.RegistryMap.RegistryTree.First().EditedName = "HKEY");
        }

        [Fact]
        public void EditsThatSkipTheLookupsAreFollowedWhenTheBatchUpdatesThem()
        {
            Msi msi = OpenLoaded();
            MsiRow component = msi.Tables["Component"].Rows[0];
            // With NeedToUpdateLookupStorage false, Do changes the cell but leaves the maps as
            // they were, so the old component name is still listed.
            var edit = new EditCellOperation(component, component.Table.Columns["Component"], "MainComponent", "Renamed") { NeedToUpdateLookupStorage = false };

            edit.Do();

            Assert.True(msi.LookupMaps.ComponentMap.ContainsKey("MainComponent"));

            // UpdateLookups brings the maps up to date for a batch of such edits at once.
            new ReplaceAllOperation(new List<EditCellOperation> { edit }, msi).UpdateLookups();

            Assert.Equal(new[] { "Renamed" }, msi.LookupMaps.ComponentMap.Keys);
        }

        private static Msi OpenLoaded()
        {
            return TestPackage.OpenLoaded(TestPackage.Copy());
        }

        /// <summary>
        /// Adds rows (values in column order) as one operation.
        /// </summary>
        private static void AddRows(Msi msi, string tableName, params object[][] rows)
        {
            MsiTable table = msi.Tables[tableName];
            var operations = new List<BaseUndoRedo>();
            foreach (object[] values in rows)
            {
                MsiRow row = table.NewRow();
                foreach (MsiColumn column in table.Columns)
                {
                    // Values are picked by column.IndexOf, so each array must hold one value for
                    // every column, in the table's column order.
                    row[column.ColumnName] = values[column.IndexOf];
                }

                operations.Add(new AddRowOperation(row));
            }

            var group = new GroupOperation(operations, msi, "Add rows", tableName, null);
            // The group is put into the history and then run, so all the rows go in as one undo
            // entry and the lookups see one batch.
            msi.UndoRedoHistory.Do(group);
            group.Do();
        }
    }
}
