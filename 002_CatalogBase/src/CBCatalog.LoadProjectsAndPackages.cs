/*
 * Reads the latest deployed projects and their packages from the SSISDB catalog over a
 * caller-supplied SqlConnection and turns each result row into a CBProject or CBPackage, added to
 * the Projects and Packages lists. LoadProjects must run before LoadPackages, because each package
 * is attached to a project found in Projects by id, and LoadProjects itself looks up each
 * project's folder in the already loaded Folders list. For each package row, CheckForFramework and
 * CheckForFrameworkPackage query a custom.Package table to learn whether the package is registered
 * there and under which id. All four methods overwrite the class's shared logging fields (method,
 * msg, level, eventtype, klm) before each log write, and each opens the connection itself if it is
 * not already open.
 */
using System;
using System.Security.Permissions;
using Microsoft.Data.SqlClient;
using System.Security.Cryptography;
using IO = System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using DILM;
using System.Linq;

namespace CatalogBase
{
   public partial class CBCatalog
   {
//*******************************************************************
      private void LoadProjects(SqlConnection connection, string path)
      {
         // The logging fields are shared across the class, so each method sets all of them before
         // building a message. The start entry is written only when the configured LogDepth is at
         // least Normal.
         method = "LoadProjects";
         msg = "Starting";
         eventtype = ALog.KLogMessage.EventType.Details;
         level = ALog.KLogMessage.LevelType.Information;
         if (_opt.LogDepth >= LogDepth.Normal)
         {
            klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.Normal);
            klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
         }

         // T-SQL batch that first checks SSISDB for a schema named custom holding a table named
         // Package, then picks one of two dynamic queries and runs it with exec. Both queries
         // return the same columns in the same order, and the only value that differs is
         // CustomSchemaExists: 1 when the table was found, 0 otherwise. Doubled quotes inside the
         // dynamic text are escaped single quotes. @sql is nvarchar(4000), so a longer query text
         // would be cut off silently. Tab characters are stripped from the whole script before it
         // is sent.
         string TempFileContents =
@"declare @customSchemaExists bit = 0
declare @packageTableExists bit = 0
declare @sql nvarchar(4000) = ''
If Exists(Select s.[name]
          From SSISDB.[sys].[schemas] s
          Where s.[name] = N'custom')
 begin
  Set @customSchemaExists = 1

