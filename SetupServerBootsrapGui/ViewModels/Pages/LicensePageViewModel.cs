/*
 * Drives the license page: it loads the embedded license RTF when built and allows Next only once
 * IsAgree is true.
 */
using SetupServerBootsrapGui.Bootstrap;
using SetupServerBootsrapGui.Helpers;

namespace SetupServerBootsrapGui.ViewModels.Pages
{
    public class LicensePageViewModel : PageWizardBase
    {
        private bool _isAgree;
        public RtfDocument Document { get; set; }
        public LicensePageViewModel(BootstrapperSession session, INavigate navigate) : base(session, navigate)
        {
            // The resource is read once for each page instance, when PageSelector creates the
            // page.
            Document = new RtfDocument(ResourceLoader.CreateBufferFromEmbeddedResources("Resources.license.rtf"));
        }

        public override string Header => "Лицензионное соглашение";

        public override bool CanNext() => IsAgree;

        public bool IsAgree
        {
            get => _isAgree;
            set => RaisePropertyChanged(ref _isAgree, value);
        }
    }
}
