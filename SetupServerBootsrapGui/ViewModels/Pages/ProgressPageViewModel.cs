/*
 * Drives the progress page shown while the engine runs the plan. Opening it starts execution.
 * Session change events for GlobalProgress, CurrentAction, CurrentStage and CurrentPackage are
 * copied into bindable properties. Cancel is the only command.
 */
using System;
using SetupServerBootsrapGui.Bootstrap;
using SetupServerBootsrapGui.Commands;

namespace SetupServerBootsrapGui.ViewModels.Pages
{
    public class ProgressPageViewModel : PageWizardBase
    {
        private int progress;
        private string progressText;
        private string currentAction;
        private string currentStage;
        private string currentPackage;

        public int Progress
        {
            get => progress;
            set => RaisePropertyChanged(ref progress, value);
        }
        public string ProgressText
        {
            get => progressText;
            set => RaisePropertyChanged(ref progressText, value);
        }
        public string CurrentAction
        {
            get => currentAction;
            set
            {
                // Header mirrors CurrentAction, so its change is raised too.
                RaisePropertyChanged(ref currentAction, value);
                OnPropertyChanged(nameof(Header));
            }
        }
        public override string Header => CurrentAction;

        public string CurrentStage
        {
            get => currentStage;
            set => RaisePropertyChanged(ref currentStage, value);
        }
        public string CurrentPackage
        {
            get => currentPackage;
            set => RaisePropertyChanged(ref currentPackage, value);
        }

        public ProgressPageViewModel(BootstrapperSession session, INavigate navigate) : base(session,navigate)
        {
            Commands.Clear();
            Commands.Add(WizardCommands.Cancel);
            // Subscribed in the constructor, so the page follows the session from the time it is
            // built. ProgressText is not fed from these events.
            Session.PropertyChanged += (e,a) =>
            {
                if (a.PropertyName == "GlobalProgress")                
                {
                    Progress = Session.GlobalProgress;
                    return;
                }
                if (a.PropertyName == "CurrentAction")
                {
                    CurrentAction = Session.CurrentAction;
                    return;
                }

                if (a.PropertyName == "CurrentStage")
                {
                    CurrentStage = Session.CurrentStage;
                    return;
                }

                if (a.PropertyName == "CurrentPackage")
                {
                    CurrentPackage = Session.CurrentPackage;
                    return;
                }
               
            };
        }

        public override void Open(INavigate navigate)
        {
            Session.ExecutePlan();

            // Values are copied once after execution starts, so the page shows the session's state
            // even before any change event arrives.
            CurrentAction = Session.CurrentAction;
            CurrentPackage = Session.CurrentPackage;
            CurrentStage = Session.CurrentStage;
            // Cancel availability is requeried once execution has begun.
            WizardCommands.Cancel.RaiseCanExecuteChanged();
        }
    }
}
