/*
 * Mirrors an UndoRedoHistory into two bindable lists for the history window: Operations, the
 * recorded operations headed by a translated placeholder entry, and Pointers, entries the user has
 * bookmarked. History events drive Operations. OperationAdded appends an entry and selects it,
 * OperationReload rebuilds the list and tries to keep the selection by position, and
 * OperationChanged moves Current to the entry that wraps the reported operation. The commands
 * forward undo and redo to the history. JumpToSelected asks the history to reload up to a chosen
 * entry or, for the placeholder, calls UndoHistory. The constructor subscribes to these events
 * before requesting a reload, so an existing history can fill the list at once.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using Tordadex.MsiEditor.UndoRedo;
using Tordadex.MsiEditor.Wpf.Commands;
using Tordadex.MsiEditor.Wpf.Configuration;
using TranslationByMarkupExtension;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>
    /// History view model for operation history dialog. Binded to wpf element in code
    /// </summary>
    public class OperationHistoryViewModel : ViewModelBase
    {
        private WindowState state;
        private UndoRedoHistory history;
        private Window window;
        /// <summary>
        /// Backing field of Current; it is null after Reset and may stay null until an operation is
        /// added or a reload selects one.
        /// </summary>
        private OperationInfo selectedItem;
        private bool startStack;
        private Command undoCommand;
        private Command redoCommand;
        private Command addPointCommand;
        private Command removePointCommand;
        private OperationInfo selectedPointer;
        public bool IsWindowShowing;

        public OperationHistoryViewModel(UndoRedoHistory history, Window window)
        {
            this.Operations = new ObservableCollection<OperationInfo>();
            // The placeholder is added before any recorded operation, so it sits at index 0 and
            // real entries follow it in history order.
            this.SetNullOperation();
            this.Pointers = new ObservableCollection<OperationInfo>();
            this.history = history;
            this.history.OperationAdded += this.OperationAdded;
            this.history.OperationReload += this.HistoryOperationReload;
            this.history.OperationChanged += this.HistoryOperationChanged;
            this.window = window;
            // Reload is requested only when the history has something to undo or redo; because the
            // handlers are already attached, any events it raises reach this instance.
            if (this.history.CanUndo || this.history.CanRedo)
            {
                history.Reload();
            }
        }

        public ObservableCollection<OperationInfo> Operations { get; set; }

        public ObservableCollection<OperationInfo> Pointers { get; set; }

        public OperationInfo Current
        {
            get
            {
                return this.selectedItem;
            }

            set
            {
                this.selectedItem = value;
                this.OnPropertyChanged("Current");
            }
        }

        public OperationInfo CurrentPointer
        {
            get
            {
                return this.selectedPointer;
            }

            set
            {
                this.selectedPointer = value;
                this.OnPropertyChanged("CurrentPointer");
            }
        }

        public UndoRedoHistory History
        {
            get
            {
                return this.history;
            }

            set
            {
                this.history = value;
            }
        }

        /// <summary>
        ///  Gets or sets the window state
        /// </summary>
        public WindowState State
        {
            get
            {
                return this.state;
            }

            set
            {
                this.state = value;
                this.OnPropertyChanged("State");
            }
        }

        public Command UndoCommand
        {
            get
            {
                // Built on first read and cached; its CanExecute reads the history's CanUndo each
                // time it is queried.
                return this.undoCommand ?? (this.undoCommand = new Command(param => this.Undo(), canExecute => this.CanUndo()));
            }
        }

        public Command RedoCommand
        {
            get
            {
                return this.redoCommand ?? (this.redoCommand = new Command(param => this.Redo(), canExecute => this.CanRedo()));
            }
        }

        public Command AddPointCommand
        {
            get
            {
                // Enabled whenever an operation is selected in Operations.
                return this.addPointCommand ?? (this.addPointCommand = new Command(param => this.AddPoint(), canExecute => this.CanAddPoint()));
            }
        }

        public Command RemovePointCommand
        {
            get
            {
                // Uses the same predicate as AddPointCommand, so it is enabled whenever Current is
                // set, whether or not CurrentPointer is.
                return this.removePointCommand ?? (this.removePointCommand = new Command(param => this.RemovePoint(), canExecute => this.CanAddPoint()));
            }
        }

        public void AddCurrentOperationToPointers()
        {
        }
        
        private void OperationAdded(BaseUndoRedo sender)
        {
            if (this.Operations != null)
            {
                // The new entry is appended and selected, so the list follows the newest change.
                this.Operations.Add(new OperationInfo(sender) { TableName = sender.TableName });                
                this.Current = this.Operations[this.Operations.Count - 1];
            }
        }

        private void HistoryOperationReload(System.Collections.Generic.List<BaseUndoRedo> sender, BaseUndoRedo current)
        {
            if (sender == null || sender.Count < 0)
            {
                return;
            }

            this.window.DataContext = this;
            // The selected position is captured before clearing. For example, if Current was at
            // index 3 and the rebuilt list has at least 4 entries, index 3 is reselected after the
            // loop, even if it now holds a different operation than the one matched against
            // current.
            int index = this.Operations.IndexOf(this.Current);
            this.Operations.Clear();
            this.SetNullOperation();
            OperationInfo info;
            foreach (var operation in sender)
            {
                // Entries are rebuilt in the order the history supplies, and the one wrapping the
                // history's current operation becomes Current.
                info = new OperationInfo(operation) { TableName = operation.TableName };
                this.Operations.Add(info);
                if (operation == current)
                {
                    this.Current = info;
                }
            }

            if (index >= 0 && index < this.Operations.Count)
            {
                this.Current = this.Operations[index];
            }

            // Falls back to the last entry when neither the old position nor the current operation
            // produced a selection.
            if (this.Current == null && !this.startStack)
            {
                this.Current = this.Operations.Count > 0 ? this.Operations[this.Operations.Count - 1] : null;
                startStack = false;
            }

            this.window.UpdateLayout();
        }

        /// <summary>
        /// Linear search by reference; if no entry wraps the operation, Current is left unchanged.
        /// </summary>
        private void HistoryOperationChanged(BaseUndoRedo baseUndoRedo)
        {
            if (this.Operations == null)
            {
                return;
            }

            foreach (var info in this.Operations)
            {
                if (info.Operation == baseUndoRedo)
                {
                    this.Current = info;
                    break;
                }
            }
        }

        private void SetNullOperation()
        {
            // The placeholder wraps a fresh BaseUndoRedo, shows translated text as its TableName,
            // and is flagged so JumpToSelected can tell it apart from real operations.
            this.Operations.Add(new OperationInfo(new BaseUndoRedo()));
            this.Operations[0].TableName = ResxTranslationProvider.TranslateFromResource("OperationHistoryWindowClearSol");            
            this.Operations[0].IsNullOperation = true;
        }

        private bool CanUndo()
        {
            return this.history.CanUndo;
        }

        private bool CanRedo()
        {
            return this.history.CanRedo;
        }

        private bool CanAddPoint()
        {
            return this.Current != null;
        }

        private object Undo()
        {
            this.history.Undo(false);

            return null;
        }

        private object Redo()
        {
            this.history.Redo(false);

            return null;
        }

        private void AddPoint()
        {
            // The same entry is never bookmarked twice; when it is added, it also becomes the
            // selected pointer.
            if (!this.Pointers.Contains(this.Current))
            {
                this.Pointers.Add(this.Current);
                this.CurrentPointer = this.Current;
            }
        }

        private void RemovePoint()
        {
            // Does nothing when CurrentPointer is null or not in the list.
            if (this.Pointers.Contains(this.CurrentPointer))
            {
                this.Pointers.Remove(this.CurrentPointer);
            }
        }

        /// <summary>
        /// delete operationInfoCollections 
        /// </summary>
        public void Reset()
        {
            this.Operations.Clear();
            // The placeholder stays at index 0, and nothing of the cleared entries stays selected.
            this.SetNullOperation();
            this.Pointers.Clear();
            this.Current = null;
            this.window.UpdateLayout();
        }

        /// <summary>
        /// A null selection is ignored. A real entry makes the history reload up to that operation,
        /// and the placeholder entry calls UndoHistory instead.
        /// </summary>
        internal void JumpToSelected(OperationInfo p)
        {
            if (p == null)
            {
                return;
            }

            if (!p.IsNullOperation)
            {
                this.history.ReloadTill(p.Operation);
                return;
            }

            this.history.UndoHistory();
        }
    }
}
