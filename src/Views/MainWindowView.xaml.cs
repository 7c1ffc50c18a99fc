/*
 * Code-behind for the main window that routes window events and the Save, Undo and Redo command
 * bindings to MainWindowViewModel. Closing and Drop pass their event arguments to view-model
 * commands, and Loaded calls SetSettings. Each CanExecute handler asks the view model whether the
 * action is allowed and reports false when the DataContext is not a MainWindowViewModel. The
 * Executed handlers do nothing in that case.
 */
using System.Windows;
using System.Windows.Input;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.Views
{
    /// <summary>
    /// Interaction logic for MainWindowView.xaml
    /// </summary>
    public partial class MainWindowView : Window
    {
        public MainWindowView()
        {
            InitializeComponent();

            // The view model's commands take the event arguments: the close can be cancelled, the
            // drop carries the file names.
            this.Closing += (sender, e) => ((MainWindowViewModel)this.DataContext).CloseWindowCommand.Execute(e);
            this.Drop += (sender, e) => ((MainWindowViewModel)this.DataContext).DropFileCommand.Execute(e);
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            var mvm = DataContext as MainWindowViewModel;
            if (mvm != null)
            {
                mvm.SetSettings();
            }
        }

        private void SaveFile_CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var mvm = DataContext as MainWindowViewModel;
            if (mvm == null)
            {
                return;
            }

            // Clearing focus makes a focused editor lose focus, so bindings that update on
            // LostFocus push their pending value into the view model before SaveMsi runs.
            Keyboard.ClearFocus();

            mvm.SaveMsi(null, null);
        }

        private void SaveFile_CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var mvm = DataContext as MainWindowViewModel;
            if (mvm == null)
            {
                e.CanExecute = false;
            }
            else
            {
                e.CanExecute = mvm.CanSaveMsi(true);
            }
        }

        private void Undo_CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var mvm = DataContext as MainWindowViewModel;
            if (mvm == null)
            {
                return;
            }

            mvm.Undo();
        }

        private void Undo_CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var mvm = DataContext as MainWindowViewModel;
            if (mvm == null)
            {
                e.CanExecute = false;
            }
            else
            {
                // WPF re-queries these handlers as input changes, so the Undo binding's enabled
                // state follows the view model's history.
                e.CanExecute = mvm.CanUndo();
            }
        }

        private void Redo_CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var mvm = DataContext as MainWindowViewModel;
            if (mvm == null)
            {
                return;
            }

            mvm.Redo();
        }

        private void Redo_CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var mvm = DataContext as MainWindowViewModel;
            if (mvm == null)
            {
                e.CanExecute = false;
            }
            else
            {
                e.CanExecute = mvm.CanRedo();
            }
        }
    }
}
