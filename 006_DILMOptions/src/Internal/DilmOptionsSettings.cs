using System.Configuration;

using DILMLocalAppDataSettingsProvider;

namespace DILMOptions.Internal
{
    /// <summary>
    /// The settings source the options store reads from and writes to: the tool's own
    /// <c>ApplicationSettingsBase</c> settings in the Local AppData settings file.
    /// </summary>
    public sealed class DilmOptionsSettings : ApplicationSettingsBase, IDilmOptionsSettingsSource
    {
        /// <summary>
        /// The folder name goes to the provider before any setting is read or written, so values
        /// resolve under that tool's folder.
        /// </summary>
        public DilmOptionsSettings(string appFolderName)
        {
            // No attribute or setting property registers the provider, so it is added here.
            var provider = new LocalAppDataSettingsProvider(appFolderName);
            provider.Initialize(null, null);
            Providers.Add(provider);
            Provider.AppFolderName = appFolderName;
        }

        private LocalAppDataSettingsProvider Provider
        {
            // Throws when no provider of this name is registered or it is another type.
            get { return (LocalAppDataSettingsProvider)Providers["LocalAppDataSettingsProvider"]; }
        }

        public object Read(string name)
        {
            return this[name];
        }

        public void Write(string name, object value)
        {
            this[name] = value;
        }
    }
}
