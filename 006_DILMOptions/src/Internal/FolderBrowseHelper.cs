/*
 * Opens the folder dialog at the textbox's non-blank path and copies the chosen path back only on
 * OK; a null textbox or dialog makes it do nothing.
 */
using System.Windows.Forms;

namespace DILMOptions.Internal
{
    internal static class FolderBrowseHelper
    {
        internal static void Browse(IWin32Window owner, TextBox target, FolderBrowserDialog dialog)
        {
            if (target == null || dialog == null)
                return;
            if (!string.IsNullOrWhiteSpace(target.Text))
                dialog.SelectedPath = target.Text;
            if (dialog.ShowDialog(owner) == DialogResult.OK)
                target.Text = dialog.SelectedPath;
        }
    }
}
