/*
 * Code-behind of a user control; the constructor does nothing beyond loading its XAML.
 */
using System.Windows.Controls;

namespace SetupServerBootsrapGui.Views
{
    public partial class WelcomeRepairPageView : UserControl
    {
        public WelcomeRepairPageView()
        {
            InitializeComponent();
        }
    }
}
