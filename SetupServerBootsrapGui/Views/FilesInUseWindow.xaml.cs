using System.Windows;

namespace SetupServerBootsrapGui.Views
{
    /// <summary>
    /// Lists files in use; closes with true on Continue, with false on Cancel.
    /// </summary>
    public partial class FilesInUseWindow : Window
    {
        public FilesInUseWindow()
        {
            InitializeComponent();
        }

        private void OnContinue(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
