/*
 * Builds T-SQL deployment scripts for the SSIS catalog as strings, in the shapes the tests pack
 * into PAC files for the program. Folder, Environment, ProjectLiterals and Reference each return
 * one script that contains the shared Header prints. Folder, project and environment names are
 * spliced straight into N'' literals. FolderEntries pairs these scripts with an ispac from
 * TestIspac under file names numbered 1 to 5, in the order folder, project, literals, environment,
 * reference, so the reference script comes after everything it checks for.
 */
namespace DILM.Tests
{
    /// <summary>Deployment scripts in the shapes 002 generates (folder, environment, literals, reference).</summary>
    internal static class DeployScripts
    {
        /// <summary>
        /// Prints the instance, the login and the deploy date with CONVERT styles 101 (mm/dd/yyyy)
        /// and 108 (hh:mi:ss), which the results-file test matches with its Deploy Date pattern.
        /// The closing empty print and newline let each script append its own body straight after.
        /// </summary>
        const string Header = @"print 'Deployed to Instance: ' + @@servername
print 'Deploy Date: ' + Convert(varchar,GetDate(), 101) + ' ' + Convert(varchar,GetDate(), 108)
print 'Deployed By: ' + original_login()
print ''
";

        /// <summary>
        /// Creates the folder only when no folder of that name exists, printing " - Creating X
        /// folder" or " - X folder already exists." to match. The description is set outside the
        /// If, so a first run and a rerun both leave "The X folder", which AssertFolderDeployed
        /// checks.
        /// </summary>
        public static string Folder(string folder)
        {
            return @"/*
Script Name: 1_SRV_SSISDB_" + folder + @".folder.sql
*/
Use SSISDB
" + Header + @"print 'Folder SSISDB\" + folder + @"'
If Not Exists(Select *
From SSISDB.[catalog].folders
Where name = N'" + folder + @"')
begin
print ' - Creating " + folder + @" folder'
declare @folder_id bigint
Exec SSISDB.[catalog].create_folder
  @folder_name = N'" + folder + @"'
, @folder_id = @folder_id OUTPUT
print ' - " + folder + @" folder created'
 end
else
 begin
  print ' - " + folder + @" folder already exists.'
 end
 Exec SSISDB.[catalog].set_folder_description
       @folder_name = N'" + folder + @"'
     , @folder_description=N'The " + folder + @" folder'
";
        }

        /// <summary>
        /// Adds one environment with three variables: ServerName (sql01), BatchSize (500) and
        /// Password, the last marked sensitive and given the password argument. The folder is
        /// created silently if missing. An environment of the same name in that folder is deleted
        /// first, so a rerun replaces it instead of failing on create_environment, and the variable
        /// count stays at three after repeat deployments.
        /// </summary>
        public static string Environment(string folder, string environment, string password = "")
        {
            // The three value declarations come before Header, so this script does not open with
            // the Header prints. ServerName is created and then set again to the same value.
            return @" -- " + environment + @" ENVIRONMENT VARIABLE VALUES --
Declare @ServerName_0 sql_variant = N'sql01'
Declare @BatchSize_1 int = 500
Declare @Password_2 sql_variant = N'" + password + @"' -- = N'/* MANUALLY ENTER SENSITIVE PARAMETER VALUE HERE */'
" + Header + @"declare @EnvErrMsg varchar(100)
declare @folder_id bigint
If Not Exists(Select name From SSISDB.[catalog].folders Where name = N'" + folder + @"')
 begin
  Exec SSISDB.[catalog].create_folder @folder_name = N'" + folder + @"', @folder_id = @folder_id OUTPUT
 end
If Exists(Select * From SSISDB.[catalog].environments e Join SSISDB.[catalog].folders f On f.folder_id = e.folder_id
          Where e.name = N'" + environment + @"' And f.name = N'" + folder + @"')
 begin
  Exec SSISDB.[catalog].delete_environment @folder_name = N'" + folder + @"', @environment_name = N'" + environment + @"'
 end
print ' - Creating Environment " + folder + "/" + environment + @"'
Exec SSISDB.[catalog].create_environment @environment_name = N'" + environment + @"', @environment_description=N'Production', @folder_name = N'" + folder + @"'
Exec SSISDB.[catalog].create_environment_variable @variable_name = N'ServerName', @sensitive = 0, @environment_name = N'" + environment + @"', @folder_name = N'" + folder + @"', @value = @ServerName_0, @data_type = N'String', @description = N'Server'
Exec SSISDB.[catalog].set_environment_variable_value @variable_name = N'ServerName', @environment_name = N'" + environment + @"', @folder_name = N'" + folder + @"', @value = @ServerName_0
Exec SSISDB.[catalog].create_environment_variable @variable_name = N'BatchSize', @sensitive = 0, @environment_name = N'" + environment + @"', @folder_name = N'" + folder + @"', @value = @BatchSize_1, @data_type = N'Int32', @description = N''
Exec SSISDB.[catalog].create_environment_variable @variable_name = N'Password', @sensitive = 1, @environment_name = N'" + environment + @"', @folder_name = N'" + folder + @"', @value = @Password_2, @data_type = N'String', @description = N''
print ' - Environment " + folder + "/" + environment + @" created'
";
        }

