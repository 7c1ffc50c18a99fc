using System;
using System.Windows.Input;

namespace Tordadex.MsiEditor.Wpf.Commands
{
    /// <summary>
    /// A command that runs a delegate. WPF asks it again whether it can run whenever the
    /// CommandManager suggests a requery (focus changes, input), so nothing has to raise
    /// CanExecuteChanged by hand.
    /// </summary>
    public class Command : ICommand
    {
        private readonly Action<object> execute;

        private readonly Predicate<object> canExecute;

        /// <summary>
        /// Without a canExecute delegate the command can always run.
        /// </summary>
        public Command(Action<object> execute, Predicate<object> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return this.canExecute == null || this.canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            this.execute(parameter);
        }
    }
}
