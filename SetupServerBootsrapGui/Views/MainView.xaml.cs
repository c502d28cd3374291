using System.Windows;

namespace SetupServerBootsrapGui.Views
{
    /// <summary>
    /// The wizard's window: header, current page and its buttons.
    /// </summary>
    public partial class MainView : Window
    {
        public MainView()
        {
            InitializeComponent();
        }
    }
}
