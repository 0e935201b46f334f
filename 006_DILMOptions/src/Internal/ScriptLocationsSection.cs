/*
 * Builds the "Script Locations" section from a ScriptLocationFields bit set: each set flag adds
 * one folder row, and each clear flag leaves its TextBox field null. LoadFrom and ApplyTo touch
 * only the non-null fields, so options whose rows were not requested are never read into the UI or
 * overwritten. For example, SFMPAC | Manifest gives two rows, and ApplyTo writes only SFMPACFolder
 * and ManifestFolder. Rows appear in the order the constructor tests the flags.
 */
using System;
using System.Windows.Forms;

namespace DILMOptions.Internal
{
    /// <summary>
    /// Script / export folder paths + manifest path. Hosts pick which fields
    /// to surface via <see cref="ScriptLocationFields"/>; the section lays
    /// out only the folders that were asked for.
    /// </summary>
    internal sealed class ScriptLocationsSection : OptionsSectionBase
    {
        private readonly TextBox _sfmpac, _fwpac, _sccpac, _catpac, _manifest, _gitExport, _mdExport, _versionDiffs, _adminFolder;

        /// <summary>
        /// Each row is added only if its flag bit is set, tested with a bitwise AND against zero.
        /// </summary>
        public ScriptLocationsSection(int width, ScriptLocationFields fields)
            : base(width, "Script Locations")
        {
            LabelColumnWidth = 110;
            // Admin Folder is tested first, so when requested it is the top row even though its
            // field is declared last.
            if ((fields & ScriptLocationFields.AdminFolder) != 0)    _adminFolder     = AddFolderRow("Admin Folder:");
            if ((fields & ScriptLocationFields.SFMPAC) != 0)         _sfmpac          = AddFolderRow("SFMPAC Folder:");
            if ((fields & ScriptLocationFields.FWPAC) != 0)          _fwpac           = AddFolderRow("FWPAC Folder:");
            if ((fields & ScriptLocationFields.SCCPAC) != 0)         _sccpac          = AddFolderRow("SCCPAC Folder:");
            if ((fields & ScriptLocationFields.CATPAC) != 0)         _catpac          = AddFolderRow("CATPAC Folder:");
            if ((fields & ScriptLocationFields.Manifest) != 0)       _manifest        = AddFolderRow("Manifest JSON:");
            if ((fields & ScriptLocationFields.GitExport) != 0)      _gitExport       = AddFolderRow("Git Export:");
            if ((fields & ScriptLocationFields.MarkdownExport) != 0) _mdExport        = AddFolderRow("MD Export:");
            if ((fields & ScriptLocationFields.VersionDiffs) != 0)   _versionDiffs    = AddFolderRow("Version Diffs:");
            FinalizeLayout();
        }

        /// <summary>
        /// Null option values are shown as empty text; rows that were not created are skipped.
        /// </summary>
        public override void LoadFrom(DilmOptions o)
        {
            if (_sfmpac != null)       _sfmpac.Text       = o.SFMPACFolder ?? string.Empty;
            if (_fwpac != null)        _fwpac.Text        = o.FWPACFolder ?? string.Empty;
            if (_sccpac != null)       _sccpac.Text       = o.SCCPACFolder ?? string.Empty;
            if (_catpac != null)       _catpac.Text       = o.CATPACFolder ?? string.Empty;
            if (_manifest != null)     _manifest.Text     = o.ManifestFolder ?? string.Empty;
            if (_gitExport != null)    _gitExport.Text    = o.GitExportFolder ?? string.Empty;
            if (_mdExport != null)     _mdExport.Text     = o.MarkdownExportFolder ?? string.Empty;
            if (_versionDiffs != null) _versionDiffs.Text = o.PackageVersionDiffFilesPath ?? string.Empty;
            if (_adminFolder != null)  _adminFolder.Text  = o.AdminFolder ?? string.Empty;
        }

        /// <summary>
        /// Writes only the options whose rows exist; others keep their current values.
        /// </summary>
        public override void ApplyTo(DilmOptions o)
        {
            if (_sfmpac != null)       o.SFMPACFolder              = _sfmpac.Text;
            if (_fwpac != null)        o.FWPACFolder               = _fwpac.Text;
            if (_sccpac != null)       o.SCCPACFolder              = _sccpac.Text;
            if (_catpac != null)       o.CATPACFolder              = _catpac.Text;
            if (_manifest != null)     o.ManifestFolder            = _manifest.Text;
            if (_gitExport != null)    o.GitExportFolder           = _gitExport.Text;
            if (_mdExport != null)     o.MarkdownExportFolder      = _mdExport.Text;
            if (_versionDiffs != null) o.PackageVersionDiffFilesPath = _versionDiffs.Text;
            if (_adminFolder != null)  o.AdminFolder               = _adminFolder.Text;
        }
    }
}
