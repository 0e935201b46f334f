/*
 * Models an SSIS package by name, holding a list of CatalogFolderFile entries that is kept unique
 * by Name. The constructor creates the list. Add creates the list again if it is null and appends
 * an entry only when no entry already has the same Name. The static getCatalogFolderFile searches
 * any list it is given. ToString returns Name, so the object shows by name wherever it is turned
 * into text.
 */
namespace DILMDeploymentUtility
{
    internal class CatalogFile //SSIS Package
    {
        /*
         SSIS Package - Contains attributes of an SSIS Package
        */
        #region Attributes
        internal string Name { get; set; }
        internal System.Collections.Generic.List<CatalogFolderFile> CatalogFolderFiles { get; set; }
        #endregion

        #region Constructors
        internal CatalogFile(string name)
        {
            this.Name = name;
            this.initObjects();
        }
        #endregion

        #region Methods
        public override string ToString()
        {
            return this.Name;
        }
        #endregion

        #region Class Methods
        /// <summary>
        /// Creates the list only when it is null, so calling it again keeps the entries already
        /// added.
        /// </summary>
        internal void initObjects()
        {
            if (this.CatalogFolderFiles == null)
            {
                this.CatalogFolderFiles = new System.Collections.Generic.List<CatalogFolderFile>();
            }
        }

        /// <summary>
        /// Names are compared with string ==, which is ordinal and case-sensitive, so 'Sales' and
        /// 'sales' are both kept. A second entry with an equal name is dropped silently, and the
        /// first object stays in the list.
        /// </summary>
        internal void Add(CatalogFolderFile catalogFolderFile)
        {
            if (this.CatalogFolderFiles == null)
            {
                this.CatalogFolderFiles = new System.Collections.Generic.List<CatalogFolderFile>();
            }

            bool inList = false;

            foreach (CatalogFolderFile catFolderFile in this.CatalogFolderFiles)
            {
                if (catFolderFile.Name == catalogFolderFile.Name)
                {
                    inList = true;
                }
            }

            if (inList == false)
            {
                this.CatalogFolderFiles.Add(catalogFolderFile);
            }
        }

        /// <summary>
        /// Scans the list in order and returns the first entry whose Name equals the argument, or
        /// null when none does. A null list makes the foreach throw NullReferenceException.
        /// </summary>
        internal static CatalogFolderFile getCatalogFolderFile(string catalogFolderFileName, System.Collections.Generic.List<CatalogFolderFile> catalogFolderFiles)
        {
            CatalogFolderFile catalogFolderFile = null;

            foreach (CatalogFolderFile catFolderFile in catalogFolderFiles)
            {
                if (catFolderFile.Name == catalogFolderFileName)
                {
                    catalogFolderFile = catFolderFile;
                    break;
                }
            }

            return catalogFolderFile;
        }
        #endregion
    }
}