  If Exists(Select s.[name] + t.[name]
            From SSISDB.[sys].[tables] t
            Join SSISDB.[sys].[schemas] s
              On s.[schema_id] = t.[schema_id]
            Where s.[name] = N'custom'
              And t.[name] = N'Package')
   begin
    Set @packageTableExists = 1
   end
 end

if((@customSchemaExists = 1) And (@packageTableExists) = 1)
 begin
  Set @sql = 'Select distinct 
  folders.folder_id As ProjectFolderId
, projects.project_id As ProjectId
, folders.name As ProjectFolderName
, projects.name As ProjectName
, projects.description As ProjectDescription
, projects.project_format_version As ProjectFormatVersion
, projects.deployed_by_sid As DeployedBySid
, projects.deployed_by_name As DeployedByName
, Cast(projects.last_deployed_time As datetime) As LastDeployedTime
, Cast(projects.created_time As datetime) As CreatedTime
, projects.object_version_lsn As ObjectVersionLsn
, Case When (Coalesce(v.[status], -1) = -1)
       Then ''N''
	   When (Coalesce(v.[status], -1) = 7)
	   Then ''Y''
  Else ''U''
  End As ValidationStatus
, Convert(datetime, v.start_time) As LastValidationTime
, (Select Count(*)
   From SSISDB.[catalog].packages p
   Where p.project_id = projects.project_id) As ProjectPackagesCount
, (Select Count(*)
   From SSISDB.[catalog].object_versions ov
   Where ov.[object_id] = projects.project_id
     And ov.[object_type] = 20) As ProjectAvailableDeploymentsCount 
, 1 As CustomSchemaExists 
/*
, Coalesce((Select PackageTypeCode
            From SSISDB.[custom].Package
            Where FolderName = folders.[name]
              And ProjectName = projects.[name]
              And PackageName = packages.[name]), '''') As PackageTypeCode   
*/
From SSISDB.[catalog].folders As folders 
Join SSISDB.[catalog].projects As projects  
  On projects.folder_id = folders.folder_id 
 And projects.object_version_lsn = (Select Max(projectsmax.object_version_lsn)
                                   From SSISDB.[catalog].projects projectsmax
                                   Where projectsmax.project_id = projects.project_id)
Left Join [SSISDB].[catalog].packages As packages 
  On packages.[project_id]=projects.[project_id] 
Left Join SSISDB.[catalog].validations v
  On v.[object_id] = projects.project_id
 And v.project_lsn = projects.object_version_lsn
/*
Where Coalesce((Select PackageTypeCode
                From SSISDB.[custom].Package
                Where FolderName = folders.[name]
                  And ProjectName = projects.[name]
                  And PackageName = packages.[name]), '''') Not In (''Z'', '''')
*/
Order By folders.name, projects.name '
 end
Else
 begin
  Set @sql = 'Select distinct 
  folders.folder_id As ProjectFolderId
, projects.project_id As ProjectId
, folders.name As ProjectFolderName
, projects.name As ProjectName
, projects.description As ProjectDescription
, projects.project_format_version As ProjectFormatVersion
, projects.deployed_by_sid As DeployedBySid
, projects.deployed_by_name As DeployedByName
, Cast(projects.last_deployed_time As datetime) As LastDeployedTime
, Cast(projects.created_time As datetime) As CreatedTime
, projects.object_version_lsn As ObjectVersionLsn
, Case When (Coalesce(v.[status], -1) = -1)
       Then ''N''
	   When (Coalesce(v.[status], -1) = 7)
	   Then ''Y''
  Else ''U''
  End As ValidationStatus
, Convert(datetime, v.start_time) As LastValidationTime
, (Select Count(*)
   From SSISDB.[catalog].packages p
   Where p.project_id = projects.project_id) As ProjectPackagesCount
, (Select Count(*)
   From SSISDB.[catalog].object_versions ov
   Where ov.[object_id] = projects.project_id
     And ov.[object_type] = 20) As ProjectAvailableDeploymentsCount 
, 0 As CustomSchemaExists 
/*
, '''' As PackageTypeCode 
*/
From SSISDB.[catalog].folders As folders 
Join SSISDB.[catalog].projects As projects  
  On projects.folder_id = folders.folder_id 
 And projects.object_version_lsn = (Select Max(projectsmax.object_version_lsn)
                                   From SSISDB.[catalog].projects projectsmax
                                   Where projectsmax.project_id = projects.project_id)
Left Join [SSISDB].[catalog].packages As packages 
  On packages.[project_id]=projects.[project_id] 
Left Join SSISDB.[catalog].validations v
  On v.[object_id] = projects.project_id
 And v.project_lsn = projects.object_version_lsn
Order By folders.name, projects.name '
 end

exec (@sql)
 ".Replace("\t", "");
         try
         {
            // Each project is kept only at its highest object_version_lsn. Select distinct
            // collapses the one-row-per-package produced by the left join to packages, because no
            // package column is selected. ValidationStatus is 'N' when no validation row matches
            // the project and that LSN, 'Y' when the status is 7, and 'U' for any other status.
            SqlCommand command = new SqlCommand(TempFileContents, connection);
            // CommandTimeout is in seconds, and DEFAULT_TIMEOUT is used for every query in this
            // file.
            command.CommandTimeout = DEFAULT_TIMEOUT;

            // The caller may pass a connection in any state; it is opened here when not Open and
            // is left open afterwards, so the later package queries can reuse it.
            if (connection.State != System.Data.ConnectionState.Open)
            {
               connection.Open();
            }

            // Projects is replaced with a fresh list on each call, so a second call discards
            // earlier results rather than appending to them.
            Projects = new List<CBProject>();
            using (SqlDataReader reader = command.ExecuteReader())
            {
               // One row per project, ordered by folder name and then project name, so Projects
               // keeps that order.
               while (reader.Read())
               {
                  long folderId = Convert.ToInt64(reader["ProjectFolderId"]);
                  long projectId = Convert.ToInt64(reader["ProjectId"]);
                  string name = reader["ProjectName"].ToString();
                  string folderName = reader["ProjectFolderName"].ToString();
                  string description = reader["ProjectDescription"].ToString();
                  int objectVersionLsn = Convert.ToInt32(reader["ObjectVersionLsn"]);
                  int projectFormatVersion = Convert.ToInt32(reader["ProjectFormatVersion"]);
                  string deployedBySid = reader["DeployedBySid"].ToString();
                  string deployedByName = reader["DeployedByName"].ToString();
                  // Date and text columns are kept as strings. A NULL column reads as DBNull,
                  // whose ToString is an empty string, so a project with no matching validation
                  // gets LastValidationTime "" and ValidationStatus "N".
                  string lastDeployedTime = reader["LastDeployedTime"].ToString();
                  string createdTime = reader["CreatedTime"].ToString();
                  string validationStatus = reader["ValidationStatus"].ToString();
                  string lastValidationTime = reader["LastValidationTime"].ToString();
                  int projectAvailableDeploymentsCount = Convert.ToInt32(reader["ProjectAvailableDeploymentsCount"]);
                  int projectPackagesCount = Convert.ToInt32(reader["ProjectPackagesCount"]);

                  {
                        // path must end in a directory separator, since the segments are joined by
                        // plain concatenation: path "out\" and folder "Sales" give
                        // "out\Folders\Sales\Projects\".
                        string projectFilesFolder = path + @"Folders\" + folderName + @"\Projects\";

                        // Linear search of the already loaded Folders by id. If none matches,
                        // folder stays null and the project is built without one.
                        CBFolder folder = null;
                        foreach (CBFolder f in Folders)
                        {
                           if (f.FolderId == folderId)
                           {
                              folder = f;
                              break;
                           }
                        }

                     // Besides the row values, the project receives the open connection, the log
                     // file folder and name, the shared klog instance and BaseFont.
                     CBProject project = new CBProject(_opt, folderName, name, connection, projectFilesFolder, folderId, projectId, objectVersionLsn, validationStatus, deployedByName, lastDeployedTime, createdTime, projectAvailableDeploymentsCount, projectPackagesCount, description, lastValidationTime, Klog.LogFileFolder, Klog.LogFileName, klog, BaseFont, folder);
                     Projects.Add(project);
                  }
               }
               reader.Close();
            }
         }
         catch (Exception e)
         {
            // Any failure while querying or building projects is logged at Error level and
            // rethrown as a plain Exception whose message names the class and method. sourceClass
            // is set here, so later log entries from this instance also carry CBCatalog.
            method = "LoadProjects";
            sourceClass = "CBCatalog";
            msg = string.Format("\n{0}.{1}.Error Message: {2} \n", sourceClass, method, e.Message);
            level = ALog.KLogMessage.LevelType.Error;
            eventtype = ALog.KLogMessage.EventType.Details;
            klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.Normal);
            klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            throw new Exception(msg);
         }

