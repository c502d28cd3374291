/*
 * Drives the last page, which shows the outcome of the run and offers Exit, a command to open the
 * main log, and a launch-after-setup option. It marks an error when the setup state or the exit
 * result shows failure. It checks both when opened and again on each session change of SetupState
 * or SetupExitState. UI-bound refreshes are sent through the session's UI-thread runner.
 */
using SetupServerBootsrapGui.Bootstrap;
using SetupServerBootsrapGui.Bootstrapper;
using SetupServerBootsrapGui.Commands;
using System.Windows.Input;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using WixSharp;

namespace SetupServerBootsrapGui.ViewModels.Pages
{
    public class FinalPageViewModel : PageWizardBase
    {
        private bool isHasError;

        public ICommand OpenLogCommand { get; set; }
        public FinalPageViewModel(BootstrapperSession session, INavigate navigate) : base(session, navigate)
        {
            OpenLogCommand = new RelayCommand(OpenLogCommandVoid);
            Commands.Clear();
            Commands.Add(WizardCommands.Exit);

            // IsHasError is only ever set to true, here and in Open, and never back to false.
            this.Session.PropertyChanged += (e,a) =>
            {
                if (a.PropertyName == "SetupState")
                {
                    // Install is the run going on (all pages are made before it starts); any other
                    // state than Finish is treated as a failure.
                    if (this.Session.SetupState != SetupState.Finish && this.Session.SetupState != SetupState.Install)
                    {
                        this.IsHasError = true;
                    }

                    this.Session.RunOnUIThread(() =>
                    {
                        this.OnPropertyChanged("CurrentAction");
                        this.OnPropertyChanged("CanNext");
                        Commands.ForEach(x => x.RaiseCanExecuteChanged());
                    });
                }
                else if (a.PropertyName == "SetupExitState")
                {
                    // None is accepted as success along with Ok and Yes.
                    if (this.Session.SetupExitState != Result.Ok  && this.Session.SetupExitState != Result.Yes &&
                        this.Session.SetupExitState != Result.None)
                    {
                        this.IsHasError = true;
                    }
                }
               
            };
        }

        public override void Open(INavigate navigate)
        {
            // Unlike the handler, Open counts every state other than Finish as an error, Install
            // included.
            if (this.Session.SetupState != SetupState.Finish)
            {
                this.IsHasError = true;
            }

            if (this.Session.SetupExitState != Result.Ok && this.Session.SetupExitState != Result.Yes &&
                this.Session.SetupExitState != Result.None)
            {
                this.IsHasError = true;
            }

            this.Session.RunOnUIThread(() =>
            {
                // Brings the main window forward and refreshes CurrentAction, CanNext and the
                // command states on the UI thread.
                ManagedBA.view.Show();
                ManagedBA.view.Focus();
                this.OnPropertyChanged("CurrentAction");
                this.OnPropertyChanged("CanNext");
                Commands.ForEach(x => x.RaiseCanExecuteChanged());
            });

            CommandManager.InvalidateRequerySuggested();
        }

        public string CurrentAction => Session.CurrentAction;
        public string MessageError => Session.ErrorMessage;

        public bool IsHasError
        {
            get => isHasError;
            set => RaisePropertyChanged(ref isHasError, value);
        }

        /// <summary>
        /// True only when the state is Finish and the launch action is Install.
        /// </summary>
        public bool IsHasFinishInstall => this.Session.SetupState == SetupState.Finish && this.Session.LaunchAction == LaunchAction.Install;
        public bool IsLaunchAppAfter
        {
            get
            {
                var value = this.Session.GetResource("LAUNCHAPP");               
                // Any non-empty value other than "0" means launch; the setter stores "1" or "0".
                return !string.IsNullOrEmpty(value) && value != "0";
            }
            set
            {
                this.Session.SetResource("LAUNCHAPP", value ? "1" : "0");
                OnPropertyChanged(nameof(IsLaunchAppAfter));
            }
        }

        public void OpenLogCommandVoid()
        {           
            Session.OpenPathMainLog();
        }


        public override string Header => "FinishDlgTitle";
    }
}
