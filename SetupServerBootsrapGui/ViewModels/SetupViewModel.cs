/*
 * Runs the wizard: it holds the page array and the current index, and implements INavigate for the
 * pages. Changing CurrentPageIndex sets the page's previous and new index, raises notifications
 * and calls the page's Open. That Open may call Next or Prev and move again before the setter
 * returns. The view model also follows the session: when the engine finishes applying in full or
 * passive display it moves one page on, and SetupState changes refresh the close command.
 * InitPages must be called before navigation, since the constructor leaves the page list empty.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using SetupServerBootsrapGui.Bootstrap;
using SetupServerBootsrapGui.Bootstrapper;
using SetupServerBootsrapGui.Commands;
using SetupServerBootsrapGui.Helpers;

namespace SetupServerBootsrapGui.ViewModels
{
    public class SetupViewModel : NotifyObject, INavigate
    {
        private readonly BootstrapperSession _session;
        private PageWizardBase[] _pages;

        #region constructors
        public SetupViewModel(BootstrapperSession session)
        {
            _session = session;
            _session.PropertyChanged += OnPropertyChanged;
            _session.Bootstrapper.ApplyComplete += Bootstrapper_ApplyComplete;
            
            // Closing is disabled while SetupState is Install.
            CloseCommand = new RelayCommand(delegate
            {
                ManagedBA.CloseUIAndExit();
            }, () => _session.SetupState != SetupState.Install);
           _pages = new PageWizardBase[0];
        }

        private void Bootstrapper_ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            // Only full and passive display advance the page; any other display mode leaves it
            // where it is.
            if (_session.Bootstrapper.Command.Display == Display.Full ||
                _session.Bootstrapper.Command.Display == Display.Passive)
            {
                Next();
                CloseCommand.RaiseCanExecuteChanged();
            }

            // Any non-zero apply status is recorded as Cancel, which the final page counts as an
            // error.
            if (e.Status != 0)
            {
                _session.SetupExitState = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Cancel;
            }
        }
        #endregion close command

        public RelayCommand CloseCommand { get; }

        void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SetupState")
            {
                CloseCommand.RaiseCanExecuteChanged();
                OnPropertyChanged("CanExit");
            }
        }

        public void InitPages(PageWizardBase[] pages)
        {
            _pages = pages;
            CurrentPageIndex = 0;
            ConfigLoader.LoadVariables(_session.Bootstrapper.Engine);

            if (_session.SetupState == SetupState.FailedOnDowngrade || _session.SetupState == SetupState.FailedOnOtherReason)
            {
                CurrentPageIndex = pages.Length - 1;
            }
        }

        #region info
        public bool IsInstalling => _session.SetupState == SetupState.Install;
        public string Version => _session.GetVersion().ToString();
        public string BundleName => _session.GetShortBundleName().ToLower();
        #endregion info

        #region actions
        public void Cancel()
        {
            _session.Cancel();
        }
        public bool CanCancel()
        {
            return _session.CanCancel;
        }
        public void Exit()
        {
            _session.Exit();
        }
        public bool CanExit()
        {
            return _session.SetupState != SetupState.Install;
        }
        #endregion

        #region pages
        private int currentPageIndex;
        public System.Collections.Generic.IEnumerable<PageWizardBase> Pages => _pages;
        public int CurrentPageIndex
        {
            get => currentPageIndex;
            set
            {
                var previousIndex = currentPageIndex;
                // RaisePropertyChanged stores the value. The extra notifications cover CurrentPage
                // and PageProgress, which are derived from the index.
                RaisePropertyChanged(ref currentPageIndex, value);

                OnPropertyChanged(nameof(CurrentPageIndex));
                OnPropertyChanged(nameof(CurrentPage));

                OnPropertyChanged(nameof(PageProgress));                
                CurrentPage.PrevIndex = previousIndex;
                CurrentPage.PageIndex = currentPageIndex;

                CommandManager.InvalidateRequerySuggested();
                // Open runs while this setter is still executing. A page that calls Next or Prev
                // from Open re-enters the setter, so the index may have moved on when this call
                // returns.
                CurrentPage?.Open(this);
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public int PagesCount => _pages.Length;

        /// <summary>
        /// Percent through the wizard: index 2 of 5 pages gives 2 / 4 * 100 = 50, and a single page
        /// shows 100.
        /// </summary>
        public double PageProgress => ((PagesCount == 1) ? 1 : (double)CurrentPageIndex / (PagesCount - 1)) * 100;
        /// <summary>
        /// Null only while the page array is empty.
        /// </summary>
        public PageWizardBase CurrentPage => (_pages.Length != 0) ? _pages?[CurrentPageIndex] : null;
        #endregion

        #region navigation

        public virtual bool CanPrev()
        {
            return CurrentPageIndex > 0;
        }

        public virtual void Prev()
        {
            if (CurrentPageIndex > 0)
            {
                CurrentPageIndex--;
            }
        }

        public virtual bool CanNext()
        {
            // Needs both the page's own consent and a page after the current one, so the last page
            // never allows Next.
            return CurrentPage.CanNext() && CurrentPageIndex < PagesCount - 1;
        }
        public virtual void Next()
        {
            // The same test is repeated here, so calls made from code, such as ApplyComplete or a
            // page's Open, do nothing on the last page or on a page that blocks.
            if (CurrentPage.CanNext() && CurrentPageIndex < _pages.Length - 1)
            {
                CurrentPageIndex++;
            }
        }
        #endregion
    }
}
