using System.Collections.ObjectModel;
using SetupServerBootsrapGui.Bootstrap;
using SetupServerBootsrapGui.Commands;

namespace SetupServerBootsrapGui.ViewModels
{
    /// <summary>
    /// One wizard page: its header, its buttons (Prev and Next unless the page sets its own) and
    /// its own rule for going on; moving and leaving are passed to the wizard.
    /// </summary>
    public abstract class PageWizardBase : NotifyObject
    {
        protected PageWizardBase(BootstrapperSession session, INavigate navigate)
        {
            Session = session;
            Navigate = navigate;
            Commands = new ObservableCollection<WizardCommandBase> { WizardCommands.Prev, WizardCommands.Next };
        }

        protected BootstrapperSession Session { get; }

        protected INavigate Navigate { get; }

        public ObservableCollection<WizardCommandBase> Commands { get; }

        public abstract string Header { get; }

        public int PageIndex { get; set; }

        public int PrevIndex { get; set; }

        /// <summary>
        /// True when the page was reached going forward.
        /// </summary>
        public bool FromPrev => PrevIndex < PageIndex;

        public bool IsInstalling => Navigate.IsInstalling;

        /// <summary>
        /// Runs each time the wizard shows the page.
        /// </summary>
        public virtual void Open(INavigate navigate)
        {
        }

        public virtual bool CanNext() => true;

        public void Next() => Navigate.Next();

        public bool CanPrev() => Navigate.CanPrev();

        public void Prev() => Navigate.Prev();

        public bool CanCancel() => Navigate.CanCancel();

        public void Cancel() => Navigate.Cancel();

        public bool CanExit() => Navigate.CanExit();

        public void Exit() => Navigate.Exit();
    }
}
