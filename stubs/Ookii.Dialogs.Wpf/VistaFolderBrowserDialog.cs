// Stand-in for the Ookii.Dialogs.Wpf package, which the package registry does not serve: only the
// members MainWindow calls, handing the real work on to WPF's own Microsoft.Win32.OpenFolderDialog.
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; } = "";
        public bool UseDescriptionForTitle { get; set; }
        /// <summary>
        /// The system folder dialog always lets the user make a folder; kept so callers compile.
        /// </summary>
        public bool ShowNewFolderButton { get; set; } = true;
        public string SelectedPath { get; set; } = "";

        public bool? ShowDialog()
        {
            var dialog = new OpenFolderDialog();
            if (UseDescriptionForTitle) dialog.Title = Description;

            bool? result = dialog.ShowDialog();
            if (result == true) SelectedPath = dialog.FolderName;
            return result;
        }
    }
}
