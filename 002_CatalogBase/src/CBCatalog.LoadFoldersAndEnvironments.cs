/*
 * Reads the folders and environments of the SSIS catalog in SSISDB over a caller-supplied
 * connection and turns each result row into a CBFolder or CBEnvironment held on this CBCatalog.
 * LoadFolders fills the Folders list, and LoadEnvironments then scans that list to attach each
 * environment to the folder whose FolderId matches. LoadFolders must therefore run before
 * LoadEnvironments. Every method opens the connection if it is not already open and leaves it
 * open. Progress and errors are written through klog using the logging fields sourceClass, method,
 * msg, level, eventtype and klm, which every method here reassigns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;

using ALog;

namespace CatalogBase
{
    public partial class CBCatalog
    {
        #region Private Methods
        /// <summary>
        /// Replaces Folders with one CBFolder per row of catalog.folders, ordered by name, and logs
        /// how many were added.
        /// </summary>
        private void LoadFolders(SqlConnection connection, String path)
        {
            #region classMethodLog
            // These logging fields are shared with the rest of the class, so each method sets them
            // again before building its own messages.
            sourceClass = "CBCatalog";
            method = "LoadFolders";
            msg = "Starting";

            eventtype = KLogMessage.EventType.START;
            level = KLogMessage.LevelType.INFO;
            // The starting message is written only when the configured depth is DETAILED or
            // higher.
            if (_opt.LogDepth >= KLogMessage.LogDepth.DETAILED)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.NORMAL);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            #endregion

            try
            {
                // Each folder row carries two counts from correlated subqueries: its projects and
                // its environments. A folder with neither still returns a row, with both counts at
                // 0.
                string SQL = @"Select 
folders.folder_id As FolderId, 
folders.name As Name, 
folders.[description] As [Description], 
folders.created_by_sid As CreatedBySid, 
folders.created_by_name As CreatedByName, 
Convert(datetime, folders.created_time) As CreatedDate, 
(Select Count(*) 
From SSISDB.[catalog].projects pr 
Where pr.folder_id = folders.folder_id) As FolderProjectCount,
(Select Count(*) 
From SSISDB.[catalog].environments e 
Where e.folder_id = folders.folder_id) As FolderEnvironmentCount"
+"\nFrom SSISDB.[catalog].folders As folders \nOrder By folders.Name ";

                // Tab characters inside the verbatim literal are stripped before the text is sent
                // to the server. DEFAULT_TIMEOUT is the class-wide command timeout.
                SqlCommand cmd = new SqlCommand(SQL.Replace("\t", ""), connection);
                cmd.CommandTimeout = DEFAULT_TIMEOUT;

                // The caller may pass a closed connection; it is opened here and stays open for
                // the CBFolder objects, which also receive it.
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                SqlDataReader rs = cmd.ExecuteReader();

                // Any list from an earlier call is discarded, so calling this twice never
                // duplicates folders.
                Folders = new List<CBFolder>();
                while (rs.Read())
                {
                    Int64 rmFolderId = Convert.ToInt64(rs["FolderId"]);
                    String rmName = rs["Name"].ToString();
                    // Calling ToString on a NULL column value (DBNull) yields an empty string, so
                    // a folder without a description gets "" rather than null.
                    String rmDescription = rs["Description"].ToString();
                    String rmCreatedBySid = rs["CreatedBySid"].ToString();
                    String rmCreatedByName = rs["CreatedByName"].ToString();
                    String rmCreatedDate = rs["CreatedDate"].ToString();
                    int rmProjectCount = Convert.ToInt32(rs["FolderProjectCount"]);
                    int rmEnvironmentount = Convert.ToInt32(rs["FolderEnvironmentCount"]);

                    // Every folder receives the same path with "Folders\" appended and no folder
                    // name, for example "C:\out\" becomes "C:\out\Folders\".
                    String path1 = path + @"Folders\";

                    // Each folder is handed the open connection, the log location, the logger, the
                    // font and this catalog as its parent, so the folder can reach back to catalog
                    // state.
                    CBFolder folder = new CBFolder
                        (
                            _opt
                            , rmName
                            , rmFolderId
                            , connection
                            , path1
                            , klog.LogFileFolder
                            , klog.LogFileName
                            , rmDescription
                            , rmCreatedByName
                            , rmProjectCount
                            , rmEnvironmentount
                            , klog
                            , BaseFont
                            , this
                         );

                     Folders.Add(folder);
                }
                // The reader is closed before logging; a SqlConnection allows only one open reader
                // unless MARS is enabled, so later queries on this connection depend on it.
                rs.Close();

                #region classMethodLog
                if (Folders != null)
                {
                    // Unlike the start and end messages, the count and the completion message are
                    // written at every log depth.
                    msg = "Folders Count: " + Folders.Count.ToString();
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.NORMAL);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                }

                msg = "Completed. Added " + (Folders == null ? "0" : Folders.Count.ToString()) + " folders";
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.NORMAL);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                #endregion
            }
            catch (Exception e)
            {
                #region classMethodLog
                sourceClass = "CBCatalog";
                method = "LoadFolders";
                // The error text takes the form "CBCatalog.LoadFolders.Error Message: <original
                // message>", wrapped in newlines, and it is reused as the message of the rethrown
                // exception.
                msg = String.Format("\n{0}.{1}.Error Message: {2}\n", sourceClass, method, e.Message);

                level = KLogMessage.LevelType.ERROR;
                eventtype = KLogMessage.EventType.START;

                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.NORMAL);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                #endregion

                // Callers receive a plain Exception that carries only the formatted message text.
                throw new Exception(msg);
            }

            #region classMethodLog
            // At DETAILED depth the completion message is written again, after the try block, at
            // INFO level.
            msg = "Completed. Added " + (Folders == null ? "0" : Folders.Count.ToString()) + " folders";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.START;
            if (_opt.LogDepth >= KLogMessage.LogDepth.DETAILED)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.NORMAL);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            #endregion
        }

        /// <summary>
        /// Runs the same folder query as LoadFolders on the given connection, opening it if needed,
        /// and reads every row. Any failure is logged and rethrown as in LoadFolders.
        /// </summary>
        private void LoadFolderPropertiess(SqlConnection connection, String path)
        {
            #region classMethodLog
            sourceClass = "CBCatalog";
            method = "LoadFolderProperties";
            msg = "Starting";

            eventtype = KLogMessage.EventType.START;
            level = KLogMessage.LevelType.INFO;
            if (_opt.LogDepth >= KLogMessage.LogDepth.DETAILED)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.NORMAL);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            #endregion

            try
            {
                string SQL = @"Select 
folders.folder_id As FolderId, 
folders.name As Name, 
folders.[description] As [Description], 
folders.created_by_sid As CreatedBySid, 
folders.created_by_name As CreatedByName, 
Convert(datetime, folders.created_time) As CreatedDate, 
(Select Count(*) 
 From SSISDB.[catalog].projects pr 
 Where pr.folder_id = folders.folder_id) As FolderProjectCount,
(Select Count(*) 
 From SSISDB.[catalog].environments e 
 Where e.folder_id = folders.folder_id) As FolderEnvironmentCount" +
"\nFrom SSISDB.[catalog].folders As folders \nOrder By folders.Name ";

                SqlCommand cmd = new SqlCommand(SQL.Replace("\t", ""), connection);
                cmd.CommandTimeout = DEFAULT_TIMEOUT;

                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                SqlDataReader rs = cmd.ExecuteReader();

                while (rs.Read())
                {
                    Int64 rmFolderId = Convert.ToInt64(rs["FolderId"]);
                    String rmName = rs["Name"].ToString();
                    String rmDescription = rs["Description"].ToString();
                    String rmCreatedBySid = rs["CreatedBySid"].ToString();
                    String rmCreatedByName = rs["CreatedByName"].ToString();
                    String rmCreatedDate = rs["CreatedDate"].ToString();
                    int rmProjectCount = Convert.ToInt32(rs["FolderProjectCount"]);
                    int rmEnvironmentount = Convert.ToInt32(rs["FolderEnvironmentCount"]);

                    String path1 = path + @"Folders\" + rmName + @"\Properties";
                }
                rs.Close();
            }
            catch (Exception e)
            {
                #region classMethodLog
                sourceClass = "CBCatalog";
                method = "LoadFolderProperties";
                msg = String.Format("\n{0}.{1}.Error Message: {2}\n", sourceClass, method, e.Message);

                level = KLogMessage.LevelType.ERROR;
                eventtype = KLogMessage.EventType.START;

                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.NORMAL);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                #endregion

                throw new Exception(msg);
            }

            #region classMethodLog
            msg = "Completed.";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.START;
            if (_opt.LogDepth >= KLogMessage.LogDepth.DETAILED)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.NORMAL);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            #endregion
        }

        /// <summary>
        /// Replaces Environments with one CBEnvironment per environment row, each linked to its
        /// loaded CBFolder, and includes environment references that point at environments that do
        /// not exist. Folders must already be filled by LoadFolders.
        /// </summary>
        public void LoadEnvironments(SqlConnection connection, String path)
        {
            // The list is reset before the query runs, so if the query fails, Environments is left
            // empty rather than holding old entries.
            Environments = new List<CBEnvironment>();

            try
            {
                // The first branch of the union returns each existing environment with
                // BrokenReference 0. The second branch looks at references from the latest version
                // of each project, meaning the highest object_version_lsn. It looks the named
                // environment up in the reference's folder, or in the project's own folder when no
                // folder name is given, and keeps only the references where no such environment
                // exists, flagged 1. Union also removes duplicate rows. The combined set is sorted
                // by folder name, then environment name.
                string SQL = @"Select distinct -- 0. Environments in non-broken references
   environments.[environment_id] As EnvironmentId
 , environments.[name] As EnvironmentName
 , folders.[name] As EnvironmentFolderName
 , Case When environments.folder_id = (Select f.folder_id 
                                       From SSISDB.[catalog].folders f 
                                       Where f.[name] = folders.[name]) 
        Then folders.[name] 
        Else (Select f1.[name]
              From SSISDB.[catalog].folders f1 
              Where f1.folder_id = environments.folder_id) 
   End As EnvironmentFolderTrueName
 , environments.folder_id AS FolderId
 , environments.[description] As EnvironmentDescription
 , environments.created_by_sid As CreatedBySid
 , environments.created_by_name As CreatedByName
 , Convert(datetime, environments.created_time) As CreatedTime 
 , 0 As BrokenReference
 , (Select Count(*)
    From SSISDB.[catalog].environment_variables evs
	Where evs.environment_id = environments.environment_id) As EnvironmentVariablesCount
From SSISDB.[catalog].folders As folders 
Join SSISDB.[catalog].environments As environments 
  On environments.folder_id = folders.folder_id 

  Union

Select distinct -- 1. Environments in broken references
(Select Coalesce(e1.environment_id, 0)
 From SSISDB.[catalog].environments e1
 Where e1.[name] = environmentreferences.environment_name
   And e1.folder_id = (Select f1.folder_id
                       From SSISDB.[catalog].folders f1
					   Where f1.[name] = environmentreferences.environment_folder_name)) As EnvironmentId
 , environmentreferences.environment_name As EnvironmentName
 , Coalesce(environmentreferences.environment_folder_name, projectfolders.[name]) As EnvironmentFolderName
 , Coalesce(environmentreferences.environment_folder_name, projectfolders.[name]) As EnvironmentFolderTrueName 
 , environmentfolders.folder_id AS FolderId
 , environments.[description] As EnvironmentDescription
 , environments.created_by_sid As CreatedBySid
 , environments.created_by_name As CreatedByName
 , Convert(datetime, environments.created_time) As CreatedTime 
 , Case When ((environmentreferences.environment_name Is Not NULL)
               And (environments.environment_id Is NULL)) 
        Then 1
   Else 0
   End As BrokenReference
 , (Select Count(*)
    From SSISDB.[catalog].environment_variables evs
	Where evs.environment_id = environments.environment_id) As EnvironmentVariablesCount
From SSISDB.[catalog].environment_references environmentreferences
Join SSISDB.[catalog].projects projects
    On projects.project_id = environmentreferences.project_id
    And projects.object_version_lsn = (Select Max(projectsmax.object_version_lsn)
                                       From SSISDB.[catalog].projects projectsmax
                                       Where projectsmax.project_id = projects.project_id)
Join SSISDB.[catalog].folders projectfolders
  On projectfolders.folder_id = projects.folder_id
Left Join SSISDB.[catalog].folders environmentfolders
  On environmentfolders.folder_id = (Select envfolders.folder_id
                                     From SSISDB.[catalog].folders envfolders
							         Where envfolders.[name] = Coalesce(environmentreferences.environment_folder_name, projectfolders.[name]))
Left Join SSISDB.[catalog].environments environments
  On environments.folder_id = environmentfolders.folder_id
 And environments.[name] = environmentreferences.environment_name
Where ((environmentreferences.environment_name Is Not NULL)
               And (environments.environment_id Is NULL)) 
Order By EnvironmentFolderTrueName, EnvironmentName ";

                SqlCommand cmd = new SqlCommand(SQL.Replace("\t", ""), connection);
                cmd.CommandTimeout = DEFAULT_TIMEOUT;

                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                SqlDataReader rs = cmd.ExecuteReader();

                while (rs.Read())
                {
                    // For a broken reference the environment id or folder id can be NULL, and -1
                    // is used in its place. For example, a reference to a folder that does not
                    // exist yields FolderId -1.
                    Int64 rmEnvironmentId = rs["EnvironmentId"] == DBNull.Value ? -1 : Convert.ToInt64(rs["EnvironmentId"]);
                    Int64 rmFolderId = rs["FolderId"] == DBNull.Value ? -1 : Convert.ToInt64(rs["FolderId"]);
                    String rmEnvironmentName = rs["EnvironmentName"].ToString();
                    String rmEnvironmentFolderName = rs["EnvironmentFolderName"].ToString();
                    String rmEnvironmentFolderTrueName = rs["EnvironmentFolderTrueName"].ToString();
                    // Broken-reference rows come from a left join that matched nothing, so
                    // description, creator and time are NULL there and become empty strings.
                    String rmEnvironmentDescription = rs["EnvironmentDescription"].ToString();
                    String rmCreatedBySid = rs["CreatedBySid"].ToString();
                    String rmCreatedByName = rs["CreatedByName"].ToString();
                    String rmCreatedTime = rs["CreatedTime"].ToString();
                    // BrokenReference is the integer 0 or 1 produced by the query, converted here
                    // to false or true.
                    Boolean rmBrokenReference = Convert.ToBoolean(rs["BrokenReference"]);
                    int rmEnvironmentVariablesCount = Convert.ToInt32(rs["EnvironmentVariablesCount"]);

                    //Find folder by Id so that, link can be established between folder and the environment.
                    CBFolder folder = null;
                    // The search is linear and takes the first folder with a matching id. When
                    // FolderId is -1 nothing matches and folder stays null. If Folders itself is
                    // null, this loop throws, and the error is reported through the catch below.
                    foreach (CBFolder item in Folders)
                    {
                        if (item.FolderId == rmFolderId)
                        {
                            folder = item;
                            break;
                        }
                    }

                    // The path uses the resolved folder name, for example "C:\out\" plus folder
                    // "Sales" gives "C:\out\Folders\Sales\Environments\".
                    String path1 = path + @"Folders\" + rmEnvironmentFolderTrueName + @"\Environments\";

                    // The environment receives both folder names, the linked CBFolder (which may
                    // be null), this catalog and the broken-reference flag, alongside the shared
                    // connection and logger.
                    CBEnvironment environment = new CBEnvironment
                        (
                            _opt
                            , rmFolderId
                            , rmEnvironmentId
                            , rmEnvironmentName
                            , rmEnvironmentFolderName
                            , rmEnvironmentFolderTrueName
                            , rmEnvironmentDescription
                            , rmCreatedBySid
                            , rmCreatedByName
                            , rmCreatedTime
                            , path1
                            , rmEnvironmentVariablesCount
                            , 0
                            , connection
                            , Klog.LogFileFolder
                            , Klog.LogFileName
                            , klog
                            , folder
                            , this
                            , rmBrokenReference
                        );

                    Environments.Add(environment);
                }
                // The reader is closed so that the connection, which stays open, can run further
                // commands.
                rs.Close();
            }
            catch (Exception e)
            {
                #region classMethodLog
                sourceClass = "CBCatalog";
                method = "LoadEnvironments";
                msg = String.Format("\n{0}.{1}.Error Message: {2}\n", sourceClass, method, e.Message);

                level = KLogMessage.LevelType.ERROR;
                eventtype = KLogMessage.EventType.START;

                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.NORMAL);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                #endregion

                // The original exception is replaced by one carrying the formatted
                // "CBCatalog.LoadEnvironments.Error Message" text, after it has been logged.
                throw new Exception(msg);
            }
        }
        #endregion
    }
}
