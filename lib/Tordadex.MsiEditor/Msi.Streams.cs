using System.Collections.Generic;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// Streams of the package's _Streams table that are added or taken out (an embedded cabinet
    /// of added files) and kept until the package is written: <see cref="MsiWriter"/> writes them
    /// with the rows, a save forgets them.
    /// </summary>
    public partial class Msi
    {
        /// <summary>
        /// The streams to write by name: the file holding the data, or null for a stream to take
        /// out.
        /// </summary>
        private readonly Dictionary<string, string> pendingStreams = new Dictionary<string, string>();

        /// <summary>
        /// The stream <paramref name="name"/> gets the data of the file <paramref name="filePath"/>
        /// when the package is written.
        /// </summary>
        internal void AddStream(string name, string filePath)
        {
            lock (this.SyncRoot)
            {
                this.pendingStreams[name] = filePath;
            }
        }

        /// <summary>
        /// The stream <paramref name="name"/> is not in the package once it is written.
        /// </summary>
        internal void RemoveStream(string name)
        {
            lock (this.SyncRoot)
            {
                this.pendingStreams[name] = null;
            }
        }

        /// <summary>
        /// Writes the pending streams into the open database: each one is deleted, then inserted
        /// from its file unless it is to be taken out.
        /// </summary>
        internal void WriteStreams()
        {
            foreach (KeyValuePair<string, string> stream in this.pendingStreams)
            {
                this.Execute("DELETE FROM `_Streams` WHERE `Name` = ?", stream.Key);
                if (stream.Value != null)
                {
                    this.Execute("INSERT INTO `_Streams` (`Name`, `Data`) VALUES (?, ?)", stream.Key, new MsiBinary { FilePath = stream.Value });
                }
            }
        }

        /// <summary>
        /// After a save the package holds the pending streams.
        /// </summary>
        private void AcceptStreams()
        {
            this.pendingStreams.Clear();
        }
    }
}
