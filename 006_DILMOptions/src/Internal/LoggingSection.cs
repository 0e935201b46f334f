/*
 * Builds the logging options panel: a depth drop-down, a retention drop-down and an optional cloud
 * checkbox, filled from DilmOptions by LoadFrom and written back by ApplyTo.
 */
using System;
using System.Windows.Forms;

namespace DILMOptions.Internal
{
    internal sealed class LoggingSection : OptionsSectionBase
    {
        public LoggingSection(int width, bool showLogToCloud) : base(width, "Logging")
        {
            // Must be set before the rows are added, because each row reads it when placing its
            // label and control.
            LabelColumnWidth = 140;

            _logDepth = AddComboRow("Log Depth:", DepthItems, 150);
            _retention = AddComboRow("Log File Retention Days:", RetentionItems, 80);

            // When the checkbox is hidden, its field stays null, and LoadFrom and ApplyTo both
            // leave LogToTheCloud untouched.
            if (showLogToCloud)
                _logToCloud = AddCheckBox("Log to the Cloud");

            FinalizeLayout();
        }

        private static readonly object[] DepthItems = new object[] { "Light", "Medium", "Heavy", "Extreme" };
        private static readonly object[] RetentionItems = new object[] { 7, 15, 30, 90, 180, 360 };

        private readonly ComboBox _logDepth;
        private readonly ComboBox _retention;
        private readonly CheckBox _logToCloud;

        public override void LoadFrom(DilmOptions o)
        {
            _logDepth.SelectedItem = o.LogDepth.ToString();
            if (_logDepth.SelectedIndex < 0) _logDepth.SelectedItem = "Light";

            int days = o.LogFileRetentionDays;
            // A stored value missing from the presets, such as 45, is appended to the end of the
            // list so it can still be shown and saved.
            if (!_retention.Items.Contains(days)) _retention.Items.Add(days);
            _retention.SelectedItem = days;

            if (_logToCloud != null)
                _logToCloud.Checked = o.LogToTheCloud;
        }

        public override void ApplyTo(DilmOptions o)
        {
            string depth = _logDepth.SelectedItem as string;
            DilmLogDepth parsed;
            o.LogDepth = (!string.IsNullOrEmpty(depth) && Enum.TryParse(depth, out parsed))
                ? parsed : DilmLogDepth.Light;

            object days = _retention.SelectedItem;
            if (days is int) o.LogFileRetentionDays = (int)days;

            if (_logToCloud != null)
                o.LogToTheCloud = _logToCloud.Checked;
        }
    }
}