         method = "LoadProjects";
         // Reports how many projects were added, for example "Completed. Added 12 projects".
         msg = "Completed. Added " + (Projects == null ? "0" : Projects.Count.ToString()) + " projects";
         eventtype = ALog.KLogMessage.EventType.Details;
         level = ALog.KLogMessage.LevelType.Information;
         if (_opt.LogDepth >= LogDepth.Normal)
         {
            klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.Normal);
            klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
         }
      }

//*******************************************************************
      private void LoadPackages(SqlConnection connection, string path)
      {
         method = "LoadPackages";
         msg = "Starting";
         level = ALog.KLogMessage.LevelType.Information;
         eventtype = ALog.KLogMessage.EventType.Details;
         if (_opt.LogDepth >= LogDepth.Normal)
         {
            klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.Normal);
            klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
         }

         // Detects custom.Package the same way as LoadProjects, but the dynamic query returns one
         // row per package. packages is inner joined, so a project without packages produces no
         // rows. Validations are matched on the package id together with the project's latest LSN,
         // and rows are ordered by folder, project and package name.
         string TempFileContents =
@"declare @customSchemaExists bit = 0
declare @packageTableExists bit = 0
declare @sql nvarchar(4000) = ''
If Exists(Select s.[name]
          From SSISDB.[sys].[schemas] s
          Where s.[name] = N'custom')
 begin
  Set @customSchemaExists = 1

  If Exists(Select s.[name] + '.' + t.[name]
            From SSISDB.[sys].[tables] t
            Join SSISDB.[sys].[schemas] s
              On s.[schema_id] = t.[schema_id]
            Where s.[name] = N'custom'
              And t.[name] = N'Package')
   begin
    Set @packageTableExists = 1
   end
 end

if((@customSchemaExists = 1) And (@packageTableExists) = 1)
 begin
  Set @sql = 'Select 
  folders.folder_id As ProjectFolderId
