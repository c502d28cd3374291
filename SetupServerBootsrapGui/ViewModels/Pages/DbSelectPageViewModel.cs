/*
 * Drives the database page: it finds a local PostgreSQL install through the registry and checks a
 * connection to it. The host, user and password used for the check are read from and written to
 * session resources, so other pages and the engine see the same values. Two setters decide whether
 * the user may go on. A Status change always clears the next flag. A Mode change recomputes that
 * flag from the mode and the last error, and stores INSTALL_POSTGRESQL for the engine. Open either
 * passes straight through the page or runs detection the first time.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using SetupServerBootsrapGui.Bootstrap;
using SetupServerBootsrapGui.Bootstrapper;
using SetupServerBootsrapGui.Commands;
using SetupServerBootsrapGui.Helpers;
using WixSharp;

namespace SetupServerBootsrapGui.ViewModels.Pages
{
    public class DbSelectPageViewModel : PageWizardBase
    {
        public enum DbInstallStatus
        {
            Auto,
            Manual
        }

        public enum ConnectionStatus
        {
            Connecting,
            Connected,
            Error,
            Updated
        }

        /// <summary>
        /// Backs CanNext. It is cleared by every Status change and set by Mode changes, or by Open
        /// when the page is passed through.
        /// </summary>
        private bool _canNext = false;

        private ConnectionStatus _status;
        private DbInstallStatus _mode;
        private bool _isLoading;
        private string _displayDB;
        private string _connectionError;

        public ICommand CheckConnectionCommand { get; set; }

        public DbSelectPageViewModel(BootstrapperSession session, INavigate navigate) : base(session,navigate)
        {
            // Status starts at Error, so editing the connection fields cannot switch it to Updated
            // before any check has run.
            Status = ConnectionStatus.Error;
            IsLoading = false;
            CheckConnectionCommand = new RelayCommand(CheckConnectionCommandVoid);
        }

        public override string Header => "Настройки базы данных";

        public override bool CanNext() => _canNext;

        public ConnectionStatus Status
        {
            get => _status;
            set
            {
                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        public DbInstallStatus Mode
        {
            get => _mode;

            set
            {
                _mode = value;
                OnPropertyChanged(nameof(Mode));
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => RaisePropertyChanged(ref _isLoading, value);
        } 
        public string DisplayDB
        {
            get => _displayDB;
            set => RaisePropertyChanged(ref _displayDB, value);
        }
        public string ConnectionError
        {
            get => _connectionError;
            set => RaisePropertyChanged(ref _connectionError, value);
        }


        public string HostDb
        {
            get => Session.GetResource("PGHOST");
            set
            {
                Session.SetResource("PGHOST", value.Trim());
                // After a check in manual mode, when Status is no longer Error, editing the host
                // marks the result Updated. That blocks Next until the connection is checked
                // again.
                if (Status != ConnectionStatus.Error && Mode == DbInstallStatus.Manual)
                {
                    Status = ConnectionStatus.Updated;
                }

                OnPropertyChanged(nameof(HostDb));
            }
        }

        public string UserDb
        {
            get => Session.GetResource("PGUSER");
            set
            {
                Session.SetResource("PGUSER", value.Trim());
                if (Status != ConnectionStatus.Error && Mode == DbInstallStatus.Manual)
                {
                    Status = ConnectionStatus.Updated;
                }

                OnPropertyChanged(nameof(UserDb));
            }
        }

        public string PasswordDB
        {
            get => Session.GetResource("PGPASSWORD");
            set
            {
                Session.SetResource("PGPASSWORD", value.Trim());
                if (Status != ConnectionStatus.Error && Mode == DbInstallStatus.Manual)
                {
                    Status = ConnectionStatus.Updated;
                }

                OnPropertyChanged(nameof(PasswordDB));
            }
        }

        public string NameDb
        {
            get => Session.GetResource("PGDBNAME");
            // Unlike the host, user and password, changing the database name does not invalidate a
            // checked connection.
            set
            {
                Session.SetResource("PGDBNAME", value.Trim());
                OnPropertyChanged(nameof(NameDb));
            }
        }


        public bool IsPostgresFound
        {
            get
            {
                // Any non-empty value other than "0" counts as found.
                var val = this.Session.GetResource("PostgresFound");
                if (!string.IsNullOrEmpty(val) && val != "0")
                {
                    return true;
                }

                return false;
            }
            set
            {
                this.Session.SetResource("PostgresFound", (value ? "1" : "0"));
                OnPropertyChanged(nameof(IsPostgresFound));
                // IsCanAuto is derived from this flag, so its change is raised as well.
                OnPropertyChanged(nameof(IsCanAuto));
            }
        }

        public bool IsVisibleManualProps => Mode == DbInstallStatus.Manual;

        public override void Open(INavigate navigate)
        {
            // Next in SetupViewModel asks the page's CanNext, so the flag is set before Next is
            // called or the page would not advance.
            if (Session.IsPassiveMode || Session.LaunchAction == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Uninstall)
            {//при пассивном режиме все parameters должны приходить через cmd
                _canNext = true;
                navigate.Next();
                return;
            }

            var needLoad = Session.GetResource("LOADCONFIG");
            // With a loaded configuration the page does not wait for input. When FromPrev is true,
            // the stored connection is checked again and the page advances if the check succeeds.
            // When it is false, the page steps back.
            if (!string.IsNullOrEmpty(needLoad) && needLoad == "1")
            {//LOADCONFIG
                //при переключении между страницами необходимо возобновлять проверку подключения
                var isComplated = true;
                if (this.FromPrev)
                {
                    var tasks_connection = Task.Factory.StartNew(() =>
                    {
                        // The async check runs on a pool thread and is blocked on with Wait, so
                        // its result is known before Open goes on; the port comes from PGPORT.
                        return PgsqlHelper.CheckConnection(this.HostDb, Session.GetResource("PGPORT"), this.UserDb, this.PasswordDB).ConfigureAwait(false).GetAwaiter().GetResult();
                    });
              
                    tasks_connection.Wait();
                    var check = tasks_connection.Result;   
                    isComplated = true;                    
                    // A failed check shows its message and falls through to the detection code
                    // below, which leaves the page open for editing.
                    if (check.Result == false)
                    {
                        this.ConnectionError = check.ErrorMessage;
                        isComplated = false;
                    }
                  
                }

                if (isComplated && this.FromPrev)
                {
                    _canNext = true;
                    navigate.Next();
                    return;
                }
                else if (isComplated)
                {
                    navigate.Prev();
                    return;
                }
            }


            // Detection runs only while PostgresFound is unset, so coming back to the page keeps
            // the earlier result.
            if (!IsPostgresFound)
            {
                IsLoading = true;
                // Probes the names PostgreSQL 10 through PostgreSQL 14 in that order. It stops at
                // the first one whose DisplayName lookup succeeds and whose found name also yields
                // an InstallLocation; that path and name are stored in the session.
                for (int i = 0; i <= 4; i++)
                {
                    var val_name = string.Format("PostgreSQL 1{0}", i);
                    if (RegistryHelp.TryCheckInstalled(val_name, "DisplayName", out string name))
                    {
                        if (RegistryHelp.TryCheckInstalled(name, "InstallLocation", out string path))
                        {
                            IsPostgresFound = true;
                            Session.SetResource("PostgresPath", path);
                            Session.SetResource("PostgresName", name);
                            break;
                        }
                    }
                }

                if (IsPostgresFound)
                {
                    DisplayDB = Session.GetResource("PostgresName") + ":";
                    // The check runs on the calling thread and Mode is set once it has finished.
                    CheckFoundServerConnection();
                }
                else
                {
                    // No server was found. Auto mode always allows Next, so this message does not
                    // block the page.
                    ConnectionError = "Базы данных Postgresql не обнаружена";
                    Mode = DbInstallStatus.Auto;
                }

                IsLoading = false;
            }
        }

        public bool IsCanAuto => !IsPostgresFound;

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == nameof(Status))
            {
                // Every status change blocks Next first; only a later Mode change can allow it
                // again.
                _canNext = false;
                OnPropertyChanged(nameof(IsVisibleManualProps));
                OnPropertyChanged(nameof(CanNext));
                Commands.ForEach(x => x.RaiseCanExecuteChanged());

                if (this.Status == ConnectionStatus.Updated)
                {
                    // Setting a non-empty message here also stops a later Manual evaluation from
                    // enabling Next until a successful check clears the text.
                    this.ConnectionError = "Данные обновлены";
                }

            }

            if (propertyName == nameof(Mode))
            {
                // For example, Manual after a passed check has an empty ConnectionError, so Next
                // is allowed. Manual after a failed check keeps the error text, so Next stays
                // blocked.
                switch (Mode)
                {
                    case DbInstallStatus.Auto:
                        _canNext = true;
                        break;
                    case DbInstallStatus.Manual when string.IsNullOrEmpty(ConnectionError):
                        _canNext = true;
                        break;
                    default:
                        _canNext = false;
                        break;
                }

                // Writes the mode for the engine as 1 for Auto and 0 for Manual.
                Session.SetResource("INSTALL_POSTGRESQL", Mode == DbInstallStatus.Auto ? 1 : 0);
                OnPropertyChanged(nameof(IsVisibleManualProps));
                OnPropertyChanged(nameof(CanNext));

                Commands.ForEach(x => x.RaiseCanExecuteChanged());
            }
        }


        async Task<bool> CheckConnection(string host, string user, string pass)
        {
            this.Status =  ConnectionStatus.Connecting;
            var check = await PgsqlHelper.CheckConnection(host, Session.GetResource("PGPORT"), user, pass);
            if (!check.Result)
            {
                ConnectionError = check.ErrorMessage;
                Status = ConnectionStatus.Error;
                return false;
            }

            if (!check.IsCreateDb || !check.IsCanLogin)
            {
                ConnectionError = "Данный пользователь не имеет прав на создание базы данных";
                Status = ConnectionStatus.Error;
                return false;
            }

            // Clearing the error is what lets the following Mode evaluation allow Next in manual
            // mode.
            ConnectionError = "";
            Status = ConnectionStatus.Connected;
            return true;
        }


        private async void CheckFoundServerConnection()
        {
            await CheckConnection(HostDb, UserDb, PasswordDB);
            Mode = DbInstallStatus.Manual;
        }


        async void CheckConnectionCommandVoid()
        {
            await CheckConnection( HostDb, UserDb, PasswordDB);
            OnPropertyChanged(nameof(Mode));
        }
    }
}
