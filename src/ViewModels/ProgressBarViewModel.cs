/*
 * Runs a transform operation on a BackgroundWorker while a progress window is shown, then applies
 * the outcome on the UI side. The four-argument constructor supplies the Msi, its MsiViewModel and
 * the TransformOperation. ApplyTransform starts the worker, BwDoWork runs the operation and packs
 * the outcome into an object array, and BwRunWorkerCompleted updates the undo history, the changed
 * flag, the shown file name and table lookups before raising CloseWindowEvent. CancelOperation
 * sets the Msi's cancel flag. BwDoWork copies that flag into the worker's cancelled state, so the
 * completion handler reloads the Msi and its history instead of recording the transform.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Tordadex.Common.Logging;
using Tordadex.MsiEditor.ActiveScripting;
using Tordadex.MsiEditor.Exceptions;
using Tordadex.MsiEditor.UndoRedo;
using Tordadex.MsiEditor.Wpf.Commands;
using Tordadex.MsiEditor.Wpf.Notifications;
using TranslationByMarkupExtension;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    public class ProgressBarViewModel : ViewModelBase, IDisposable
    {
        public delegate void CloseWindowEventHandler();       

        private BackgroundWorker bw = new BackgroundWorker();
        private int _value;
        private bool enadleCancelButton;
        private string fileName;
        private ScriptsHandler handler;
        private bool isWait;
        private Msi msi;
        private MsiViewModel msiViewModel;
        private TransformOperation CurrentTransform;
        private string text;
        private Command cancelCommand;

        /// <summary>
        /// This constructor alone leaves msi and CurrentTransform unset and applyTransform false,
        /// so ApplyTransform and CancelOperation do nothing for such an instance.
        /// </summary>
        public ProgressBarViewModel(int value, string text)
        {
            this._value = value;
            this.isWait = true;
            this.text = text;
            this.EnableCancelButton = true;
            this.bw.DoWork += this.BwDoWork;
            this.bw.WorkerSupportsCancellation = true;
            this.bw.RunWorkerCompleted += this.BwRunWorkerCompleted;
        }

        public ProgressBarViewModel(int value, string text, MsiViewModel model, TransformOperation transformOpr)
            : this(value, text)
        {
            this.msi = model.Msi;
            this.msiViewModel = model;
            this.fileName = transformOpr.FileName;
            // Arms ApplyTransform and CancelOperation; the completion handler clears this flag
            // once the run ends without cancellation.
            this.applyTransform = true;
            this.CurrentTransform = transformOpr;            
        }

        public event CloseWindowEventHandler CloseWindowEvent;

        public bool EnableCancelButton
        {
            get { return this.enadleCancelButton; }
            set
            {
                this.enadleCancelButton = value;
                OnPropertyChanged("EnableCancelButton");
            }
        }

        public static bool? ScriptResult { get; set; }

        public bool ExecScript { get; set; }

        public bool IsWait
        {
            get
            {
                return this.isWait;
            }

            set
            {
                this.isWait = value;
                this.OnPropertyChanged("IsWait");
            }
        }

        public Command CancelCommand
        {
            get
            {
                return this.cancelCommand ?? new Command(param => this.CancelOperation(), null);
            }
        }

        public string Text
        {
            get
            {
                return this.text;
            }

            set
            {
                this.text = value;
                this.OnPropertyChanged("Text");
            }
        }

        public int Value
        {
            get
            {
                return this._value;
            }

            set
            {
                this._value = value;
                this.OnPropertyChanged("Value");
            }
        }

        public bool applyTransform { get; set; }

        public void CancelOperation()
        {
            if (this.applyTransform)
            {
                this.bw.CancelAsync();
                this.EnableCancelButton = false;                
                // BwDoWork reads this flag after Do returns and reports the run as cancelled when
                // it is set.
                this.msi.CancelLoadingTransform = true;
            }
        }

        public void ApplyTransform()
        {
            if (!this.applyTransform)
            {
                return;
            }


            // BwDoWork checks only that this array is present; it takes the operation itself from
            // CurrentTransform.
            object[] parameters = new object[] { this.fileName, this.msi };
            this.bw.RunWorkerAsync(parameters);
        }

        public void Close()
        {
            if (this.CloseWindowEvent != null)
            {
                this.CloseWindowEvent();
            }
        }

        private void BwDoWork(object sender, DoWorkEventArgs e)
        {
            var arguments = e.Argument as object[];
            if (arguments == null)
            {
                return;
            }

            this.CurrentTransform.ApplyTransformInThread = false;
            try
            {
                this.CurrentTransform.Do();
               
            }
            catch (MsiApplyTransformException ex)
            {
                // Failure yields a three-element result: false, the file name and the exception.
                // Success yields two: true and the operation. The completion handler tells them
                // apart by length and by the type of element 1.
                e.Result = new object[] { false, this.CurrentTransform.FileName,ex };
                return;
            }
            e.Result = new object[] { true, this.CurrentTransform };
            // With Cancel set, the completion event reports Cancelled, and reading its Result
            // would throw, which is why the handler returns early in that case.
            e.Cancel = this.msi.CancelLoadingTransform;
        }

        private void BwRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // On cancel, the flags are reset, the Msi is reloaded, its history is rebuilt from the
            // tables and set to index 0, and the window closes.
            if (e.Cancelled)
            {
                this.msi.IsReopening = false;
                this.msi.CancelLoadingTransform = false;
                this.msi.NeedReloadMsi();
                this.msi.UndoRedoHistory.ReloadHistory(this.msi.Tables);
                this.msi.UndoRedoHistory.SetsZeroIndex(0);
                this.Close();
                return;
            }

            applyTransform = false;

            // Work that threw anything other than the transform exception fails the same way.
            var results = e.Error != null ? new object[] { false, this.CurrentTransform.FileName, e.Error } : e.Result as object[];
            if (results == null)
            {
                return;
            }

            // On the failure shape, the error is logged and shown and the window closes; element 1
            // is then the file name string, so the cast below yields null and the method returns.
            if (results.Length ==3)
            {
                Logger.Log(LogLevel.Error, string.Format(ResxTranslationProvider.TranslateFromResource("ErrorApplyTransform"), results[1]));
                NotificationSupervisor.ShowCommonNotification(
                    ResxTranslationProvider.TranslateFromResource("MessageTitleError"),
                    string.Format(ResxTranslationProvider.TranslateFromResource("ErrorApplyTransform"), results[1]),
                    IconType.Warning,
                    false);
                
                this.Close();
            }
            var operation = results[1] as TransformOperation;
            if (operation == null)
            {
                return;
            }
            
            // A non-empty history that does not yet contain this operation gets it recorded,
            // except while the Msi is reopening; either way the Msi is marked changed.
            if (msi.UndoRedoHistory.Count > 0 && !msi.UndoRedoHistory.Exist(results[1] as TransformOperation))
            {
                if (!msi.IsReopening)
                {
                    msi.UndoRedoHistory.Do(results[1] as TransformOperation);
                }

                msiViewModel.SetIsMsiChanged(true);
            }
            else if (msi.UndoRedoHistory.Count == 0 && msiViewModel.IsTransformApplied && operation.Operations != null && operation.Operations.Count > 0)
            {
                msiViewModel.SetIsMsiChanged(true);
            }
            else if (msi.UndoRedoHistory.Count == 0)
            {
                msiViewModel.SetIsMsiChanged(false);                
            }
            // Temporary .tmp transforms leave the displayed name untouched. For example, a path
            // ending in fix.mst sets FileName to fix.mst, and its full path is kept as
            // FirstAppliedTransfrom only if none was stored yet.
            if (string.Equals(Path.GetExtension(operation.FileName), ".tmp",StringComparison.InvariantCultureIgnoreCase)==false)
            {
                if (string.IsNullOrEmpty(msiViewModel.FirstAppliedTransfrom))
                {
                    msiViewModel.FirstAppliedTransfrom = operation.FileName;
                }

                msiViewModel.FileName = Path.GetFileName(operation.FileName);
                msi.SetStatus(ResxTranslationProvider.TranslateFromResource("TransfromApplied"));
                msiViewModel.IsTransformApplied = true;
            }
            if (msiViewModel.TablesTab != null && msiViewModel.TablesTab.TableList != null &&msiViewModel.TablesTab.TableList.AllTables != null)
            {

                // Only tables whose state is not Normal get their lookups refreshed from the
                // operation.
                var tables = msiViewModel.TablesTab.TableList.AllTables.Where(x => x.Table.TableState != MsiTableState.Normal).Select(x => x.Table);
                foreach (var table in tables)
                {
                    operation.UpdateLookup(table);
                }                
            } 
            // Reopening ends here on success, matching the reset done in the cancel branch.
            msi.IsReopening = false;
            this.Close();
        }


        public void Dispose()
        {
            this.bw.Dispose();
        }
    }
}