, projects.project_id As ProjectId
, packages.[package_id] AS [PackageId]
, folders.[name] As ProjectFolderName
, projects.[name] As ProjectName
, packages.[name] AS PackageName
, packages.[package_guid] AS PackageGuid
, packages.[description] AS [Description]
, packages.[package_format_version] AS [PackageFormatVersion]
, packages.[version_major] AS [VersionMajor]
, packages.[version_minor] AS [VersionMinor]
, packages.[version_build] AS [VersionBuild]
, packages.[version_comments] AS [VersionComments]
, packages.[version_guid] AS [VersionGuid]
, packages.[entry_point] AS [EntryPoint]
, Case When (Coalesce(v.[status], -1) = -1)
       Then ''N''
   When (Coalesce(v.[status], -1) = 7)
   Then ''Y''
   Else ''U''
  End As ValidationStatus
, Convert(datetime, v.start_time) As LastValidationTime
, 1 As CustomSchemaExists 
/*
, Coalesce((Select PackageTypeCode
            From SSISDB.[custom].Package
            Where FolderName = folders.[name]
              And ProjectName = projects.[name]
              And PackageName = packages.[name]), '''') As PackageTypeCode 
*/
From SSISDB.[catalog].folders As folders 
Join SSISDB.[catalog].projects As projects 
  On projects.[folder_id]=folders.[folder_id] 
 And projects.object_version_lsn = (Select Max(projectsmax.object_version_lsn)
                                    From SSISDB.[catalog].projects projectsmax
Where projectsmax.project_id = projects.project_id)
Join [SSISDB].[catalog].packages As packages 
  On packages.[project_id]=projects.[project_id] 
Left Join SSISDB.[catalog].validations v
  On v.[object_id] = packages.package_id
 And v.project_lsn = projects.object_version_lsn
/*
Where Coalesce((Select PackageTypeCode
                From SSISDB.[custom].Package
                Where FolderName = folders.[name]
                  And ProjectName = projects.[name]
                  And PackageName = packages.[name]), '''') <> ''Z''
*/
Order By ProjectFolderName, ProjectName, PackageName '
 end
Else
 begin
  Set @sql = 'Select 
  folders.folder_id As ProjectFolderId
, projects.project_id As ProjectId
, packages.[package_id] AS [PackageId]
, folders.[name] As ProjectFolderName
, projects.[name] As ProjectName
, packages.[name] AS PackageName
, packages.[package_guid] AS PackageGuid
, packages.[description] AS [Description]
, packages.[package_format_version] AS [PackageFormatVersion]
, packages.[version_major] AS [VersionMajor]
, packages.[version_minor] AS [VersionMinor]
, packages.[version_build] AS [VersionBuild]
, packages.[version_comments] AS [VersionComments]
, packages.[version_guid] AS [VersionGuid]
, packages.[entry_point] AS [EntryPoint]
, Case When (Coalesce(v.[status], -1) = -1)
       Then ''N''
   When (Coalesce(v.[status], -1) = 7)
   Then ''Y''
   Else ''U''
  End As ValidationStatus
, Convert(datetime, v.start_time) As LastValidationTime
, 0 As CustomSchemaExists 
/* , '''' As PackageTypeCode */
From SSISDB.[catalog].folders As folders 
Join SSISDB.[catalog].projects As projects 
  On projects.[folder_id]=folders.[folder_id] 
 And projects.object_version_lsn = (Select Max(projectsmax.object_version_lsn)
                                    From SSISDB.[catalog].projects projectsmax
Where projectsmax.project_id = projects.project_id)
Join [SSISDB].[catalog].packages As packages 
  On packages.[project_id]=projects.[project_id] 
Left Join SSISDB.[catalog].validations v
  On v.[object_id] = packages.package_id
 And v.project_lsn = projects.object_version_lsn
