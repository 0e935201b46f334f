/*
 * Loads an XML file with external resolution turned off and keeps its full text in Xml. It then
 * cuts every span that opens with "<Configuration " and runs up to the next "</Configuration>"
 * into a CBDtsConfigElement. The path constructor runs ParseFile, which stores Xml before calling
 * ParseDtsConfigurations. ParseDtsConfigurations searches the Xml property rather than its
 * argument, so Xml has to be set before it is called. DtsConfigElements stays null when no span is
 * found.
 */
using ALog; using System; using System.Collections.Generic; using System.ComponentModel; using System.Xml; using DILMLicense; using System.Windows.Forms;


namespace CatalogBase
{
    public class CBDtsConfig
    {
        public string FilePath { get; set; }
        public string Xml { get; set; }
        public List<CBDtsConfigElement> DtsConfigElements { get; set; }
        internal CBDtsConfig() { }
        internal CBDtsConfig(string filePath) 
        {
            FilePath = filePath;
            ParseFile(FilePath);
        }

        internal void ParseFile(string filePath) 
        {
            XmlDocument doc = new XmlDocument();
            // A null resolver keeps Load from fetching any external DTD or entity that the file
            // refers to.
            doc.XmlResolver = null;

            doc.Load(filePath);
            Xml = doc.InnerXml;

            ParseDtsConfigurations(doc.InnerXml);
        }

        internal void ParseDtsConfigurations(string xml) 
        {
            string trimmedXml = this.Xml.Replace(@"<?xml version=""1.0""?>", "");

            bool result = trimmedXml.Contains("<Configuration");

            string elementstart = "<Configuration ";
            string elementend = "</Configuration>"; 
            int len = 0;
            if(result)
            {
                var elementStartIndex = trimmedXml.IndexOf(elementstart);
                int elementEndIndex = 0;
                if (elementStartIndex > 0)
                {
                    elementEndIndex = trimmedXml.IndexOf(elementend);
                    if(elementEndIndex > elementStartIndex) 
                    {
                        // The length stops at the end tag, so the substring leaves out
                        // "</Configuration>". For a start at 40 and an end tag at 190, len is 150
                        // and the element gets characters 40 to 189.
                        len = elementEndIndex - elementStartIndex;
                    }

                    while(elementStartIndex > 0)
                    {
                        CBDtsConfigElement cbdtsconfigelement = new CBDtsConfigElement(trimmedXml.Substring(elementStartIndex, len));


                        if (DtsConfigElements == null)
                        {
                            DtsConfigElements = new List<CBDtsConfigElement>();
                        }

                        DtsConfigElements.Add(cbdtsconfigelement);


                        // The next search starts at the previous end tag, so each Configuration
                        // element is read once; the loop ends when no further start tag is found.
                        elementStartIndex = trimmedXml.IndexOf(elementstart, elementEndIndex);
                        if (elementStartIndex > 0)
                        {
                            elementEndIndex = trimmedXml.IndexOf(elementend, elementStartIndex);
                            if (elementEndIndex > elementStartIndex)
                            {
                                len = elementEndIndex - elementStartIndex;
                            }                        
                        }
                    }
                }
            }
        }
    }
}
