/*
 * Drives the opening page for maintenance runs, with ExitCancel and Next commands. Choosing a Mode
 * writes that launch action straight into the session.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using SetupServerBootsrapGui.Bootstrap;
using SetupServerBootsrapGui.Commands;
using SetupServerBootsrapGui.Helpers;

namespace SetupServerBootsrapGui.ViewModels.Pages
{
    public class WelcomeRepairPageViewModel : PageWizardBase
    {
        private LaunchAction mode;

        public WelcomeRepairPageViewModel(BootstrapperSession session, INavigate navigate) : base(session, navigate)
        {
            Commands.Clear();
            Commands.Add(WizardCommands.ExitCancel);
            Commands.Add(WizardCommands.Next);
        }

        public LaunchAction Mode
        {
            get => mode;
            set
            {
                RaisePropertyChanged(ref mode, value);
                // The session is written even when the chosen value equals the current one.
                Session.LaunchAction = value;
            }
        }
        public override string Header => "Выберите операцию которую следует выполнить";
    }
}
