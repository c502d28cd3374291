/*
 * Code-behind for a user control; construction only loads its XAML.
 */
using System.Windows.Controls;

namespace SetupServerBootsrapGui.Views
{
    public partial class LicensePageView : UserControl
    {
        public LicensePageView()
        {
            InitializeComponent();
        }
    }
}
