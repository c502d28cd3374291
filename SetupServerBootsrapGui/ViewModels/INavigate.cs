namespace SetupServerBootsrapGui.ViewModels
{
    /// <summary>
    /// Moves the wizard between its pages and ends it.
    /// </summary>
    public interface INavigate
    {
        bool IsInstalling { get; }

        bool CanNext();

        void Next();

        bool CanPrev();

        void Prev();

        bool CanCancel();

        void Cancel();

        bool CanExit();

        void Exit();
    }
}
