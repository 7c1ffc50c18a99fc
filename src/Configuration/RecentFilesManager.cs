/*
 * Keeps a most-recent-first list of opened files and persists it as XML at the path given to the
 * constructor, which loads any existing file straight away. Adding trims the list to ten entries.
 * SaveRecentFile, the obsolete overload, SaveRecentFileMst and RemoveRecentFile each rewrite the
 * whole file through SerializeRecentFiles, so disk follows memory after each of them. RecentFiles
 * exposes the same observable instance that is mutated, so bound views see inserts, moves and
 * removals directly. Load and save errors are logged, not rethrown.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.Xml;
using System.Text;
using System.IO;
using Tordadex.Common.Logging;

namespace Tordadex.MsiEditor.Wpf.Configuration
{
    internal class RecentFilesManager
    {
        /// <summary>
        /// Never replaced: LoadRecentList appends into it and RecentFiles hands out this same
        /// instance.
        /// </summary>
        private ObservableCollection<RecentFile> filesList = new ObservableCollection<RecentFile>();

        public RecentFilesManager(String persisterPath)
        {
            this.PersisterPath = persisterPath;
            this.LoadRecentList();
        }

        public String PersisterPath { get; private set; }

        public ObservableCollection<RecentFile> RecentFiles
        {
            get { return this.filesList; }
        }

        /// <summary>
        /// Matches case-insensitively through ToLower and skips entries with no path. A new path
        /// goes to the front, and if that makes eleven entries the last is dropped. A known path
        /// moves to the front and its counter rises; e.g. [A,B,C] plus "c" gives [C,A,B].
        /// </summary>
        public void SaveRecentFile(String path)
        {
            RecentFile existent = filesList.FirstOrDefault(x => (x.FilePath != null && x.FilePath.ToLower() == path.ToLower()));
            if (existent == null)
            {
                filesList.Insert(0, new RecentFile(path));

                if (filesList.Count > 10)
                {
                    filesList.Remove(filesList.Last());
                }
            }
            else
            {
                filesList.Move(this.filesList.IndexOf(existent), 0);
                existent.ExecutionCalculator++;
            }

            SerializeRecentFiles();
        }

        /// <summary>
        /// Unlike the one-argument overload, a known path keeps its position and only its counter
        /// changes; the menu name is used only for new entries.
        /// </summary>
        [Obsolete]
        public void SaveRecentFile(String path, String menuname)
        {
            RecentFile existent = filesList.FirstOrDefault(x => (x.FilePath.ToLower() == path.ToLower()));
            if (existent == null)
            {
                filesList.Insert(0, new RecentFile(path, menuname));

                if (filesList.Count > 10)
                {
                    filesList.Remove(filesList.Last());
                }
            }
            else
            {
                existent.ExecutionCalculator++;
            }

            SerializeRecentFiles();
        }

        /// <summary>
        /// Returns quietly when no file exists. DTD processing is prohibited and no resolver is
        /// set. Entries whose exact path is already listed are skipped, so a second call adds no
        /// duplicates; this comparison is case-sensitive.
        /// </summary>
        public void LoadRecentList()
        {
            if (!File.Exists(PersisterPath))
                return;

            XmlReader reader = new XmlTextReader(this.PersisterPath) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(ObservableCollection<RecentFile>));
                ObservableCollection<RecentFile> deserializedList = (ObservableCollection<RecentFile>)ser.Deserialize(reader);
                foreach (RecentFile deserFile in deserializedList)
                {
                    if (filesList.FirstOrDefault(x => x.FilePath == deserFile.FilePath) == null)
                    {
                        filesList.Add(deserFile);
                    }
                }
            }
            catch (Exception ex)
            {
                // A malformed file is logged and leaves the list as it was.
                Logger.Log(LogLevel.Error, ex, "Error during deserializing recent cubs file.");
            }
            finally
            {
                reader.Close();
            }
        }

        public RecentFile GetByMenuName(String menuname)
        {
            // Case-sensitive substring match on the displayed name, which may be the path; returns
            // the first hit in list order, or null.
            return this.filesList.FirstOrDefault(x => x.MenuName.Contains(menuname));
        }

        public void SaveRecentFileMst(String path, String mstPath)
        {
            // Matches the first entry whose path contains the argument as a substring, not an
            // exact path; with no match the unchanged list is still written out.
            RecentFile existent = filesList.FirstOrDefault(x => (x.FilePath != null && x.FilePath.Contains(path)));
            if (existent != null)
            {
                existent.FileTransform = mstPath;
            }
            SerializeRecentFiles();
        }

        public void RemoveRecentFile(String path)
        {
            // Exact, case-sensitive comparison; the file is rewritten even when nothing was
            // removed.
            if (filesList.FirstOrDefault(x => (x.FilePath == path)) != null)
            {
                RecentFile existent = filesList.FirstOrDefault(x => (x.FilePath == path));
                filesList.Remove(existent);
            }
            SerializeRecentFiles();
        }

        /// <summary>
        /// Clears the transform in memory only; it reaches disk with the next call that serializes.
        /// </summary>
        public void RemoveRecentFileMst(String mstPath)
        {
            RecentFile existent = filesList.FirstOrDefault(x => (x.FileTransform == mstPath));
            if (existent != null)
            {
                existent.FileTransform = null;
            }
        }

        private void SerializeRecentFiles()
        {
            // The parent directory is created only when the file is missing, so the first save can
            // land in a new folder.
            if (!File.Exists(PersisterPath))
            {
                Directory.CreateDirectory(Directory.GetParent(PersisterPath).FullName);
            }

            XmlWriter writer = null;
            try
            {
                // Opening the writer replaces any existing file, so each save writes the full list
                // afresh.
                writer = new XmlTextWriter(this.PersisterPath, System.Text.Encoding.UTF8);

                XmlSerializer serializer = new XmlSerializer(typeof(ObservableCollection<RecentFile>));
                serializer.Serialize(writer, this.filesList);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, "Error during recent files serialization");
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
            }
        }
    }
}
