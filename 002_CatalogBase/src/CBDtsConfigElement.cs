using System.Xml.Linq;

namespace CatalogBase
{
    /// <summary>
    /// One Configuration element of a package configuration file, built from its text from
    /// "&lt;Configuration " up to, but not including, "&lt;/Configuration&gt;".
    /// </summary>
    public class CBDtsConfigElement
    {
        private readonly string text;

        public CBDtsConfigElement(string text)
        {
            this.text = text;
            XElement element = XElement.Parse(text + "</Configuration>");
            ConfiguredType = (string)element.Attribute("ConfiguredType");
            Path = (string)element.Attribute("Path");
            ValueType = (string)element.Attribute("ValueType");
            ConfiguredValue = (string)element.Element("ConfiguredValue");
        }

        public string ConfiguredType { get; set; }
        public string Path { get; set; }
        public string ValueType { get; set; }
        public string ConfiguredValue { get; set; }

        /// <summary>The whole element, as the combined configuration file holds it.</summary>
        public override string ToString()
        {
            return text + "</Configuration>";
        }
    }
}
