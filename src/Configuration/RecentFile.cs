/*
 * Holds one recent-file entry: a path, an optional display name that falls back to the path, an
 * optional transform path and a counter. The parameterless constructor and public setters let
 * XmlSerializer rebuild it from the saved list.
 */
using System;

namespace Tordadex.MsiEditor.Wpf.Configuration
{
    public class RecentFile
    {
        private string menuName;
        private string fileTransform;

        public RecentFile() { }

        public RecentFile(string path)
        {
            this.FilePath = path;
        }

        public RecentFile(string path, string menutext)
            : this(path)
        {
            this.MenuName = menutext;
        }

        public string FilePath { get; set; }

        /// <summary>
        /// Returns the stored name unless it is null or empty, then the path; e.g. new
        /// RecentFile("a.msi") gives "a.msi". Since XmlSerializer reads this getter, the fallback
        /// path is written out as the stored name.
        /// </summary>
        public string MenuName
        {
            get
            {
                if (!String.IsNullOrEmpty(menuName))
                {
                    return menuName;
                }
                else
                {
                    return FilePath;
                }
            }
            set
            {
                this.menuName = value;
            }
        }

        public string FileTransform
        {
            get { return fileTransform; }
            set { fileTransform = value; }
        }

        /// <summary>
        /// Starts at zero and is incremented by the manager each time an already-listed path is
        /// saved again.
        /// </summary>
        public Int32 ExecutionCalculator { get; set; }
    }
}
