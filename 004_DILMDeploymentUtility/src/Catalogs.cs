namespace DILMDeploymentUtility
{
    /// <summary>
    /// Root object for one catalog, such as SSISDB, holding its package files and folders.
    /// </summary>
    internal class Catalogs
    {
        /*
        Catalog Objects - Contains attributes of an SSIS Catalog that contains a list of Catalog Folders and .ispac files (SSIS Packages).
        */
        #region Attributes
        internal System.Collections.Generic.List<CatalogFile> CatalogFiles { get; set; } // SSIS Packages - .ispac files
        internal CatalogFolders CatalogFolders { get; set; } // SSIS Folders - Folders in the Catalog, which could be relative to an environment, which can be relative to an "SSIS Package" object.
        public string Name { get; set; } // SSIS Catalog/Database name i.e. 'SSISDB'
        #endregion

        #region Constructors
        internal Catalogs(string name)
        {
            this.Name = name;
            this.initObjects();
        }
        #endregion

        #region Class Methods
        internal void initObjects()
        {
            if (this.CatalogFiles == null)
            {
                this.CatalogFiles = new System.Collections.Generic.List<CatalogFile>();
            }

            if (this.CatalogFolders == null)
            {
                this.CatalogFolders = new CatalogFolders();
            }
        }

        /// <summary>
        /// Ignores a file whose name is already in the list.
        /// </summary>
        internal void Add(CatalogFile catalog)
        {
            if (this.CatalogFiles == null)
            {
                this.CatalogFiles = new System.Collections.Generic.List<CatalogFile>();
                this.CatalogFiles.Add(catalog);
                return; // When CatalogFiles is initialized then the first object added should be added.  A return here keeps the code from logically falling through (as it did) to the following conditional statements.
            }

            if (this.CatalogFiles.Count == 0)
            {
                this.CatalogFiles.Add(catalog);
                return; // When CatalogFiles is initialized the first object added should be added.  A return here keeps the code from logically falling through (as it did) to the following conditional statements.
            }

            bool inList = false;

            foreach (CatalogFile cat in this.CatalogFiles)
            {
                if (cat.Name == catalog.Name)
                {
                    inList = true;
                }
            }

            if (inList == false)
            {
                this.CatalogFiles.Add(catalog);
            }
        }
        #endregion
    }
}
