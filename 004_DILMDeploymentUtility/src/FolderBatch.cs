using System.Collections.Generic;

namespace DILMDeploymentUtility
{
    /// <summary>
    /// Class for Storing and tracking the results of the deployment.
    /// </summary>
    public class FolderBatch
    {
        /// <summary>
        /// Gets or sets Server Name
        /// </summary>
        public string ServerName { get; set; }

        /// <summary>
        /// Gets or sets Folder Name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets Script Batch
        /// </summary>
        public List<ScriptBatch> ScriptBatch { get; set; }

        /// <summary>
        /// Constructor with parameters
        /// </summary>
        /// <param name="serverName">Server Name</param>
        /// <param name="folderName">Folder Name</param>
        /// <param name="scriptBatch">Script Batch</param>
        public FolderBatch(string serverName, string folderName, ScriptBatch scriptBatch)
        {
            ServerName = serverName;
            Name = folderName;

            if (ScriptBatch == null)
            {
                ScriptBatch = new List<ScriptBatch>();
            }

            // A new FolderBatch always holds exactly one ScriptBatch, the one passed in, even when
            // it is null.
            ScriptBatch.Add(scriptBatch);
        }

        /// <summary>
        /// Override of the ToString method
        /// </summary>
        /// <returns>The folder batch string</returns>
        public override string ToString()
        {
            // ServerName "SQL01" with Name "Finance" gives "SQL01.[Finance]". A null part prints
            // as empty, e.g. ".[Finance]".
            return string.Format("{0}.[{1}]", ServerName, Name);
        }
    }
}
