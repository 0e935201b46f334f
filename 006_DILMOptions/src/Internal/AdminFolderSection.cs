/*
 * Shows one folder row bound to DilmOptions.AdminFolder: LoadFrom puts the value in the textbox,
 * showing null as empty text, and ApplyTo writes the textbox text back unchanged.
 */
using System.Windows.Forms;

namespace DILMOptions.Internal
{
    internal sealed class AdminFolderSection : OptionsSectionBase
    {
        public AdminFolderSection(int width) : base(width, "Admin Folder")
        {
            LabelColumnWidth = 90;
            _adminFolder = AddFolderRow("Admin Folder:");
            FinalizeLayout();
        }

        private readonly TextBox _adminFolder;

        public override void LoadFrom(DilmOptions o)
        {
            _adminFolder.Text = o.AdminFolder ?? string.Empty;
        }

        public override void ApplyTo(DilmOptions o)
        {
            o.AdminFolder = _adminFolder.Text;
        }
    }
}