        /// <summary>
        /// Sets the project parameter named Environment to the literal Production (value type V) on
        /// the project itself, so the object type is 20 and the object name equals the project
        /// name. The folder and then the project must exist; otherwise RAISERROR at severity 16 and
        /// RETURN end the batch before any change. If the project has no Environment parameter, the
        /// script only prints that. The value is printed because the sensitive flag is 0.
        /// </summary>
        public static string ProjectLiterals(string folder, string project)
        {
            return @"Declare @ProjectParameter_Environment_0 sql_variant = N'Production'
" + Header + @"declare @object_type smallint = 20 -- project
declare @folder_name nvarchar(128) = N'" + folder + @"'
declare @project_name nvarchar(128) = N'" + project + @"'
declare @object_name nvarchar(260) = N'" + project + @"'
declare @value_type char(1) = 'V'
declare @ProjectParameterName_Environment_0 nvarchar(128) = N'Environment'
declare @ProjectParameterName_Environment_0_sensitive bit = 0
declare @PrErrMsg varchar(1000)
declare @folderID bigint = (Select folder_id From SSISDB.[catalog].folders Where name = @folder_name)
If (@folderID Is NULL)
  begin
    set @PrErrMsg = ' - Folder ' + @folder_name + ' does not exist.'
    raisError(@PrErrMsg, 16, 1)
    return
  end
declare @projectID bigint = (Select project_id From SSISDB.[catalog].projects Where name = N'' + @project_name + '' And folder_id = @folderID)
If (@projectID Is NULL)
  begin
    set @PrErrMsg = ' - Project ' + @folder_name + '\' + @project_name + ' does not exist.'
    raisError(@PrErrMsg, 16, 1)
    return
  end
If Exists(Select * From SSISDB.[catalog].[object_parameters] op
          Join SSISDB.[catalog].projects p On p.project_id = op.project_id
          Join SSISDB.[catalog].folders f On f.folder_id = p.folder_id
          Where f.[name] = @folder_name And p.[name] = @project_name
            And op.[object_name] = @object_name And op.[parameter_name] = N'Environment')
 begin
    Exec [SSISDB].[catalog].[set_object_parameter_value]
        @object_type = @object_type
      , @parameter_name = @ProjectParameterName_Environment_0
      , @object_name = @object_name
      , @folder_name = @folder_name
      , @project_name = @project_name
      , @parameter_value = @ProjectParameter_Environment_0
      , @value_type = @value_type
    if (@ProjectParameterName_Environment_0_sensitive = 0)
      print ' - Environment Project Parameter Value set to: ' + Convert(varchar(1024), @ProjectParameter_Environment_0)
 end
Else
  print ' - Environment Project Parameter does not exist.'
";
        }

