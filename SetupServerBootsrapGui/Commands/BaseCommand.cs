/*
 * Gives WPF commands a base whose CanExecuteChanged rides on CommandManager.RequerySuggested, so
 * WPF asks CanExecute again on input changes without subclasses raising the event.
 */
using System;
using System.Windows.Input;

namespace SetupServerBootsrapGui.Commands
{
    public abstract class BaseCommand : ICommand
    {
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public abstract bool CanExecute(object parameter);

        public abstract void Execute(object parameter);
    }
}
