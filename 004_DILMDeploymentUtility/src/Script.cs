/*
 * Holds one SQL script from a deployment zip: its name, the path of its extracted file, its owning
 * CatalogFolderFile and a Checked flag.
 */
namespace DILMDeploymentUtility
{
    //sql script to go to the database
    class Script
    {
        internal string Name { get; set; }
        internal string Path { get; set; }
        internal CatalogFolderFile Folder { get; set; }
        internal bool Checked { get; set; }

        /// <summary>
        /// Checked stays false only here; the other overloads set it true, except the last, which
        /// takes it from chkd.
        /// </summary>
        internal Script() { }
        internal Script(string name)
        {
            Name = name;
            Checked = true;
        }
        internal Script(string name, CatalogFolderFile folder)
        {
            Name = name;
            Folder = folder;
            Checked = true;
        }
        internal Script(string name, CatalogFolderFile folder, string path)
        {
            Name = name;
            Folder = folder;
            Path = path;
            Checked = true;
        }
        internal Script(string name, CatalogFolderFile folder, string path, bool chkd)
        {
            Name = name;
            Folder = folder;
            Path = path;
            Checked = chkd;
        }
        /// <summary>
        /// Text conversion yields Name, which Unzip sets with or without the top-level folder
        /// prefix depending on which reader built the script.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
