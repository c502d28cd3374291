/*
 * User control whose code-behind only loads its XAML when constructed.
 */
using System.Windows.Controls;

namespace SetupServerBootsrapGui.Views
{
    public partial class ProgressPageView : UserControl
    {
        public ProgressPageView()
        {
            InitializeComponent();
        }
    }
}
