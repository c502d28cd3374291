/*
 * Lets a WPF text box that holds a folder path be filled or opened through one command that takes
 * the box as its parameter. Execute reads the box's Text. With either Ctrl key held, it starts a
 * process on that path with a fixed argument string, but only if the directory exists. Otherwise
 * it shows a folder picker owned by ManagedBA.view and seeded with the path, writes the picked
 * path back, and puts the caret at its end.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SetupServerBootsrapGui.Dialogs;

namespace SetupServerBootsrapGui.Commands
{
    public class OpenFolderDialogCommand : BaseCommand
    {
        public string ToolTip { get; set; }

        public override bool CanExecute(object parameter)
        {
            return true;
        }

        public override void Execute(object parameter)
        {
            // A parameter that is not a DependencyObject, including null, makes Execute do
            // nothing.
            if (parameter is DependencyObject box)
            {
                var path = (string)box.GetValue(TextBox.TextProperty);
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    if (Directory.Exists(path))
                    {
                        Process.Start(path,  "/e,/select,c:\\windows\\Config");
                    }
                }
                else
                {
                    var dlg = new OpenFolderDialog(ManagedBA.view)
                    {
                        SelectedPath = path,
                        InsureVisibleSelection = true,
                        StartupLocation = WindowStartupLocation.CenterOwner
                    };
                    dlg.ShowDialog();

                    path = dlg.SelectedPath;
                    // The value is written back even if the picker was closed without a new
                    // choice, so the box then holds whatever SelectedPath returned.
                    box.SetValue(TextBox.TextProperty, path);

                    if (box is TextBox textBox)
                    {
                        textBox.Focus();
                        textBox.Select(path.Length, 0);
                    }
                }
            }
        }
    }
}
