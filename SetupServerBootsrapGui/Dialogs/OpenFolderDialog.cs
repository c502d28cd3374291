using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;

namespace SetupServerBootsrapGui.Dialogs
{
    /// <summary>
    /// Диалог выбора папки для окна WPF.
    /// Нужен для того, чтобы при открытии диалога окно было по центру родителя.
    /// </summary>
    public class OpenFolderDialog : IDisposable
    {
        private readonly Window _parentWindow;
        private readonly FolderBrowserDialog _dialog = new FolderBrowserDialog();
        private readonly Dispatcher _dispatcher = ManagedBA.Dispatcher;

        /// <summary>
        /// Create object
        /// </summary>
        /// <param name="parentWindow">Window witch must be parent for showing dialog</param>
        public OpenFolderDialog(Window parentWindow)
        {
            this._parentWindow = parentWindow;
        }

        /// <summary>
        /// Отображение окна для выбора папки и возврат результата.
        /// </summary>
        /// <returns>Обертка для данных, нужна для того, чтобы можно было сделать <code>null</code> у свойств.</returns>
        public OpenFolderResult ShowDialog()
        {
            // The WPF window must already have a handle; before it is shown the handle is zero.
            Wpf32Window parentWindow = new Wpf32Window(this._parentWindow);

            if (this.StartupLocation == WindowStartupLocation.CenterOwner)
            {
                // Queued before the modal ShowDialog call so they run from the dispatcher loop
                // once the dialog exists; Loaded priority centres it before Input priority scrolls
                // the selection into view.
                _dispatcher.BeginInvoke(new DispatcherOperationCallback(DialogInitializer), DispatcherPriority.Loaded, parentWindow);
                _dispatcher.BeginInvoke(new DispatcherOperationCallback(InsureVisibility), DispatcherPriority.Input, parentWindow);
            }

            var dialogResult = _dialog.ShowDialog(parentWindow);

            // Cancel is reported as its own flag; SelectedPath holds whatever the dialog has, even
            // on cancel.
            return new OpenFolderResult(_dialog.SelectedPath, dialogResult == DialogResult.Cancel);
        }

        private object DialogInitializer(object arg)
        {
            if (this.StartupLocation != WindowStartupLocation.CenterOwner)
            {
                return null;
            }

            var owner = arg as IWin32Window;
            var dialogHwnd = _dialog.GetDialogHwnd();
            DialogExtensions.CenterWindow(dialogHwnd, owner, false);

            return null;
        }

        private object InsureVisibility(object args)
        {
            if (this.InsureVisibleSelection)
            {
                var dialogHwnd = _dialog.GetDialogHwnd();
                DialogExtensions.EnsureVisibleSelection(dialogHwnd);
            }

            return null;
        }

        public WindowStartupLocation StartupLocation { get; set; }

        public bool InsureVisibleSelection { get; set; }

        /// <summary>
        /// Paht selected by user
        /// Путь для выбора пользователем
        /// </summary>
        public string SelectedPath
        {
            get
            {
                return _dialog.SelectedPath;
            }
            set
            {
                _dialog.SelectedPath = value;
            }
        }

        public bool ShowNewFolderButton
        {
            get
            {
                return _dialog.ShowNewFolderButton;
            }
            set
            {
                _dialog.ShowNewFolderButton = value;
            }
        }

        public void Dispose()
        {
            _dialog.Dispose();
        }
    }

    public class OpenFolderResult
    {
        internal OpenFolderResult(string selectedPath, bool isCanceled)
        {
            this.SelectedPath = selectedPath;
            this.IsCanceled = isCanceled;
        }

        /// <summary>
        /// Selected Path
        /// </summary>
        public string SelectedPath { get; }

        /// <summary>
        /// True only when the dialog returned Cancel.
        /// </summary>
        public bool IsCanceled { get; }
    }
}
