/*
 * Loads every SSIS catalog environment variable into the catalog's EnvironmentVariables list, plus
 * placeholder rows for environment references that name an environment that does not exist. A
 * single T-SQL batch reads SSISDB. Its TRY branch reads the internal variable table to get the
 * base data type and sensitive value. Its CATCH branch repeats the same three-part union over the
 * public catalog view, with those two columns set to NULL. Each row is matched by id to an already
 * loaded CBFolder and, when not broken, to a CBEnvironment, so Folders and Environments must be
 * filled first. Rows whose folder is not found are dropped, and any failure is logged and
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ALog;
using Microsoft.Data.SqlClient;

namespace CatalogBase
{
	public partial class CBCatalog
	{
		/// <summary>
		/// Builds one CBEnvironmentVariable per result row that has a matching folder. The path
		/// parameter is the prefix for each variable's catalog path. The connection is opened if
		/// needed but left open for the caller.
		/// </summary>
		private void LoadEnvironmentVariables(SqlConnection connection, string path)
		{
			// A new list is created on every call, so reloading replaces earlier results instead
			// of appending to them. If an exception occurs, whatever rows were added before it
			// stay in the list.
			EnvironmentVariables = new List<CBEnvironmentVariable>();

			// Any failure here, including a SQL error, a failed conversion or a null Environments
			// list, reaches the catch below.
			try
			{
				// Branch 0 lists every variable of every existing environment, with
				// BrokenReference 0. Branches 1(a) and 1(b) keep only references whose environment
				// name resolves to no environment, and only when a project (object_type 20) or
				// package (object_type 30) parameter refers to a variable. Both branches use only
				// the latest object_version_lsn of each project. Their left-joined variable
				// columns are therefore NULL. Casting value to sql_variant lets the mixed-type
				// values pass through the UNION. Tabs are removed from the SQL text before it is
				// sent.
				var rm = new SqlCommand(@"begin try
Select distinct  -- 0. Environment Variables in non-broken references
   folders.folder_id As EnvironmentFolderId
 , environmentvariables.environment_id As EnvironmentId
 , environmentvariables.variable_id As EnvironmentVariableId
 , Case When environments.folder_id = (Select f.folder_id 
                                       From SSISDB.[catalog].folders f 
                                       Where f.[name] = folders.[name]) 
        Then folders.[name] 
        Else (Select f1.[name]
              From SSISDB.[catalog].folders f1 
              Where f1.folder_id = environments.folder_id) 
   End As EnvironmentFolderTrueName
 , folders.[name] As EnvironmentFolderName
 , environments.[name] As EnvironmentName
 , environmentvariables.[name] As EnvironmentVariableName
 , environmentvariables.[type] As EnvironmentVariableType
 , environmentvariables.[base_data_type] As [BaseDataType]
 , environmentvariables.sensitive As Sensitive
 , Cast(environmentvariables.value As sql_variant) As EnvironmentVariableValue
 , environmentvariables.sensitive_value As EnvironmentVariableSensitiveValue
 , environmentvariables.[description] As EnvironmentVariableDescription
 , NULL As ReferencedVariableName
 , 0 As BrokenReference
From SSISDB.[catalog].folders folders 
Join SSISDB.[catalog].environments environments 
  On environments.folder_id = folders.folder_id 
Join SSISDB.internal.environment_variables environmentvariables 
  On environmentvariables.environment_id = environments.environment_id 
Join SSISDB.[catalog].environment_variables catenvironmentvariables 
  On catenvironmentvariables.environment_id = environmentvariables.environment_id 

Union

(Select distinct -- 1(a). Environment Variables in broken project references
   environmentfolders.folder_id As EnvironmentFolderId
 , (Select Coalesce(e1.environment_id, 0)
 From SSISDB.[catalog].environments e1
 Where e1.[name] = environmentreferences.environment_name
   And e1.folder_id = (Select f1.folder_id
                       From SSISDB.[catalog].folders f1
						   Where f1.[name] = environmentreferences.environment_folder_name)) As EnvironmentId
 , environmentvariables.variable_id As EnvironmentVariableId
 , Coalesce(environmentreferences.environment_folder_name, projectfolders.[name]) As EnvironmentFolderTrueName 
 , Coalesce(environmentreferences.environment_folder_name, projectfolders.[name]) As EnvironmentFolderName
 , environmentreferences.environment_name As EnvironmentName
 , environmentvariables.[name] As EnvironmentVariableName
 , environmentvariables.[type] As EnvironmentVariableType
 , environmentvariables.[base_data_type] As [BaseDataType]
 , environmentvariables.sensitive As Sensitive
 , Cast(environmentvariables.value As sql_variant) As EnvironmentVariableValue
 , environmentvariables.sensitive_value As EnvironmentVariableSensitiveValue
 , environmentvariables.[description] As EnvironmentVariableDescription
 , catparams.referenced_variable_name As ReferencedVariableName
 , Case When ((environmentreferences.environment_name Is Not NULL)
               And (environments.environment_id Is NULL)) 
        Then 1
   Else 0
   End As BrokenReference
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
Left Join SSISDB.internal.environment_variables environmentvariables 
  On environmentvariables.environment_id = environments.environment_id 
Left Join SSISDB.[catalog].environment_variables catenvironmentvariables 
  On catenvironmentvariables.environment_id = environmentvariables.environment_id 
Left Join SSISDB.[catalog].object_parameters catparams
  On catparams.project_id = projects.project_id
  And catparams.object_type = 20 -- projects
  And ((catparams.[object_name] = projects.[name])
       And
	   (catparams.project_id = projects.project_id))
Where ((environmentreferences.environment_name Is Not NULL)
       And 
	   (environments.environment_id Is NULL))
  And catparams.referenced_variable_name Is Not NULL 

Union

Select distinct -- 1(b). Environment Variables in broken package references
   environmentfolders.folder_id As EnvironmentFolderId
 , (Select Coalesce(e1.environment_id, 0)
 From SSISDB.[catalog].environments e1
 Where e1.[name] = environmentreferences.environment_name
   And e1.folder_id = (Select f1.folder_id
                       From SSISDB.[catalog].folders f1
						   Where f1.[name] = environmentreferences.environment_folder_name)) As EnvironmentId
 , environmentvariables.variable_id As EnvironmentVariableId
 , Coalesce(environmentreferences.environment_folder_name, projectfolders.[name]) As EnvironmentFolderTrueName 
 , Coalesce(environmentreferences.environment_folder_name, projectfolders.[name]) As EnvironmentFolderName
 , environmentreferences.environment_name As EnvironmentName
 , environmentvariables.[name] As EnvironmentVariableName
 , environmentvariables.[type] As EnvironmentVariableType
 , environmentvariables.[base_data_type] As [BaseDataType]
 , environmentvariables.sensitive As Sensitive
 , Cast(environmentvariables.value As sql_variant) As EnvironmentVariableValue
 , environmentvariables.sensitive_value As EnvironmentVariableSensitiveValue
 , environmentvariables.[description] As EnvironmentVariableDescription
 , catparams.referenced_variable_name As ReferencedVariableName
 , Case When ((environmentreferences.environment_name Is Not NULL)
               And (environments.environment_id Is NULL)) 
        Then 1
   Else 0
   End As BrokenReference
From SSISDB.[catalog].environment_references environmentreferences
Join SSISDB.[catalog].projects projects
    On projects.project_id = environmentreferences.project_id
    And projects.object_version_lsn = (Select Max(projectsmax.object_version_lsn)
                                       From SSISDB.[catalog].projects projectsmax
                                       Where projectsmax.project_id = projects.project_id)
Join SSISDB.[catalog].packages packages
  On packages.project_id = projects.project_id
Join SSISDB.[catalog].folders projectfolders
  On projectfolders.folder_id = projects.folder_id
Left Join SSISDB.[catalog].folders environmentfolders
  On environmentfolders.folder_id = (Select envfolders.folder_id
                                     From SSISDB.[catalog].folders envfolders
							         Where envfolders.[name] = Coalesce(environmentreferences.environment_folder_name, projectfolders.[name]))
Left Join SSISDB.[catalog].environments environments
  On environments.folder_id = environmentfolders.folder_id
 And environments.[name] = environmentreferences.environment_name
Left Join SSISDB.internal.environment_variables environmentvariables 
  On environmentvariables.environment_id = environments.environment_id 
Left Join SSISDB.[catalog].environment_variables catenvironmentvariables 
  On catenvironmentvariables.environment_id = environmentvariables.environment_id 
Left Join SSISDB.[catalog].object_parameters catparams
  On catparams.project_id = projects.project_id
  And catparams.object_type = 30 -- packages
  And ((catparams.[object_name] = packages.[name])
       And
	   (catparams.project_id = packages.project_id))
Where ((environmentreferences.environment_name Is Not NULL)
       And 
	   (environments.environment_id Is NULL))
  And catparams.referenced_variable_name Is Not NULL 
)
Order By EnvironmentFolderTrueName, EnvironmentName, EnvironmentVariableName
end try
begin catch
 Select distinct  -- 0. Environment Variables in non-broken references
   folders.folder_id As EnvironmentFolderId
 , environmentvariables.environment_id As EnvironmentId
 , environmentvariables.variable_id As EnvironmentVariableId
 , Case When environments.folder_id = (Select f.folder_id 
                                       From SSISDB.[catalog].folders f 
                                       Where f.[name] = folders.[name]) 
        Then folders.[name] 
        Else (Select f1.[name]
              From SSISDB.[catalog].folders f1 
              Where f1.folder_id = environments.folder_id) 
   End As EnvironmentFolderTrueName
 , folders.[name] As EnvironmentFolderName
 , environments.[name] As EnvironmentName
 , environmentvariables.[name] As EnvironmentVariableName
 , environmentvariables.[type] As EnvironmentVariableType
 , NULL As [BaseDataType]
 , environmentvariables.sensitive As Sensitive
 , Cast(environmentvariables.value As sql_variant) As EnvironmentVariableValue
 , NULL As EnvironmentVariableSensitiveValue
 , environmentvariables.[description] As EnvironmentVariableDescription
 , NULL As ReferencedVariableName
 , 0 As BrokenReference
From SSISDB.[catalog].folders folders 
Join SSISDB.[catalog].environments environments 
  On environments.folder_id = folders.folder_id 
Join SSISDB.[catalog].environment_variables environmentvariables 
  On environmentvariables.environment_id = environments.environment_id 

Union

(Select distinct -- 1(a). Environment Variables in broken project references
   environmentfolders.folder_id As EnvironmentFolderId
 , (Select Coalesce(e1.environment_id, 0)
 From SSISDB.[catalog].environments e1
 Where e1.[name] = environmentreferences.environment_name
   And e1.folder_id = (Select f1.folder_id
                       From SSISDB.[catalog].folders f1
   Where f1.[name] = environmentreferences.environment_folder_name)) As EnvironmentId
 , environmentvariables.variable_id As EnvironmentVariableId
 , Coalesce(environmentreferences.environment_folder_name, projectfolders.[name]) As EnvironmentFolderTrueName 
 , Coalesce(environmentreferences.environment_folder_name, projectfolders.[name]) As EnvironmentFolderName
 , environmentreferences.environment_name As EnvironmentName
 , environmentvariables.[name] As EnvironmentVariableName
 , environmentvariables.[type] As EnvironmentVariableType
 , NULL As [BaseDataType]
 , environmentvariables.sensitive As Sensitive
 , Cast(environmentvariables.value As sql_variant) As EnvironmentVariableValue
 , NULL As EnvironmentVariableSensitiveValue
 , environmentvariables.[description] As EnvironmentVariableDescription
 , catparams.referenced_variable_name As ReferencedVariableName
 , Case When ((environmentreferences.environment_name Is Not NULL)
               And (environments.environment_id Is NULL)) 
        Then 1
   Else 0
   End As BrokenReference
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
Left Join SSISDB.[catalog].environment_variables environmentvariables 
  On environmentvariables.environment_id = environments.environment_id 
Left Join SSISDB.[catalog].object_parameters catparams
  On catparams.project_id = projects.project_id
  And catparams.object_type = 20 -- projects
  And ((catparams.[object_name] = projects.[name])
       And
   (catparams.project_id = projects.project_id))
Where ((environmentreferences.environment_name Is Not NULL)
       And 
   (environments.environment_id Is NULL))
  And catparams.referenced_variable_name Is Not NULL 

Union

Select distinct -- 1(b). Environment Variables in broken package references
   environmentfolders.folder_id As EnvironmentFolderId
 , (Select Coalesce(e1.environment_id, 0)
 From SSISDB.[catalog].environments e1
 Where e1.[name] = environmentreferences.environment_name
   And e1.folder_id = (Select f1.folder_id
                       From SSISDB.[catalog].folders f1
   Where f1.[name] = environmentreferences.environment_folder_name)) As EnvironmentId
 , environmentvariables.variable_id As EnvironmentVariableId
 , Coalesce(environmentreferences.environment_folder_name, projectfolders.[name]) As EnvironmentFolderTrueName 
 , Coalesce(environmentreferences.environment_folder_name, projectfolders.[name]) As EnvironmentFolderName
 , environmentreferences.environment_name As EnvironmentName
 , environmentvariables.[name] As EnvironmentVariableName
 , environmentvariables.[type] As EnvironmentVariableType
 , NULL As [BaseDataType]
 , environmentvariables.sensitive As Sensitive
 , Cast(environmentvariables.value As sql_variant) As EnvironmentVariableValue
 , NULL As EnvironmentVariableSensitiveValue
 , environmentvariables.[description] As EnvironmentVariableDescription
 , catparams.referenced_variable_name As ReferencedVariableName
 , Case When ((environmentreferences.environment_name Is Not NULL)
               And (environments.environment_id Is NULL)) 
        Then 1
   Else 0
   End As BrokenReference
From SSISDB.[catalog].environment_references environmentreferences
Join SSISDB.[catalog].projects projects
    On projects.project_id = environmentreferences.project_id
    And projects.object_version_lsn = (Select Max(projectsmax.object_version_lsn)
                                       From SSISDB.[catalog].projects projectsmax
                                       Where projectsmax.project_id = projects.project_id)
Join SSISDB.[catalog].packages packages
  On packages.project_id = projects.project_id
Join SSISDB.[catalog].folders projectfolders
  On projectfolders.folder_id = projects.folder_id
Left Join SSISDB.[catalog].folders environmentfolders
  On environmentfolders.folder_id = (Select envfolders.folder_id
                                     From SSISDB.[catalog].folders envfolders
         Where envfolders.[name] = Coalesce(environmentreferences.environment_folder_name, projectfolders.[name]))
Left Join SSISDB.[catalog].environments environments
  On environments.folder_id = environmentfolders.folder_id
 And environments.[name] = environmentreferences.environment_name
Left Join SSISDB.[catalog].environment_variables environmentvariables 
  On environmentvariables.environment_id = environments.environment_id 
Left Join SSISDB.[catalog].object_parameters catparams
  On catparams.project_id = projects.project_id
  And catparams.object_type = 30 -- packages
  And ((catparams.[object_name] = packages.[name])
       And
   (catparams.project_id = packages.project_id))
Where ((environmentreferences.environment_name Is Not NULL)
       And 
   (environments.environment_id Is NULL))
  And catparams.referenced_variable_name Is Not NULL 
)
Order By EnvironmentFolderTrueName, EnvironmentName, EnvironmentVariableName
end catch
".Replace("\t", ""), connection);
				// CommandTimeout is in seconds. Large catalogs make the union with its correlated
				// subqueries slow, so the shared class timeout is used rather than the default.
				rm.CommandTimeout = DEFAULT_TIMEOUT;

				// The caller may pass the connection either open or closed. Opening an already
				// open connection would throw, so it is opened only when needed.
				if (connection.State != ConnectionState.Open)
				{
					connection.Open();
				}

				// Rows arrive sorted by true folder name, then environment name, then variable
				// name, so EnvironmentVariables keeps that order.
				var reader = rm.ExecuteReader();

				while (reader.Read())
				{
					// A NULL id becomes -1. Broken rows often have a NULL folder id, and an
					// unmatched folder means the row is dropped further down.
					var environmentFolderId = reader["EnvironmentFolderId"] == DBNull.Value ? -1 : Convert.ToInt64(reader["EnvironmentFolderId"]);
					// For broken rows, EnvironmentId comes from a subquery that looks up the
					// environment by the reference's folder and environment names. When it finds
					// no row the value is NULL, and here it becomes -1.
					var environmentId = reader["EnvironmentId"] == DBNull.Value ? -1 : Convert.ToInt64(reader["EnvironmentId"]);
					// Broken rows always have a NULL variable id, because the variable join runs
					// against an environment id that the WHERE clause requires to be NULL. So the
					// id is -1 for them.
					var environmentVariableId = reader["EnvironmentVariableId"] == DBNull.Value ? -1 : Convert.ToInt64(reader["EnvironmentVariableId"]);
					// Calling ToString on DBNull gives an empty string, so NULL text columns
					// become "" rather than null. This column is the CASE result: the folder's own
					// name, or the name of the folder that actually owns the environment.
					var environmentFolderName = reader["EnvironmentFolderTrueName"].ToString();
					// This is the name from the joined folder row, kept next to the resolved name
					// above. It is read but not passed to the constructor.
					var environmentFolderOriginalName = reader["EnvironmentFolderName"].ToString();
					var environmentName = reader["EnvironmentName"].ToString();
					var environmentVariableName = reader["EnvironmentVariableName"].ToString();
					var environmentVariableType = reader["EnvironmentVariableType"].ToString();
					// In the CATCH branch of the query this column is NULL, so it becomes an empty
					// string.
					var environmentVariableBaseDataType = reader["BaseDataType"].ToString();
					// A NULL sensitive flag, as on broken rows, is treated as false. Otherwise the
					// bit value is converted.
					var environmentVariableSensitive = Convert.ToBoolean(reader["Sensitive"] == DBNull.Value ? false : reader["Sensitive"]);
					// The value is kept as the raw object from the reader. On broken rows this is
					// DBNull.Value, not null.
					var environmentVariableValue = reader["EnvironmentVariableValue"];
					// Every variable is built with a null sensitive value.
					var environmentVariableSensitiveValue = (object)null;
					var environmentVariableDescription = reader["EnvironmentVariableDescription"].ToString();
					// BrokenReference is the literal 0 or 1 from the query. Convert.ToBoolean
					// turns 1 into true.
					var environmentVariableBrokenReference = Convert.ToBoolean(reader["BrokenReference"]);
					// Only broken rows carry a referenced variable name. For branch 0 it is NULL,
					// so the value here is "".
					var environmentVariableReferencedName = reader["ReferencedVariableName"].ToString();
					var environmentFolder = (CBFolder)null;

					// If Folders has not been loaded, environmentFolder stays null and no variable
					// is added for any row.
					if (Folders != null)
					{
						// The scan is linear for each row and takes the first folder with the
						// matching id. An id of -1 matches nothing, assuming no folder uses -1.
						foreach (var current in from x in Folders
								 where x.FolderId == environmentFolderId
								 select x)
						{
							// The where clause has already filtered on the same id, so this test
							// always passes for any element reached.
							if (current.FolderId == environmentFolderId)
							{
								environmentFolder = current;
								break;
							}
						}
					}

					// These three names stay empty for normal variables. They are only filled for
					// broken references, so the variable can report which reference could not be
					// resolved.
					var brokenProjectEnvironmentFolderName = string.Empty;
					var brokenProjectEnvironmentName = string.Empty;
					var brokenProjectEnvironmentVariable = string.Empty;

					// For a broken row the folder and environment names come from the reference
					// itself: its folder name, or the project's folder when none is given, plus
					// its environment name. The variable name is the parameter's referenced
					// variable name, because the environment has no variable row.
					if (environmentVariableBrokenReference)
					{
						brokenProjectEnvironmentFolderName = environmentFolderName;
						brokenProjectEnvironmentName = environmentName;
						brokenProjectEnvironmentVariable = environmentVariableReferencedName;
					}

					// The path is concatenated directly, so path is expected to end in a
					// backslash. For example, path "Cat\\", folder "Sales" and environment "Prod"
					// give "Cat\\Folders\\Sales\\Environments\\Prod\\".
					var environmentPath = $"{path}Folders\\{environmentFolderName}\\Environments\\{environmentName}\\";
					var environment = (CBEnvironment)null;

					// Broken rows leave environment null, because by definition no such
					// environment exists. For other rows the Environments list must already be
					// loaded, since a null list throws here.
					if (!environmentVariableBrokenReference)
					{
						// The scan is linear and takes the first environment with the row's id. If
						// none matches, the variable is created with a null environment.
						foreach (var env in Environments)
						{
							if (env.EnvironmentId == environmentId)
							{
								environment = env;
								break;
							}
						}
					}

					// A row is added only when its folder id matched a loaded folder. For example,
					// a broken reference that names a missing folder gets folder id -1 and is
					// silently skipped.
					if (environmentFolder != null)
					{
						// The variable receives the options, its folder and ids, its value, its
						// type data and its path. It also gets the logger and its file settings,
						// the owning environment (possibly null), the broken flag, this catalog,
						// and the three broken-reference names.
						var variable = new CBEnvironmentVariable(
							_opt,
							environmentFolder,
							environmentFolderId,
							environmentId,
							environmentVariableId,
							environmentVariableName,
							environmentVariableDescription,
							environmentVariableValue,
							environmentVariableSensitiveValue,
							environmentVariableSensitive,
							environmentVariableType,
							environmentVariableBaseDataType,
							0,
							environmentPath,
							Klog.LogFileFolder,
							Klog.LogFileName,
							klog,
							environment,
							environmentVariableBrokenReference,
							this,
							brokenProjectEnvironmentFolderName,
							brokenProjectEnvironmentName,
							brokenProjectEnvironmentVariable);

						// Only variables whose folder was resolved are added to the list.
						EnvironmentVariables.Add(variable);
					}
				}

				// The reader is closed after all rows are read, which frees the connection for the
				// next command. The connection itself stays open.
				reader.Close();
			}
			catch (Exception ex)
			{
				// These are shared class fields, not locals, so they keep the last logged error's
				// details after this method returns.
				method = "LoadEnvironmentVariables";
				sourceClass = "CBCatalog";
				// The message has the form "\nCBCatalog.LoadEnvironmentVariables.Error Message:
				// <text>\n". This same string is both logged and thrown.
				msg = $"\n{sourceClass}.{method}.Error Message: {ex.Message}\n";
				level = KLogMessage.LevelType.LOG_ERROR;
				eventtype = KLogMessage.EventType.CBEXCEPTION;
				// Logged at error level with the CBEXCEPTION event type and simple depth.
				klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.SIMPLE);
				// The log entry is written before rethrowing, so it is recorded even if the caller
				// catches the exception.
				klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
				// The new exception carries only the formatted message text. The original
				// exception's type, stack trace and inner details are not attached, so callers
				// cannot tell a SQL error apart from a conversion error by type.
				throw new Exception(msg);
			}
		}
	}
}