Order By ProjectFolderName, ProjectName, PackageName '
 end

 exec(@sql) ".Replace("\t", "");
         try
         {
            var command = new SqlCommand(TempFileContents, connection);
            command.CommandTimeout = DEFAULT_TIMEOUT;

            if (connection.State != System.Data.ConnectionState.Open)
            {
               connection.Open();
            }

            // Packages is rebuilt from scratch on each call.
            Packages = new List<CBPackage>();
            using (SqlDataReader reader = command.ExecuteReader())
            {
               while (reader.Read())
               {
                  // Each row carries the folder and project ids that link the package back to
                  // entries loaded earlier into Folders and Projects.
                  long folderId = Convert.ToInt64(reader["ProjectFolderId"]);
                  long projectId = Convert.ToInt64(reader["ProjectId"]);
                  long packageId = Convert.ToInt64(reader["PackageId"]);
                  string folderName = reader["ProjectFolderName"].ToString();
                  string projectName = reader["ProjectName"].ToString();
                  string packageName = reader["PackageName"].ToString();
                  string packageGuid = reader["PackageGuid"].ToString();
                  string description = reader["Description"].ToString();
                  int packageFormatVersion = Convert.ToInt32(reader["PackageFormatVersion"]);
                  int versionMajor = Convert.ToInt32(reader["VersionMajor"]);
                  int versionMinor = Convert.ToInt32(reader["VersionMinor"]);
                  int versionBuild = Convert.ToInt32(reader["VersionBuild"]);
                  string versionComments = reader["VersionComments"].ToString();
                  string versionGuid = reader["VersionGuid"].ToString();
                  int entryPoint = Convert.ToInt32(reader["EntryPoint"]);
                  string validationStatus = reader["ValidationStatus"].ToString();
                  // As with projects, a package with no matching validation row reads
                  // LastValidationTime as an empty string and ValidationStatus as "N".
                  string lastValidationTime = reader["LastValidationTime"].ToString();

                  // CustomSchemaExists is the 1 or 0 literal chosen by the script, which
                  // Convert.ToBoolean turns into true or false. It is the same for every row of
                  // one call.
                  bool customSchemaExists = Convert.ToBoolean(reader["CustomSchemaExists"]);
                  bool customSchemaFrameworkPackage = false;

                  // Package files sit one level below the project's folder: path "out\", folder
                  // "Sales" and project "Load" give "out\Folders\Sales\Projects\Load\Packages\".
                  string projectFilesFolder = path + @"Folders\" + folderName + @"\Projects\" + projectName + @"\Packages\";

                  var folderQuery = from f in Folders
                                    where f.FolderId == folderId
                                    select f;
                  foreach (CBFolder f in folderQuery)
                  {
                     if (f.FolderId == folderId)
                     {
                          break;
                     }
                  }


                  // The owning project is looked up by id in Projects, which LoadProjects fills.
                  // If no project matches, project stays null and the package is still created.
                  CBProject project = null;
                  // When Projects is null, the loop still reads every row but adds no packages,
                  // leaving Packages empty.
                  if (Projects != null)
                  {
                     var projectQuery = from p in Projects
                                        where p.ProjectId == projectId
                                        select p;

                     foreach (CBProject p in projectQuery)
                     {
                        if (p.ProjectId == projectId)
                        {
                           project = p;
                           break;
                        }
                     }

                     //does the package use the catalog framework
                     bool isFrameworkPackage = false;
                     // -99 marks a package as not registered. Any id greater than -99 returned by
                     // CheckForFrameworkPackage marks it as a framework package.
                     int frameworkPackageID = -99;
                     // CheckForFramework is evaluated only when the script found the custom schema
                     // and table, and it runs once per package row. Both helper calls execute on
                     // the same connection while the outer reader is still open, which SqlClient
                     // permits only when the connection has multiple active result sets enabled.
                     if (customSchemaExists && CheckForFramework(connection))
                     {
                        // Folder, project and package names are each passed through
                        // CBUtil.returnQuerySafeName with a kind label before the lookup binds
                        // them as parameters.
                        frameworkPackageID = CheckForFrameworkPackage(connection, CBUtil.returnQuerySafeName(folderName, "folder"), CBUtil.returnQuerySafeName(projectName, "project"), CBUtil.returnQuerySafeName(packageName, "package"));
                        if (frameworkPackageID > -99)
                        {
                           isFrameworkPackage = true;
                        }
                     }

                     // The package is linked to its project, which may be null, and receives the
                     // open connection, the logging settings and the framework flags computed
                     // above.
                     CBPackage package = new CBPackage(_opt, project, packageName, projectFilesFolder, packageId, versionMajor, versionMinor, versionBuild, versionComments, versionGuid, packageGuid, entryPoint, validationStatus, lastValidationTime, connection, Klog.LogFileFolder, Klog.LogFileName, klog, BaseFont, description, customSchemaFrameworkPackage, customSchemaExists, isFrameworkPackage, frameworkPackageID);
                     Packages.Add(package);
                  }
               }
               reader.Close();
            }
         }
         catch (Exception e)
         {
            method = "LoadPackages";
            sourceClass = "CBCatalog";
            // Errors from reading rows or from the framework lookups are logged at Error level and
            // rethrown as a plain Exception carrying only the formatted message.
            msg = string.Format("\n{0}.{1}.Error Message: {2}\n", sourceClass, method, e.Message);
            level = ALog.KLogMessage.LevelType.Error;
            eventtype = ALog.KLogMessage.EventType.Details;
            klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.Normal);
            klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            throw new Exception(msg);
         }

         // Reports the package count, for example "Completed. Added 40 packages".
         msg = "Completed. Added " + (Packages == null ? "0" : Packages.Count.ToString()) + " packages";
         method = "LoadPackages";
         level = ALog.KLogMessage.LevelType.Information;
         eventtype = ALog.KLogMessage.EventType.Details;
         if (_opt.LogDepth >= LogDepth.Normal)
         {
            klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.Normal);
            klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
         }
      }

      //*******************************************************************
      private int CheckForFrameworkPackage(SqlConnection connection, string folderName, string projectName, string packageName)
      {
         // This method has no try block, so SQL errors propagate to LoadPackages, whose catch logs
         // and rethrows them.
         method = "CheckForFrameworkPackage";
         msg = "Starting";
         level = ALog.KLogMessage.LevelType.Information;
         eventtype = ALog.KLogMessage.EventType.Details;
         if (_opt.LogDepth >= LogDepth.Normal)
         {
            klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.Normal);
            klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
         }

         // Looks up the PackageID registered for one folder, project and package name. Coalesce
         // turns a NULL PackageID on a matching row into -99. If several rows match, ExecuteScalar
         // uses the first column of the first row.
         string PackageSQL = @"Select Coalesce(PackageID, -99) As PackageId
