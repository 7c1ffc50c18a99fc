using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Tordadex.Common.Logging;
using Tordadex.MsiEditor.Exceptions;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// ICE validation: the package as it stands, with a validation module (.cub) merged in, run
    /// as an installer package through the module's _ICESequence; the ICE messages become
    /// results and marks on the tables, rows and cells they name.
    /// </summary>
    public partial class Msi
    {
        // INSTALLLOGMODE_ERROR | WARNING | USER | INFO: the messages the ICEs send.
        private const uint IceMessageFilter = 0x2 | 0x4 | 0x8 | 0x10;

        private readonly List<Model.MsiIceValidationResult> iceValidationResults = new List<Model.MsiIceValidationResult>();

        /// <summary>
        /// Raised when a validation has finished, on the validating thread.
        /// </summary>
        public event Action<Msi> IceValidationResultsChanged;

        public bool IsValidating { get; private set; }

        public IList<Model.MsiIceValidationResult> IceValidationResults
        {
            get { return this.iceValidationResults; }
        }

        /// <summary>
        /// Validates the package with the module at <paramref name="cubPath"/> on a background
        /// thread; <see cref="IceValidationResultsChanged"/> tells when it has finished.
        /// </summary>
        public void Validate(string cubPath)
        {
            this.IsValidating = true;
            this.UnsetValidationResults();
            lock (this.iceValidationResults)
            {
                this.iceValidationResults.Clear();
            }

            var thread = new Thread(() =>
            {
                try
                {
                    this.RunValidation(cubPath);
                }
                catch (Exception ex)
                {
                    Logger.Log(LogLevel.Error, ex, "Validation with '{0}' failed", cubPath);
                }
                finally
                {
                    this.IsValidating = false;
                    if (this.IceValidationResultsChanged != null)
                    {
                        this.IceValidationResultsChanged(this);
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Takes the ICE marks off every table, row and cell.
        /// </summary>
        public void UnsetValidationResults()
        {
            foreach (MsiTable table in this.Tables)
            {
                foreach (MsiRow row in table.Rows)
                {
                    row.ClearIceMarks();
                }

                table.SetIceMarks(false, false);
            }
        }

        /// <summary>
        /// Turns one message of the installer into a result when it is an ICE message
        /// ("ICE \t type \t description \t help \t table \t column \t key \t key ..."), and marks
        /// what it names.
        /// </summary>
        internal void OnIceMessage(string message, string cubName)
        {
            string[] parts = (message ?? string.Empty).TrimEnd('\r', '\n').Split('\t');
            int type;
            if (parts.Length < 3 || !parts[0].StartsWith("ICE", StringComparison.OrdinalIgnoreCase) || !int.TryParse(parts[1], out type))
            {
                return;
            }

            var result = new Model.MsiIceValidationResult
            {
                Ice = parts[0],
                Type = type == 0 ? "Failure" : type == 1 ? "Error" : type == 2 ? "Warning" : "Info",
                Description = parts[2],
                Help = parts.Length > 3 ? parts[3] : null,
                Table = parts.Length > 4 && parts[4].Length > 0 ? parts[4] : null,
                Column = parts.Length > 5 && parts[5].Length > 0 ? parts[5] : null,
                Key = parts.Length > 6 ? parts.Skip(6).ToArray() : null,
                Cub = cubName
            };
            lock (this.iceValidationResults)
            {
                this.iceValidationResults.Add(result);
            }

            MsiTable table = result.Table == null ? null : this.Tables[result.Table];
            if (table == null || (type != 1 && type != 2))
            {
                return;
            }

            table.SetIceMarks(table.IsIceErrorPresent || type == 1, table.IsIceWarningPresent || type == 2);
            MsiRow row = result.Key == null ? null : table.Rows.GetByKeys(MsiRow.GetDictionaryKey(result.Key));
            if (row != null && result.Column != null && table.Columns[result.Column] != null)
            {
                row.SetIceMark(result.Column, type == 1, string.Format("{0}: {1}", result.Ice, result.Description));
            }
        }

        private void RunValidation(string cubPath)
        {
            string copy = this.NewTempFile(".msi");
            this.WriteCopy(copy);
            var actions = new List<string>();
            uint database;
            MsiPInvoke.Check(MsiPInvoke.MsiOpenDatabaseW(copy, MsiPInvoke.MsiDbOpenTransact, out database), "MsiOpenDatabase: " + copy);
            try
            {
                uint cub;
                MsiPInvoke.Check(MsiPInvoke.MsiOpenDatabaseW(cubPath, MsiPInvoke.MsiDbOpenReadOnly, out cub), "MsiOpenDatabase: " + cubPath);
                try
                {
                    uint merged = MsiPInvoke.MsiDatabaseMergeW(database, cub, null);
                    if (merged != MsiPInvoke.ErrorSuccess && merged != MsiPInvoke.ErrorFunctionFailed)
                    {
                        MsiPInvoke.Check(merged, "MsiDatabaseMerge");
                    }
                }
                finally
                {
                    MsiPInvoke.Close(cub);
                }

                MsiPInvoke.Check(MsiPInvoke.MsiDatabaseCommit(database), "MsiDatabaseCommit");
                Query(database, "SELECT `Action`, `Sequence` FROM `_ICESequence` ORDER BY `Sequence`", record => actions.Add(MsiPInvoke.GetString(record, 1)));
            }
            finally
            {
                MsiPInvoke.Close(database);
            }

            string cubName = Path.GetFileName(cubPath);
            MsiPInvoke.InstallUiHandler handler = (context, messageType, message) =>
            {
                this.OnIceMessage(message, cubName);
                return 1;
            };
            uint package;
            MsiPInvoke.Check(MsiPInvoke.MsiOpenPackageW(copy, out package), "MsiOpenPackage: " + copy);
            MsiPInvoke.InstallUiHandler previous = MsiPInvoke.MsiSetExternalUIW(handler, IceMessageFilter, IntPtr.Zero);
            try
            {
                foreach (string action in actions)
                {
                    MsiPInvoke.MsiDoActionW(package, action);
                }
            }
            finally
            {
                MsiPInvoke.MsiSetExternalUIW(previous, IceMessageFilter, IntPtr.Zero);
                MsiPInvoke.Close(package);
                GC.KeepAlive(handler);
            }
        }
    }
}
