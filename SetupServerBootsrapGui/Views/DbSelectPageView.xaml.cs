/*
 * Code-behind for a user control; its constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace SetupServerBootsrapGui.Views
{
    public partial class DbSelectPageView : UserControl
    {
        public DbSelectPageView()
        {
            InitializeComponent();
        }
    }
}
