using ALog;
using CatCompare;
using CatCompare.Options;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Security;
using System.Security.Permissions;

namespace CatalogBase
{
	// Each StrongNameIdentityPermission demand names one caller identity by public key, assembly
	// name and version. A caller whose signature, name or version differs from all four entries
	// fails the demand.
	[System.Security.Permissions.StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa", Name = "CatalogCompare", Version = "1.5.2.0")]
	[System.Security.Permissions.StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2", Name = "CatCompare", Version = "0.5.2.1")]
	[System.Security.Permissions.StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3", Name = "CatalogBrowser", Version = "0.5.1.0")]
	[System.Security.Permissions.StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda", Name = "CatBrowser", Version = "0.1.1.0")]
	[DefaultPropertyAttribute("Name")]
	public class CBEnvironmentVariable
	{
		// Every log entry this class writes passes this telemetry table identifier to the logger
		// along with the message.
		private const string TelemetryTable = "http://telemetry.example/tables/CatalogCompareTelemetry";

		private string _name;
		private string _querySafeName;
		private string _sqlParameterSafeName;
		private string _description;
		private Boolean _sensitive;
		private Object _value;
		private Object _parameterSafeValue;
		private string _dataType;
		private Boolean _isNumericDataType;
		private long _variableid;
		private string _path;
		private Object _tag;
		private Object _sensitiveValue;
		private CBEnvironment _cbenvironment;
		private CBComparison _cbcomparison;
		private CBObject _cbobject;
		private string _logFileFolder;
		private string _logFileName;
		private KLog klog;
		private KLogMessage klm;
		private string sourceClass;
		private string method;
		private string msg;
		private KLogMessage.EventType eventtype;
		private KLogMessage.LevelType level;
		private CBOptions _opt;

		/// <summary>
		/// the Catalog id of the folder
		/// </summary>
		public Int64 FolderId { get; set; }
		/// <summary>
		/// The catalog id of the environment object to which the environment variable belongs.
		/// </summary>
		/// <seealso cref="CBEnvironment.EnvironmentId"/>
		public Int64 EnvironmentId { get; set; }
		/// <summary>
		/// The catalog id of the current variable.
		/// </summary>
		/// <seealso cref="VariableId"/>
		public Int64 EnvironmentVariableId { get; set; }
		public string BaseDataType { get; set; }
		public string BrokenEnvironmentFolderName { get; set; }
		public string BrokenEnvironmentName { get; set; }
		public string BrokenEnvironmentVariableName { get; set; }
		public Boolean BrokenReference { get; set; }
		public Boolean ReferenceMapped { get; set; }
		/// <summary>
		/// the Folder object to which the environment variable belongs.
		/// </summary>
		/// <seealso cref="CBFolder"/>
		private CBFolder EnvironmentFolder { get; set; }
		public int ObjectType { get; set; }
		/// <summary>
		/// The CBEnvironmentVariable constructor
		/// </summary>
		/// <param name="opt">CBOptions</param>
		/// <param name="environmentVariableName">The new variable name</param>
		public CBEnvironmentVariable(CBOptions opt
										, KLog klog
										, string environmentVariableName)
		{
			//Set the options for the CatalogCompare configuration
			_opt = opt;

			//If we're using another log file, set it
			this.klog = klog;

			_name = environmentVariableName;
			// The query-safe and parameter-safe forms are derived from the name only at
			// construction. Assigning Name later does not refresh them.
			_querySafeName = CBUtil.returnQuerySafeName(environmentVariableName, "environment variable");
			_sqlParameterSafeName = CBUtil.returnSqlParameterSafeName(environmentVariableName, "environment variable");

			// This constructor creates no CBObject and leaves Environment null. ToString reads
			// Environment.Name, so it throws until Environment is set.
			_cbcomparison = new CBComparison();
		}

		/// <summary>
		/// The CBEnvironmentVariable constructor
		/// </summary>
		/// <param name="environmentFolder">The CBFolder object to which the variable belongs</param>
		/// <param name="environmentFolderId">The ssisdb catalog id of the folder to which the variable belongs</param>
		/// <param name="environmentId">The ssisdb catalog id of the environment to which the variable belongs</param>
		/// <param name="variableId">The ssisdb catalog id of the environment variable</param>
		/// <param name="environmentVariableName">The name of the new environment variable</param>
		/// <param name="environmentVariableDescription">The description of the new environment variable</param>
		/// <param name="environmentVariableValue">The environment variable value</param>
		/// <param name="sensitive">A bit indicating whether the environment variable is sensitive or not</param>
		/// <param name="type">The data type of the environment variable</param>
		/// <param name="baseDataType">The actual data type of the environment variable</param>
		/// <param name="objectType">The ssisdb catalog object type for the environment variable</param>
		/// <param name="environmentPath">The path of the new environment variable</param>
		/// <param name="environment">The CBEnvironment object to which the environment variable object belongs</param>
		public CBEnvironmentVariable(CBOptions opt
										, CBFolder environmentFolder
										, Int64 environmentFolderId
										, Int64 environmentId
										, Int64 variableId
										, string environmentVariableName
										, string environmentVariableDescription
										, Object environmentVariableValue
										, Object environmentVariableSensitiveValue
										, Boolean sensitive
										, string type
										, string baseDataType
										, int objectType
										, string environmentPath
										, string logFileFolder
										, string logFileName
										, KLog klog
										, CBEnvironment environment
										, Boolean brokenReference
										, CBCatalog catalog
										, string brokenEnvironmentFolderName = ""
										, string brokenEnvironmentName = ""
										, string brokenEnvironmentVariableName = "")
		{
			//Set the log information
			this._logFileFolder = logFileFolder;
			this._logFileName = logFileName;

			//Set the options for the CatalogCompare configuration
			_opt = opt;

			//If we're using another log file, set it
			if (this.klog == null)
			{
				this.klog = klog;
			}

			//Set the necessary log and telemetry values
			this.sourceClass = "CBEnvironmentVariable";
			this.method = "Constructor";
			this.msg = "Initializing CBEnvironmentVariable: " + environmentVariableName;

			this.eventtype = KLogMessage.EventType.Runtime;
			this.level = KLogMessage.LevelType.Info;

			// The message is only written at Normal depth or above. The klog field is used as set
			// just above.
			if (_opt.LogDepth >= CatCompare.Options.LogVerbosity.Normal)
			{
				this.klm = new KLogMessage(this.sourceClass, this.method, msg, this.level, this.eventtype);
				this.klog.writeOneLog(this.klm, TelemetryTable);
			}
			
			//Set the properties for the new environment variable
			this.EnvironmentFolder = environmentFolder;
			this.FolderId = environmentFolderId;
			this.EnvironmentId = environmentId;
			this.EnvironmentVariableId = variableId;
			// This constructor assigns through the public properties, while the third constructor
			// writes the backing fields directly. The stored values are the same either way.
			this.Name = environmentVariableName;
			this.QuerySafeName = CBUtil.returnQuerySafeName(environmentVariableName, "environment variable");
			this.ParameterSafeName = CBUtil.returnSqlParameterSafeName(environmentVariableName, "environment variable");
			this.Description = environmentVariableDescription;
			this.Value = environmentVariableValue;
			this.SensitiveValue = environmentVariableSensitiveValue;
			this.Sensitive = sensitive;
			this.DataType = type;
			this.BaseDataType = baseDataType;
			this.ObjectType = objectType;
			this.Environment = environment;
			// IsNumericDataType reads _dataType, so it must stay after DataType is assigned; moved
			// earlier, it would be derived from null.
			this.IsNumericDataType = CBUtil.returnIsNumeric(this._dataType);
			// After this constructor, VariableId and EnvironmentVariableId hold the same catalog
			// id.
			this.VariableId = variableId;
			this.BrokenReference = brokenReference;
			this.BrokenEnvironmentFolderName = brokenEnvironmentFolderName;
			this.BrokenEnvironmentName = brokenEnvironmentName;
			this.BrokenEnvironmentVariableName = brokenEnvironmentVariableName;
			// Path is the parent path, then the name, then a trailing backslash. For example,
			// "\C\F1\E1\" and "V1" give "\C\F1\E1\V1\".
			this._path = environmentPath + environmentVariableName + @"\";
			if (this.BrokenReference)
			{
				// For a broken reference the path is rebuilt from the broken variable name instead
				// of the given name.
				this._path = environmentPath + this.BrokenEnvironmentVariableName + @"\";

				if (this.EnvironmentFolder == null)
				{
					// The folder path is parsed from the path just rebuilt, so it follows the
					// broken variable's location.
					string s_path = CBUtil.parsePath(this.Path, "folder");
					this.EnvironmentFolder = new CBFolder(opt, this.BrokenEnvironmentFolderName, catalog, s_path, logFileFolder, logFileName, klog);
				}
				if (this.Environment == null)
				{
					this.Environment = new CBEnvironment(opt, this.klog, this.EnvironmentFolder, this.BrokenEnvironmentName, this.BrokenEnvironmentFolderName, environmentPath);
					this.Environment.Broken = this.BrokenReference;
					this.Environment.Folder = this.EnvironmentFolder;
				}
				
				// The list must exist before the Add below, which appends this instance to it.
				if (this.Environment.EnvironmentVariables == null)
				{
					this.Environment.EnvironmentVariables = new List<CatalogBase.CBEnvironmentVariable>();
				}
			}

            //Instantiate the new comparison and object properties
            this._cbcomparison = new CBComparison();
			// The CBObject is created from this instance after all properties, including Path,
			// have been assigned.
			this._cbobject = new CBObject(this);

			if (this.BrokenReference)
			{
				// Name is replaced by the broken name only after the path and the CBObject were
				// built.
				this.Name = this.BrokenEnvironmentVariableName;
				// Only a broken variable adds itself to its environment's list here. Otherwise
				// list membership is left to the caller.
				this.Environment.EnvironmentVariables.Add(this);
			}

			this.msg = "Initialized CBEnvironmentVariable: " + environmentVariableName;
			if (this._opt.LogDepth >= CatCompare.Options.LogVerbosity.Normal)
			{
				this.klm = new KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
				this.klog.writeOneLog(this.klm, TelemetryTable);
			}

		}

		/// <summary>
		/// The CBEnvironmentVariable constructor
		/// </summary>
		/// <param name="cbenvironment">The CBEnvironment object to which the variable belongs</param>
		/// <param name="name">The name of the environment variable.</param>
		/// <param name="value">The value of the environment variable.</param>
		/// <param name="sensitiveValue">The sensitive value of the environment variable.</param>
		/// <param name="sensitive">Whether the value was explicitly marked as sensitive or not</param>
		/// <param name="dataType">The data type of the environment variable</param>
		/// <param name="objectType">The ssisdb catalog object type for the environment variable</param>
		/// <param name="variableid">The ssisdb catalog id of the environment variable</param>
		/// <param name="path">The path to the environment variable</param>
		/// <param name="logFileFolder">The log file path</param>
		/// <param name="logFileName">The log file name</param>
		/// <param name="description">The description of the variable</param>
		/// <param name="klog">The log file to which messages should be saved</param>
		public CBEnvironmentVariable(CBOptions opt
										, CBEnvironment cbenvironment
										, String name
										, Object value
										, Object sensitiveValue
										, Boolean sensitive
										, String dataType
										, int objectType
										, Int64 variableid
										, string path
										, string logFileFolder
										, string logFileName
										, string description
										, KLog klog)
		{
			//Set the log information
			this._logFileFolder = logFileFolder;
			this._logFileName = logFileName;

			//Set the options for the CatalogCompare configuration
			_opt = opt;

			//If we're using another log file, set it
			if (this.klog == null)
			{
				this.klog = klog;
			}

			//Set the necessary log and telemetry values
			this.sourceClass = "CBEnvironmentVariable";
			this.method = "Constructor";
			this.msg = "Initializing CBEnvironmentVariable: " + name;

			this.eventtype = KLogMessage.EventType.Runtime;
			this.level = KLogMessage.LevelType.Info;

			if (_opt.LogDepth >= CatCompare.Options.LogVerbosity.Normal)
			{
				this.klm = new KLogMessage(this.sourceClass, this.method, msg, this.level, this.eventtype);
				this.klog.writeOneLog(this.klm, TelemetryTable);
			}

			//Set the properties for the new environment variable
			this._cbenvironment = cbenvironment;
			this._name = name;
			this._querySafeName = CBUtil.returnQuerySafeName(name, "environment variable");
			this._sqlParameterSafeName = CBUtil.returnSqlParameterSafeName(name, "environment variable");
			this._description = description;
			this._value = value;
			this._sensitiveValue = sensitiveValue;
			this._sensitive = sensitive;
			this._dataType = dataType;
			this.ObjectType = objectType;
			this._isNumericDataType = CBUtil.returnIsNumeric(this._dataType);
			this._variableid = variableid;
			// Same path rule as the other constructor: parent path + name + "\".
			string newpath = path + name + @"\";
			this._path = newpath;

			//Instantiate the new comparison and object properties
			this._cbcomparison = new CBComparison();
			this._cbobject = new CBObject(this);

			this.msg = "Initialized CBEnvironmentVariable: " + name;
			if (this._opt.LogDepth >= CatCompare.Options.LogVerbosity.Normal)
			{
				this.klm = new KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
				this.klog.writeOneLog(this.klm, TelemetryTable);
			}
		}

		/// <summary>
		/// Returns the two-part name of the environment variable. 
		/// </summary>
		public override string ToString()
		{
			// The two-part name looks like "[Env1].Var1". It requires Environment to be set.
			return "[" + this.Environment.Name + "]." + this.Name;
		}

		/// <summary>
		/// Gets or sets the environment variable name.
		/// </summary>
		public string Name
		{
			get
			{
				return this._name;
			}
			set
			{
				this._name = value;
			}
		}
		/// <summary>
		/// Returns the query safe environment variable name.
		/// </summary>
		public string QuerySafeName
		{
			get
			{
				return this._querySafeName;
			}
			set
			{
				this._querySafeName = value;
			}
		}
		/// <summary>
		/// Returns the parameter safe environment variable name.
		/// </summary>
		public string ParameterSafeName
		{
			get
			{
				return this._sqlParameterSafeName;
			}
			set
			{
				this._sqlParameterSafeName = value;
			}
		}
		/// <summary>
		/// Gets or sets the environment variable description.
		/// </summary>
		public string Description
		{
			get
			{
				return this._description;
			}
			set
			{
				this._description = value;
			}
		}
		/// <summary>
		/// Gets or sets the path of the environment variable
		/// </summary>
		public string Path
		{
			get
			{
				return this._path;
			}
			set
			{
				this._path = value;
			}
		}
		/// <summary>
		/// Gets or sets the environment catalog object to which the environment variable belongs.
		/// </summary>
		public CBEnvironment Environment
		{
			get
			{
				return this._cbenvironment;
			}
			set
			{
				this._cbenvironment = value;
			}
		}
		/// <summary>
		/// Gets or sets the environment variable value.
		/// </summary>
		public Object Value
		{
			get
			{
				return this._value;
			}
			set
			{
				this._value = value;
			}
		}
		/// <summary>
		/// Gets or sets the environment variable sensitive value.
		/// </summary>
		public Object SensitiveValue
		{
			get
			{
				return this._sensitiveValue;
			}
			set
			{
				this._sensitiveValue = value;
			}
		}
		/// <summary>
		/// Gets or sets the bit indicating whether the environment variable is sensitive or not.
		/// </summary>
		public Boolean Sensitive
		{
			get
			{
				return this._sensitive;
			}
			set
			{
				this._sensitive = value;
			}
		}
		/// <summary>
		/// Gets or sets the data type of the environment variable.
		/// </summary>
		public string DataType
		{
			get
			{
				return this._dataType;
			}
			set
			{
				this._dataType = value;
			}
		}
		/// <summary>
		/// Gets or sets the bit indicating whether the variable is a numeric type or not.
		/// </summary>
		public Boolean IsNumericDataType
		{
			get
			{

				return this._isNumericDataType;
			}
			set
			{
				this._isNumericDataType = value;
			}
		}
		/// <summary>
		/// Gets or sets the ssisdb catalog id of the environment variable.
		/// </summary>
		public Int64 VariableId
		{
			get
			{
				return this._variableid;
			}
			set
			{
				this._variableid = value;
			}
		}
		/// <summary>
		/// Gets or sets the System.Windows.Forms tag.
		/// </summary>
		public Object Tag
		{
			get
			{
				return this._tag;
			}
			set
			{
				this._tag = value;
			}
		}
		/// <summary>
		/// The comparison properties for the environment variable.
		/// </summary>
		public CBComparison Comparison
		{
			get
			{
				return this._cbcomparison;
			}
			set
			{
				this._cbcomparison = value;
			}
		}
		/// <summary>
		/// The CatalogBase object properties for the environment variable.
		/// </summary>
		public CBObject CatalogBaseObject
		{
			get
			{
				return this._cbobject;
			}
			set
			{
				this._cbobject = value;
			}
		}
		/// <summary>
		/// Returns an environment variable object
		/// </summary>
		/// <param name="path">The path of the variable to retrieve.</param>
		/// <param name="cbserver">The CBServer object from the Catalog we're interrogating.</param>
		public static CBEnvironmentVariable getEnvironmentVariable(string path, CBServer cbserver)
		{
			// Folder and environment paths are rebuilt with a trailing backslash to match the
			// stored Path format. If no folder or environment matches, Find returns null and the
			// next lookup throws. A missing variable alone makes this return null.
			string folderpath = CatalogBase.CBUtil.parsePath(path, "folder") + @"\";
			CBFolder f = cbserver.CBIS.Catalog.Folders.Find(delegate (CBFolder folder)
									{
										return folder.Path == folderpath;
									});

			string environmentpath = CatalogBase.CBUtil.parsePath(path, "environment") + @"\";

			CatalogBase.CBEnvironment evv = f.Environments.Find(delegate (CatalogBase.CBEnvironment Environment)
											{	
												return Environment.Path == environmentpath;
											});


			
			return evv.EnvironmentVariables.Find(delegate (CBEnvironmentVariable environmentVariable)
											{
												return environmentVariable.Path == path;
											});

		}
		/// <summary>
		/// Updates the value of the environment variable in the source database.
		/// </summary>
		/// <param name="connection">Contains the SqlConnection object to the SSISDB Catalog.</param>
		/// <param name="newValue">The new environment variable value.</param>
		/// <param name="description">The new environment variable description.</param>
		/// <param name="sensitive">Whether or not the environment variable is sensitive.</param>
		public Boolean UpdateEnvironmentVariableValue(SqlConnection connection
												, string newValue
												, string description
												, Boolean sensitive)
		{
			this.method = "UpdateEnvironmentVariableValue for " + this.Name;
			this.msg = "Starting";
			this.eventtype = KLogMessage.EventType.Update;
			this.level = KLogMessage.LevelType.Info;

			if (this._opt.LogDepth >= CatCompare.Options.LogVerbosity.Normal)
			{
				this.klm = new KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
				this.klog.writeOneLog(this.klm, TelemetryTable);
			}

			Boolean result = false;

			try
			{

				// The SQL type name is spliced into the batch, because a declared variable's type
				// cannot be passed as a parameter. Name, environment, folder, value and
				// description all go in as parameters.
				string sqlType = CBUtil.returnSQLDataType(this.DataType);
				// Sensitivity is inlined as the literal 1 or 0, the only two values this can
				// produce.
				string sensitiveVal = sensitive ? "1" : "0";
                // The value is passed as text and cast on the server to the variable's type. Text
                // that does not convert, such as "abc" for an int, fails the batch. The three
                // procedures run in order (value, protection, description) without a transaction.
                string updateEnvironmentVariableValueComm = $@"declare @value {sqlType};
set @value = cast(@valueParam as {sqlType});
declare @sensitive bit = {sensitiveVal};
declare @description nvarchar(4000) = @descriptionParam;
Exec SSISDB.[catalog].set_environment_variable_value
   @variable_name = @variableName
 , @environment_name = @environmentName
 , @folder_name = @folderName
 , @value = @value;
Exec SSISDB.[catalog].set_environment_variable_protection
  @folder_name = @folderName
 , @environment_name = @environmentName
 , @variable_name = @variableName
 , @sensitive = @sensitive;
Exec SSISDB.[catalog].set_environment_variable_property
   @folder_name = @folderName
 , @environment_name = @environmentName
 , @variable_name = @variableName
 , @property_name = N'DESCRIPTION'
 , @property_value = @description; ";


				SqlCommand comm = new SqlCommand();
				comm.Connection = connection;
				comm.CommandText = updateEnvironmentVariableValueComm;
				comm.Parameters.Add(new SqlParameter("@valueParam", SqlDbType.NVarChar)).Value = newValue;
				// The 4000 size matches the nvarchar(4000) declared for @description in the batch.
				comm.Parameters.Add(new SqlParameter("@descriptionParam", SqlDbType.NVarChar, 4000)).Value = description;
				comm.Parameters.Add(new SqlParameter("@variableName", SqlDbType.NVarChar)).Value = this.Name;
				comm.Parameters.Add(new SqlParameter("@environmentName", SqlDbType.NVarChar)).Value = this.Environment.Name;
				comm.Parameters.Add(new SqlParameter("@folderName", SqlDbType.NVarChar)).Value = this.Environment.Folder.Name;
				comm.CommandType = CommandType.Text;

				// Connections to Azure SQL Database get a 90-second timeout; other servers keep
				// the default.
				if (connection.ConnectionString.Contains("database.windows.net"))
				{
					comm.CommandTimeout = 90;
				}

				// The connection is opened only if needed and is left open afterwards; the caller
				// owns it.
				if (connection.State != ConnectionState.Open)
				{
					connection.Open();
				}

				comm.ExecuteNonQuery();

				//refresh the value, description and sensitive bit
				this.Value = newValue;
				this.Description = description;
				this.Sensitive = sensitive;
				
				result = true;
			}
			catch (Exception ex)
			{
				this.method = "UpdateEnvironmentVariableValue for " + this.Name;
				this.msg = "Error Message: " + ex.Message;
				this.eventtype = KLogMessage.EventType.Update;
				this.level = KLogMessage.LevelType.Error;
				this.klm = new KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
				this.klog.writeOneLog(this.klm, TelemetryTable);
			}

			this.method = "UpdateEnvironmentVariableValue for " + this.Name;
			this.msg = "Completed.";
			this.eventtype = KLogMessage.EventType.Update;
			this.level = KLogMessage.LevelType.Info;
			if (this._opt.LogDepth >= CatCompare.Options.LogVerbosity.Normal)
			{
				this.klm = new KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
				this.klog.writeOneLog(this.klm, TelemetryTable);
			}

			return result;
		}
		/// <summary>
		/// Removes all references from the source folder.
		/// </summary>
		public Boolean deleteEnvironmentVariableReferenceMapping(SqlConnection connection, CBEnvironmentVariable environmentVariable)
		{
			// The log text and the query both use the passed variable's environment, not this
			// instance's.
			this.method = "deleteEnvironmentVariableReferenceMapping for environment variable " + environmentVariable.Name;
			this.msg = "Starting";
			this.level = KLogMessage.LevelType.Info;
			this.eventtype = KLogMessage.EventType.Update;

			if (this._opt.LogDepth >= CatCompare.Options.LogVerbosity.Construct)
			{
				this.klm = new KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
				this.klog.writeOneLog(this.klm, TelemetryTable);
			}

			Boolean result = false;

			try
			{
				if (connection.State != ConnectionState.Open)
				{
					connection.Open();
				}

				// Affects every parameter mapped to the passed variable through any reference to its
				// environment, across all projects. Type 'R' references
				// resolve to the project's own folder; others use the stored environment folder
				// name. The environment names are spliced into literals from the QuerySafeName
				// forms; the variable's name is a parameter. A reference is deleted only when its
				// project maps no other variable. Clearing the mappings and deleting the
				// references happen in one transaction.
				string fieldsComm = string.Format(@"declare @EnvironmentFolderName nvarchar(128) = N'{0}'
declare @EnvironmentName nvarchar(128) = N'{1}'

declare @tblEnv table (ParameterID bigint
                     , FolderName nvarchar(128)
                     , ProjectName nvarchar(128)
                     , PackageName nvarchar(260)
								 , ParameterScope varchar(20)
								 , ObjectName nvarchar(128)
								 , ParameterName nvarchar(128)
								 , EnvironmentVariableName nvarchar(128)
								 , project_id bigint
								 , object_type smallint)

Insert Into @tblEnv
Select 
   op.parameter_id
 , cf.[name] As FolderName
 , cp.[name] As ProjectName
 , cpk.[name] As PackageName
 , Case When (op.object_type = 20)
        Then 'project'
   Else 'package'
   End As ParameterScope
 , op.[object_name] As ObjectName
 , op.parameter_name As ParameterName
 , op.referenced_variable_name As ReferencedVariableName
 , op.project_id
 , op.object_type
From SSISDB.[catalog].object_parameters op
Join SSISDB.[catalog].projects cp
  On cp.project_id = op.project_id
Join SSISDB.[catalog].folders cf
  On cf.folder_id = cp.folder_id
Left Join SSISDB.[catalog].packages cpk
  On cpk.project_id = cp.project_id
 And cpk.[name] = op.[object_name]
Where op.referenced_variable_name Is Not NULL

declare @tblPar table (ReferenceID bigint
                     , ParameterID bigint
								 , ParameterScope varchar(20)
								 , EnvironmentFolderName nvarchar(128)
								 , EnvironmentName nvarchar(128)
								 , EnvironmentVariableName nvarchar(128)
								 , ObjectFolderName nvarchar(128)
								 , ObjectProjectName nvarchar(128)
								 , ObjectPackageName nvarchar(260)
								 , ObjectParameterName nvarchar(128))

Insert Into @tblPar
Select cer.reference_id
     , te.ParameterID
     , te.ParameterScope as ParameterScope 
     , Case When (reference_type = 'R')
            Then te.FolderName
	   Else cer.environment_folder_name 
	   End As EnvironmentFolderName
	 , cer.environment_name As EnvironmentName
	 , te.EnvironmentVariableName As EnvironmentVariableName
	 , te.FolderName As ObjectFolderName
	 , te.ProjectName As ObjectProjectName
	 , te.PackageName As ObjectPackageName
	 , te.ParameterName As ObjectParameterName
From SSISDB.[catalog].environment_references cer
Join @tblEnv te
  On te.project_id = cer.project_id
Where ((Case When (reference_type = 'R')
             Then te.FolderName
	    Else cer.environment_folder_name 
	    End) = @EnvironmentFolderName)
  And cer.environment_name = @EnvironmentName
  And te.EnvironmentVariableName = @EnvironmentVariableName
begin tran

Update op
Set op.referenced_variable_name = NULL
  , op.value_set = 0
  , op.value_type = 'V'
From SSISDB.[catalog].object_parameters op
Join @tblPar tp
  On tp.ParameterID = op.parameter_id

Delete cer
From SSISDB.[catalog].environment_references cer
Join @tblPar tp
  On tp.ReferenceID = cer.reference_id
Where Not Exists (Select 1 From @tblEnv te2
                  Where te2.project_id = cer.project_id
                    And te2.EnvironmentVariableName <> @EnvironmentVariableName)

commit 
", environmentVariable.Environment.EnvironmentFolderTrueQuerySafeName, environmentVariable.Environment.QuerySafeName);

				// Tabs are stripped from the batch text before it is sent, which leaves the SQL
				// meaning unchanged.
				fieldsComm = fieldsComm.Replace("\t", "");

				SqlCommand comm = new SqlCommand();
				comm.Connection = connection;
				comm.CommandText = fieldsComm;
				comm.Parameters.AddWithValue("@EnvironmentVariableName", environmentVariable.Name);

				if (connection.ConnectionString.Contains("database.windows.net"))
				{
					comm.CommandTimeout = 90;
				}

				comm.ExecuteNonQuery();

				result = true;
			}
			catch (Exception ex)
			{
				this.method = "deleteEnvironmentVariableReferenceMapping for environment " + this.Name;
				this.msg = "Error Message: " + ex.Message;
				this.level = KLogMessage.LevelType.Error;
				this.eventtype = KLogMessage.EventType.Update;
				this.klm = new KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
				this.klog.writeOneLog(this.klm, TelemetryTable);
				// Errors are rethrown after logging, so this method never returns false; callers
				// must handle the exception.
				throw;
			}

			// The closing log entry uses this instance's name, while the opening entry used the
			// passed variable's name.
			this.method = "deleteEnvironmentVariableReferenceMapping for environment " + this.Name;
			this.msg = "Completed.";
			this.level = KLogMessage.LevelType.Info;
			this.eventtype = KLogMessage.EventType.Update;
			if (this._opt.LogDepth >= CatCompare.Options.LogVerbosity.Construct)
			{
				this.klm = new KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
				this.klog.writeOneLog(this.klm, TelemetryTable);
			}

			return result;
		}
	}
}
