namespace SetupServerBootsrapGui.ViewModels
{
    /// <summary>
    /// The files an install step found in use, for <c>FilesInUseWindow</c>.
    /// </summary>
    public class FilesInUseViewModel : NotifyObject
    {
        public FilesInUseViewModel(string[] files)
        {
            Files = files;
        }

        public string[] Files { get; }
    }
}
