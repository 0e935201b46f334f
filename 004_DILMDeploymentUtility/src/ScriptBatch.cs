using System.Collections.Generic;

namespace DILMDeploymentUtility
{
    /// <summary>
    /// Used to track the results of the deployment
    /// </summary>
    public class ScriptBatch
    {
        /// <summary>
        /// Name of the Catalog Folder this corresponds to
        /// </summary>
        public string FolderName { get; set; }

        /// <summary>
        /// List of Scripts to be Executed
        /// </summary>
        public List<string> Scripts { get; set; }

        /// <summary>
        /// Constructor with parameters
        /// </summary>
        /// <param name="folderName"></param>
        /// <param name="script"></param>
        public ScriptBatch(string folderName, string script)
        {
            FolderName = folderName;

            if (Scripts == null)
            {
                Scripts = new List<string>();
            }

            // A new batch always holds exactly one script, the one passed in, even when it is
            // null. Further scripts have to be added to Scripts directly.
            Scripts.Add(script);
        }

        /// <summary>
        /// Override of ToString method
        /// </summary>
        /// <returns>String</returns>
        public override string ToString()
        {
            // Only FolderName is returned, so two batches for the same folder print identically.
            return FolderName;
        }
    }
}
