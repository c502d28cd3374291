/*
 * User control code-behind; the constructor just loads its XAML markup.
 */
using System.Windows.Controls;

namespace SetupServerBootsrapGui.Views
{
    public partial class FinalPageView : UserControl
    {
        public FinalPageView()
        {
            InitializeComponent();
        }
    }
}
