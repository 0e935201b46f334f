/*
 * Deploys SSIS projects and runs SQL scripts against the SSISDB catalog over one SqlConnection per
 * instance. Each constructor stores its settings and calls configureConnection, which builds the
 * connection string from the server name and opens the connection. The object is therefore
 * connected, or has thrown, before either Execute method runs. Both Execute methods can route
 * server messages into the static PrintOutput buffer, and they pass each script path to
 * executeFile on the calling thread. executeFile sends .ispac files to a folder check followed by
 * catalog.deploy_project, and sends .sql files to a runner that executes them batch by batch.
 */
using DILMDeploymentUtility;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using static DILMDeploymentUtility.Cipher;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using Catalog = DILMDeploymentUtility.Catalogs;

public class ThreadPoolManager
{
    /// <summary>
    /// configureConnection replaces this with a string built from ServerName, so the value passed
    /// to a constructor never reaches the connection.
    /// </summary>
    private string ConnectionString;
    private readonly int MaxWorkerThreads;
    private readonly int MaxCompletionPortThreads;
    private readonly List<FolderBatch> FolderBatches;
    private readonly ScriptBatch ScriptBatch;
    private readonly SPOptions Opt;
    private readonly string ResultsLogFile;
    private string ServerName;
    /// <summary>
    /// Both are reset to empty strings once configureConnection has copied them into the connection
    /// string.
    /// </summary>
    private string UserName;
    private string Password;
    /// <summary>
    /// Opened once in configureConnection and shared by every command this instance runs.
    /// </summary>
    private SqlConnection connection { get; set; }
    /// <summary>
    /// Because this is static, every instance and thread appends to the same buffer. Each Execute
    /// call with StoreQueryResults on replaces it with an empty buffer.
    /// </summary>
    public static StringBuilder PrintOutput { get; set; }

    /// <summary>
    /// Opening the connection here means an unreachable server makes the constructor throw. The
    /// credentials are used only for Azure SQL host names.
    /// </summary>
    public ThreadPoolManager(string serverName, string connectionString, int maxWorkerThreads, int maxCompletionPortThreads, List<FolderBatch> folderBatches, SPOptions opt, string resultsLogFile, string userName = "", string password = "")
    {
        ConnectionString = connectionString;
        MaxWorkerThreads = maxWorkerThreads;
        MaxCompletionPortThreads = maxCompletionPortThreads;
        FolderBatches = folderBatches;
        Opt = opt;
        ResultsLogFile = resultsLogFile;
        ServerName = serverName;
        UserName = userName;
        Password = password;

        configureConnection();
    }

    /// <summary>
    /// ExecuteScriptBatch runs the batch passed to it as an argument, not the one stored here.
    /// </summary>
    public ThreadPoolManager(string serverName, string connectionString, int maxWorkerThreads, int maxCompletionPortThreads, ScriptBatch scriptBatch, SPOptions opt, string resultsLogFile, string userName = "", string password = "")
    {
        ConnectionString = connectionString;
        MaxWorkerThreads = maxWorkerThreads;
        MaxCompletionPortThreads = maxCompletionPortThreads;
        ScriptBatch = scriptBatch;
        Opt = opt;
        ResultsLogFile = resultsLogFile;
        ServerName = serverName;
        UserName = userName;
        Password = password;

        configureConnection();
    }

    /// <summary>
    /// A name containing 'database.windows.net', compared case-sensitively, gets SQL authentication
    /// with a 90-second connect timeout. Any other name gets integrated security with a 30-second
    /// timeout. For example, 'prod.database.windows.net' takes the first branch and 'localhost' the
    /// second. A null ServerName throws NullReferenceException at Contains.
    /// </summary>
    private void configureConnection()
    {
        ConnectionString = string.Empty;

        // Determine whether the connection to SQL Server is for a local, on-premise SQL Server (not Express) or Azure SQL DB.

        if (ServerName.Contains("database.windows.net"))
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(string.Format("Data Source=\"{0}\";Initial Catalog=SSISDB;Persist Security Info=True;MultipleActiveResultSets=True;Application Name=DILM Deployment Utility;Connect Timeout=90;", ServerName));
            // The builder quotes credential values that contain ';' or '=' so they cannot split
            // the string, and null becomes empty.
            builder.UserID = UserName ?? string.Empty;
            builder.Password = Password ?? string.Empty;
            ConnectionString = builder.ConnectionString;
        }
        else
        {
            ConnectionString = string.Format("Data Source=\"{0}\";Initial Catalog=SSISDB;Integrated Security=True;TrustServerCertificate=True;MultipleActiveResultSets=True;Application Name=DILM Deployment Utility;Connect Timeout=30;", ServerName);
        }

