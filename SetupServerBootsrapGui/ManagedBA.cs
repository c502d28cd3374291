using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using SetupServerBootsrapGui.Bootstrap;
using SetupServerBootsrapGui.Utils;
using SetupServerBootsrapGui.ViewModels;
using SetupServerBootsrapGui.Views;

[assembly: BootstrapperApplication(typeof(SetupServerBootsrapGui.ManagedBA))]

namespace SetupServerBootsrapGui
{
    /// <summary>
    /// The bootstrapper application Burn loads: it runs the wizard's window on its own dispatcher,
    /// starts detection and hands the exit code back to the engine.
    /// </summary>
    public class ManagedBA : BootstrapperApplication
    {
        public static Dispatcher Dispatcher { get; private set; }

        public static Window view;

        public static IntPtr WindowHandle { get; private set; }

        protected override void Run()
        {
            Dispatcher = Dispatcher.CurrentDispatcher;

            var session = new BootstrapperSession(this);
            var viewModel = new SetupViewModel(session);

            view = new MainView { DataContext = viewModel };
            view.Closed += (_, __) => CloseUIAndExit();
            WindowHandle = new WindowInteropHelper(view).EnsureHandle();

            // The pages depend on what detection found; only a Passive or Full display shows them.
            DetectComplete += (_, __) => session.RunOnUIThread(() =>
            {
                if (Command.Display == Display.Passive || Command.Display == Display.Full)
                {
                    viewModel.InitPages(new PageSelector(session, viewModel).GetPages());
                    view.Show();
                }
            });

            Engine.Detect();
            Dispatcher.Run();

            Engine.Quit(session.ErrorCode);
        }

        /// <summary>
        /// Ends the dispatcher loop, so <see cref="Run"/> hands control back to the engine.
        /// </summary>
        public static void CloseUIAndExit()
        {
            Dispatcher?.InvokeShutdown();
        }
    }
}
