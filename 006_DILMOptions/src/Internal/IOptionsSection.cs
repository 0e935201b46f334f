namespace DILMOptions.Internal
{
    /// <summary>
    /// Minimal interface for an options section so <see cref="DilmOptions"/>
    /// can keep a uniform list of instances.
    /// </summary>
    internal interface IOptionsSection
    {
        /// <summary>Populate this section's controls from the host's current values.</summary>
        void LoadFrom(DilmOptions options);

        /// <summary>Write this section's control values back to the host.</summary>
        void ApplyTo(DilmOptions options);
    }
}
