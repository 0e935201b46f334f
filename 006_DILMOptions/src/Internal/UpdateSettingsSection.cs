/*
 * Builds the "Updates" section from an UpdateSettingsContext, which supplies the channel list, the
 * last-checked text and whether updating is enabled. It adds a channel combo with a description
 * label under it, an auto-check box and an hourly interval row placed by hand, then a last-checked
 * line. Picking a channel refreshes the description. A disabled context greys out the inputs and
 * shows its message in the description instead. LoadFrom selects the channel by name and clamps
 * the interval; ApplyTo writes them back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DILMOptions.Internal
{
    /// <summary>
    /// Update channel picker, auto-check toggle and check interval, with the
    /// time of the last check.
    /// </summary>
    internal sealed class UpdateSettingsSection : OptionsSectionBase
    {
        private readonly UpdateSettingsContext _ctx;
        private readonly ComboBox _channel;
        private readonly Label _channelDesc;
        private readonly CheckBox _autoCheck;
        private readonly NumericUpDown _interval;

        public UpdateSettingsSection(int width, UpdateSettingsContext ctx)
            : base(width, "Updates")
        {
            // A null context is replaced by a fresh default one, so _ctx is never null in later
            // methods.
            _ctx = ctx ?? new UpdateSettingsContext();
            LabelColumnWidth = 110;
            var channelItems = new List<object>();
            foreach (OptionChannel ch in _ctx.Channels)
                channelItems.Add(ch);
            _channel = AddComboRow("Update Channel:", channelItems.ToArray(), 160);
            _channel.SelectedIndexChanged += (s, e) => UpdateChannelDescription();
            _channelDesc = AddDescriptionLabel(string.Empty);
            _autoCheck = AddCheckBox("Automatically check for updates");
            // The label, spinner and "hours" label share one row at CurrentY, placed by hand with
            // AddRaw; AdvanceRow(30) then moves past that row.
            int hourRow = CurrentY;
            var hourLbl = new Label { Text = "Check every:", Location = new Point(ContentLeft + 18, hourRow + 3), AutoSize = true };
            // The allowed range is 1 to 168 hours, starting at 24 until LoadFrom sets it.
            _interval = new NumericUpDown
            {
                Location = new Point(ContentLeft + 110, hourRow),
                Width = 60,
                Minimum = 1, Maximum = 168, Value = 24
            };
            var hourUnitLbl = new Label { Text = "hours", Location = new Point(ContentLeft + 178, hourRow + 3), AutoSize = true };
            AddRaw(hourLbl); AddRaw(_interval); AddRaw(hourUnitLbl);
            AdvanceRow(30);
            AddDescriptionLabel("Last checked: " + (_ctx.LastCheckedText ?? "Never"));

            // When updates are disabled the inputs are greyed out, and DisabledMessage replaces
            // the channel description only if it is non-empty.
            if (!_ctx.Enabled)
            {
                _channel.Enabled = false;
                _autoCheck.Enabled = false;
                _interval.Enabled = false;
                if (!string.IsNullOrEmpty(_ctx.DisabledMessage))
                    _channelDesc.Text = _ctx.DisabledMessage;
            }

            FinalizeLayout();
        }

        private void UpdateChannelDescription()
        {
            // Returning early keeps a disabled message from being overwritten when LoadFrom
            // selects a channel.
            if (!_ctx.Enabled) return;
            var chanInfo = _channel.SelectedItem as OptionChannel;
            _channelDesc.Text = chanInfo != null ? (chanInfo.Description ?? string.Empty) : string.Empty;
        }

        public override void LoadFrom(DilmOptions o)
        {
            SelectChannel(o.UpdateChannel);
            _autoCheck.Checked = o.AutoCheckEnabled;
            int hrs = o.CheckIntervalHours;
            // NumericUpDown.Value throws outside Minimum to Maximum, so stored hours are clamped
            // first; for example, 0 becomes 1 and 500 becomes 168.
            if (hrs < (int)_interval.Minimum) hrs = (int)_interval.Minimum;
            if (hrs > (int)_interval.Maximum) hrs = (int)_interval.Maximum;
            _interval.Value = hrs;
            // Called directly because selecting the index that is already selected raises no
            // SelectedIndexChanged.
            UpdateChannelDescription();
        }

        public override void ApplyTo(DilmOptions o)
        {
            var sel = _channel.SelectedItem as OptionChannel;
            // With no selection, such as an empty channel list, UpdateChannel keeps its current
            // value.
            if (sel != null) o.UpdateChannel = sel.Name;
            o.AutoCheckEnabled = _autoCheck.Checked;
            o.CheckIntervalHours = (int)_interval.Value;
        }

        /// <summary>
        /// Matches by name, ignoring case. A name that matches no item selects the first item, and
        /// an empty list leaves nothing selected.
        /// </summary>
        private void SelectChannel(string name)
        {
            for (int i = 0; i < _channel.Items.Count; i++)
            {
                var ch = _channel.Items[i] as OptionChannel;
                if (ch != null && string.Equals(ch.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    _channel.SelectedIndex = i;
                    return;
                }
            }
            if (_channel.Items.Count > 0) _channel.SelectedIndex = 0;
        }
    }
}