From SSISDB.[custom].Package
Where FolderName = @folderName
  And ProjectName = @projectName
  And PackageName = @packageName ";

         var command = new SqlCommand(PackageSQL, connection);
         // Names are bound as NVarChar parameters rather than spliced into the SQL text.
         command.Parameters.Add(new SqlParameter("@folderName", System.Data.SqlDbType.NVarChar)).Value = folderName;
         command.Parameters.Add(new SqlParameter("@projectName", System.Data.SqlDbType.NVarChar)).Value = projectName;
         command.Parameters.Add(new SqlParameter("@packageName", System.Data.SqlDbType.NVarChar)).Value = packageName;
         command.CommandTimeout = DEFAULT_TIMEOUT;

         if (connection.State != System.Data.ConnectionState.Open)
         {
            connection.Open();
         }

         // The scalar is converted to int. A registered row with a NULL PackageID yields -99,
         // which LoadPackages treats as not a framework package.
         return Convert.ToInt32(command.ExecuteScalar());
      }

//*******************************************************************
       private bool CheckForFramework(SqlConnection connection)
      {
         method = "CheckForFrameworkPackage";
         msg = "Starting";
         level = ALog.KLogMessage.LevelType.Information;
         eventtype = ALog.KLogMessage.EventType.Details;
         if (_opt.LogDepth >= LogDepth.Normal)
         {
            klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.Normal);
            klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
         }

         // Stays false unless the count query finds at least one matching table.
         bool frameworkUsed = false;

         try
         {
            // Counts tables named Package in a schema named custom. The names carry no SSISDB
            // prefix, so they resolve in the connection's current database rather than in the
            // SSISDB-qualified objects the load scripts check.
            String CheckForCatalogFramework = @"Select Count(*) As customPackageTableCount
From [sys].[tables] t
Join [sys].[schemas] s
  On s.[schema_id] = t.[schema_id]
Where s.[name] = N'custom'
  And t.[name] = N'Package' ";
            var command = new SqlCommand(CheckForCatalogFramework, connection);
            command.CommandTimeout = DEFAULT_TIMEOUT;

            if (connection.State != System.Data.ConnectionState.Open)
            {
               connection.Open();
            }
            // A count of 1 (the table is present) gives true; 0 leaves the result false.
            if (Convert.ToInt32(command.ExecuteScalar()) > 0)
            {
               frameworkUsed = true;
            }
         }
         catch(Exception e)
         {
            method = "CheckForFrameworkPackage";
            sourceClass = "CBCatalog";
            msg = string.Format("\n{0}.{1}.Error Message: {2}\n", sourceClass, method, e.Message);
            level = ALog.KLogMessage.LevelType.Error;
            eventtype = ALog.KLogMessage.EventType.Details;
            klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.Normal);
            klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            // Errors are logged at Error level and rethrown as a plain Exception. Inside
            // LoadPackages, that exception is caught again, logged a second time and wrapped in
            // another message.
            throw new Exception(msg);
         }

         return frameworkUsed;
      }
   }
}
