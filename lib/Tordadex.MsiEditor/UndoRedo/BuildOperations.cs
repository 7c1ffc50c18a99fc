using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Tordadex.MsiEditor.FileOperations;
using Tordadex.MsiEditor.FileOperations.Shortcuts;
using Tordadex.MsiEditor.Lookup.MsiStandartTables;
using Tordadex.MsiEditor.Schema;

namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// Works out the changes that add what the Add Files window collected
    /// (<see cref="InfoContainer"/>) to a package, without making them:
    /// the tables the package lacks (<see cref="AddTablesOperations"/>), the new rows
    /// (<see cref="NewRows"/>: Directory, Component, FeatureComponents, Registry, File,
    /// MsiFileHash, Media, IniFile, Icon, Shortcut) and the cells of rows of the package that
    /// change (<see cref="EditCellOperations"/>: replaced files, the LastSequence of a medium).
    /// <see cref="AddFilesOperation"/> makes them.
    /// </summary>
    public class BuildOperations
    {
        /// <summary>
        /// The component the Add Files window puts the shortcuts in.
        /// </summary>
        internal const string ShortcutsComponent = "Shortcuts";

        private const int FileNoncompressed = 0x2000;
        private const int FileCompressed = 0x4000;

        /// <summary>
        /// The files of each new embedded cabinet, by its Media row: source path and File key, in
        /// sequence order.
        /// </summary>
        private static readonly ConditionalWeakTable<MsiRow, List<KeyValuePair<string, string>>> Cabinets = new ConditionalWeakTable<MsiRow, List<KeyValuePair<string, string>>>();

        private readonly Msi msi;
        private readonly InfoContainer info;

        /// <summary>
        /// The tables the package lacks, as the rows for them are made.
        /// </summary>
        private readonly Dictionary<string, MsiTable> newTables = new Dictionary<string, MsiTable>();

        /// <summary>
        /// The short names the package uses, read once when the first short name is made: no row
        /// of the package changes while the operations are worked out.
        /// </summary>
        private readonly Lazy<HashSet<string>> usedShortNames;

        public BuildOperations(Msi msi, InfoContainer info)
        {
            this.msi = msi;
            this.info = info;
            this.usedShortNames = new Lazy<HashSet<string>>(() => ShortNamesHelper.UsedShortNames(msi));
            this.AddTablesOperations = new List<BaseUndoRedo>();
            this.EditCellOperations = new List<EditCellOperation>();
            this.NewRows = new List<MsiRow>();

            foreach (DirectoryInfoContainer directory in info.Directories ?? new List<DirectoryInfoContainer>())
            {
                this.NewRow("Directory", directory.KeyName, BaseInfoContainer.Normalize(directory.Parent), this.FileName(directory.Name));
            }

            List<ComponentInfoContainer> components = info.Components ?? new List<ComponentInfoContainer>();
            foreach (ComponentInfoContainer component in components)
            {
                this.AddComponent(component);
            }

            List<FileInfoContainer> files = components.SelectMany(component => component.Files).Concat(info.Files ?? new List<FileInfoContainer>()).Where(file => !file.IsIgnored).Distinct().ToList();
            List<FileInfoContainer> replaced = files.Where(file => file.ExistingRow != null && info.ExistingFiles != null && info.ExistingFiles.Contains(file)).ToList();
            this.AddFiles(files, replaced);

            foreach (IniFile iniFile in (info.IniFiles ?? new List<IniFile>()).Where(iniFile => iniFile.IsLoadSuccess))
            {
                string fileName = this.FileName(iniFile.FileName);
                foreach (IniFileEntry entry in iniFile.Entries)
                {
                    this.NewRow("IniFile", this.NewKey("IniFile", iniFile.FileName), fileName, iniFile.DirProperty, entry.Section, entry.Key, entry.Value, 0, iniFile.ComponentName);
                }
            }

            foreach (ShellLink link in info.Shortcuts ?? new List<ShellLink>())
            {
                this.AddShortcut(link, files);
            }
        }

        /// <summary>
        /// Gets the operations that add the tables the new rows need and the package lacks.
        /// </summary>
        public List<BaseUndoRedo> AddTablesOperations { get; private set; }

        /// <summary>
        /// Gets the changes of cells of rows of the package.
        /// </summary>
        public List<EditCellOperation> EditCellOperations { get; private set; }

        /// <summary>
        /// Gets the new rows, in the order they go in (a row of a table the package lacks belongs
        /// to a table like the one <see cref="AddTablesOperations"/> adds).
        /// </summary>
        public List<MsiRow> NewRows { get; private set; }

        /// <summary>
        /// The files (source path and File key) of the new embedded cabinet of
        /// <paramref name="mediaRow"/>, or null when it is no such row.
        /// </summary>
        internal static List<KeyValuePair<string, string>> CabinetFiles(MsiRow mediaRow)
        {
            List<KeyValuePair<string, string>> files;
            return Cabinets.TryGetValue(mediaRow, out files) ? files : null;
        }

        /// <summary>
        /// The version and language of a file's version resource; false for an unversioned file.
        /// </summary>
        private static bool GetVersion(string path, out string version, out string language)
        {
            uint versionSize = 64;
            uint languageSize = 64;
            var versionBuffer = new StringBuilder((int)versionSize);
            var languageBuffer = new StringBuilder((int)languageSize);
            uint result = MsiPInvoke.MsiGetFileVersionW(path, versionBuffer, ref versionSize, languageBuffer, ref languageSize);
            if (result == MsiPInvoke.ErrorMoreData)
            {
                versionBuffer = new StringBuilder((int)++versionSize);
                languageBuffer = new StringBuilder((int)++languageSize);
                result = MsiPInvoke.MsiGetFileVersionW(path, versionBuffer, ref versionSize, languageBuffer, ref languageSize);
            }

            version = versionBuffer.ToString();
            language = languageBuffer.ToString();
            if (result == MsiPInvoke.ErrorFileInvalid)
            {
                return false;
            }

            MsiPInvoke.Check(result, "MsiGetFileVersion: " + path);
            return true;
        }

        /// <summary>
        /// The four parts of the file's hash (MsiFileHash.HashPart1 to 4).
        /// </summary>
        private static object[] GetHash(string path)
        {
            var hash = new MsiPInvoke.MsiFileHashInfo { dwFileHashInfoSize = 20 };
            MsiPInvoke.Check(MsiPInvoke.MsiGetFileHashW(path, 0, ref hash), "MsiGetFileHash: " + path);
            return new object[] { hash.dwData0, hash.dwData1, hash.dwData2, hash.dwData3 };
        }

        private static bool SamePath(string first, string second)
        {
            return first != null && second != null && string.Equals(first.TrimEnd('\\', '/'), second.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rows of a loaded table of the package, deleted ones left out (none for a table it lacks).
        /// </summary>
        private IEnumerable<MsiRow> Rows(string tableName)
        {
            MsiTable table = this.msi.Tables[tableName];
            if (table == null)
            {
                return Enumerable.Empty<MsiRow>();
            }

            table.Load();
            return table.Rows.Where(row => row.RowState != MsiRowState.Deleted);
        }

        /// <summary>
        /// The package's table, or a table like the one an <see cref="AddPredefinedTableOperation"/>
        /// (added to <see cref="AddTablesOperations"/>) adds.
        /// </summary>
        private MsiTable Table(string tableName)
        {
            MsiTable table = this.msi.Tables[tableName];
            if (table != null || this.newTables.TryGetValue(tableName, out table))
            {
                return table;
            }

            TableBase schema = TableBase.SchemaStorage.Tables[tableName];
            table = MsiTable.NewTable(this.msi, tableName, schema.NewColumns());
            this.newTables.Add(tableName, table);
            this.AddTablesOperations.Add(new AddPredefinedTableOperation(tableName, this.msi));
            return table;
        }

        /// <summary>
        /// A new row of <paramref name="tableName"/> with <paramref name="values"/> in column order.
        /// </summary>
        private MsiRow NewRow(string tableName, params object[] values)
        {
            MsiTable table = this.Table(tableName);
            MsiRow row = table.NewRow();
            for (int index = 0; index < values.Length && index < table.Columns.Count; index++)
            {
                row.SetValue(table.Columns[index], values[index]);
            }

            this.NewRows.Add(row);
            return row;
        }

        /// <summary>
        /// The Filename value for <paramref name="longName"/> (see
        /// <see cref="ShortNamesHelper.GetFileName(string, Msi)"/>).
        /// </summary>
        private string FileName(string longName)
        {
            return ShortNamesHelper.GetFileName(longName, this.usedShortNames);
        }

        /// <summary>
        /// A key for a new row of <paramref name="tableName"/> named after <paramref name="name"/>
        /// that neither the table nor the new rows have.
        /// </summary>
        private string NewKey(string tableName, string name)
        {
            var taken = new HashSet<string>(this.Rows(tableName).Concat(this.NewRows.Where(row => row.Table.TableName == tableName)).Select(row => row.GetDictionaryKey()));
            return BaseInfoContainer.UniqueKey(name, taken.Contains);
        }

        /// <summary>
        /// Changes a cell of a row of the package, when the value differs.
        /// </summary>
        private void Edit(MsiRow row, string columnName, object value)
        {
            MsiColumn column = row.Table.Columns[columnName];
            value = MsiRow.Convert(column, value);
            if (!Equals(row[column.IndexOf], value))
            {
                this.EditCellOperations.Add(new EditCellOperation(row, column, row[column.IndexOf], value));
            }
        }

        private void AddComponent(ComponentInfoContainer component)
        {
            List<string> fileKeys = component.Files.Where(file => !file.IsIgnored).Select(file => file.KeyName).ToList();
            string keyPath = component.DummyKeyPath != null || fileKeys.Contains(component.KeyPath) ? component.KeyPath : fileKeys.FirstOrDefault();
            int attributes = component.Attribute | (component.DummyKeyPath != null ? (int)ComponentAttributes.Registry : 0);
            this.NewRow("Component", component.KeyName, component.GUID.ToString("B").ToUpperInvariant(), component.DirectoryInfo.KeyName, attributes, null, keyPath);
            this.NewRow("FeatureComponents", this.info.Feature, component.KeyName);
            if (component.DummyKeyPath != null)
            {
                MsiRow registry = this.NewRow("Registry");
                foreach (KeyValuePair<string, object> value in component.DummyKeyPath)
                {
                    registry.SetValue(registry.Table.Columns[value.Key], value.Value);
                }
            }
        }

        /// <summary>
        /// File rows for <paramref name="files"/>, except new values for the rows that those of
        /// <paramref name="replaced"/> replace, with sequences after the package's last one, their
        /// hashes and the medium that holds them.
        /// </summary>
        private void AddFiles(List<FileInfoContainer> files, List<FileInfoContainer> replaced)
        {
            if (this.info.IsCabIgnored || files.Count == 0)
            {
                return;
            }

            bool packageCompressed = this.msi.SummaryInformation.IsCompressed;
            int compression = this.info.IsCompressed == packageCompressed ? 0 : this.info.IsCompressed ? FileCompressed : FileNoncompressed;
            int sequence = this.Rows("File").Select(row => Convert.ToInt32(row["Sequence"])).Concat(this.Rows("Media").Select(row => Convert.ToInt32(row["LastSequence"]))).DefaultIfEmpty(0).Max();
            var cabinetFiles = new List<KeyValuePair<string, string>>();
            foreach (FileInfoContainer file in files)
            {
                sequence++;
                cabinetFiles.Add(new KeyValuePair<string, string>(file.SourcePath, file.KeyName));
                string version;
                string language;
                bool versioned = GetVersion(file.SourcePath, out version, out language);
                int size = (int)new FileInfo(file.SourcePath).Length;
                string component = file.Component != null ? file.Component.KeyName : BaseInfoContainer.Normalize(file.ComponentName);
                MsiRow hashRow = null;
                if (!replaced.Contains(file))
                {
                    this.NewRow("File", file.KeyName, component, this.FileName(file.Name), size, version, language, compression, sequence);
                }
                else
                {
                    MsiRow row = file.ExistingRow;
                    hashRow = this.Rows("MsiFileHash").FirstOrDefault(hash => (string)hash["File_"] == file.KeyName);
                    int attributes = (row["Attributes"] is DBNull ? 0 : Convert.ToInt32(row["Attributes"]) & ~(FileCompressed | FileNoncompressed)) | compression;
                    foreach (KeyValuePair<string, object> value in new Dictionary<string, object> { { "Component_", component }, { "FileSize", size }, { "Version", version }, { "Language", language }, { "Attributes", attributes }, { "Sequence", sequence } })
                    {
                        this.Edit(row, value.Key, value.Value);
                    }
                }

                if (versioned)
                {
                    continue;
                }

                object[] hash = GetHash(file.SourcePath);
                if (hashRow == null)
                {
                    this.NewRow("MsiFileHash", file.KeyName, 0, hash[0], hash[1], hash[2], hash[3]);
                    continue;
                }

                for (int part = 0; part < 4; part++)
                {
                    this.Edit(hashRow, "HashPart" + (part + 1), hash[part]);
                }
            }

            this.AddMedium(sequence, cabinetFiles);
        }

        /// <summary>
        /// The medium of the files up to <paramref name="lastSequence"/>: a new one with a new
        /// embedded cabinet of <paramref name="cabinetFiles"/>, or the chosen one (else the last
        /// one) reaching that far, or a first one for a package without media.
        /// </summary>
        private void AddMedium(int lastSequence, List<KeyValuePair<string, string>> cabinetFiles)
        {
            List<MsiRow> media = this.Rows("Media").ToList();
            if (this.info.IsCompressed && this.info.IsNewCabRequired)
            {
                int diskId = media.Select(row => Convert.ToInt32(row["DiskId"])).DefaultIfEmpty(0).Max() + 1;
                var cabinets = new HashSet<string>(media.Select(row => (row["Cabinet"] as string ?? string.Empty).TrimStart('#')), StringComparer.OrdinalIgnoreCase);
                string cabinet = "Cab" + diskId + ".cab";
                for (int number = diskId + 1; cabinets.Contains(cabinet); number++)
                {
                    cabinet = "Cab" + number + ".cab";
                }

                Cabinets.Add(this.NewRow("Media", diskId, lastSequence, null, "#" + cabinet), cabinetFiles);
                return;
            }

            MsiRow medium = media.FirstOrDefault(row => Convert.ToString(row["DiskId"]) == this.info.SelectedDiskId)
                ?? media.OrderByDescending(row => Convert.ToInt32(row["LastSequence"])).FirstOrDefault();
            if (medium != null)
            {
                this.Edit(medium, "LastSequence", lastSequence);
            }
            else
            {
                this.NewRow("Media", 1, lastSequence);
            }
        }

        /// <summary>
        /// A Shortcut row for <paramref name="link"/> in the directory the files were added to; a
        /// target that is one of <paramref name="files"/> becomes "[#key]", its folder as working
        /// folder that file's directory, and an icon file found on this computer an Icon row.
        /// </summary>
        private void AddShortcut(ShellLink link, List<FileInfoContainer> files)
        {
            FileInfoContainer target = files.FirstOrDefault(file => SamePath(file.SourcePath, link.Target));
            string workingDirectory = target != null && SamePath(Path.GetDirectoryName(target.SourcePath), link.WorkingDirectory) ? target.DirectoryKey : null;
            string iconFile = link.IconLocation == null ? null : Environment.ExpandEnvironmentVariables(link.IconLocation);
            string icon = null;
            if (iconFile != null && File.Exists(iconFile))
            {
                icon = this.NewKey("Icon", Path.GetFileName(iconFile));
                this.NewRow("Icon", icon, new MsiBinary { FilePath = iconFile, Size = new FileInfo(iconFile).Length });
            }

            string name = Path.GetFileNameWithoutExtension(link.ShortCutFile);
            this.NewRow(
                "Shortcut",
                this.NewKey("Shortcut", name),
                this.info.Directory,
                this.FileName(name),
                ShortcutsComponent,
                target != null ? "[#" + target.KeyName + "]" : link.Target ?? link.RelativePath,
                link.Arguments,
                link.Description,
                null,
                icon,
                icon == null ? null : (object)link.IconIndex,
                link.ShowCommand == 3 || link.ShowCommand == 7 ? link.ShowCommand : 1,
                workingDirectory);
        }
    }
}
