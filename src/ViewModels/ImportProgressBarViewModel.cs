using System;
using System.ComponentModel;
using Tordadex.MsiEditor.UndoRedo;
using Tordadex.MsiEditor.Wpf.Commands;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>
    /// Class provides an implementation of the ImportProgressBarViewModel
    /// </summary>
    public class ImportProgressBarViewModel : ViewModelBase, IDisposable
    {
        #region Fields (2)
        private Command cancelCommand;
        /// <summary>
        /// Runs the import operation off the UI thread. It is created once per view model, so each
        /// instance supports one run at a time.
        /// </summary>
        private BackgroundWorker bw = new BackgroundWorker();
        private bool isParsingMode;
        private ImportOperationType operationType;
  
        private bool enableCancelButton;
        #endregion

        #region Properties
        /// <summary>
        /// Gets or Sets SearchRegFileOperation.
        /// </summary>
        public ImportRegFileOperation SearchRegFileOperation { get; set; }


        /// <summary>
        /// Delegate. If user cancels operation
        /// </summary>
        public event CloseWindowEventHandler CloseWindowEvent;

        /// <summary>
        /// Gets type of operation
        /// </summary>
        public ImportOperationType OperationType
        {
            get
            {
                return operationType;
            }
        }

        /// <summary>
        /// Is cancel button enabled
        /// </summary>
        public bool EnableCancelButton
        {
            get
            {
                return this.enableCancelButton;
            }
            set
            {
                this.enableCancelButton = value;
                this.OnPropertyChanged("EnableCancelButton");
            }
        }

        /// <summary>
        /// Gets CancelCommand.
        /// </summary>
        public Command CancelCommand
        {
            get
            {
                if (cancelCommand == null)
                {
                    return new Command(param => this.CancelOperation(), null);
                }
                return cancelCommand;
            }
        }

        /// <summary>
        /// Gets or sets Text.
        /// </summary>
        public string Text
        {
            get
            {
                // Text is always the translated "ImportRegFileApplying" resource, and its setter
                // discards the value.
                return TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ImportRegFileApplying");
            }
            set
            {

            }
        }

        /// <summary>
        /// Gets or sets Value.
        /// </summary>
        public int Value
        {
            get
            {
                // Value always reads 100, and its setter discards the value.
                return 100;
            }
            set
            {

            }
        }


        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the ImportProgressBarViewModel class.
        /// </summary>
        public ImportProgressBarViewModel(ImportOperationType type)
        {
            this.operationType = type;
            this.bw.DoWork += new DoWorkEventHandler(BwDoWork);
            // RunWorkerCompleted fires whether the work finished, threw or was cancelled, so the
            // window is closed through CloseWindowEvent in every case. Work that threw is marked
            // cancelled, so the callers, which read isCanceled, keep nothing of it.
            this.bw.RunWorkerCompleted += (sender, args) =>
            {
                if (args.Error != null)
                {
                    this.SearchRegFileOperation.isCanceled = true;
                }

                this.Close();
            };
            this.bw.WorkerSupportsCancellation = true;
            this.bw.WorkerReportsProgress = true;
        }

        #endregion

        #region Delegate methods
        /// <summary>
        /// Realizes import of the records
        /// </summary>
        public void OperationRun()
        {
            // SearchRegFileOperation must be set before this call, because BwDoWork silently does
            // nothing when the argument is null. RunWorkerAsync throws if the worker is still
            // busy.
            this.bw.RunWorkerAsync(this.SearchRegFileOperation);
        }

        /// <summary>
        /// Do work worker.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void BwDoWork(object sender, DoWorkEventArgs e)
        {
            ImportRegFileOperation operation = e.Argument as ImportRegFileOperation;
            if (operation == null)
            {
                return;
            }

            // Parse mode only fills component fields. Every other operation type applies the
            // import through Do.
            if (this.OperationType == ImportOperationType.Parse)
            {
                operation.UpdateComponentFields();
                return;
            }
            else
            {
                operation.Do();
            }
        }

        #endregion


        /// <summary>
        /// Close method
        /// </summary>
        public void Close()
        {
            if (CloseWindowEvent != null)
            {
                CloseWindowEvent();
            }
        }


        /// <summary>
        /// Cancels operation
        /// </summary>
        private void CancelOperation()
        {
            // CancelAsync only raises the worker's flag. The running operation sees the
            // cancellation only through isCanceled, and callers read isCanceled after the dialog
            // closes to decide whether to keep results.
            this.bw.CancelAsync();
            this.EnableCancelButton = false;
            this.SearchRegFileOperation.isCanceled = true;
        }

        public void Dispose()
        {
            bw.Dispose();
        }

        /// <summary>
        /// Delegate. Close window EventHandler
        /// </summary>
        public delegate void CloseWindowEventHandler();
    }
}
