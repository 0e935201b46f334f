using System.Collections.Generic;

namespace DILMOptions
{
    /// <summary>
    /// What the Update Settings section needs from the caller, so the window never has to know
    /// which channels exist or where the last-check timestamp came from.
    /// </summary>
    public sealed class UpdateSettingsContext
    {
        /// <summary>
        /// When false, the section presumably shows DisabledMessage instead of live controls.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public string DisabledMessage { get; set; } = string.Empty;

        /// <summary>Channels the caller offers, in display order.</summary>
        public IList<OptionChannel> Channels { get; set; } = new List<OptionChannel>();

        /// <summary>The already-formatted last-check line.</summary>
        public string LastCheckedText { get; set; } = "Never";
    }
}
