/*
 * Builds the "Results" section: a store-results checkbox, a results folder row and two text rows
 * for the base file name and skip mask. Values are copied straight between the controls and
 * DilmOptions.
 */
using System.Windows.Forms;

namespace DILMOptions.Internal
{
    /// <summary>Query results storage settings.</summary>
    internal sealed class ResultsSection : OptionsSectionBase
    {
        private readonly CheckBox _storeResults;
        private readonly TextBox _resultsFolder, _baseFileName, _skipMask;

        public ResultsSection(int width)
            : base(width, "Results")
        {
            LabelColumnWidth = 135;
            _storeResults = AddCheckBox("Store Query Results");
            _resultsFolder = AddFolderRow("Results Folder Path:");
            _baseFileName = AddTextRow("Results Base File Name:");
            _skipMask = AddTextRow("Skip File Mask:");
            FinalizeLayout();
        }

        public override void LoadFrom(DilmOptions o)
        {
            _storeResults.Checked = o.StoreQueryResults;
            // Null strings are shown as empty text; ApplyTo writes the text back, so they return
            // as empty strings, not null.
            _resultsFolder.Text = o.ResultsFolderPath ?? string.Empty;
            _baseFileName.Text = o.ResultsBaseFileName ?? string.Empty;
            _skipMask.Text = o.SkipFileMask ?? string.Empty;
        }

        public override void ApplyTo(DilmOptions o)
        {
            o.StoreQueryResults = _storeResults.Checked;
            o.ResultsFolderPath = _resultsFolder.Text;
            o.ResultsBaseFileName = _baseFileName.Text;
            o.SkipFileMask = _skipMask.Text;
        }
    }
}
