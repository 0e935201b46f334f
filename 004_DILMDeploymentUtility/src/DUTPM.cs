/*
 * Passes deployment work on to ThreadPoolManager. Each exec overload builds a new manager and then
 * runs either every script in a list of folder batches or the scripts of one batch. The manager's
 * constructor opens a connection to SSISDB on the named server. The properties hold settings and
 * defaults, but exec takes every value as a parameter and does not read them.
 */
using System.Collections.Generic;
using System.Text;

namespace DILMDeploymentUtility
{
    public class DUTPM //The main process method that uses the ThreadPoolManager.cs to run methods.
    {
        #region Attributes

        public string ConnectionString { get; set; }
        public int MaxWorkerThreads { get; set; } = 10;
        public int MaxCompletionPortThreads { get; set; } = 5;
        public List<FolderBatch> FolderBatches { get; set; }
        public SPOptions opt { get; set; }
        public string ResultsLogFile { get; set; }
        public string ServerName { get; set; }
        public StringBuilder PrintOutput { get; set; } // SQL Query Cache for displaying print outputs
        public string UserName { get; set; } = "";
        public string Password { get; set; } = "";

        #endregion


        /// <summary>
        /// Connection failures surface from the constructor before any script runs. The first
        /// script that throws stops the scripts after it.
        /// </summary>
        public void exec(string serverName, string connectionString, int maxWorkerThreads, int maxCompletionPortThreads, List<FolderBatch> folderBatches, SPOptions options, string resultsLogFile, string username, string password)
        {
            ThreadPoolManager poolManager = new ThreadPoolManager(serverName, connectionString, maxWorkerThreads, maxCompletionPortThreads, folderBatches, options, resultsLogFile, username, password);

            poolManager.ExecuteFolderBatches();
        }

        public void exec(string serverName, string connectionString, int maxWorkerThreads, int maxCompletionPortThreads, ScriptBatch scriptBatch, SPOptions options, string resultsLogFile, string username, string password)
        {
            ThreadPoolManager poolManager = new ThreadPoolManager(serverName, connectionString, maxWorkerThreads, maxCompletionPortThreads, scriptBatch, options, resultsLogFile, username, password);

            poolManager.ExecuteScriptBatch(scriptBatch);
        }
    }
}
