/*
 * Base for the wizard's buttons. Each subclass supplies a header and two delegates that receive
 * the bound command parameter as a PageWizardBase.
 */
using System;
using System.Windows.Input;
using SetupServerBootsrapGui.ViewModels;

namespace SetupServerBootsrapGui.Commands
{
    /// <summary>
    /// A wizard button; its command parameter is the current page.
    /// </summary>
    public abstract class WizardCommandBase : BaseCommand
    {
        private readonly Action<PageWizardBase> _execute;
        private readonly Func<PageWizardBase, bool> _canExecute;

        protected WizardCommandBase(Action<PageWizardBase> execute, Func<PageWizardBase, bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public abstract string Header { get; }

        public virtual bool IsDefault => false;

        /// <summary>
        /// A missing parameter or one of another type reaches both delegates as null, so they must
        /// accept a null page.
        /// </summary>
        public override bool CanExecute(object parameter) => _canExecute(parameter as PageWizardBase);

        public override void Execute(object parameter) => _execute(parameter as PageWizardBase);

        /// <summary>
        /// This asks WPF to requery every command, not only this one.
        /// </summary>
        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }
}
