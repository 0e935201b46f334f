using CatalogBase;

namespace DILMDeploymentUtility
{
    /// <summary>
    /// Every constructor without a chkd argument sets Checked to true, except the default
    /// constructor. That one leaves Checked false and every reference property null.
    /// </summary>
    internal class SPObject
    {
        internal string Name { get; set; }

        /// <summary>
        /// Only the two constructors taking projectName set this; with the other constructors it
        /// stays null until assigned.
        /// </summary>
        internal string ProjectName { get; set; }

        internal string Path { get; set; }

        internal CatalogFolderFile Folder { get; set; }

        internal bool Checked { get; set; }

        /// <summary>
        /// Default Constructor
        /// </summary>
        internal SPObject()
        {
        }

        /// <summary>
        /// Constructor with name property
        /// </summary>
        /// <param name="name">The name</param>
        internal SPObject(string name)
        {
            // With this overload Folder, Path and ProjectName stay null.
            Name = name;
            Checked = true;
        }

        /// <summary>
        /// Constructor with name and folder properties
        /// </summary>
        /// <param name="name">The name</param>
        /// <param name="folder">The catalog folder object</param>
        internal SPObject(string name, CatalogFolderFile folder)
        {
            Name = name;
            Folder = folder;
            Checked = true;
        }

        /// <summary>
        /// Constructor with name, folder and path properties
        /// </summary>
        /// <param name="name">The name</param>
        /// <param name="folder">The catalog folder object</param>
        /// <param name="path">The path</param>
        internal SPObject(string name, CatalogFolderFile folder, string path)
        {
            Name = name;
            Folder = folder;
            Path = path;
            Checked = true;
        }

        /// <summary>
        /// Constructor with name, folder, path and selected (checked) properties
        /// </summary>
        /// <param name="name">The name</param>
        /// <param name="folder">The catalog folder object</param>
        /// <param name="path">The path</param>
        internal SPObject(string name, CatalogFolderFile folder, string path, bool chkd)
        {
            // A literal null as the fourth argument resolves to the projectName overload, because
            // null cannot convert to bool.
            Name = name;
            Folder = folder;
            Path = path;
            Checked = chkd;
        }

        /// <summary>
        /// Constructor with name, folder, path and project name properties
        /// </summary>
        /// <param name="name">The name</param>
        /// <param name="folder">The catalog folder object</param>
        /// <param name="path">The path</param>
        /// <param name="projectName">The project name holder</param>
        internal SPObject(string name, CatalogFolderFile folder, string path, string projectName)
        {
            Name = name;
            Folder = folder;
            Path = path;
            ProjectName = projectName;
            Checked = true;
        }

        /// <summary>
        /// Constructor with name, folder, path, project name and selected (checked) properties
        /// </summary>
        /// <param name="name">The name</param>
        /// <param name="folder">The catalog folder object</param>
        /// <param name="path">The path</param>
        /// <param name="projectName">The project name holder</param>
        /// <param name="chkd">The checked</param>
        internal SPObject(string name, CatalogFolderFile folder, string path, string projectName, bool chkd)
        {
            Name = name;
            Folder = folder;
            Path = path;
            ProjectName = projectName;
            Checked = chkd;
        }
    }
}
