/*
 * Drives the first install page, which offers only Next; its header greets the user with the
 * bundle name from the session.
 */
using SetupServerBootsrapGui.Bootstrap;
using SetupServerBootsrapGui.Commands;

namespace SetupServerBootsrapGui.ViewModels.Pages
{
    public class WelcomePageViewModel : PageWizardBase
    {
        public WelcomePageViewModel(BootstrapperSession session, INavigate navigate) : base(session, navigate)
        {
            Commands.Clear();
            Commands.Add(WizardCommands.Next);
        }

        public override string Header
        {
            get => "Вас приветствует мастер установки " + Session.GetBundleName();
        }
    }
}
