/*
 * Loads two collections from the SSISDB catalog views over a caller-supplied SqlConnection: the
 * connection managers of projects and packages, and the mappings from parameters to environment
 * variables. Each method runs one fixed query, reads it row by row, matches each row to
 * already-loaded Projects, Packages and, for mappings, Connections by id, builds a
 * backslash-separated path under the given root, and appends a new object. LoadParameterMappings
 * looks up entries in Connections, so LoadConnections must run before it, and both need Projects
 * loaded first. Both write their logging through the shared fields method, msg, level, eventtype,
 * klm and sourceClass, and on any error log the message and throw a new Exception that carries it.
 */
using System.Runtime.CompilerServices;
using System.Security.Permissions;
using ALog;
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Data;
using Newtonsoft.Json;
using System.IO.Compression;

namespace CatalogBase
{
    public partial class CBCatalog
    {
        #region LoadFromSource

        #region Alternates

        /// <summary>
        /// Fills the connections collection by loading the connection managers from the catalog.
        /// </summary>
        /// <param name="path">The root directory used to build the connection paths.</param>
        private void LoadConnections(SqlConnection connection, string path)
        {
            // The logging fields are shared class state that each call overwrites, so the values
            // set here are what the KLogMessage below picks up.
            method = "LoadConnections";
            msg = "Starting";
            level = KLogMessage.LevelType.Information;
            eventtype = KLogMessage.EventType.Debugging;

            // Start and finish messages are written only at Transaction depth or deeper, while the
            // catch block below logs errors at any depth.
            if (_opt.LogDepth >= KLogMessage.LogDepth.Transaction)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, default(KLogMessage.LogDepth));
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // Two halves are joined by Union, which also drops duplicate rows: the first takes
                // 'CM.' parameters of packages (object_type 30), the second those of projects
                // (object_type 20), both limited to each project's highest object_version_lsn.
                // Project rows get NULL PackageId and PackageName. ConnectionName drops the last
                // dot-segment and the 'CM.' prefix: 'CM.MyConn.ConnectionString' reversed has its
                // first dot at 17, the rest reversed back is 'CM.MyConn', and Substring from 4
                // gives 'MyConn'. Because of the 'CM.' filter, ConnectionType is only 'Project
                // Connection' or 'Package Connection'.
                string fnConnnections 
                    = @"Select distinct -- packages
                        folders.folder_id As ProjectFolderId
                      , projects.project_id As ProjectId
                      , projects.object_version_lsn As ProjectVersionLsn
                      , Case When(catparams.object_type = 30) --package
                             Then(Select pkgs.package_id
                                  From SSISDB.[catalog].packages pkgs
                                  Where pkgs.project_id = projects.project_id
                                    And pkgs.[name] = catparams.[object_name])
                        End As PackageId
                      , folders.[name] As ProjectFolderName
                      , projects.[name] As ProjectName
                      , Case When(catparams.object_type = 30) -- package
                            Then(Select pkgs.[name]
                                 From SSISDB.[catalog].packages pkgs
                                 Where pkgs.project_id = projects.project_id
                                   And pkgs.[name] = catparams.[object_name])
                        End As PackageName
                      , Case When(Substring(catparams.[parameter_name], 1, 3) = 'CM.')
                            Then Substring(
                                     Reverse(
                                     Substring(
                                         Reverse(catparams.[parameter_name]), (CharIndex('.', Reverse(catparams.[parameter_name]), 0) + 1)
									     , (DataLength(catparams.[parameter_name]) - CharIndex('.', Reverse(catparams.[parameter_name]), 0))))
									     , 4, ((DataLength(catparams.[parameter_name]) - CharIndex('.', Reverse(catparams.[parameter_name]), 0)) - 4)
							        )
                        End As ConnectionName
                      , Case When(catparams.object_type = 20) -- project
                             Then Case When(DataLength(catparams.parameter_name) >= 3)
							          Then Case When(Substring(catparams.parameter_name, 1, 3) = N'CM.')
							                    Then N'Project Connection'
                                           Else N'Project'
                                           End
                                 Else N'Project'
                                 End
                             When(catparams.object_type = 30) -- package
                             Then Case When(DataLength(catparams.parameter_name) >= 3)
							          Then Case When(Substring(catparams.parameter_name, 1, 3) = N'CM.')
							                    Then N'Package Connection'
                                           Else N'Package'
                                           End
                                 Else N'Package'
                                 End
                        End As ConnectionType
                      From SSISDB.[catalog].folders folders
                      Join SSISDB.[catalog].projects projects
                        On projects.folder_id = folders.folder_id
                       And projects.object_version_lsn = (Select Max(projectsmax.object_version_lsn)
                                                          From SSISDB.[catalog].projects projectsmax
                                                          Where projectsmax.project_id = projects.project_id)
                      Join SSISDB.[catalog].packages packages
                        On packages.project_id = projects.project_id
                      Join SSISDB.[catalog].object_parameters catparams
                        On (catparams.object_type = 30) -- package
                       And (catparams.[object_name] = packages.[name]
                             And
                            catparams.project_id = packages.project_id) 
                      Where Substring(catparams.[parameter_name], 1, 3) = 'CM.'

