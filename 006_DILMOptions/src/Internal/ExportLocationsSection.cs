/*
 * Builds the "Export Locations" section, with folder rows for Git and Markdown exports and an
 * optional Version Diffs row. LoadFrom shows null paths as empty text. ApplyTo writes the text
 * back, so a null path becomes an empty string after one load and apply.
 */
using System;
using System.Windows.Forms;

namespace DILMOptions.Internal
{
    /// <summary>Repo-friendly export destinations.</summary>
    internal sealed class ExportLocationsSection : OptionsSectionBase
    {
        private readonly TextBox _gitExport, _mdExport, _versionDiffs;

        public ExportLocationsSection(int width, bool showVersionDiffs)
            : base(width, "Export Locations")
        {
            LabelColumnWidth = 90;
            _gitExport = AddFolderRow("Git Export:");
            _mdExport = AddFolderRow("MD Export:");
            // When the row is not requested the field stays null, and PackageVersionDiffFilesPath
            // is neither shown nor changed.
            if (showVersionDiffs) _versionDiffs = AddFolderRow("Version Diffs:");
            FinalizeLayout();
        }

        public override void LoadFrom(DilmOptions o)
        {
            _gitExport.Text = o.GitExportFolder ?? string.Empty;
            _mdExport.Text  = o.MarkdownExportFolder ?? string.Empty;
            if (_versionDiffs != null)
                _versionDiffs.Text = o.PackageVersionDiffFilesPath ?? string.Empty;
        }

        public override void ApplyTo(DilmOptions o)
        {
            o.GitExportFolder = _gitExport.Text;
            o.MarkdownExportFolder = _mdExport.Text;
            if (_versionDiffs != null)
                o.PackageVersionDiffFilesPath = _versionDiffs.Text;
        }
    }
}
