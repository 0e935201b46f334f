/*
 * Holds one .ispac package picked up from a deployment zip: its display name, project name, path
 * of its extracted file, owning CatalogFolderFile and a Checked flag.
 */
namespace DILMDeploymentUtility
{
    //ispac to go to the database
    class Ispac
    {
        internal string Name { get; set; }
        /// <summary>
        /// Unzip fills this from the text between the last "[" and "].ispac" in the entry path,
        /// e.g. "LoadProj".
        /// </summary>
        internal string ProjectName { get; set; }
        internal string Path { get; set; }
        internal CatalogFolderFile Folder { get; set; }
        internal bool Checked { get; set; }

        /// <summary>
        /// The parameterless constructor leaves Checked false; every other overload sets it to true
        /// except the last, which takes it from chkd.
        /// </summary>
        internal Ispac() { }
        internal Ispac(string name)
        {
            Name = name;
            Checked = true;
        }
        internal Ispac(string name, CatalogFolderFile folder)
        {
            Name = name;
            Folder = folder;
            Checked = true;
        }
        internal Ispac(string name, CatalogFolderFile folder, string path)
        {
            Name = name;
            Folder = folder;
            Path = path;
            Checked = true;
        }
        internal Ispac(string name, CatalogFolderFile folder, string path, string projectName)
        {
            Name = name;
            Folder = folder;
            Path = path;
            ProjectName = projectName;
            Checked = true;
        }
        internal Ispac(string name, CatalogFolderFile folder, string path, string projectName, bool chkd)
        {
            Name = name;
            Folder = folder;
            Path = path;
            ProjectName = projectName;
            Checked = chkd;
        }
        /// <summary>
        /// Converting an Ispac to text yields Name, which is null if only the parameterless
        /// constructor was used.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
