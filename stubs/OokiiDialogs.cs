// Stand-in for the Ookii.Dialogs.Wpf package, which is not served here. It holds only what
// SelectRecordingFolder calls, and hands on to the Windows Forms folder dialog.
using System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        /// <summary>
        /// The chosen folder. It is left as it was when the dialog is cancelled.
        /// </summary>
        public string SelectedPath { get; set; }

        public bool? ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog())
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
