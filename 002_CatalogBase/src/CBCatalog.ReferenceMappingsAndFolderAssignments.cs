/*
 * Loads environment-reference mappings from the SSISDB catalog into CBReferenceMapping objects and
 * links the catalog's folders, environments, environment variables and projects into parent lists.
 * LoadReferenceMappings runs one SQL query, turns each row into a mapping with a folder-style
 * path, and attaches the matching CBReference, CBEnvironmentVariable and CBParameter found by id
 * in lists the class already holds. For that, References, EnvironmentVariables, Environments and
 * Parameters must be filled first. The Assign methods walk the flat Folders, Environments,
 * EnvironmentVariables and Projects lists and append children to each parent's own list. Every
 * method shares the class's method, msg, level, eventtype and klm fields for logging, and logs
 * then rethrows any failure.
 */
using ALog;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace CatalogBase
{
    public partial class CBCatalog
    {
        /// <summary>
        /// Fills ReferenceMappings from the catalog reached through the given connection; path is
        /// the prefix put in front of each mapping's folderPath, so it must end with a backslash
        /// for the paths to join correctly.
        /// </summary>
        private void LoadReferenceMappings(SqlConnection connection, string path)
        {
            // The start and completion messages are written only when LogDepth is at least
            // Minimal, while the error message in the catch block is always written.
            method = $"LoadReferenceMappings for {Name}";
            msg = "Starting";
            level = ALog.KLogMessage.LevelType.INFORMATION;
            eventtype = ALog.KLogMessage.EventType.INFORMATION;
            if (_opt.LogDepth >= CBOptions.ELogDepth.Minimal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.A);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // Holds the fields of the last row read, so an exception raised while building a
            // mapping can be logged with the row that caused it.
            string logMsg = "";
            // 0. project reference mappings, 1. package reference mappings
            try
            {
                // The first half returns project parameters (object_type 20) whose object name
                // equals the project name; the second returns package parameters (object_type 30)
                // joined to their package. Both use only the row with the highest
                // object_version_lsn for each project. A null environment_folder_name resolves to
                // the project's own folder. Because the Where clause keeps only rows with a
                // variable_id, the Left Joins act as inner joins. Union drops duplicate rows
                // across the halves, and the Order By sorts the combined result. For
                // "CM.SourceDb.ConnectionString", ConnectionName strips the "CM." prefix and the
                // last dot-separated part, giving "SourceDb". The Replace call removes the tab
                // characters from the query text.
                string query = @"Select distinct -- 0. project reference mappings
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
 , catenvironmentvariables.variable_id As EnvironmentVariableId
 , catparams.[parameter_id] As ParameterId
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
 , Case When (catenvironmentvariables.name Is Not NULL) 
        Then catenvironmentvariables.[name]
   Else catparams.referenced_variable_name
   End As EnvironmentVariableName
 , catparams.referenced_variable_name As ReferencedVariableName
 , Case When (DataLength(catparams.[parameter_name]) >= 3)
        Then Case When(Substring(catparams.[parameter_name], 1, 3) = N'CM.')
             	  Then Substring(catparams.[parameter_name], 4, DataLength(catparams.[parameter_name]) - 3)
             Else catparams.[parameter_name]
             End
   Else catparams.[parameter_name]
   End + '-->' + catparams.referenced_variable_name As ReferenceMappingName
 , catparams.[parameter_name] + '-->' + catparams.referenced_variable_name As ReferenceMappingFullName
 , environmentreferences.reference_type As ReferenceType
 , catparams.[parameter_name] As ParameterName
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
   End As ReferenceMappingScope
 , catparams.sensitive As Sensitive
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
Left Join SSISDB.[catalog].environments environments
  On environments.folder_id = environmentfolders.folder_id
 And environments.[name] = environmentreferences.environment_name
Left Join SSISDB.[catalog].environment_variables catenvironmentvariables
  On catenvironmentvariables.environment_id = environments.environment_id
  And catenvironmentvariables.[name] = catparams.referenced_variable_name
Where catparams.referenced_variable_name Is Not NULL -- referenced parameters
  And catparams.object_type = 20 -- project 
  And (catenvironmentvariables.variable_id Is Not NULL)

Union

Select distinct -- 1. package reference mappings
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
 , catenvironmentvariables.variable_id As EnvironmentVariableId
 , catparams.[parameter_id] As ParameterId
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
 , Case When (catenvironmentvariables.name Is Not NULL) 
        Then catenvironmentvariables.[name]
   Else catparams.referenced_variable_name
   End As EnvironmentVariableName
 , catparams.referenced_variable_name As ReferencedVariableName
 , Case When (DataLength(catparams.[parameter_name]) >= 3)
        Then Case When(Substring(catparams.[parameter_name], 1, 3) = N'CM.')
             	  Then Substring(catparams.[parameter_name], 4, DataLength(catparams.[parameter_name]) - 3)
             Else catparams.[parameter_name]
             End
   Else catparams.[parameter_name]
   End + '-->' + catparams.referenced_variable_name As ReferenceMappingName
 , catparams.[parameter_name] + '-->' + catparams.referenced_variable_name As ReferenceMappingFullName
 , environmentreferences.reference_type As ReferenceType
 , catparams.[parameter_name] As ParameterName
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
   End As ReferenceMappingScope
 , catparams.sensitive As Sensitive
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
Left Join SSISDB.[catalog].environments environments
  On environments.folder_id = environmentfolders.folder_id
 And environments.[name] = environmentreferences.environment_name
Left Join SSISDB.[catalog].environment_variables catenvironmentvariables
  On catenvironmentvariables.environment_id = environments.environment_id
  And catenvironmentvariables.[name] = catparams.referenced_variable_name
Where catparams.referenced_variable_name Is Not NULL -- referenced parameters
  And catparams.object_type = 30 -- package
  And (catenvironmentvariables.variable_id Is Not NULL)
Order By ProjectFolderName, ProjectName, PackageName, ConnectionName, ReferenceName, EnvironmentFolderName, EnvironmentName, ParameterName ".Replace("\t", "");

                using (SqlCommand command = new SqlCommand(query, connection))
                {
                // The query joins many catalog views and uses correlated subqueries, so it runs
                // under the class's DEFAULT_TIMEOUT rather than the command default.
                command.CommandTimeout = DEFAULT_TIMEOUT;

                // Opens the connection only if it is closed, so a caller's open connection is
                // reused. The reader is closed when its block ends, which frees the connection.
                if (connection.State != ConnectionState.Open) connection.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                // A new list replaces any earlier one each time this runs, so reloading does not
                // pile up duplicate mappings; the list is created only after the reader has
                // opened.
                ReferenceMappings = new List<CBReferenceMapping>();
                while (reader.Read())
                {
                    // ReferenceId, ProjectFolderId and ProjectId come from inner-joined columns
                    // and are read without a null check; the other ids fall back to -1 when null.
                    long referenceId = Convert.ToInt64(reader["ReferenceId"]);
                    long environmentVariableId = (reader["EnvironmentVariableId"] == DBNull.Value) ? -1 : Convert.ToInt64(reader["EnvironmentVariableId"]);
                    long projectFolderId = Convert.ToInt64(reader["ProjectFolderId"]);
                    long projectId = Convert.ToInt64(reader["ProjectId"]);
                    // PackageId is null for project-level rows, because the query's Case gives a
                    // value only for object_type 30, so project mappings carry -1 here.
                    long packageId = (reader["PackageId"] == DBNull.Value) ? -1 : Convert.ToInt64(reader["PackageId"]);
                    long environmentFolderId = (reader["EnvironmentFolderId"] == DBNull.Value) ? -1 : Convert.ToInt64(reader["EnvironmentFolderId"]);
                    long environmentId = (reader["EnvironmentId"] == DBNull.Value) ? -1 : Convert.ToInt64(reader["EnvironmentId"]);
                    long parameterId = (reader["ParameterId"] == DBNull.Value) ? -1 : Convert.ToInt64(reader["ParameterId"]);
                    string referenceMappingName = reader["ReferenceMappingName"].ToString();
                    string referenceMappingFullName = reader["ReferenceMappingFullName"].ToString();
                    string referenceName = reader["ReferenceName"].ToString();
                    string projectFolderName = reader["ProjectFolderName"].ToString();
                    string projectName = reader["ProjectName"].ToString();
                    string packageName = reader["PackageName"].ToString();
                    // ConnectionName is null unless the parameter name starts with "CM.", so
                    // non-connection rows get an empty string, which must equal the ConnectionName
                    // of the CBReference looked up below.
                    string connectionName = (reader["ConnectionName"] == DBNull.Value) ? "" : reader["ConnectionName"].ToString();
                    // The query coalesces this column to '.', so the project-folder fallback
                    // applies only if that column ever comes back null.
                    string environmentFolderName = (reader["EnvironmentFolderName"] == DBNull.Value) ? projectFolderName : reader["EnvironmentFolderName"].ToString();
                    string environmentFolderTrueName = reader["EnvironmentFolderTrueName"].ToString();
                    string environmentName = reader["EnvironmentName"].ToString();
                    string environmentVariableName = reader["EnvironmentVariableName"].ToString();
                    string parameterName = reader["ParameterName"].ToString();
                    string referenceMappingScopeString = reader["ReferenceMappingScope"].ToString();
                    string referenceType = reader["ReferenceType"].ToString();
                    // Sensitive is read as false when null; otherwise the catalog's bit value
                    // becomes a bool.
                    bool sensitive = (reader["Sensitive"] == DBNull.Value) ? false : Convert.ToBoolean(reader["Sensitive"]);
                    string referencedVariableName = reader["ReferencedVariableName"].ToString();
                    // Unlike ReferenceName, which uses '.' for a reference in the project's own
                    // folder, this uses the resolved folder name. For example, a project in folder
                    // "Sales" with a relative reference to "Prod" gives "Sales|Prod" here and
                    // ".|Prod" for ReferenceName.
                    string referenceFullName = environmentFolderTrueName + "|" + environmentName;
                    logMsg = $"referenceMappingName: {referenceMappingName}\nReferenceName: {referenceName}\nProjectFolderName: {projectFolderName}\nProjectName: {projectName}\nPackageName: {packageName}\nConnectionName: {connectionName}\nEnvironmentFolderName: {environmentFolderName}\nEnvironmentName: {environmentName}\nEnvironmentVariableName: {environmentVariableName}\nParameterName: {parameterName}\nSensitive: {sensitive.ToString()}\nReferenceMappingScopeString: {referenceMappingScopeString}\nReferenceFullName : {referenceFullName} ";

                    // Both scopes stay None and folderPath stays empty when the scope string
                    // matches none of the four cases below, and such a mapping is still added to
                    // the list.
                    CBReference.EnumReferenceScope referenceMappingScope = CBReference.EnumReferenceScope.None;
                    string folderPath = string.Empty;
                    CBReference.EnumReferenceScope referenceScope = CBReference.EnumReferenceScope.None;
                    switch (referenceMappingScopeString)
                    {
                        case "Project":
                            referenceMappingScope = CBReference.EnumReferenceScope.Project;
                            // Project mappings use the short mapping name, with the "CM." prefix
                            // removed if present, as the last folder segment.
                            folderPath = $"{path}Folders\\{projectFolderName}\\Projects\\{projectName}\\Project References\\{referenceFullName}\\Reference Mappings\\{referenceMappingName}\\";
                            referenceScope = CBReference.EnumReferenceScope.Project;
                            break;
                        case "Project Connection":
                            referenceMappingScope = CBReference.EnumReferenceScope.ProjectConnection;
                            // Connection-scope mappings use the full name, which keeps the "CM."
                            // prefix and is passed through CBUtil.returnPathSafeName, so for a
                            // parameter such as "CM.SourceDb.ConnectionString" the segment comes
                            // from the whole "CM.SourceDb.ConnectionString-->Var" string.
                            folderPath = $"{path}Folders\\{projectFolderName}\\Projects\\{projectName}\\Project Connections\\Project Connection References\\{referenceFullName}\\Reference Mappings\\{CBUtil.returnPathSafeName(referenceMappingFullName, "reference mapping")}\\";
                            referenceScope = CBReference.EnumReferenceScope.ProjectConnection;
                            break;
                        case "Package":
                            referenceMappingScope = CBReference.EnumReferenceScope.Package;
                            // Package-scope paths add the package name under Packages; packageName
                            // here is the name the query's package Case returned.
                            folderPath = $"{path}Folders\\{projectFolderName}\\Projects\\{projectName}\\Packages\\{packageName}\\Package References\\{referenceFullName}\\Reference Mappings\\{referenceMappingName}\\";
                            referenceScope = CBReference.EnumReferenceScope.Package;                            
                            break;
                        case "Package Connection":
                            referenceMappingScope = CBReference.EnumReferenceScope.PackageConnection;
                            folderPath = $"{path}Folders\\{projectFolderName}\\Projects\\{projectName}\\Packages\\{packageName}\\Package Connections\\Package Connection References\\{referenceFullName}\\Reference Mappings\\{CBUtil.returnPathSafeName(referenceMappingFullName, "reference mapping")}\\";
                            referenceScope = CBReference.EnumReferenceScope.PackageConnection;
                            break;
                    }

                    // A reference is matched on six keys, because the same catalog reference
                    // appears once for each scope, connection and package. List.Find returns null
                    // when nothing matches, and that null is passed on to the mapping.
                    CBReference tempRef = References.Find(r => r.ReferenceId == referenceId
                                       && r.ProjectId == projectId
                                       && r.EnvironmentId == environmentId
                                       && r.ReferenceScope == referenceMappingScope
                                       && r.ConnectionName == connectionName
                                       && r.PackageId == packageId);

                    // Because rows come back only when variable_id is present,
                    // environmentVariableId is a real id here, but the lookup still yields null if
                    // EnvironmentVariables holds no variable with that id.
                    CBEnvironmentVariable tempEnvironmentVariable = EnvironmentVariables.Find(ev => ev.EnvironmentVariableId == environmentVariableId);

                    CBEnvironment tempEnvironment = Environments.Find(e => e.EnvironmentId == environmentId);

                    // Parameters is searched by the catalog parameter_id; a null result is passed
                    // to the mapping unchanged.
                    CBParameter tempParameter = Parameters.Find(p => p.ParameterId == parameterId);

                    // referenceScope and referenceMappingScope are always set to the same value by
                    // the switch; only referenceScope is handed to the constructor, while the
                    // other is used for the reference lookup.
                    CBReferenceMapping tempReferenceMapping = new CBReferenceMapping(_opt, tempRef, tempEnvironmentVariable, tempParameter, referenceMappingName
                        , folderPath, Klog.LogFileFolder, Klog.LogFileName, klog, BaseFont, Convert.ToBoolean(sensitive), referenceScope);

                    ReferenceMappings.Add(tempReferenceMapping);
                }
                }
                }
            }
            catch (Exception exc)
            {
                // method and sourceClass are shared fields, so they are reset here before the
                // message is built, in case a later log call changed them.
                method = "LoadReferenceMappings";
                sourceClass = "CBCatalog";
                // The message carries the exception text and the last row's fields; it becomes the
                // text of the new exception thrown, and the original exception object is not
                // attached.
                msg = $"\n{sourceClass}.{method}.Error Message: {exc.Message}\n{logMsg}";
                level = ALog.KLogMessage.LevelType.ERROR;
                eventtype = ALog.KLogMessage.EventType.INFORMATION;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.A);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

            method = "LoadReferenceMappings";
            // Reports the total size of ReferenceMappings after the load, or 0 if the list was
            // never created.
            msg = $"Completed. Added {(ReferenceMappings == null ? "0" : ReferenceMappings.Count.ToString())} reference mappings";
            level = ALog.KLogMessage.LevelType.INFORMATION;
            eventtype = ALog.KLogMessage.EventType.INFORMATION;
            if (_opt.LogDepth >= CBOptions.ELogDepth.Minimal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.A);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }
        /// <summary>
        /// Appends each environment to the Environments list of the folder whose FolderId it
        /// shares; Folders and Environments must already be loaded.
        /// </summary>
        private void AssignEnvironments()
        {
            method = "AssignEnvironments";
            msg = "Starting";
            level = ALog.KLogMessage.LevelType.INFORMATION;
            eventtype = ALog.KLogMessage.EventType.INFORMATION;
            if (_opt.LogDepth >= CBOptions.ELogDepth.Minimal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.A);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // A folder with no matching environments keeps a null Environments list rather
                // than an empty one. The method does not clear earlier entries, so running it
                // twice appends each environment again.
                foreach (CBFolder folder in Folders)
                {
                    Boolean foundMatch = false;
                    // The where clause already picks only environments in this folder, so the test
                    // below always sets foundMatch for each item returned.
                    foreach (CBEnvironment environment in (from e in Environments
                                                           where (e.FolderId == folder.FolderId)
                                                           select e))
                    {
                        if (folder.FolderId == environment.FolderId) foundMatch = true;
                        if (foundMatch)
                        {
                            // The list is created only when the first environment for this folder
                            // is found.
                            if (folder.Environments == null) folder.Environments = new List<CBEnvironment>();
                            folder.Environments.Add(environment);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                method = "AssignEnvironments";
                sourceClass = "CBCatalog";
                msg = $"\n{sourceClass}.{method}.Error Message: {exc.Message}\n";
                level = ALog.KLogMessage.LevelType.ERROR;
                eventtype = ALog.KLogMessage.EventType.INFORMATION;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.A);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // The original exception type is replaced by a plain Exception carrying the logged
                // message; a null Folders or Environments list ends up here as well.
                throw new Exception(msg);
            }

            method = "AssignEnvironments";
            // The count is the total size of Environments, not the number of environments actually
            // assigned to folders.
            msg = $"Completed. Added {(Environments == null ? "0" : Environments.Count.ToString())} environments";
            level = ALog.KLogMessage.LevelType.INFORMATION;
            eventtype = ALog.KLogMessage.EventType.INFORMATION;
            if (_opt.LogDepth >= CBOptions.ELogDepth.Minimal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.A);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }
        /// <summary>
        /// Gives each environment the variables that share its EnvironmentId and lie under its
        /// path, skipping any variable whose Path is already in that environment's list.
        /// </summary>
        private void AssignEnvironmentVariables()
        {
            method = "AssignEnvironmentVariables";
            msg = "Starting";
            level = ALog.KLogMessage.LevelType.INFORMATION;
            eventtype = ALog.KLogMessage.EventType.INFORMATION;
            if (_opt.LogDepth >= CBOptions.ELogDepth.Minimal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.A);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // A null Environments or EnvironmentVariables list makes the method do nothing
                // apart from logging.
                if (Environments != null)
                {
                    foreach (CBEnvironment environment in Environments)
                    {
                        if (EnvironmentVariables != null)
                        {
                            // Every broken environment and broken variable has the id -1, so the
                            // variable's path must also lie under the environment's path.
                            foreach (var environmentvariable in (from e in EnvironmentVariables
                                                                 where e.EnvironmentId == environment.EnvironmentId
                                                                    && e.Path.StartsWith(environment.Path)
                                                                 select e))
                            {
                                // Variables are deduplicated by Path, not by id, so two variables
                                // with the same id but different paths are both kept. For example,
                                // two broken variables with id -1 in different environments each
                                // stay under their own environment.
                                bool foundMatch = false;
                                // When the environment has no list yet, the else branch creates it
                                // with this first variable, so no duplicate check is needed there.
                                if (environment.EnvironmentVariables != null)
                                {
                                    if (environment.EnvironmentVariables.Count > 0)
                                    {
                                        foreach (CBEnvironmentVariable envVar in environment.EnvironmentVariables)
                                        {
                                            if (environmentvariable.Path == envVar.Path)
                                            {
                                                foundMatch = true;
                                                break;
                                            }
                                        }
                                    }
                                    // Added only after scanning the whole existing list, so
                                    // calling this method again adds nothing new.
                                    if (!foundMatch) environment.EnvironmentVariables.Add(environmentvariable);
                                }
                                else
                                {
                                    environment.EnvironmentVariables = new List<CBEnvironmentVariable>();
                                    environment.EnvironmentVariables.Add(environmentvariable);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                method = "AssignEnvironmentVariables";
                sourceClass = "CBCatalog";
                msg = $"\n{sourceClass}.{method}.Error Message: {exc.Message}\n";
                level = ALog.KLogMessage.LevelType.ERROR;
                eventtype = ALog.KLogMessage.EventType.INFORMATION;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.A);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            method = "AssignEnvironmentVariables";
            // Reports the total number of environment variables in the catalog, not how many were
            // attached to environments.
            msg = $"Completed. Added {(EnvironmentVariables == null ? "0" : EnvironmentVariables.Count.ToString())} environment variables";
            level = ALog.KLogMessage.LevelType.INFORMATION;
            eventtype = ALog.KLogMessage.EventType.INFORMATION;
            if (_opt.LogDepth >= CBOptions.ELogDepth.Minimal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.A);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

        }
        /// <summary>
        /// Appends each project to the Projects list of the folder with the same FolderId, testing
        /// every project against every folder, so the work grows with folders times projects.
        /// </summary>
        private void AssignProjects()
        {
            method = "AssignProjects";
            msg = "Starting";
            level = ALog.KLogMessage.LevelType.INFORMATION;
            eventtype = ALog.KLogMessage.EventType.INFORMATION;
            if (_opt.LogDepth >= CBOptions.ELogDepth.Minimal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.A);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                foreach (CBFolder folder in Folders)
                {
                    // foundMatch is set for each matching project and reset after it is added, so
                    // every matching project is appended to this folder while non-matching
                    // projects are skipped.
                    Boolean foundMatch = false;
                    foreach (CBProject project in Projects)
                    {
                        if (folder.FolderId == project.FolderId) foundMatch = true;
                        if (foundMatch)
                        {
                            // Folders without projects keep a null Projects list. Existing entries
                            // are not cleared, so a second run adds each project again.
                            if (folder.Projects == null) folder.Projects = new List<CBProject>();
                            folder.Projects.Add(project);
                            foundMatch = false;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                method = "AssignProjects";
                sourceClass = "CBCatalog";
                msg = $"\n{sourceClass}.{method}.Error Message: {exc.Message}\n";
                level = ALog.KLogMessage.LevelType.ERROR;
                eventtype = ALog.KLogMessage.EventType.INFORMATION;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.A);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // A null Folders or Projects list throws inside the loops and is logged and
                // rethrown here as a plain Exception.
                throw new Exception(msg);
            }

            method = "AssignProjects";
            // Reports the total size of Projects, whether or not every project found a matching
            // folder.
            msg = $"Completed. Added {(Projects == null ? "0" : Projects.Count.ToString())} projects";
            level = ALog.KLogMessage.LevelType.INFORMATION;
            eventtype = ALog.KLogMessage.EventType.INFORMATION;
            if (_opt.LogDepth >= CBOptions.ELogDepth.Minimal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.A);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }
    }
}
