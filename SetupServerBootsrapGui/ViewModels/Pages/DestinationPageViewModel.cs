/*
 * Drives the page that picks the install folder, kept in the session resource INSTALLDIRVAR, and
 * it offers only Prev and Install. When opened, it looks up an existing install by the UPGRADECODE
 * resource. If a location is found and its version is at least the shared minimum, that folder is
 * preselected.
 */
using System;
using SetupServerBootsrapGui.Bootstrap;
using SetupServerBootsrapGui.Commands;
using SetupServerBootsrapGui.Helpers;

namespace SetupServerBootsrapGui.ViewModels.Pages
{
    public class DestinationPageViewModel : PageWizardBase
    {
        public DestinationPageViewModel(BootstrapperSession session, INavigate navigate) : base(session,navigate)
        {
            // Replaces the base command set; Install takes the place where Next would be.
            Commands.Clear();
            Commands.Add(WizardCommands.Prev);
            Commands.Add(WizardCommands.Install);
        }

        public string InstallDir
        {
            get => Session.GetResource("INSTALLDIRVAR");
            set
            {
                Session.SetResource("INSTALLDIRVAR", value);
                OnPropertyChanged(nameof(InstallDir));
            }
        }

        public override string Header => "Путь установки";

        public override void Open(INavigate navigate)
        {
            var installedPath = string.Empty;
            Version ver = null;
            try
            {
                installedPath = MsiLocator.GetLocation(this.Session.GetResource("UPGRADECODE"));
                ver = MsiLocator.GetVersion(this.Session.GetResource("UPGRADECODE"));
             
            }
            catch (Exception)
            {
            }
            finally
            {
                if (!string.IsNullOrEmpty(installedPath) && ver >= SetupShared.Const.MinVersion)
                {
                    this.InstallDir = installedPath;
                }
            }
           
        }
    }
}