        UserName = string.Empty;
        Password = string.Empty;

        connection = new SqlConnection(ConnectionString);

        if (connection.State != System.Data.ConnectionState.Open)
        {
            connection.Open();
        }
    }

    /// <summary>
    /// Walks FolderBatches, then each ScriptBatch list, then each Scripts list, and skips any level
    /// that is null or empty. Scripts run one after another. The first exception stops the walk, so
    /// earlier scripts are already applied and later ones never run.
    /// </summary>
    public void ExecuteFolderBatches()
    {
        // Subscribe to the InfoMessage event
        if (Opt.StoreQueryResults)
        {
            PrintOutput = new StringBuilder();
            // Any earlier subscription is removed first, so each message is appended once.
            connection.InfoMessage -= OnInfoMessageGenerated;
            connection.InfoMessage += OnInfoMessageGenerated;
        }
        else
        {
            // With capture off the handler is detached, but the static buffer keeps whatever an
            // earlier run left in it.
            connection.InfoMessage -= OnInfoMessageGenerated;
        }

        if (FolderBatches != null && FolderBatches.Count > 0)
        {
            foreach (var folderBatch in FolderBatches)
            {
                if (folderBatch.ScriptBatch != null && folderBatch.ScriptBatch.Count > 0)
                {
                    foreach (var sb in folderBatch.ScriptBatch)
                    {
                        if (sb.Scripts != null && sb.Scripts.Count > 0)
                        {
                            foreach (var script in sb.Scripts)
                            {
                                executeFile(script);
                            }
                        }
                    }
                }
            }
        }
    }

    public void ExecuteScriptBatch(ScriptBatch sb)
    {
        // Subscribe to the InfoMessage event
        if (Opt.StoreQueryResults)
        {
            PrintOutput = new StringBuilder();
            connection.InfoMessage -= OnInfoMessageGenerated;
            connection.InfoMessage += OnInfoMessageGenerated;
        }
        else
        {
            connection.InfoMessage -= OnInfoMessageGenerated;
        }

        if (sb.Scripts != null && sb.Scripts.Count > 0)
        {
            foreach (var script in sb.Scripts)
            {
                executeFile(script);
            }
        }
    }

    /// <summary>
    /// The match on the file ending is case-sensitive: '.ispac' deploys, '.sql' runs, and anything
    /// else, such as '.dtsx' or 'A.SQL', does nothing. A path that does not exist is skipped
    /// without error, and the method still returns true.
    /// </summary>
    private bool executeFile(string filePath)
    {
        bool retVal = false;

        try
        {
            if (File.Exists(filePath))
            {
                if (filePath.EndsWith(".ispac"))
                {
                    executeISPAC(filePath);
                }

                if (filePath.EndsWith(".sql"))
                {
                    executeSQL(filePath);
                }
            }
            retVal = true;
        }
        catch (Exception ex)
        {
            string methodErrBlock = "DUTPM.executeFile";
            // Slot 2 holds the path and slot 1 the inner message. Only the message text is carried
            // over; the inner exception object is not attached.
            throw new Exception(string.Format("{0} FilePath: {2} Error:\n{1}", methodErrBlock, ex.Message, filePath));
        }

        return retVal;
    }

    private bool executeISPAC(string filePath)
    {
        bool retVal = false;

        try
        {
            // Both names come from the path. For 'C:\Deploy\Sales\[SalesETL].ispac' the project is
            // 'SalesETL' and the folder 'Sales'. A path without brackets gives an empty project
            // name, which is still passed on.
            string projectName = parseProjectName(filePath);
            string folderName = parseFolderName(filePath);

            createCatalogFolder(folderName, filePath);       // This ensures the Folder exists first.  Otherwise if it doesn't exist this operation effectively fails. 

            string s = string.Format("\nScript Name: {0}\nDeploying Project: {1} to Folder: {2}", filePath, projectName, folderName);
            // PrintOutput is only created when StoreQueryResults is set or a server message
            // arrives, so with that option off the buffer may be null and nothing is appended.
            PrintOutput?.AppendLine(s);

            // The whole file is loaded into memory and sent as the @project_stream value.
            byte[] ispac = File.ReadAllBytes(filePath);
            retVal = returnProjectDeploymentSql(folderName, projectName, ispac, connection);

            s = String.Format("Project: {1} deployed to Folder: {2}\n", filePath, projectName, folderName);
            PrintOutput?.AppendLine(s);
        }
        catch (Exception ex)
        {
            string methodErrBlock = "DUTPM.executeISPAC";
            throw new Exception(string.Format("{0} Error:\n{1}", methodErrBlock, ex.Message));
        }

        return retVal;
    }

    /// <summary>
    /// The step variable records how far setup got before a failure. An error inside
    /// ExecuteNonQuery reports 'Step: 7', and one while adding the project stream reports 'Step:
    /// 5'. The method returns true only after the procedure call returns.
    /// </summary>
    private bool returnProjectDeploymentSql(string folderName, string projectName, byte[] projectStream, SqlConnection connection)
    {
        string step = "0";
        bool retVal = false;
        try
        {
            step = "1";
            step = "2";

            using (SqlCommand cmd = new SqlCommand("SSISDB.catalog.deploy_project", connection))
            {
                step = "3";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@folder_name", SqlDbType.NVarChar).Value = folderName;
                step = "4";
                cmd.Parameters.AddWithValue("@project_name", SqlDbType.NVarChar).Value = projectName;
                step = "5";
                cmd.Parameters.AddWithValue("@project_stream", SqlDbType.Binary).Value = projectStream;
                step = "6";
                cmd.Parameters.Add("@operation_id", SqlDbType.BigInt);

                step = "7";
                cmd.ExecuteNonQuery();
                step = "8";
                retVal = true;
            }
        }
        catch (Exception ex)
        {
            string methodErrBlock = "DUTPM.returnProjectDeploymentSql";
            throw new Exception(string.Format("{0} Folder: {4} Project: {1} Step: {2} Error:\n{3}", methodErrBlock, projectName, step, ex.Message, folderName));
        }

        return retVal;
    }

    /// <summary>
    /// Builds a T-SQL batch that creates the folder through catalog.create_folder only when
    /// catalog.folders has no row with that name. Running it for an existing folder only prints
    /// that the folder exists. Single quotes are doubled, so Dev's becomes N'Dev''s' inside the
    /// literals. The PRINT lines reach PrintOutput through InfoMessage when capture is on.
    /// </summary>
    private bool createCatalogFolder(string folderName, string filePath)
    {
        string sql = string.Format(
              "\nprint ''"
            + "\nprint 'DILM Deployment Utility INTERNAL Project Deployment Folder Check'"
            + "\nprint ''"
            + "\nprint 'Folder {0}'"
            + "\nIf Not Exists(Select *"
            + "\nFrom SSISDB.[catalog].folders"
            + "\nWhere name = N'{0}')"
            + "\nbegin"
            + "\nprint ' - Creating {0} folder'"
            + "\ndeclare @folder_id bigint"
            + "\nExec SSISDB.[catalog].create_folder"
            + "\n  @folder_name = N'{0}'"
            + "\n, @folder_id = @folder_id OUTPUT"
            + "\nprint ' - {0} folder created'"
            + "\n end"
            + "\nelse "
            + "\n begin"
            + "\n  print ' - {0} folder already exists.'"
            + "\n end", folderName.Replace("'", "''"));

        // The generated text contains no CRLF 'go', so it runs as a single batch.
        return executeSQLOneOff(sql, filePath);
    }

    /// <summary>
    /// Takes the text between the first '[' and the last ']' anywhere in the path, so brackets must
    /// appear only around the project name. It returns an empty string for null, for six characters
    /// or fewer, for a name not ending in '.ispac', or when ']' does not follow '['. For example,
    /// 'C:\D\[]x.ispac' also gives an empty name.
    /// </summary>
    private string parseProjectName(string fileName)
    {
        string projectName = "";

        if (fileName != null
            && fileName.Length > 6
            && fileName.EndsWith(".ispac")
            && fileName.Contains("[")
            && fileName.Contains("]"))
        {
            int start = fileName.IndexOf("[") + 1;
            int end = fileName.LastIndexOf("]");

            if (end > start)
            {
                int length = end - start;
                if (length > 0)
                {
                    projectName = fileName.Substring(start, length);
                }
            }
        }

        return projectName;
    }

    /// <summary>
    /// Returns the name of the directory that directly holds the file. Cutting at the last
    /// backslash leaves 'C:\Deploy\Sales', whose last segment 'Sales' is returned.
    /// 'Sales\[P].ispac' has no backslash left after the cut, so it returns an empty string.
    /// </summary>
    private string parseFolderName(string fileName)
    {
        string folderName = "";

        if (fileName != null
            && fileName.Length > 6
            && fileName.EndsWith(".ispac") //Initial check to ensure it's an .ispac file.
            && fileName.Contains("\\")
            )
        {
            //Remove the 'end' of the filename path
            int folderStart1 = fileName.LastIndexOf("\\");
            string trimEnd = fileName.Substring(folderStart1);
            string trimmedFileName = fileName.Replace(trimEnd, "");

            //As long as there is a backward \ directory left, the last directory is the folder name.
            if (trimmedFileName.Contains("\\"))
            {
                int start = trimmedFileName.LastIndexOf("\\") + 1;

                if (trimmedFileName.Length > start)
                {
                    folderName = trimmedFileName.Substring(start);
                }
            }
        }

        return folderName;
    }

    /// <summary>
    /// Reads the whole file and runs its batches on the shared connection in file order. If one
    /// batch fails, the batches before it have already run. A missing file returns false without an
    /// error.
    /// </summary>
    private bool executeSQL(string path)
    {
        bool retVal = false;

        try
        {
            if (File.Exists(path))
            {
                string ext = path.Substring(path.LastIndexOf(".") + 1);

                string sqlString = File.ReadAllText(path);
                using (SqlCommand cmd = new SqlCommand(sqlString, connection))
                {
                    cmd.CommandType = System.Data.CommandType.Text;


                    // Batches are split at "go" as the first word of a line, in any case, with
                    // CRLF or LF line ends.
                    foreach (string sqlCmd in Regex.Split(sqlString, @"^[ \t]*go\b", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    {
                        // For 'select 1\r\nGO\r\nselect 2' the pieces are 'select 1\r\n' and
                        // '\r\nselect 2'. The matched 'go' is dropped, and any text after it on
                        // the same line starts the next piece.
                        cmd.CommandText = sqlCmd;
                        // Whitespace-only pieces, such as the one after a trailing go, are
                        // skipped.
                        if (sqlCmd.Trim() != "")
                        {
                            cmd.ExecuteNonQuery(); //using instead of ExecuteScalar to avoid error: 'ExecuteScalar' expects a query that returns rows or columns; the executed query didn't return a result set.'                                              
                        }
                    }
                }

                retVal = true;
            }
        }
        catch (Exception ex)
        {
            string methodErrBlock = "DUTPM.executeSQL";
            string methodErrMsg = string.Format("{0} Error:\n{1}", methodErrBlock, ex.Message);

            //parse error message to see what's actually wrong with the project.
            if (ex.Message.Contains("project folder does not exist."))
            {
                // The three recognised catalog messages are rewritten into hints that name the
                // missing folder, project or environment. Any other error becomes 'Error Message:
                // ' followed by the original text.
                string seekFolder = parseErrorProjectFolderName(ex.Message);
                methodErrMsg = string.Format("Error - The {0} project folder does not exist. \nHas the {0} Folder been deployed to the SSIS Catalog on the {1} server?", seekFolder, ServerName);
            }
            else if (ex.Message.Contains("project does not exist."))
            {
                string ispac = parseErrorFolderName(ex.Message);
                string proj = parseErrorProjectName(ex.Message, ispac);
                methodErrMsg = String.Format("Error - The {1}/{0} project does not exist. \nHas the {0} project (ispac file) been deployed in the {1} folder?", proj, ispac);
            }
            else if (ex.Message.Contains("environment does not exist"))
            {
                string ispac = parseErrorFolderName(ex.Message);
                string env = parseErrorEnvironmentName(ex.Message, ispac);
                methodErrMsg = String.Format("Error - The {1}/{0} environment does not exist. \nHas the {0} Environment been deployed in the {1} folder?", env, ispac);
            }
            else
            {
                methodErrMsg = "Error Message: " + ex.Message;
            }

            throw new Exception(methodErrMsg);
        }

        return retVal;
    }

    /// <summary>
    /// Splits only on a lowercase 'go' that follows CRLF, so unlike executeSQL it does not split on
    /// 'GO' or on LF-only line ends. Empty pieces are dropped. Errors are mapped the same way as in
    /// executeSQL.
    /// </summary>
    private bool executeSQLOneOff(string sql, string filePath)
    {
        bool retVal = false;

        try
        {
            using (SqlCommand cmd = new SqlCommand(sql, connection))
            {
                cmd.CommandType = System.Data.CommandType.Text;

                foreach (string sqlCmd in sql.Split(new[] { "\r\ngo" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    cmd.CommandText = sqlCmd;
                    if (sqlCmd.Trim() != "")
                    {
                        cmd.ExecuteNonQuery(); //using instead of ExecuteScalar to avoid error: 'ExecuteScalar' expects a query that returns rows or columns; the executed query didn't return a result set.'                                              
                    }
                }
            }

            retVal = true;
        }
        catch (Exception ex)
        {
            string methodErrBlock = "DUTPM.executeSQLOneOff";
            string methodErrMsg = string.Format("{0} Error:\n{1}", methodErrBlock, ex.Message);

            //parse error message to see what's actually wrong with the project.
            if (ex.Message.Contains("project folder does not exist."))
            {
                string seekFolder = parseErrorProjectFolderName(ex.Message);
                methodErrMsg = string.Format("Error - The {0} project folder does not exist. \nHas the {0} Folder been deployed to the SSIS Catalog on the {1} server?", seekFolder, ServerName);
            }
            else if (ex.Message.Contains("project does not exist."))
            {
                string ispac = parseErrorFolderName(ex.Message);
                string proj = parseErrorProjectName(ex.Message, ispac);
                methodErrMsg = String.Format("Error - The {1}/{0} project does not exist. \nHas the {0} project (ispac file) been deployed in the {1} folder?", proj, ispac);
            }
            else if (ex.Message.Contains("environment does not exist"))
            {
                string ispac = parseErrorFolderName(ex.Message);
                string env = parseErrorEnvironmentName(ex.Message, ispac);
                methodErrMsg = String.Format("Error - The {1}/{0} environment does not exist. \nHas the {0} Environment been deployed in the {1} folder?", env, ispac);
            }
            else
            {
                methodErrMsg = "Error Message: " + ex.Message;
            }

            throw new Exception(methodErrMsg);
        }

        return retVal;
    }

    /// <summary>
    /// Returns the text between the first ' - ' and '  project folder' (with two spaces), so ' -
    /// Sales  project folder does not exist.' gives 'Sales'. If the second marker is missing, the
    /// length is negative and Substring throws ArgumentOutOfRangeException.
    /// </summary>
    private string parseErrorProjectFolderName(string msg)
    {
        int start = msg.IndexOf(" - ") + 3;
        int end = (msg.IndexOf("  project folder") - start);
        return msg.Substring(start, end);
    }

    /// <summary>
    /// Returns the text between the first ' - ' and the first '/', so 'Error - Sales/SalesETL
    /// project does not exist.' gives 'Sales'.
    /// </summary>
    private string parseErrorFolderName(string msg)
    {
        int start = msg.IndexOf(" - ") + 3;
        int end = msg.IndexOf("/") - start;
        return msg.Substring(start, end);
    }

    /// <summary>
    /// Removes ' - folder/' and keeps the text before ' project does not exist.'. The result is
    /// just the name when the message begins with that separator: ' - Sales/SalesETL project does
    /// not exist.' gives 'SalesETL'.
    /// </summary>
    private string parseErrorProjectName(string msg, string folderName)
    {
        string newStr = msg.Replace(" - " + folderName + "/", "");
        int end = newStr.IndexOf(" project does not exist.");

        return newStr.Substring(0, end);
    }

    /// <summary>
    /// Uses the same cut as parseErrorProjectName but ends at ' environment does not exist.', so '
    /// - Sales/Prod environment does not exist.' gives 'Prod'.
    /// </summary>
    private string parseErrorEnvironmentName(string msg, string folderName)
    {
        string newStr = msg.Replace(" - " + folderName + "/", "");
        int end = newStr.IndexOf(" environment does not exist.");

        return newStr.Substring(0, end);
    }

    /// <summary>
    /// Runs each query on its own new connection on a thread-pool thread and returns once all are
    /// queued, without waiting, so the queries may overlap and finish in any order. The local
    /// connection hides the shared field. Each foreach iteration has its own query variable, so
    /// every closure runs its own query.
    /// </summary>
    private void ExecuteSqlQueries(string connectionString, params string[] queries)
    {
        foreach (string query in queries)
        {
            Action executeQuery = () =>
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (var command = new SqlCommand(query, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            };

            // Queue the user work item to the thread pool
            ThreadPool.QueueUserWorkItem(state => executeQuery());
        }
    }

    /// <summary>
    /// Appends each informational message, such as PRINT output, as one line to the static buffer
    /// shared by all instances. It creates the buffer first if none exists yet.
    /// </summary>
    private static void OnInfoMessageGenerated(object sender, SqlInfoMessageEventArgs args)
    {
        if (PrintOutput == null)
        {
            PrintOutput = new StringBuilder();
        }

        PrintOutput.AppendLine(args.Message);
    }
}
