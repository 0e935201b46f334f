using System.Linq;

namespace DILMDeploymentUtility
{
    /// <summary>
    /// Keeps the catalog folders with unique names, which getFolder looks up.
    /// </summary>
    internal class CatalogFolders //SSIS/SQL Script Folders
    {
        /*
         Catalog/Folder(s) (SSIS Objects) - Contains attributes of the SSIS Catalog/Folder.
        */

        #region Attributes
        internal System.Collections.Generic.List<CatalogFolderFile> FolderFiles { get; set; } //Collection of Folders that contain .ispac|.dtsx|.sql files
        #endregion

        #region Methods
        #endregion

        #region Constructors
        internal CatalogFolders()
        {
            this.initObjects();
        }
        #endregion

        #region Class Methods
        internal void initObjects()
        {
            if (this.FolderFiles == null)
            {
                this.FolderFiles = new System.Collections.Generic.List<CatalogFolderFile>();
            }
        }

        /// <summary>
        /// The first folder is always added; after that a folder is added only when no existing
        /// entry has its name.
        /// </summary>
        internal void Add(CatalogFolderFile folder)
        {
            if (this.FolderFiles == null)
            {
                this.FolderFiles = new System.Collections.Generic.List<CatalogFolderFile>();
                this.FolderFiles.Add(folder);
                return; // When FolderFiles is initialized the first object added should be added.  A return here keeps the code from logically falling through (as it did) to the following conditional statements.
            }

            if (this.FolderFiles.Count == 0)
            {
                this.FolderFiles.Add(folder);
                return; // When FolderFiles is initialized the first object added should be added.  A return here keeps the code from logically falling through (as it did) to the following conditional statements.
            }

            bool inList = false;

            // The loop walks copies of the list, so adding inside it is allowed, and the inner
            // check stops a name from being added twice.
            foreach (CatalogFolderFile catFolder in FolderFiles.ToList())
            {
                if (catFolder.Name == folder.Name)
                {
                    inList = true;
                }

                if (inList == false)
                {
                    bool inListInception = false;

                    foreach (CatalogFolderFile cf in FolderFiles.ToList())
                    {
                        if (cf.Name == folder.Name)
                        {
                            inListInception = true;
                        }
                    }

                    if (inListInception == false)
                    {
                        this.FolderFiles.Add(folder);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when no folder has that exact name.
        /// </summary>
        internal static CatalogFolderFile getFolder(string folderName, CatalogFolders folders)
        {
            CatalogFolderFile folder = null;

            foreach (CatalogFolderFile fff in folders.FolderFiles)
            {
                if (fff.Name == folderName)
                {
                    folder = fff;
                    break;
                }
            }

            return folder;
        }
        #endregion
    }
}
