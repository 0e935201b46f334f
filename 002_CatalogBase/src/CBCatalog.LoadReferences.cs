/*
 * Loads the catalog's environment references from the SSISDB catalog views into the shared
 * CBCatalog.References list, one CBReference per result row. A single union query pairs
 * project-level and package-level parameters that point at environment variables with the
 * project's environment references. It flags a reference as broken when its named environment
 * cannot be found. Each row is turned into a scope, a reference kind and an output path under its
 * project, package or connection. The method overwrites the shared logging fields method, msg,
 * level, eventtype and klm, so after a call they hold this method's last message.
 */
using ALog;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Security.Permissions;

namespace CatalogBase
{
    /// <summary>
    /// Catalog includes: all folders in the catalog
    /// </summary>
    public partial class CBCatalog
    {
        /// <summary>
        /// Expects sqlConnection to reach a server that hosts SSISDB. The connection is opened here
        /// if needed but never closed, so the caller keeps ownership of it.
        /// </summary>
        private void LoadReferences(SqlConnection sqlConnection, string path)
        {
            // The catalog Name appears only in the start message; the error and completion
            // messages below reset method to plain LoadReferences.
            method = $"LoadReferences for {this.Name}";
            msg = "Starting";
            level = KLogMessage.LevelType.LOGMESSAGE;
            eventtype = KLogMessage.EventType.THREADRUN;
            // The start message is written only when the configured depth is MEDIUM or deeper,
            // even though the message itself is tagged FULL.
            if (_opt.LogDepth >= KLogMessage.LogDepth.MEDIUM)
            {
                klm = new KLogMessage(this.sourceClass, this.method, this.msg, level, eventtype, KLogMessage.LogDepth.FULL);
                klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            //All references files under project folder 
            // package connections references file under connections folder
            // for all references in project
            // package references file under packages folder
            // for all references in project

            var csrefs = string.Empty;
            // csrefs and relpath are declared outside the try so the catch can report csrefs. It
            // describes the last row whose fields were all read, so a failure before the first row
            // is fully read reports an empty or previous-row description.
            var relpath = string.Empty;
            // The query's first half takes parameters of projects (object_type 20) and the second
            // half parameters of packages (object_type 30). Both use only the highest
            // object_version_lsn per project. Each environment reference of the project is paired
            // with every parameter that names a referenced variable. Environments and variables
            // are left joined, so a reference whose environment is missing from the resolved
            // folder still gives a row, with BrokenReference 1 and a null EnvironmentId. Union
            // removes duplicate rows across the two halves.
            try
            {
                using SqlCommand dr_references = new SqlCommand
                 (@"Select distinct -- 0. project references
   projectfolders.folder_id As ProjectFolderId
 , projects.project_id As ProjectId
 , Case When (catparams.object_type = 30) -- package
        Then (Select distinct pkgs.package_id 
              From SSISDB.[catalog].packages pkgs
              Where pkgs.project_id = catparams.project_id
                And pkgs.[name] = catparams.[object_name])

   End As PackageId
 , environmentreferences.reference_id As ReferenceId
 , environmentfolders.folder_id As EnvironmentFolderId
 , environments.environment_id As EnvironmentId
 , projectfolders.[name] As ProjectFolderName
 , projects.[name] As ProjectName
 , Case When (catparams.object_type = 30) -- package
        Then (Select pkgs.[name] 
              From SSISDB.[catalog].packages pkgs
              Where pkgs.project_id = catparams.project_id
                And pkgs.[name] = catparams.[object_name])
   End As PackageName
 , Case When (Substring(catparams.[parameter_name], 1, 3) = 'CM.')
        Then Substring(
                       Reverse(
                               Substring(
                                         Reverse(catparams.[parameter_name])
                                      , (CharIndex('.', Reverse(catparams.[parameter_name]), 0) + 1)
                                      , (DataLength(catparams.[parameter_name]) - CharIndex('.', Reverse(catparams.[parameter_name]), 0))
                                        )
                              ), 4
                       , ((DataLength(catparams.[parameter_name]) - CharIndex('.', Reverse(catparams.[parameter_name]), 0)) - 4))
   End As ConnectionName
 , Coalesce(environmentreferences.environment_folder_name, '.') + '|' + environmentreferences.environment_name As ReferenceName
 , Coalesce(environmentreferences.environment_folder_name, '.') As EnvironmentFolderName
 , Coalesce(environmentreferences.environment_folder_name, projectfolders.[name]) As EnvironmentFolderTrueName
 , environmentreferences.environment_name As EnvironmentName
 , Case When (catparams.object_type = 20) -- project
        Then Case When (DataLength(catparams.parameter_name) >= 3)
                  Then Case When (Substring(catparams.parameter_name, 1, 3) = N'CM.')
                            Then N'Project Connection'
                       Else N'Project'
                       End
             Else N'Project'
             End
        When (catparams.object_type = 30) -- package
        Then Case When (DataLength(catparams.parameter_name) >= 3)
                  Then Case When (Substring(catparams.parameter_name, 1, 3) = N'CM.')
                            Then N'Package Connection'
                       Else N'Package'
                       End
             Else N'Package'
             End
   End As ReferenceInstanceScope
 , environmentreferences.reference_type As ReferenceType
 , Case When ((environmentreferences.environment_name Is Not NULL)
               And (environments.environment_id Is NULL)) 
        Then 1
   Else 0
   End As BrokenReference
 --, Case When (catenvironmentvariables.variable_id Is NULL)
 --       Then Case When ((environmentreferences.environment_name Is Not NULL)
 --                        And 
	--					(environments.environment_id Is NULL)) -- broken
 --                 Then 0
 --            Else 1
 --            End 
 --  Else 0 -- catenvironmentvariables.variable_id Is NULL
 --  End As UnmappedReference
 , Coalesce(environmentreferences.environment_folder_name, '.') + '\' + environmentreferences.environment_name As EnvironmentReferenceDisplayName
From SSISDB.[catalog].object_parameters catparams
Join SSISDB.[catalog].projects projects
    On projects.project_id = catparams.project_id
   And projects.object_version_lsn = (Select Max(projectsmax.object_version_lsn)
                                      From SSISDB.[catalog].projects projectsmax
                                      Where projectsmax.project_id = projects.project_id)
   And (
        (projects.[name] = catparams.[object_name])
         And
    (projects.project_id = catparams.project_id))
Join SSISDB.[catalog].folders projectfolders
  On projectfolders.folder_id = projects.folder_id
Join SSISDB.[catalog].environment_references environmentreferences
  On environmentreferences.project_id = projects.project_id
Join SSISDB.[catalog].folders environmentfolders
  On environmentfolders.folder_id = (Select envfolders.folder_id
                                     From SSISDB.[catalog].folders envfolders
         Where envfolders.[name] = Coalesce(environmentreferences.environment_folder_name, projectfolders.[name]))
Left Join SSISDB.[catalog].environments environments -- Left Join for Broken References
  On environments.folder_id = environmentfolders.folder_id
 And environments.[name] = environmentreferences.environment_name
Left Join SSISDB.[catalog].environment_variables catenvironmentvariables -- Left Join for Unmapped References
  On catenvironmentvariables.environment_id = environments.environment_id
  And catenvironmentvariables.[name] = catparams.referenced_variable_name
Where catparams.object_type = 20 -- project 
  And ((catenvironmentvariables.variable_id Is Not NULL) 
      Or
	  (catparams.referenced_variable_name Is Not NULL)) 

Union

Select distinct -- 1. package references
   projectfolders.folder_id As ProjectFolderId
 , projects.project_id As ProjectId
 , Case When (catparams.object_type = 30) -- package
        Then (Select distinct pkgs.package_id 
              From SSISDB.[catalog].packages pkgs
              Where pkgs.project_id = catparams.project_id
                And pkgs.[name] = catparams.[object_name])
				
   End As PackageId
 , environmentreferences.reference_id As ReferenceId
 , environmentfolders.folder_id As EnvironmentFolderId
 , environments.environment_id As EnvironmentId
 , projectfolders.[name] As ProjectFolderName
 , projects.[name] As ProjectName
 , Case When (catparams.object_type = 30) -- package
        Then (Select pkgs.[name] 
              From SSISDB.[catalog].packages pkgs
              Where pkgs.project_id = catparams.project_id
                And pkgs.[name] = catparams.[object_name])
   End As PackageName
 , Case When (Substring(catparams.[parameter_name], 1, 3) = 'CM.')
        Then Substring(
                       Reverse(
                               Substring(
                                         Reverse(catparams.[parameter_name])
                                      , (CharIndex('.', Reverse(catparams.[parameter_name]), 0) + 1)
                                      , (DataLength(catparams.[parameter_name]) - CharIndex('.', Reverse(catparams.[parameter_name]), 0))
                                        )
                              ), 4
                       , ((DataLength(catparams.[parameter_name]) - CharIndex('.', Reverse(catparams.[parameter_name]), 0)) - 4))
   End As ConnectionName
 , Coalesce(environmentreferences.environment_folder_name, '.') + '|' + environmentreferences.environment_name As ReferenceName
 , Coalesce(environmentreferences.environment_folder_name, '.') As EnvironmentFolderName
 , Coalesce(environmentreferences.environment_folder_name, projectfolders.[name]) As EnvironmentFolderTrueName
 , environmentreferences.environment_name As EnvironmentName
 , Case When (catparams.object_type = 20) -- project
        Then Case When (DataLength(catparams.parameter_name) >= 3)
                  Then Case When (Substring(catparams.parameter_name, 1, 3) = N'CM.')
                            Then N'Project Connection'
                       Else N'Project'
                       End
             Else N'Project'
             End
        When (catparams.object_type = 30) -- package
        Then Case When (DataLength(catparams.parameter_name) >= 3)
                  Then Case When (Substring(catparams.parameter_name, 1, 3) = N'CM.')
                            Then N'Package Connection'
                       Else N'Package'
                       End
             Else N'Package'
             End
   End As ReferenceInstanceScope
 , environmentreferences.reference_type As ReferenceType
 , Case When ((environmentreferences.environment_name Is Not NULL)
               And (environments.environment_id Is NULL)) 
        Then 1
   Else 0
   End As BrokenReference
 --, Case When (catenvironmentvariables.variable_id Is NULL)
 --       Then Case When ((environmentreferences.environment_name Is Not NULL)
 --                        And (environments.environment_id Is NULL)) -- broken
	--			  Then 0
	--		 Else 1
	--		 End 
 --  Else 0
 --  End As UnmappedReference
 , Coalesce(environmentreferences.environment_folder_name, '.') + '\' + environmentreferences.environment_name As EnvironmentReferenceDisplayName
From SSISDB.[catalog].object_parameters catparams
Join SSISDB.[catalog].projects projects
    On projects.project_id = catparams.project_id
   And projects.object_version_lsn = (Select Max(projectsmax.object_version_lsn)
                                      From SSISDB.[catalog].projects projectsmax
                                      Where projectsmax.project_id = projects.project_id)
Join SSISDB.[catalog].packages packages
    On packages.project_id = projects.project_id
   And (
        (packages.[name] = catparams.[object_name])
         And
	    (packages.project_id = catparams.project_id))
Join SSISDB.[catalog].folders projectfolders
  On projectfolders.folder_id = projects.folder_id
Join SSISDB.[catalog].environment_references environmentreferences
  On environmentreferences.project_id = projects.project_id
Join SSISDB.[catalog].folders environmentfolders
  On environmentfolders.folder_id = (Select envfolders.folder_id
                                     From SSISDB.[catalog].folders envfolders
							         Where envfolders.[name] = Coalesce(environmentreferences.environment_folder_name, projectfolders.[name]))
Left Join SSISDB.[catalog].environments environments -- Left Join for Broken References
  On environments.folder_id = environmentfolders.folder_id
 And environments.[name] = environmentreferences.environment_name
Left Join SSISDB.[catalog].environment_variables catenvironmentvariables -- Left Join for Unmapped References
  On catenvironmentvariables.environment_id = environments.environment_id
  And catenvironmentvariables.[name] = catparams.referenced_variable_name
Where catparams.object_type = 30 -- package
  And ((catenvironmentvariables.variable_id Is Not NULL) 
      Or
	  (catparams.referenced_variable_name Is Not NULL))
Order By ProjectFolderName, ProjectName, PackageName, ConnectionName, ReferenceName--, UnmappedReference ".Replace("\t", "")
    , sqlConnection);

                // DEFAULT_TIMEOUT bounds how long the command may run; a timeout raises an
                // exception that is handled by the catch below.
                dr_references.CommandTimeout = DEFAULT_TIMEOUT;
                // Only a closed connection is opened; an open one is reused as is.
                if (sqlConnection.State != ConnectionState.Open)
                    sqlConnection.Open();
                using var reader_refs = dr_references.ExecuteReader();
                // The static list is replaced on every call, so references from an earlier load
                // are dropped. If a later row throws, the list keeps the references added before
                // it.
                CBCatalog.References = new List<CBReference>();
                while (reader_refs.Read())
                {
                    // ReferenceId comes from the inner join on environment_references, so it is
                    // converted without a DBNull check.
                    var reference_id = Convert.ToInt64(reader_refs["ReferenceId"]);
                    // Missing ids become -1 instead of null. EnvironmentId is null on broken
                    // references because environments is left joined.
                    var environment_folder_id = (reader_refs["EnvironmentFolderId"] == DBNull.Value) ? -1 : Convert.ToInt64(reader_refs["EnvironmentFolderId"]);
                    var environment_id = (reader_refs["EnvironmentId"] == DBNull.Value) ? -1 : Convert.ToInt64(reader_refs["EnvironmentId"]);

                    // Project folder and project ids come from inner joins and are read without
                    // DBNull checks.
                    var project_folder_id = Convert.ToInt64(reader_refs["ProjectFolderId"]);
                    var project_id = Convert.ToInt64(reader_refs["ProjectId"]);
                    // PackageId is filled by the query only for package parameters, so
                    // project-scope rows get -1.
                    var package_id = (reader_refs["PackageId"] == DBNull.Value) ? -1 : Convert.ToInt64(reader_refs["PackageId"]);

                    var ProjectFolderName = reader_refs["ProjectFolderName"].ToString();
                    var ProjectName = reader_refs["ProjectName"].ToString();
                    // PackageName is DBNull on project-scope rows, and DBNull.ToString gives an
                    // empty string, so those rows carry "".
                    var PackageName = reader_refs["PackageName"].ToString();
                    // The query fills ConnectionName only for parameter names starting with CM. It
                    // drops the text after the last dot by working on the reversed name, then
                    // skips the three-character prefix; other parameters give DBNull, mapped here
                    // to "".
                    var ConnectionName = reader_refs["ConnectionName"] == DBNull.Value ? "" : reader_refs["ConnectionName"].ToString();
                    var ReferenceName = reader_refs["ReferenceName"].ToString();
                    // The query already coalesces a missing folder name to '.', so rows without an
                    // explicit folder carry '.' here.
                    var EnvironmentFolderName = reader_refs["EnvironmentFolderName"] == DBNull.Value ? ProjectFolderName : reader_refs["EnvironmentFolderName"].ToString();
                    // The true folder name falls back to the project's own folder. For example, a
                    // reference with no folder name inside project folder Sales gives Sales.
                    var EnvironmentFolderTrueName = reader_refs["EnvironmentFolderTrueName"].ToString();
                    var EnvironmentName = reader_refs["EnvironmentName"].ToString();
                    // One of Project, Project Connection, Package or Package Connection, chosen in
                    // the query from object_type and a CM. prefix on the parameter name.
                    var ReferenceInstanceScope = reader_refs["ReferenceInstanceScope"].ToString();
                    var ReferenceType = reader_refs["ReferenceType"].ToString(); // A = Absolute or R = Relative
                    // The query returns 1 or 0, which Convert.ToBoolean maps to true or false.
                    var BrokenReference = Convert.ToBoolean(reader_refs["BrokenReference"]);
                    var EnvironmentReferenceDisplayName = reader_refs["EnvironmentReferenceDisplayName"].ToString();

                    // Folder and environment joined by a pipe, e.g. folder Sales and environment
                    // Prod give "Sales|Prod". It names the leaf folder of relpath and appears in
                    // csrefs.
                    string _uniquenameforashtmlfile = EnvironmentFolderTrueName + '|' + EnvironmentName;
                    // csrefs is only used for the error message in the catch, to identify the row
                    // being processed; ReferenceName is listed twice and the unique name is
                    // labelled ReferenceFullName.
                    csrefs = string.Format("ReferenceName: {0}\nProjectFolderName: {1}\nProjectName: {2}\nPackageName: {3}\nConnectionName: {4}\nEnvironmentFolderName: {5}\nEnvironmentName: {6}\nReferenceName: {7}\nBrokenReference: {8} \nReferenceInstanceScope: {9} \nReferenceFullName: {10} "
                      , ReferenceName.ToString()
                      , ProjectFolderName.ToString()
                      , ProjectName.ToString()
                      , PackageName.ToString()
                      , ConnectionName.ToString()
                      , EnvironmentFolderName
                      , EnvironmentName.ToString()
                      , ReferenceName.ToString()
                      , BrokenReference.ToString()
                      , ReferenceInstanceScope.ToString()
                      , _uniquenameforashtmlfile.ToString()
                      );

                    // relpath is reset for every row, so a scope matching no case leaves an empty
                    // path and scope None.
                    relpath = string.Empty;
                    var enumReferenceScope = CBReference.EnumReferenceScope.None;
                    // Given the query's object_type filter, each row yields one of the four
                    // handled scope strings. For example, package Load.dtsx in project ETL under
                    // folder Sales with unique name Sales|Prod gives
                    // {Path}Folders\Sales\Projects\ETL\Packages\Load.dtsx\Package
                    // References\Sales|Prod\.
                    switch (ReferenceInstanceScope)
                    {
                        case "Project":
                            enumReferenceScope = CBReference.EnumReferenceScope.Project;
                            // Project scope path: Folders\<project
                            // folder>\Projects\<project>\Project References\<unique name>\, always
                            // ending with a backslash like the other three cases.
                            relpath = Path + "Folders" +
                                              @"\" + ProjectFolderName +
                                              @"\" + "Projects" +
                                              @"\" + ProjectName +
                                              @"\" + "Project References" + @"\" + _uniquenameforashtmlfile + @"\";
                            break;
                        case "Project Connection":
                            enumReferenceScope = CBReference.EnumReferenceScope.ProjectConnection;
                            // Project connection references share one level for all connections;
                            // ConnectionName is not part of this path.
                            relpath = $@"{Path}Folders\{ProjectFolderName}\Projects\{ProjectName}\Project Connections\Project Connection References\{_uniquenameforashtmlfile}\";
                            break;
                        case "Package":
                            enumReferenceScope = CBReference.EnumReferenceScope.Package;
                            relpath = $@"{Path}Folders\{ProjectFolderName}\Projects\{ProjectName}\Packages\{PackageName}\Package References\{_uniquenameforashtmlfile}\";
                            break;
                        case "Package Connection":
                            enumReferenceScope = CBReference.EnumReferenceScope.PackageConnection;
                            // Only package connections add ConnectionName as a folder level, so
                            // references of different connections in one package land in separate
                            // folders.
                            relpath = $@"{Path}Folders\{ProjectFolderName}\Projects\{ProjectName}\Packages\{PackageName}\Package Connections\{ConnectionName}\Package Connection References\{_uniquenameforashtmlfile}\";
                            break;
                    }

                    // Any type other than "R", including "A", is treated as Absolute.
                    CBReference.ReferenceType enumReferenceType = CBReference.ReferenceType.Absolute;
                    if (ReferenceType == "R")
                    {
                        enumReferenceType = CBReference.ReferenceType.Relative;
                    }

                    string ReferenceFullName = string.Empty;
                    string ReferenceFolderName = string.Empty;
                    // Query-safe names are computed only for broken references, using
                    // CBUtil.returnQuerySafeName with a kind label of environment or folder.
                    if (BrokenReference)
                    {
                        // For broken references this query-safe name is passed as the
                        // CBReference's final-but-one argument.
                        ReferenceFullName = CBUtil.returnQuerySafeName(EnvironmentName, "environment");
                        ReferenceFolderName = CBUtil.returnQuerySafeName(EnvironmentFolderName, "folder");
                    }
                    // Each reference gets the shared connection, the log settings and writer, this
                    // catalog as its owner, the options, font and computed path. The last two
                    // arguments are the query-safe names for broken references and empty strings
                    // otherwise.
                    var reference = new CBReference(project_folder_id, project_id, package_id, reference_id, environment_folder_id, environment_id
                                , ConnectionName, enumReferenceScope
                                , enumReferenceType
                                , BrokenReference
                                , EnvironmentReferenceDisplayName
                                , sqlConnection
                                , _logFileFolder, _logFileName
                                , klog, this
                                , _opt
                                , BaseFont
                                , relpath, BrokenReference ? ReferenceFullName : "", BrokenReference ? ReferenceFolderName : "");
                    // Static list shared through CBCatalog.References; it is the same list created
                    // before the loop.
                    References.Add(reference);

                }
            }
            catch (Exception ex)
            {
                // The error is logged whatever the configured LogDepth is. The message combines
                // the class, method, last row description and the exception text.
                method = $"LoadReferences";
                sourceClass = "CBCatalog";
                msg = $"\n{this.sourceClass}.{this.method}.{csrefs}\nError Message: {ex.Message}\n";
                level = KLogMessage.LevelType.ERROR;
                eventtype = KLogMessage.EventType.THREADRUN;
                klm = new KLogMessage(this.sourceClass, this.method, this.msg, level, eventtype, KLogMessage.LogDepth.FULL);
                klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // The rethrown exception carries only the built message text, so callers see the
                // row description and the original message.
                throw new Exception(msg);
            }
            method = $"LoadReferences";
            // After a successful load the list is never null, so the count reflects every row
            // returned by the query.
            msg = $"Completed. Added {(CBCatalog.References == null ? "0" : CBCatalog.References.Count.ToString())} references";
            level = KLogMessage.LevelType.LOGMESSAGE;
            eventtype = KLogMessage.EventType.THREADRUN;
            // The completion message uses the same MEDIUM gate as the start message.
            if (_opt.LogDepth >= KLogMessage.LogDepth.MEDIUM)
            {
                klm = new KLogMessage(this.sourceClass, this.method, this.msg, level, eventtype, KLogMessage.LogDepth.FULL);
                klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

    }
}
