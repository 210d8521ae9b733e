// Stand-in for the package Ookii.Dialogs.Wpf, which NuGet does not serve here: its file and folder
// dialogs hand on to the ones that WPF and Windows Forms have.
using System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    public class VistaOpenFileDialog
    {
        public bool Multiselect { get; set; }
        public bool ShowReadOnly { get; set; }
        public bool CheckFileExists { get; set; } = true;
        public string[] FileNames { get; private set; } = new string[0];

        public bool? ShowDialog()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Multiselect = Multiselect,
                ShowReadOnly = ShowReadOnly,
                CheckFileExists = CheckFileExists
            };
            var result = dialog.ShowDialog();
            FileNames = dialog.FileNames;
            return result;
        }
    }

    public class VistaFolderBrowserDialog
    {
        public string SelectedPath { get; set; }

        public bool? ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = SelectedPath ?? string.Empty })
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }
                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }
    }
}
