using System;
using System.Windows.Input;

namespace SetupServerBootsrapGui.Commands
{
    /// <summary>
    /// Command over a view model's method; always allowed when no check is given.
    /// </summary>
    public class RelayCommand : BaseCommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public override bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;

        public override void Execute(object parameter) => _execute();

        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }
}
