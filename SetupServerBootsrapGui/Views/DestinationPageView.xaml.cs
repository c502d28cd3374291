/*
 * Code-behind whose only work is loading the control's XAML layout in its constructor.
 */
using System.Windows.Controls;

namespace SetupServerBootsrapGui.Views
{
    public partial class DestinationPageView : UserControl
    {
        public DestinationPageView()
        {
            InitializeComponent();
        }
    }
}
