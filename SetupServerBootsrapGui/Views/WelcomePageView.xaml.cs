/*
 * Code-behind for a user control; its constructor loads the XAML.
 */
using System.Windows.Controls;

namespace SetupServerBootsrapGui.Views
{
    public partial class WelcomePageView : UserControl
    {
        public WelcomePageView()
        {
            InitializeComponent();
        }
    }
}
