/*
 * Reads the parameters of SSIS catalog projects from SSISDB and turns each row into a CBParameter
 * kept in the static CBCatalog.Parameters list. One query selects object parameters for the latest
 * version of each project. In SQL it also works out each row's scope (project, project connection,
 * package or package connection), its connection name and its value state, and sorts the rows by
 * folder, project, package, connection and parameter name. Each row is then linked to objects
 * already loaded into CBCatalog.Projects, CBCatalog.Packages and CBCatalog.Connections, so those
 * lists must be filled before this runs. Start, completion and error messages go through the
 * shared logging fields, and failures are logged and rethrown.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;

namespace CatalogBase
{
    public partial class CBCatalog
    {
        /// <summary>
        /// Takes a connection to a server that hosts SSISDB, open or closed, plus a base path
        /// prefix. The path is placed directly in front of "Folders\", so it needs a trailing
        /// separator to give a nested path. The connection is opened if needed and is not closed
        /// here.
        /// </summary>
        private void LoadParameters(SqlConnection connection, string path)
        {
            // method, msg, level and eventtype are shared fields that describe the next log entry.
            // Each log point overwrites all of them before building a KLogMessage, so no entry
            // depends on values an earlier write left behind.
            method = "LoadParameters";
            msg = "Starting";
            level = ALog.KLogMessage.LevelType.Message;
            eventtype = ALog.KLogMessage.EventType.None;
            // Start and completion messages are written only when LogDepth is at least Medium; errors
            // are always logged.
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Medium)
            {
                // Entries are always built with depth Basic. The configured LogDepth only decides
                // whether an entry is written.
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.Basic);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // Everything from building the command to adding the last parameter runs inside this
            // try, so any failure ends in the single catch below.
            try
            {
                // UNION combines two SELECTs with the same columns and drops duplicate rows. Both
                // keep only the project row with the highest object_version_lsn for its
                // project_id, and the second also requires the project to have at least one
                // package. For a name starting "CM.", ConnectionName reverses the name to find its
                // last dot, keeps the text before that dot and drops "CM.": "CM.Src.Prop" gives
                // "CM.Src", then "Src". Substring lengths that run past the end are cut at the
                // end. Tabs are stripped from the text before it is sent.
                SqlCommand cmd = new SqlCommand(@"Select distinct -- 0. project parameters
   projects.project_id As ProjectId
 , Case When (catparams.object_type = 30) -- package
        Then (Select distinct pkgs.package_id 
              From SSISDB.[catalog].packages pkgs
              Where pkgs.project_id = projects.project_id
                And pkgs.[name] = catparams.[object_name])
   End As PackageId
 , catparams.parameter_id As ParameterId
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
 , catparams.object_type As ParameterObjectType
 , projectfolders.folder_id As ProjectFolderId
 , projectfolders.[name] As ProjectFolderName
 , projects.[name] As ProjectName
 , Case When (catparams.object_type = 30) -- package
        Then (Select distinct pkgs.[name] 
              From SSISDB.[catalog].packages pkgs
              Where pkgs.project_id = projects.project_id
                And pkgs.[name] = catparams.[object_name])
   End As PackageName
 , Case When (DataLength(catparams.[parameter_name]) >= 3)
         Then Case When(Substring(catparams.[parameter_name], 1, 3) = N'CM.')
                   Then Substring(catparams.[parameter_name], 4, DataLength(catparams.[parameter_name]) - 3)
              Else catparams.[parameter_name]
              End
   Else catparams.[parameter_name]
   End + '-->' + catparams.referenced_variable_name As ReferenceMappingName
 , catparams.[parameter_name] As ParameterName
 , catparams.referenced_variable_name As EnvironmentVariableName
 , catparams.[object_name] As ObjectName
 , catparams.data_type As ParameterDataType
 , NULL As BaseDataType
 , catparams.[required] As[Required]
 , catparams.sensitive As Sensitive
 , catparams.design_default_value As DesignDefaultValue
 , catparams.default_value As DefaultValue
 , catparams.referenced_variable_name As ReferencedVariableName
 , NULL As SensitiveDefaultValue
 , Case When catparams.[value_type] = 'R' Then 0 Else 1 End As [ValueType] 
 , catparams.value_set As ValueSet
 , Case When((catparams.value_type = N'V') And(catparams.value_set = 1) And(catparams.default_value Is Not NULL))
        Then N'Literal'
        When((catparams.value_type = N'R') And(catparams.value_set = 1) And(catparams.referenced_variable_name Is Not NULL))
        Then N'Referenced'
   Else N'Design'
   End As ParameterValueState
 , catparams.validation_status As ValidationStatus
 , catparams.last_validation_time As LastValidationTime
 , Case When ([object_type] = 20) -- project
        And (parameter_name Not Like 'CM.%') -- not like connection property
       Then 20 -- parameter type: project parameter
	   When ([object_type] = 20) -- project
        And (parameter_name Like 'CM.%') -- like connection property
       Then 25 -- parameter type: ProjectConnection property
	   When ([object_type] = 30) -- package
        And (parameter_name Not Like 'CM.%') -- not like connection property
       Then 30 -- parameter type: package parameter
	   When ([object_type] = 30) -- package
        And (parameter_name Like 'CM.%') -- like connection property
       Then 35 -- parameter type: PackageConnection property
  Else 0 -- parameter type: None 
  End As ParameterScopeEnum
From SSISDB.[catalog].object_parameters catparams
Join SSISDB.[catalog].projects projects
  On projects.project_id = catparams.project_id
 And projects.object_version_lsn = (Select Max(projectsmax.object_version_lsn)
                                    From SSISDB.[catalog].projects projectsmax
                                    Where projectsmax.project_id = projects.project_id)
Join SSISDB.[catalog].folders projectfolders
  On projectfolders.folder_id = projects.folder_id 

Union

Select distinct -- 1. package parameters
   projects.project_id As ProjectId
 , Case When (catparams.object_type = 30) -- package
        Then (Select distinct pkgs.package_id 
              From SSISDB.[catalog].packages pkgs
              Where pkgs.project_id = projects.project_id
                And pkgs.[name] = catparams.[object_name])
   End As PackageId
 , catparams.parameter_id As ParameterId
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
 , catparams.object_type As ParameterObjectType
 , projectfolders.folder_id As ProjectFolderId
 , projectfolders.[name] As ProjectFolderName
 , projects.[name] As ProjectName
 , Case When (catparams.object_type = 30) -- package
        Then (Select distinct pkgs.[name] 
              From SSISDB.[catalog].packages pkgs
              Where pkgs.project_id = projects.project_id
                And pkgs.[name] = catparams.[object_name])
   End As PackageName
 , Case When (DataLength(catparams.[parameter_name]) >= 3)
         Then Case When(Substring(catparams.[parameter_name], 1, 3) = N'CM.')
                   Then Substring(catparams.[parameter_name], 4, DataLength(catparams.[parameter_name]) - 3)
              Else catparams.[parameter_name]
              End
   Else catparams.[parameter_name]
   End + '-->' + catparams.referenced_variable_name As ReferenceMappingName
 , catparams.[parameter_name] As ParameterName
 , catparams.referenced_variable_name As EnvironmentVariableName
 , catparams.[object_name] As ObjectName
 , catparams.data_type As ParameterDataType
 , NULL As BaseDataType
 , catparams.[required] As[Required]
 , catparams.sensitive As Sensitive
 , catparams.design_default_value As DesignDefaultValue
 , catparams.default_value As DefaultValue
 , catparams.referenced_variable_name As ReferencedVariableName
 , NULL As SensitiveDefaultValue
 , Case When catparams.[value_type] = 'R' Then 0 Else 1 End As [ValueType] 
 , catparams.value_set As ValueSet
 , Case When((catparams.value_type = N'V') And(catparams.value_set = 1) And(catparams.default_value Is Not NULL))
        Then N'Literal'
        When((catparams.value_type = N'R') And(catparams.value_set = 1) And(catparams.referenced_variable_name Is Not NULL))
        Then N'Referenced'
   Else N'Design'
   End As ParameterValueState
 , catparams.validation_status As ValidationStatus
 , catparams.last_validation_time As LastValidationTime
, Case When ([object_type] = 20) -- project
        And (parameter_name Not Like 'CM.%') -- not like connection property
       Then 20 -- parameter type: project parameter
	   When ([object_type] = 20) -- project
        And (parameter_name Like 'CM.%') -- like connection property
       Then 25 -- parameter type: ProjectConnection property
	   When ([object_type] = 30) -- package
        And (parameter_name Not Like 'CM.%') -- not like connection property
       Then 30 -- parameter type: package parameter
	   When ([object_type] = 30) -- package
        And (parameter_name Like 'CM.%') -- like connection property
       Then 35 -- parameter type: PackageConnection property
  Else 0 -- parameter type: None 
  End As ParameterScopeEnum
From SSISDB.[catalog].object_parameters catparams
Join SSISDB.[catalog].projects projects
  On projects.project_id = catparams.project_id
 And projects.object_version_lsn = (Select Max(projectsmax.object_version_lsn)
                                    From SSISDB.[catalog].projects projectsmax
                                    Where projectsmax.project_id = projects.project_id)
Join SSISDB.[catalog].packages packages
  On packages.project_id = projects.project_id
Join SSISDB.[catalog].folders projectfolders
  On projectfolders.folder_id = projects.folder_id 
Order By ProjectFolderName, ProjectName, PackageName, ConnectionName, ParameterName ".Replace("\t", ""), connection);

                // SqlCommand.CommandTimeout is measured in seconds.
                cmd.CommandTimeout = DEFAULT_TIMEOUT;
                // The connection is opened only when it is not already open, so a caller may pass
                // it either way. It is left open afterwards.
                if (connection.State != System.Data.ConnectionState.Open)
                {
                    connection.Open();
                }
                // Both the command and the reader are disposed when this block ends, even on an
                // exception, before the catch runs.
                using (cmd)
                using (SqlDataReader reader = cmd.ExecuteReader())
                {

                // The static list is replaced on each call, so parameters from an earlier load are
                // dropped. Rows are then added through CBCatalog.Parameters, which names the same
                // static member.
                Parameters = new List<CBParameter>();

                while (reader.Read())
                {
                    // Folder and parameter ids are read without a DBNull check. Project and
                    // package ids fall back to -1 when NULL.
                    long folderId = Convert.ToInt64(reader["ProjectFolderId"]);
                    long projectId = reader["ProjectId"] == DBNull.Value ? -1 : Convert.ToInt64(reader["ProjectId"]);
                    // PackageId is NULL for project and project-connection rows because the SQL
                    // CASE has no ELSE branch for object_type 20. Those rows get -1 and skip the
                    // package lookup below.
                    long packageId = reader["PackageId"] == DBNull.Value ? -1 : Convert.ToInt64(reader["PackageId"]);
                    long parameterId = Convert.ToInt64(reader["ParameterId"]);
                    string folderName = reader["ProjectFolderName"].ToString();
                    string projectName = reader["ProjectName"].ToString();
                    // Calling ToString on DBNull gives an empty string, so a NULL PackageName or
                    // ConnectionName arrives here as "" rather than null.
                    string packageName = reader["PackageName"].ToString();
                    string connectionName = reader["ConnectionName"].ToString();
                    string parameterName = reader["ParameterName"].ToString();
                    string objectName = reader["ObjectName"].ToString();
                    // ParameterScope is "Project" or "ProjectConnection" for object_type 20, and
                    // "Package" or "PackageConnection" for 30. A "CM." name prefix picks the
                    // Connection form. Any other object_type yields NULL, which is read here as
                    // "".
                    string parameterScopeString = reader["ParameterScope"].ToString();
                    string parameterDataType = reader["ParameterDataType"].ToString();
                    string referencedVariableName = reader["ReferencedVariableName"].ToString();
                    // Default values stay raw objects, so a NULL column reaches CBParameter as
                    // DBNull.
                    object designDefaultValue = reader["DesignDefaultValue"];
                    object defaultValue = reader["DefaultValue"];
                    // The query always returns NULL for SensitiveDefaultValue, so null is used
                    // directly instead of reading the column.
                    object sensitiveDefaultValue = null;
                    // ValueType is 0 when value_type is 'R' and 1 otherwise, so true means any
                    // value that is not referenced.
                    bool valueType = Convert.ToBoolean(reader["ValueType"]);
                    // ValueSet and Sensitive come from bit columns, which Convert.ToBoolean maps
                    // to true for 1.
                    bool valueSet = Convert.ToBoolean(reader["ValueSet"]);
                    bool sensitive = Convert.ToBoolean(reader["Sensitive"]);
                    // The state is "Literal" when value_type is 'V', value_set is 1 and
                    // default_value is set. It is "Referenced" when value_type is 'R', value_set
                    // is 1 and a referenced variable name is set, and "Design" otherwise. For
                    // example, a referenced parameter with value_set 0 is "Design".
                    string parameterValueStateString = reader["ParameterValueState"].ToString();
                    // Design is the starting value, so any string the switch does not list leaves
                    // the parameter in Design state.
                    CBParameter.ParameterValueState parameterValueState = CBParameter.ParameterValueState.Design;
                    switch (parameterValueStateString)
                    {
                        case "Literal":
                            parameterValueState = CBParameter.ParameterValueState.Literal;
                            break;
                        case "Design":
                            parameterValueState = CBParameter.ParameterValueState.Design;
                            break;
                        case "Referenced":
                            parameterValueState = CBParameter.ParameterValueState.Referenced;
                            break;
                    }

                    string messg = String.Format("\nProjectFolderName: {0}\nProjectName: {1}\nPackageName: {2}\nConnectionName: {3}\nParameterName: {4}\nParameterScopeString: {5}", folderName, projectName, packageName, connectionName, parameterName, parameterScopeString);

                    // path2 is this parameter's display path under path, and each scope case below
                    // builds it.
                    string path2 = string.Empty;
                    // All three project variables point to the same project object, and they stay
                    // null when ProjectId was NULL.
                    CBProject project = null, connectionProject = null, packageProject = null;
                    if (projectId != -1)
                    {
                        // Find returns the first project with this id, or null if
                        // CBCatalog.Projects holds none, so projects must be loaded before
                        // parameters.
                        project = CBCatalog.Projects.Find(pr => pr.ProjectId == projectId);
                        connectionProject = project;
                        packageProject = project;
                    }
                    CBPackage package = null;
                    // Only package-scoped rows carry a package id, so package stays null for
                    // project and project-connection rows.
                    if (packageId != -1)
                    {
                        package = CBCatalog.Packages.Find(p => p.PackageId == packageId);
                    }
                    CBConnection connection1 = null;
                    CBConnection packageConnection = null;
                    CBParameter parameter = null;
                    // scope starts as None and is set by the matching case. It is copied to
                    // ParameterScope after construction.
                    CBReference.EnumReferenceScope scope = CBReference.EnumReferenceScope.None;
                    switch (parameterScopeString)
                    {
                        case "Project":
                            scope = CBReference.EnumReferenceScope.Project;
                            // For example, with path "Root\", folder "Sales" and project "Etl",
                            // the result is "Root\Folders\Sales\Projects\Etl\Project Parameters\".
                            path2 = $@"{path}Folders\{project.Folder.Name}\Projects\{project.Name}\Project Parameters\";
                            // Project parameters pass no connection and a package id of -1,
                            // whatever the row held.
                            parameter = new CBParameter(this._opt, project, parameterName, referencedVariableName, designDefaultValue, defaultValue, sensitiveDefaultValue, parameterValueState, valueSet, sensitive, parameterDataType, path2, Klog.LogFileFolder, Klog.LogFileName, klog, BaseFont, parameterId, scope, null, -1, null);
                            break;
                        case "ProjectConnection":
                            scope = CBReference.EnumReferenceScope.ProjectConnection;
                            // A project connection is matched on Project scope, project id and the
                            // connection name parsed in SQL. The lookup gives null if no such
                            // connection was loaded.
                            if((projectId != -1) && (connectionName != null))
                            {
                                connection1 = CBCatalog.Connections.Find(prcon => prcon.Scope == CBConnection.ConnectionManagerScope.Project && prcon.ProjectId == projectId && prcon.Name == connectionName);
                            }
                            // The connection's PathSafeName, not its raw Name, is used as the path
                            // segment.
                            path2 = $@"{path}Folders\{connectionProject.Folder.Name}\Projects\{connectionProject.Name}\Project Connections\{connection1.PathSafeName}\Project Connection Parameters\";
                            // packageId here is -1, because project-connection rows have a NULL
                            // PackageId.
                            parameter = new CBParameter(this._opt, connectionProject, parameterName, referencedVariableName, designDefaultValue, defaultValue, sensitiveDefaultValue, parameterValueState, valueSet, sensitive, parameterDataType, path2, Klog.LogFileFolder, Klog.LogFileName, klog, BaseFont, parameterId, scope, connection1, packageId, null);
                            break;
                        case "Package":
                            scope = CBReference.EnumReferenceScope.Package;
                            // Package parameters nest under the package name inside their
                            // project's Packages folder.
                            path2 = $@"{path}Folders\{packageProject.Folder.Name}\Projects\{packageProject.Name}\Packages\{package.Name}\Package Parameters\";
                            parameter = new CBParameter(this._opt, packageProject, parameterName, referencedVariableName, designDefaultValue, defaultValue, sensitiveDefaultValue, parameterValueState, valueSet, sensitive, parameterDataType, path2, Klog.LogFileFolder, Klog.LogFileName, klog, BaseFont, parameterId, scope, null, packageId, null);
                            break;
                        case "PackageConnection":
                            scope = CBReference.EnumReferenceScope.PackageConnection;
                            if ((packageId != -1) && (connectionName != null))
                            {
                                // Package connections are matched on Package scope, package id and
                                // name, so connections with the same name in different packages
                                // stay apart.
                                packageConnection = CBCatalog.Connections.Find(pkgcon => pkgcon.Scope == CBConnection.ConnectionManagerScope.Package && pkgcon.PackageId == packageId && pkgcon.Name == connectionName);
                            }
                            path2 = $@"{path}Folders\{packageProject.Folder.Name}\Projects\{packageProject.Name}\Packages\{package.Name}\Package Connections\{packageConnection.PathSafeName}\Package Connection Parameters\";
                            // The last constructor argument is null in every case.
                            parameter = new CBParameter(this._opt, packageProject, parameterName, referencedVariableName, designDefaultValue, defaultValue, sensitiveDefaultValue, parameterValueState, valueSet, sensitive, parameterDataType, path2, Klog.LogFileFolder, Klog.LogFileName, klog, BaseFont, parameterId, scope, packageConnection, packageId, null);
                            break;
                    }

                    parameter.ParameterScope = scope;
                    // Rows are added in SQL order, so Parameters ends up sorted by folder,
                    // project, package, connection and parameter name.
                    CBCatalog.Parameters.Add(parameter);
                }
                }
            }
            catch (Exception ex)
            {
                // Any failure while querying or building a parameter lands here, such as a
                // project, package or connection missing from the catalog lists. The message is
                // logged at Exception level whatever LogDepth is, then rethrown as a new Exception
                // holding only that text. The original type and stack trace are therefore not
                // carried on, and parameters already added stay in the list.
                method = "LoadParameters";
                // sourceClass is set here explicitly, while the start and completion entries use
                // whatever value it already holds.
                sourceClass = "CBCatalog";
                msg = $"\n{sourceClass}.{method}.Error Message: {ex.Message}\n";
                level = ALog.KLogMessage.LevelType.Exception;
                eventtype = ALog.KLogMessage.EventType.None;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.Basic);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            method = $"LoadParameters";
            // Completion is reached only when no exception escaped, so the count is that of the
            // list filled by this call. A null list reports "0".
            msg = $"Completed. Added " + (CBCatalog.Parameters == null ? "0" : CBCatalog.Parameters.Count.ToString()) + " parameters";
            level = ALog.KLogMessage.LevelType.Message;
            eventtype = ALog.KLogMessage.EventType.None;
            // As at the start, the completion entry is written only at Medium depth or above.
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Medium)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.Basic);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }
    }
}
