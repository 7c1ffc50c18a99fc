using System;
using System.IO;
using Tordadex.Common.Logging;
using Tordadex.MsiEditor.ActiveScripting;
using Tordadex.MsiEditor.Exceptions;
using Tordadex.MsiEditor.UndoRedo;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// Running a scriptlet: the script host works on a copy of the package as it stands, and
    /// what it changed comes back as a transform operation of the history.
    /// </summary>
    public partial class Msi
    {
        /// <summary>
        /// Raised when a scriptlet run has ended, however it ended.
        /// </summary>
        public event Action ActiveScriptingDone;

        /// <summary>
        /// Runs the selected scriptlet of <paramref name="handler"/> on the package: null when it
        /// could not run, true when it changed the package, false when it changed nothing or
        /// reported errors (<see cref="ScriptsHandler.HasScriptErrors"/>).
        /// </summary>
        public bool? Scripts(ScriptsHandler handler)
        {
            try
            {
                string current = this.NewTempFile(".msi");
                this.WriteCopy(current);
                string scripted = this.NewTempFile(".msi");
                File.Copy(current, scripted);
                bool? result = handler.Run(scripted);
                if (result != true)
                {
                    return result;
                }

                string transform = this.NewTempFile(".tmp");
                lock (this.SyncRoot)
                {
                    uint changed;
                    uint reference;
                    MsiPInvoke.Check(MsiPInvoke.MsiOpenDatabaseW(scripted, MsiPInvoke.MsiDbOpenReadOnly, out changed), "MsiOpenDatabase: " + scripted);
                    MsiPInvoke.Check(MsiPInvoke.MsiOpenDatabaseW(current, MsiPInvoke.MsiDbOpenReadOnly, out reference), "MsiOpenDatabase: " + current);
                    try
                    {
                        uint generated = MsiPInvoke.MsiDatabaseGenerateTransformW(changed, reference, transform, 0, 0);
                        if (generated == MsiPInvoke.ErrorNoData)
                        {
                            return false;
                        }

                        MsiPInvoke.Check(generated, "MsiDatabaseGenerateTransform");
                    }
                    finally
                    {
                        MsiPInvoke.Close(changed);
                        MsiPInvoke.Close(reference);
                    }
                }

                var operation = new TransformOperation(this, transform) { IsASOperation = true };
                operation.Do();
                this.UndoRedoHistory.Do(operation);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, "The scriptlet could not run on '{0}'", this.OriginalMsiFilePath);
                return null;
            }
            finally
            {
                if (this.ActiveScriptingDone != null)
                {
                    this.ActiveScriptingDone();
                }
            }
        }
    }
}