        /// <summary>A relative reference, or with environmentFolder an absolute one (reference type 'A').</summary>
        public static string Reference(string folder, string project, string environment, string environmentFolder = null)
        {
            // With no environment folder given, the environment is looked up in the project's own
            // folder; envFolder feeds only that check and the printed text.
            string envFolder = environmentFolder ?? folder;
            // Checks folder, project and environment in that order, and the first one missing
            // raises a severity 16 error and returns. A null environmentFolder gives
            // "environment_folder_name Is NULL" and reference type R; otherwise it gives "= N'x'"
            // and type A. The reference is created only when no match exists, so a rerun adds
            // none. Reference("Sales", "Loads", "Prod") prints " - Reference
            // Sales\Loads[Sales|Prod] created with id n". The Extract.dtsx BatchSize mapping runs
            // whenever the checks pass.
            return Header + @"declare @RefErrMsg varchar(100)
If Not Exists(Select name From SSISDB.[catalog].folders Where name = N'" + folder + @"')
 begin
  set @RefErrMsg = ' - " + folder + @"  project folder does not exist.'
  raisError(@RefErrMsg, 16, 1)
  return
 end
If Not Exists(Select pr.[name] From SSISDB.[catalog].projects pr Join SSISDB.[catalog].folders fld On fld.folder_id = pr.folder_id
              Where pr.[name] = N'" + project + @"' And fld.[name] = N'" + folder + @"')
 begin
  set @RefErrMsg = ' - " + folder + "/" + project + @" project does not exist.'
  raisError(@RefErrMsg, 16, 1)
  return
 end
If Not Exists(Select env.[name] From SSISDB.[catalog].environments env Join SSISDB.[catalog].folders fld On fld.folder_id = env.folder_id
              Where env.[name] = N'" + environment + @"' And fld.[name] = N'" + envFolder + @"')
 begin
  set @RefErrMsg = ' - " + envFolder + "/" + environment + @" environment does not exist.'
  raisError(@RefErrMsg, 16, 1)
  return
 end
If Not Exists(Select * From SSISDB.[catalog].environment_references er
              Join SSISDB.[catalog].projects cp On cp.project_id = er.project_id
              Join SSISDB.[catalog].folders cf On cf.folder_id = cp.folder_id
              Where cf.name = N'" + folder + @"' And cp.name = N'" + project + @"'
                And er.environment_name = N'" + environment + @"' And er.environment_folder_name " + (environmentFolder == null ? "Is NULL" : "= N'" + environmentFolder + "'") + @")
 begin
  Declare @reference_id bigint
  Exec [SSISDB].[catalog].[create_environment_reference]
       @environment_name = N'" + environment + @"'
     , @reference_id = @reference_id OUTPUT
     , @project_name = N'" + project + @"'
     , @folder_name = N'" + folder + @"'
     , @environment_folder_name = " + (environmentFolder == null ? "NULL" : "N'" + environmentFolder + "'") + @"
     , @reference_type = '" + (environmentFolder == null ? "R" : "A") + @"'
  print ' - Reference " + folder + "\\" + project + "[" + envFolder + "|" + environment + @"] created with id ' + Convert(varchar, @reference_id)
 end
Exec [SSISDB].[catalog].[set_object_parameter_value]
     @object_type = 30 -- package
   , @object_name = N'Extract.dtsx'
   , @parameter_name = N'BatchSize'
   , @folder_name = N'" + folder + @"'
   , @project_name = N'" + project + @"'
   , @parameter_value = N'BatchSize'
   , @value_type = 'R'
print ' - Reference Package Parameter Mapping BatchSize added / updated'
";
        }

        /// <summary>A PAC of one folder: the folder, its project, the literals, the environment and the reference.</summary>
        public static (string, object)[] FolderEntries(string folder, string prefix = "", string password = "")
        {
            // The project is always Loads and the environment always Prod. A prefix such as
            // "Finance/" puts one folder's five entries under a subfolder, so several folders can
            // share one PAC. The second entry holds the ispac object rather than script text.
            return new (string, object)[]
            {
                (prefix + "1_SRV_SSISDB_" + folder + ".folder.sql", Folder(folder)),
                (prefix + "2_SRV_SSISDB_[Loads].ispac", TestIspac.Build("Loads")),
                (prefix + "3_SRV_SSISDB_" + folder + "_Loads_projectparameter.literals.sql", ProjectLiterals(folder, "Loads")),
                (prefix + "4_SRV_SSISDB_" + folder + "_Prod.environment.sql", Environment(folder, "Prod", password)),
                (prefix + "5_SRV_SSISDB_" + folder + "_Loads_" + folder + "_Prod.projectreference.sql", Reference(folder, "Loads", "Prod"))
            };
        }
    }
}