                      Union

                      Select distinct -- projects
                         folders.folder_id As ProjectFolderId
                       , projects.project_id As ProjectId
                       , projects.object_version_lsn As ProjectVersionLsn
                       , Case When(catparams.object_type = 30) --package
                              Then(Select pkgs.package_id
                                   From SSISDB.[catalog].packages pkgs
                                   Where pkgs.project_id = projects.project_id
                                     And pkgs.[name] = catparams.[object_name])
                          End As PackageId
                       , folders.[name] As ProjectFolderName
                       , projects.[name] As ProjectName
                       , Case When(catparams.object_type = 30) -- package
                             Then(Select pkgs.[name]
                                  From SSISDB.[catalog].packages pkgs
                                  Where pkgs.project_id = projects.project_id
                                    And pkgs.[name] = catparams.[object_name])
                         End As PackageName
                       , Case When(Substring(catparams.[parameter_name], 1, 3) = 'CM.')
                              Then Substring(
                                       Reverse(
                                       Substring(
                                           Reverse(catparams.[parameter_name]), (CharIndex('.', Reverse(catparams.[parameter_name]), 0) + 1)
								 		    , (DataLength(catparams.[parameter_name]) - CharIndex('.', Reverse(catparams.[parameter_name]), 0))
								 		    )), 4
								 		    , ((DataLength(catparams.[parameter_name]) - CharIndex('.', Reverse(catparams.[parameter_name]), 0)) - 4)
								 		    )
                         End As ConnectionName
                       , Case When(catparams.object_type = 20) -- project
                              Then Case When(DataLength(catparams.parameter_name) >= 3)
							           Then Case When(Substring(catparams.parameter_name, 1, 3) = N'CM.')
							                     Then N'Project Connection'
                                            Else N'Project'
                                            End
                                  Else N'Project'
                                  End
                              When(catparams.object_type = 30) -- package
                              Then Case When(DataLength(catparams.parameter_name) >= 3)
							           Then Case When(Substring(catparams.parameter_name, 1, 3) = N'CM.')
							                     Then N'Package Connection'
                                            Else N'Package'
                                            End
                                  Else N'Package'
                                  End
                         End As ConnectionType
                      From SSISDB.[catalog].folders folders
                      Join SSISDB.[catalog].projects projects
                        On projects.folder_id = folders.folder_id
                       And projects.object_version_lsn = (Select Max(projectsmax.object_version_lsn)
                                                          From SSISDB.[catalog].projects projectsmax
                                                          Where projectsmax.project_id = projects.project_id)
                      Join SSISDB.[catalog].object_parameters catparams
                        On (catparams.object_type = 20) -- project
                       And (catparams.[object_name] = projects.[name]
                             And
                            catparams.project_id = projects.project_id)
                      Where Substring(catparams.[parameter_name], 1, 3) = 'CM.'
                      Order By ProjectFolderName, ProjectName, PackageName, ConnectionName 
                      ";

                // The command runs on the caller's connection and uses DEFAULT_TIMEOUT instead of
                // the provider default.
                SqlCommand cmd = new SqlCommand(fnConnnections, connection);
                cmd.CommandTimeout = DEFAULT_TIMEOUT;

