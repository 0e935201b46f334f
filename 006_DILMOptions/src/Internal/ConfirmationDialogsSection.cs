/*
 * Builds the "Confirmations" section, with six checkboxes that each suppress one kind of deploy
 * confirmation dialog. The constructor adds them and finalizes the layout. LoadFrom and ApplyTo
 * copy each checkbox to and from its matching DilmOptions boolean, with no conditions or
 * conversions.
 */
using System;
using System.Windows.Forms;

namespace DILMOptions.Internal
{
    /// <summary>Suppression toggles for the deploy confirmation dialogs.</summary>
    internal sealed class ConfirmationDialogsSection : OptionsSectionBase
    {
        /// <summary>
        /// All six are always created, so unlike the optional sections no null checks are needed
        /// before use.
        /// </summary>
        private readonly CheckBox _folder, _project, _projectOverrides, _environment, _reference, _connection;

        public ConfirmationDialogsSection(int width)
            : base(width, "Confirmations")
        {
            _folder = AddCheckBox("Don't Show Folder Deploy Confirmation Dialog");
            _project = AddCheckBox("Don't Show Project Deploy Confirmation Dialog");
            _projectOverrides = AddCheckBox("Don't Show Project Overrides Deploy Confirmation Dialog");
            _environment = AddCheckBox("Don't Show Environment Deploy Confirmation Dialog");
            _reference = AddCheckBox("Don't Show Reference Deploy Confirmation Dialog");
            _connection = AddCheckBox("Don't Show Connection Deploy Confirmation Dialog");
            FinalizeLayout();
        }

        /// <summary>
        /// A checked box means the dialog is suppressed, because each box mirrors a "DontShow"
        /// option directly.
        /// </summary>
        public override void LoadFrom(DilmOptions o)
        {
            _folder.Checked = o.DontShowFolderDeployConfirmationDialog;
            _project.Checked = o.DontShowProjectDeployConfirmationDialog;
            _projectOverrides.Checked = o.DontShowProjectOverridesDeployConfirmationDialog;
            _environment.Checked = o.DontShowEnvironmentDeployConfirmationDialog;
            _reference.Checked = o.DontShowReferenceDeployConfirmationDialog;
            _connection.Checked = o.DontShowConnectionDeployConfirmationDialog;
        }

        /// <summary>
        /// Writes all six flags each time, overwriting any value set elsewhere on the options
        /// object.
        /// </summary>
        public override void ApplyTo(DilmOptions o)
        {
            o.DontShowFolderDeployConfirmationDialog = _folder.Checked;
            o.DontShowProjectDeployConfirmationDialog = _project.Checked;
            o.DontShowProjectOverridesDeployConfirmationDialog = _projectOverrides.Checked;
            o.DontShowEnvironmentDeployConfirmationDialog = _environment.Checked;
            o.DontShowReferenceDeployConfirmationDialog = _reference.Checked;
            o.DontShowConnectionDeployConfirmationDialog = _connection.Checked;
        }
    }
}
