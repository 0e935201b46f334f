namespace DILMOptions
{
    /// <summary>
    /// A named choice offered by the options window, for example a release channel. Presented
    /// through <see cref="UpdateSettingsContext"/>, so what is offered is the caller's decision.
    /// </summary>
    public sealed class OptionChannel
    {
        public OptionChannel()
        {
        }

        public OptionChannel(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Returns the name so list controls show it directly; a null name shows as empty.
        /// </summary>
        public override string ToString()
        {
            return Name ?? string.Empty;
        }
    }
}