                fnConnnections.Replace("\t", "");

                // The connection is opened only when needed and is not closed here, so it stays
                // open for the caller and for LoadParameterMappings.
                if (connection.State != System.Data.ConnectionState.Open)
                {
                    connection.Open();
                }

                SqlDataReader reader = cmd.ExecuteReader();

                // The list is replaced only after ExecuteReader succeeds, so a failing query
                // leaves the earlier Connections in place, while a successful one discards them.
                Connections = new List<CBConnection>();

                while (reader.Read())
                {
                    long projectFolderId 
                        = Convert.ToInt64(reader["ProjectFolderId"]); // not used

                    long projectId 
                        = Convert.ToInt64(reader["ProjectId"]);

                    // PackageId is NULL on project-level rows and becomes -1, which matches no
                    // loaded package.
                    long packageId 
                        = reader["PackageId"] == DBNull.Value ?
                        -1 : Convert.ToInt64(reader["PackageId"]);

                    string projectFolderName 
                        = reader["ProjectFolderName"].ToString();

                    string projectName 
                        = reader["ProjectName"].ToString();

                    // A NULL PackageName becomes an empty string through DBNull.ToString, so
                    // project rows carry "".
                    string packageName 
                        = reader["PackageName"].ToString();

                    string connectionName 
                        = reader["ConnectionName"].ToString();

                    string connectionType 
                        = reader["ConnectionType"].ToString();

                    // The root is joined as given, so it has to end with a backslash: root
                    // "C:\out\", folder "F1" and project "P1" give
                    // "C:\out\Folders\F1\Projects\P1\".
                    string pr = path + "Folders\\"
                        + projectFolderName + "\\"
                        + "Projects\\"
                        + projectName + "\\";

                    CBProject foundPr = null;

                    // A linear scan by id; foundPr stays null when the project is not in Projects,
                    // and null is what the constructor then receives.
                    foreach (CBProject p in Projects)
                    {
                        if (p.ProjectId == projectId)
                        {
                            foundPr = p;
                            break;
                        }
                    }

                    CBPackage foundPkg = null;

                    // Packages are searched only for package connections and only once Packages is
                    // loaded; otherwise foundPkg stays null.
                    if (connectionType == "Package Connection" && Packages != null)
                    {
                        foreach (CBPackage p in Packages)
                        {
                            if (p.PackageId == packageId)
                            {
                                foundPkg = p;
                                break;
                            }
                        }
                    }

                    // Only the two labels the query can produce add an entry; any other string
                    // would be skipped without a trace.
                    switch (connectionType)
                    {
                        case "Project Connection":
                            // Continuing the example gives "C:\out\Folders\F1\Projects\P1\Project
                            // Connections\".
                            pr += @"Project Connections\";
                            // The new connection gets the options, the matched project (and
                            // package, here null), the name from the query, the same
                            // SqlConnection, its path, the log location, the logger and BaseFont.
                            CBConnection firstConnection = new CBConnection(_opt, foundPr, foundPkg, connectionName, connection, pr, Klog.LogFileFolder, Klog.LogFileName, klog, BaseFont);
                            Connections.Add(firstConnection);
                            break;
                        case "Package Connection":
                            // For package "Load.dtsx" this gives
                            // "...\Projects\P1\Packages\Load.dtsx\Package Connections\".
                            pr = pr + @"Packages\" + packageName + @"\Package Connections\";
                            CBConnection secondConnection = new CBConnection(_opt, foundPr, foundPkg, connectionName, connection, pr, Klog.LogFileFolder, Klog.LogFileName, klog, BaseFont);
                            Connections.Add(secondConnection);
                            break;
                    }
                }

                // The reader has to be closed before the same connection can run another command,
                // such as the query in LoadParameterMappings.
                reader.Close();
            }
            catch (Exception ex)
            {
                // method and sourceClass are set again so the error text names this method,
                // whatever the shared fields held when the failure happened.
                method = "LoadConnections";
                sourceClass = "CBCatalog";
                // The error text has the form "\nCBCatalog.LoadConnections.Error Message:
                // <message>\n".
                msg = string.Format("\n{0}.{1}.Error Message: {2}\n", sourceClass, method, ex.Message);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Debugging;

                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, default(KLogMessage.LogDepth));
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");

