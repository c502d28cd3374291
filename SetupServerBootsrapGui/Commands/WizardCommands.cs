/*
 * Provides shared wizard commands for binding buttons. Each class passes its own static execute
 * and can-execute methods to WizardCommandBase and supplies a caption and a default-button flag.
 * Each can-execute returns false for a null wizard. Next and Install both call wizard.Next, Prev
 * calls Prev, Exit and ExitCancel call Exit, and Cancel calls Cancel.
 */
using SetupServerBootsrapGui.ViewModels;

namespace SetupServerBootsrapGui.Commands
{
    public static class WizardCommands
    {
        /// <summary>
        /// Each static property is initialised once when the class is first used, so every binding
        /// shares the same command object.
        /// </summary>
        public static WizardCommandBase Next { get; } = new NextCommand();
        public static WizardCommandBase Prev { get; } = new PrevCommand();
        public static WizardCommandBase Install { get; } = new InstallCommand();
        public static WizardCommandBase Cancel { get; } = new CancelCommand();
        public static WizardCommandBase Exit { get; } = new ExitCommand();
        public static WizardCommandBase ExitCancel { get; } = new ExitCancel();
    }

    public sealed class InstallCommand: WizardCommandBase
    {
        public override string Header => "Установить";

        public InstallCommand() : base(OnExecuteInternal, CanExecuteInternal) { }

        private static bool CanExecuteInternal(PageWizardBase wizard)
        {
            // Install adds one condition to Next: IsInstalling must be false. For example, CanNext
            // true with IsInstalling true gives false, while the same wizard still lets
            // NextCommand execute.
            return wizard != null && wizard.CanNext() && wizard?.IsInstalling == false;
        }

        private static void OnExecuteInternal(PageWizardBase wizard)
        {
            // Install does not run an install step of its own. It advances the wizard exactly as
            // NextCommand does.
            wizard.Next();
        }

        public override bool IsDefault => true;
        
    }
    
    public sealed class NextCommand : WizardCommandBase
    {
        public override string Header => "Далее";

        public NextCommand() : base(OnExecuteInternal, CanExecuteInternal) { }

        private static bool CanExecuteInternal(PageWizardBase wizard)
        {
            if (wizard == null)
            {
                return false;
            }

            return wizard.CanNext();
        }

        private static void OnExecuteInternal(PageWizardBase wizard)
        {
            wizard.Next();
        }
        
        
        public override bool IsDefault => true;
    }
    
    public sealed class PrevCommand : WizardCommandBase
    {
        public override string Header => "Назад";

        public PrevCommand() : base(OnExecuteInternal, CanExecuteInternal) { }

        private static bool CanExecuteInternal(PageWizardBase wizard)
        {
            if (wizard == null)
            {
                return false;
            }

            // Prev has no IsDefault override, so it keeps whatever value WizardCommandBase
            // provides.
            return wizard.CanPrev();
        }

        private static void OnExecuteInternal(PageWizardBase wizard)
        {
            wizard.Prev();
        }
    }

    public sealed class ExitCommand : WizardCommandBase
    {
        public override string Header => "Готово";

        public ExitCommand() : base(OnExecuteInternal, CanExecuteInternal) { }

        private static bool CanExecuteInternal(PageWizardBase wizard)
        {
            // The null-conditional call with ?? false returns false for a missing wizard instead
            // of throwing.
            return wizard?.CanExit()??false;
        }

        private static void OnExecuteInternal(PageWizardBase wizard)
        {
            wizard.Exit();
        }

        public override bool IsDefault => true;
    }
    
    /// <summary>
    /// Shares ExitCommand's can-execute check and its Exit call, differing only in the cancel
    /// caption.
    /// </summary>
    public sealed class ExitCancel : WizardCommandBase
    {
        public override string Header => "Отмена";

        public ExitCancel() : base(OnExecuteInternal, CanExecuteInternal) { }

        private static bool CanExecuteInternal(PageWizardBase wizard)
        {
            return wizard?.CanExit()??false;
        }

        private static void OnExecuteInternal(PageWizardBase wizard)
        {
            wizard.Exit();
        }

        public override bool IsDefault => true;
    }
    
    public sealed class CancelCommand: WizardCommandBase
    {
        public override string Header => "Отмена";

        public CancelCommand() : base(OnExecuteInternal, CanExecuteInternal) { }

        private static bool CanExecuteInternal(PageWizardBase wizard)
        {
            // Cancel is enabled by CanCancel, a separate check from CanExit, which gates the two
            // exit commands.
            return wizard?.CanCancel()??false;
        }

        private static void OnExecuteInternal(PageWizardBase wizard)
        {
            wizard.Cancel();
        }
        
        public override bool IsDefault => true;

    }
}
