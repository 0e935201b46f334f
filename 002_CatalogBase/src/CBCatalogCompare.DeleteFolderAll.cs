/*
 * Deletes a catalog folder on a SQL Server connection, first removing each environment in it, then
 * each project, then the folder itself, and then reloads the server's catalog. Progress is built
 * up in a status string that is returned on success or folded into the error message on failure.
 * Logging goes through class fields (method, msg, level, eventtype, klm) that this method
 * overwrites as it goes, so their values at the end depend on which path ran.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using Microsoft.Data.SqlClient;

namespace CatalogBase
{
    partial class CBCatalogCompare
    {
        /// <summary>
        /// Deletes folder and everything under it.
        /// </summary>
        /// <param name="index">The index of the server in the return List<CBServer> serverList.</param>
        /// <param name="server">CBServer object.</param>
        public string DeleteFolderAll(string sourcePath, int index, CBServer server, System.Drawing.Font BaseFont)
        {
            method = "DeleteFolderAll";
            msg = "Starting";
            eventtype = ALog.KLogMessage.EventType.Other;
            level = ALog.KLogMessage.LevelType.Info;

            // The start message is only written when the configured log depth is Medium or higher.
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Medium)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            string status = msg;
            bool useCacheTemp = true;

            try
            {
                // Each step appends a CRLF-separated line, so the returned text reads as an
                // ordered trail of what was attempted.
                status = status + "\r\n - Connecting to SQL Server";
                if (server.SqlConnection.State != ConnectionState.Open)
                {
                    server.SqlConnection.Open();
                }

                // A trailing backslash is appended because the lookup below needs an exact match
                // on the folder's Path.
                string folderpath = CBUtil.parsePath(sourcePath, "folder") + "\\";
                CBFolder folder = server.CBIS.Catalog.Folders.Find(f => f.Path == folderpath);

                if (folder != null)
                {
                    if (folder.Environments != null)
                    {
                        // Count is read once before the first pass, so the number of passes is
                        // fixed at the starting count, and every pass takes the item at position
                        // 0.
                        for (int i = folder.Environments.Count; i > 0; i--)
                        {
                            CBEnvironment env = folder.Environments[0];
                            status = status + "\r\n - Deleting environment: " + env.Name;
                            env.deleteEnvironment(server.SqlConnection, folder);
                            status = status + "\r\n - Environment: " + env.Name + " deleted";
                        }
                    }

                    // Projects are deleted only after all environments have been handled.
                    if (folder.Projects != null)
                    {
                        for (int i = folder.Projects.Count; i > 0; i--)
                        {
                            CBProject project = folder.Projects[0];
                            status = status + "\r\n - Deleting project: " + project.Name;
                            project.deleteProject(server.SqlConnection);
                            status = status + "\r\n - Project: " + project.Name + " deleted";
                        }
                    }

                    status = status + "\r\n - Deleting folder: " + folder.Name;
                    folder.deleteFolder(server.SqlConnection);
                    status = status + "\r\n - Folder: " + folder.Name + " deleted";
                }
                else
                {
                    msg = folderpath + " could not find a folder.";
                    // A missing folder is logged as a warning rather than thrown, and the method
                    // still goes on to reload the server and return the status.
                    level = ALog.KLogMessage.LevelType.Warning;
                    klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                }
                // The reload passes true for the cache flag and the current time, and the result
                // is assigned back to the local server parameter.
                server = returnCBServer(server.SqlConnection, index, useCacheTemp, BaseFont, DateTime.Now, CBCatalog.CATALOGBASE_APPLICATION.Other);
            }
            catch(Exception e)
            {
                method = "deployFolderAll";
                sourceClass = "CBCatalogCompare";
                msg = sourceClass + "." + method + "\n" +
                    "Error Message: " + e.Message + "\n" +
                    "Status: " + status;
                level = ALog.KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.ExceptionRaised;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

                // Callers receive a plain Exception whose message carries the error text and the
                // status trail so far.
                throw new Exception(msg);
            }

            msg = "Completed";
            // Level and event type keep their last values, so after a missing folder this message
            // is built with Warning level.
            klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Medium)
            {
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            return status;
        }

        /// <summary>
        /// Returns the server name reported by SERVERPROPERTY and needs an open connection.
        /// </summary>
        string addInstanceName(SqlConnection connection)
        {
            using (SqlCommand command = new SqlCommand("select SERVERPROPERTY(N'servername')", connection))
                return command.ExecuteScalar().ToString();
        }
    }
}