                // Callers receive a plain Exception whose message is the formatted text logged
                // just above.
                throw new Exception(msg);
            }

            method = "LoadConnections";
            // The count covers every entry in Connections, both project and package connections.
            msg = string.Format("Completed. Added {0} project connections",
                Connections == null ? "0" : Connections.Count.ToString());
            level = KLogMessage.LevelType.Information;
            eventtype = KLogMessage.EventType.Debugging;

            if (_opt.LogDepth >= KLogMessage.LogDepth.Transaction)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, default(KLogMessage.LogDepth));
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }

        }

        /// <summary>
        /// Fills the parameter mappings collection by loading the environment references from the catalog.
        /// </summary>
        /// <param name="path">The root directory used to build the parameter paths.</param>
        private void LoadParameterMappings(SqlConnection connection, string path)
        {
            // Uses the same start, finish and error logging pattern as LoadConnections.
            method = "LoadParameterMappings";
            msg = "Starting";
            level = KLogMessage.LevelType.Information;
            eventtype = KLogMessage.EventType.Debugging;

            if (_opt.LogDepth >= KLogMessage.LogDepth.Transaction)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, default(KLogMessage.LogDepth));
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }

            // Holds a description of the row being processed, appended to the error message so a
            // failure shows which reference and parameter it reached; it stays empty if the
            // failure happens before the first row.
            string progress = "";

            try
            {
                // Gives one row per environment reference of a project crossed with each parameter
                // of that project that has a referenced_variable_name, so a parameter repeats once
                // per reference. For a NULL environment folder the project folder name is used,
                // and relative ('R') references look the environment up in the project folder.
                // Left joins leave environment and variable columns NULL when nothing matches.
                // ReferenceName is the folder name or '.', then '|', then the environment name,
                // e.g. '.|Prod'. Rows are sorted by the scope number 20/25/30/35, then by
                // parameter id, and tab characters are removed from the query text.
                string fnParameterMappings = @"Select 
						er.reference_id As ReferenceId
					  , er.project_id As ProjectId
					  , e.environment_id As EnvironmentId
					  , catparams.parameter_id As ParameterId
					  , ev.variable_id As EnvironmentVariableId
					  , ev.Value As EnvironmentVariableValue
					  , Case When (catparams.object_type = 20) -- project
					         Then Case When (DataLength(catparams.parameter_name) >= 3)
							   Then Case When (Substring(catparams.parameter_name, 1, 3) = N'CM.')
							             Then N'ProjectConnection'
							        Else N'Project'
								    End
							   Else N'Project'
							   End
						When (catparams.object_type = 30) -- package
						Then Case When (DataLength(catparams.parameter_name) >= 3)
							   Then Case When (Substring(catparams.parameter_name, 1, 3) = N'CM.')
							             Then N'PackageConnection'
							        Else N'Package'
									End
							   Else N'Package'
							   End
						End As ParameterScope
					  , Case When (Substring(catparams.[parameter_name], 1, 3) = 'CM.')
							Then Substring(
									   Reverse(
									   Substring(Reverse(catparams.[parameter_name]), (CharIndex('.', Reverse(catparams.[parameter_name]), 0) + 1)
									 , (DataLength(catparams.[parameter_name]) - CharIndex('.', Reverse(catparams.[parameter_name]), 0))))
									 , 4
									 , ((DataLength(catparams.[parameter_name]) - CharIndex('.', Reverse(catparams.[parameter_name]), 0)) - 4)
							    	  )
						End As ConnectionName
					  , pf.folder_id As ProjectFolderId
					  , Case When (catparams.object_type = 30) -- package
						     Then (Select distinct pkgs.package_id 
							       From SSISDB.[catalog].packages pkgs
							       Where pkgs.project_id = pr.project_id
								     And pkgs.[name] = catparams.[object_name])
						End As PackageId
					  , Case When er.reference_type = 'R'
							 Then pf.folder_id
						     Else ef.folder_id
						End As EnvironmentFolderId
					  , catparams.parameter_name As ParameterName
					  , Coalesce(er.environment_folder_name, '.') + '|' + er.environment_name As ReferenceName
					  , ev.name As EnvironmentVariableName
					  , pf.name As ProjectFolderName
					  , pr.name As ProjectName
					  , pkg.name As PackageName
					  , Case When (catparams.object_type = 20) -- project
					         Then Case When (DataLength(catparams.parameter_name) >= 3)
							   Then Case When (Substring(catparams.parameter_name, 1, 3) = N'CM.')
							             Then 25 -- ProjectConnection
							        Else 20 -- Project
								    End
							   Else 20 -- Project
							   End
						When (catparams.object_type = 30) -- package
						Then Case When (DataLength(catparams.parameter_name) >= 3)
							   Then Case When (Substring(catparams.parameter_name, 1, 3) = N'CM.')
							             Then 35 -- PackageConnection
							        Else 30 -- Package
									End
							   Else 30 -- Package
							   End
						End As ParameterScopeEnum
					  , Case When er.reference_type = 'R'
							 Then pf.name
						     Else er.environment_folder_name
						End As EnvironmentFolderName
					  , er.environment_name As EnvironmentName
					  , er.reference_type As ReferenceType
					  From SSISDB.catalog.environment_references er
					  Join SSISDB.catalog.projects pr
					    On pr.project_id = er.project_id
					  Join SSISDB.[catalog].object_parameters catparams
					    On catparams.project_id = pr.project_id
					  Join SSISDB.catalog.folders pf
					    On pf.folder_id = pr.folder_id
					  Left Join SSISDB.catalog.folders ef
					    On ef.name = Case When (er.environment_folder_name Is NULL)
										  Then pf.name
							     Else er.environment_folder_name
							     End
					  Left Join SSISDB.catalog.environments e
					    On e.folder_id = (Case When er.reference_type = 'R'
											   Then pf.folder_id
									           Else ef.folder_id
									      End)
					   And e.name = er.environment_name
					  Left Join SSISDB.catalog.environment_variables ev
					    On ev.name = catparams.referenced_variable_name
					   And ev.environment_id = e.environment_id
					  Left Join SSISDB.[catalog].packages pkg
						On pkg.project_id = pr.project_id
					   And catparams.object_type = 30 -- package
					   And pkg.[name] = catparams.[object_name]
					  Where catparams.referenced_variable_name Is Not NULL
					  Order By ParameterScopeEnum, ParameterID ".Replace("\t","");

								 // Like LoadConnections, the command runs on the caller's
								 // connection, which is opened only when closed and stays open
								 // afterwards.
								 SqlCommand cmd = new SqlCommand(fnParameterMappings, connection);
								 cmd.CommandTimeout = DEFAULT_TIMEOUT;

								 if (connection.State != System.Data.ConnectionState.Open)
								 {
									 connection.Open();
								 }

								 // The using statement's body is the whole while loop, so the
								 // reader is disposed once all rows are read or an exception
								 // leaves the loop.
								 using (SqlDataReader reader = cmd.ExecuteReader())

								 while (reader.Read())
								 {
									 long referenceId
										 = Convert.ToInt64(reader["ReferenceId"]);

									 long projectId
										 = Convert.ToInt64(reader["ProjectId"]);

									 // A reference to an environment the left join could not find
									 // gives NULL, stored as -1.
									 long environmentId
										 = reader["EnvironmentId"] == DBNull.Value ?
										 -1 : Convert.ToInt64(reader["EnvironmentId"]);

									 long parameterId
										 = Convert.ToInt64(reader["ParameterId"]);

									 // With no matching variable both the id (-1) and the value
									 // ("" through DBNull.ToString) fall back to defaults.
									 long environmentVariableId
										 = reader["EnvironmentVariableId"] == DBNull.Value ?
										 -1 : Convert.ToInt64(reader["EnvironmentVariableId"]);

									 string environmentVariableValue
										 = reader["EnvironmentVariableValue"].ToString();

									 string parameterScopeString
										 = reader["ParameterScope"].ToString();

									 string connectionName
										 = reader["ConnectionName"].ToString();

									 // This column comes through inner joins, so it is read
									 // without a DBNull check.
									 long projectFolderId
										 = Convert.ToInt64(reader["ProjectFolderId"]);

									 long packageId
										 = reader["PackageId"] == DBNull.Value ?
										 -1 : Convert.ToInt64(reader["PackageId"]);

									 // NULL when an absolute reference names an environment folder
									 // that the left join did not find.
									 long environmentFolderId
										 = reader["EnvironmentFolderId"] == DBNull.Value ?
										 -1 : Convert.ToInt64(reader["EnvironmentFolderId"]);

									 string parameterName
										 = reader["ParameterName"].ToString();

									 string referenceName
										 = reader["ReferenceName"].ToString();

									 string environmentVariableName
										 = reader["EnvironmentVariableName"].ToString();

									 string projectFolderName
										 = reader["ProjectFolderName"].ToString();

									 string projectName
										 = reader["ProjectName"].ToString();

									 string packageName
										 = reader["PackageName"].ToString();

									 // 20 and 30 are project and package parameters, 25 and 35
									 // their connection-manager ('CM.') forms, as computed in the
									 // query.
									 int parameterScopeEnum
										 = Convert.ToInt32(reader["ParameterScopeEnum"]);

									 string environmentFolderName
										 = reader["EnvironmentFolderName"].ToString();

									 string environmentName
										 = reader["EnvironmentName"].ToString();

									 string referenceType
										 = reader["ReferenceType"].ToString();

									 // The progress text is built before any lookups, so a failure
									 // in the lookups or path building below reports this row.
									 progress
										 = String.Format(
										 @"
ReferenceName: {0}
ProjectFolderName: {1}
ProjectName: {2}
ParameterName: {3}
EnvironmentFolderName: {4}
EnvironmentName: {5}
EnvironmentVariableName: {6}
ParameterScopeString: {7}
ConnectionName: {8}
PackageName: {9}",
										 referenceName, projectFolderName, projectName, parameterName, environmentFolderName, environmentName, environmentVariableName, parameterScopeString, connectionName, packageName);

									 CBReference.ReferenceType refType;
									 // Only "A" counts as absolute; any other value, 'R' included,
									 // becomes Relative.
									 if (referenceType == "A")
									 {
										 refType = CBReference.ReferenceType.Absolute;
									 }
									 else
									 {
										 refType = CBReference.ReferenceType.Relative;
									 }

									 // The list is created on the first row only and is never
									 // reset, so entries from an earlier call are kept and new
									 // ones appended; with no rows it keeps its previous value.
									 if (ParameterMappings == null)
									 {
										 ParameterMappings = new List<CBParameterMapping>();
									 }

									 string fileParameterPath = string.Empty;
									 CBProject CBproject = null;
									 // ProjectId comes through an inner join, so the lookup runs;
									 // Find returns null when the project is not in Projects.
									 if (projectId != -1)
									 {
										 CBproject = Projects.Find(pr => pr.ProjectId == projectId);
									 }

									 CBPackage CBpackage = null;
									 // packageId is -1 for project-scope rows, so only package
									 // rows search Packages.
									 if (packageId != -1)
									 {
										 CBpackage = Packages.Find(p => p.PackageId == packageId);
									 }

									 CBConnection CBconnection = null;
									 CBConnection CBpackageConnection = null;

									 CBReference.EnumReferenceScope scope = CBReference.EnumReferenceScope.None;
									 // Picks the scope and builds the parameter's path from the
									 // scope label; e.g. Project scope with root "C:\out\", folder
									 // F1, project P1 and parameter "BatchSize" gives
									 // "C:\out\Folders\F1\Projects\P1\Project
									 // Parameters\BatchSize\". A label outside these four keeps
									 // scope None and an empty path.
									 switch (parameterScopeString)
									 {
										 case "Project":
											 scope = CBReference.EnumReferenceScope.Project;
											 fileParameterPath = string.Format(@"{0}Folders\{1}\Projects\{2}\Project Parameters\{3}\",
												 path,
												 CBproject.Folder.Name,
												 CBproject.Name,
												 parameterName);
											 break;
										 case "ProjectConnection":
											 scope = CBReference.EnumReferenceScope.ProjectConnection;
											 // Because the ConnectionName column was read with
											 // ToString, connectionName is never null, so this
											 // check in practice tests only the project id.
											 if (projectId != -1 && connectionName != null)
											 {
												 // Matches a connection from LoadConnections by
												 // project scope, project id and the name the query
												 // extracted; Find returns null when none matches.
												 CBconnection = Connections.Find(prcon => { return prcon.Scope == CBConnection.ConnectionManagerScope.Project && prcon.ProjectId == projectId && prcon.Name == connectionName; });
												 // The matched connection's Name is put between
												 // "Project Connections" and "Project Connection
												 // Parameters", e.g. "...\P1\Project
												 // Connections\MyConn\Project Connection
												 // Parameters\CM.MyConn.ConnectionString\".
												 fileParameterPath = string.Format(@"{0}Folders\{1}\Projects\{2}\Project Connections\{3}\Project Connection Parameters\{4}\",
													 path,
													 CBproject.Folder.Name,
													 CBproject.Name,
													 CBconnection.Name,
													 parameterName);
											 }
											 break;
										 case "Package":
											 scope = CBReference.EnumReferenceScope.Package;
											 // Package name is taken from the loaded CBPackage
											 // rather than from the query's PackageName column.
											 fileParameterPath = string.Format(@"{0}Folders\{1}\Projects\{2}\Packages\{3}\Package Parameters\{4}\",
												 path,
												 CBproject.Folder.Name,
												 CBproject.Name,
												 CBpackage.Name,
												 parameterName);

											 break;
										 case "PackageConnection":
											 scope = CBReference.EnumReferenceScope.PackageConnection;
											 if (packageId != -1 && connectionName != null)
											 {
												 // Package connections are matched by package id
												 // instead of project id, since each package has its
												 // own connection managers.
												 CBpackageConnection = Connections.Find(pkgcon => { return pkgcon.Scope == CBConnection.ConnectionManagerScope.Package && pkgcon.PackageId == packageId && pkgcon.Name == connectionName; });
											 }
											 fileParameterPath = string.Format(@"{0}Folders\{1}\Projects\{2}\Packages\{3}\Package Connections\{4}\Package Connection Parameters\{5}\",
												 path,
												 CBproject.Folder.Name,
												 CBproject.Name,
												 CBpackage.Name,
												 CBpackageConnection.Name,
												 parameterName);

											 break;
									 }


									 // The mapping keeps both the raw ids (with -1 for missing
									 // ones) and the names from the query, together with the
									 // computed scope, path and reference type.
									 CBParameterMapping parPair = new CBParameterMapping(_opt,
										 referenceId,
										 projectId,
										 environmentId,
										 parameterId,
										 environmentVariableId,
										 environmentVariableValue,
										 scope,
										 connectionName,
										 projectFolderId,
										 packageId,
										 environmentFolderId,
										 parameterName,
										 fileParameterPath,
										 referenceName,
										 environmentVariableName,
										 projectFolderName,
										 projectName,
										 packageName,
										 parameterScopeEnum,
										 environmentFolderName,
										 environmentName,
										 refType);

									 ParameterMappings.Add(parPair);

								 }

			}
			catch (Exception ex)
			{
				// As in LoadConnections, the error text names this class and method, with the
				// progress text of the failing row added after the message.
				method = "LoadParameterMappings";
				sourceClass = "CBCatalog";
				msg = string.Format("\n{0}.{1}.Error Message: {2}\n{3}",
				sourceClass, method, ex.Message, progress);
				level = KLogMessage.LevelType.Error;
				eventtype = KLogMessage.EventType.Debugging;

                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, default(KLogMessage.LogDepth));
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");

                // The new Exception carries the formatted text, including the row details, to the
                // caller.
                throw new Exception(msg);
			}

			method = "LoadParameterMappings";
			// The count is the full list size, so it includes any mappings kept from earlier
			// calls.
			msg = string.Format("Completed. Added {0} parameter mappings",
				ParameterMappings == null ? "0" : ParameterMappings.Count.ToString());
			level = KLogMessage.LevelType.Information;
			eventtype = KLogMessage.EventType.Debugging;

			if (_opt.LogDepth >= KLogMessage.LogDepth.Transaction)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, default(KLogMessage.LogDepth));
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }

        }
        #endregion
        #endregion LoadFromSource
    }
}
