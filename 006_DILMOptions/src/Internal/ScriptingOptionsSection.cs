/*
 * Builds the "Scripting" section with two checkboxes, for clearing the script target directory and
 * using SSMS templates. LoadFrom and ApplyTo copy them directly to and from DilmOptions.
 */
using System.Windows.Forms;

namespace DILMOptions.Internal
{
    /// <summary>Scripting engine behaviour.</summary>
    internal sealed class ScriptingOptionsSection : OptionsSectionBase
    {
        private readonly CheckBox _clearTarget, _useSsmsTemplates;

        public ScriptingOptionsSection(int width)
            : base(width, "Scripting")
        {
            _clearTarget = AddCheckBox("Clear Target Directory Before Scripting Starts");
            _useSsmsTemplates = AddCheckBox("Use SSMS Templates");
            FinalizeLayout();
        }

        /// <summary>
        /// Both controls always exist, so no null checks are needed here or in ApplyTo.
        /// </summary>
        public override void LoadFrom(DilmOptions o)
        {
            _clearTarget.Checked = o.ClearScriptTargetDirectory;
            _useSsmsTemplates.Checked = o.UseSSMSTemplates;
        }

        public override void ApplyTo(DilmOptions o)
        {
            o.ClearScriptTargetDirectory = _clearTarget.Checked;
            o.UseSSMSTemplates = _useSsmsTemplates.Checked;
        }
    }
}
