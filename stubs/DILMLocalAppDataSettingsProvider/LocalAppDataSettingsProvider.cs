// Stand-in for the maker's LocalAppDataSettingsProvider: a SettingsProvider that keeps user settings
// in %LocalAppData%\<app folder>\user.settings.xml, one element per setting holding its serialized value.
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DILMLocalAppDataSettingsProvider
{
    public class LocalAppDataSettingsProvider : SettingsProvider
    {
        public LocalAppDataSettingsProvider(string appFolderName) { AppFolderName = appFolderName; }

        /// <summary>The folder under %LocalAppData% that holds the settings file.</summary>
        public string AppFolderName { get; set; }

        public override string ApplicationName { get { return AppFolderName; } set { AppFolderName = value; } }

        private string SettingsFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolderName, "user.settings.xml"); }
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            // An empty or null name is replaced with a default name here, whereas
            // ProviderBase.Initialize would throw for it.
            base.Initialize(string.IsNullOrEmpty(name) ? "LocalAppDataSettingsProvider" : name, config);
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            XElement stored = File.Exists(SettingsFile) ? XElement.Load(SettingsFile) : new XElement("settings");
            var values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty property in collection)
            {
                var value = new SettingsPropertyValue(property);
                XElement saved = stored.Elements("setting").FirstOrDefault(e => (string)e.Attribute("name") == property.Name);
                if (saved != null)
                {
                    value.SerializedValue = saved.Value;
                    value.IsDirty = false;
                }
                values.Add(value);
            }
            return values;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            XElement stored = File.Exists(SettingsFile) ? XElement.Load(SettingsFile) : new XElement("settings");
            foreach (SettingsPropertyValue value in collection)
            {
                stored.Elements("setting").Where(e => (string)e.Attribute("name") == value.Name).Remove();
                stored.Add(new XElement("setting", new XAttribute("name", value.Name), Convert.ToString(value.SerializedValue)));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            stored.Save(SettingsFile);
        }
    }
}
