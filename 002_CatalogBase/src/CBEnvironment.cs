/*
 * Represents one environment in an SSISDB catalog folder and lets callers load it, script it,
 * deploy it, list the projects that reference it and delete it. Its constructors fill it from
 * different sources: one takes just a folder and names, a fast-load one takes column values
 * already read by the caller, and a catalog one queries SSISDB for the environment's variables and
 * decrypts any sensitive values. generateScript turns the loaded state into one T-SQL batch that
 * recreates the folder, the environment and each variable, and deployEnvironment runs that batch
 * on a target connection. Every method logs through a shared KLog by first overwriting the
 * instance fields sourceClass, method, msg, level, eventtype and klm, and the options' LogDepth
 * decides whether a message is written.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;
using System.Data;
using ALog;
using Microsoft.Data.SqlClient;
using System.Security.Permissions;
using System.Linq;
using System.Text;

namespace CatalogBase
{

    // Four code-access demands, each naming one strong-name identity by name, version and public
    // key. The key blobs are kept exactly as given and are not meant to be edited by hand.
    [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db" +
                                                                              "4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21fea" +
                                                                              "f464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9c" +
                                                                              "d1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c50" +
                                                                              "3def2eceea9d611ace85a2936fc947b0aa", Name = "CatalogCompare", Version = "1.5.2.0")]
    [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cff" +
                                                                              "dae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3" +
                                                                              "ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631" +
                                                                              "c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c3809858" +
                                                                              "6a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2", Name = "CatCompare", Version = "0.5.2.1")]
    
    [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d" +
                                                                              "1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8" +
                                                                              "988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c3040" +
                                                                              "8a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288" +
                                                                              "c88aad522c441b5288b842cecb356a92252c3", Name = "CatalogBrowser", Version = "0.5.1.0")]
    
    [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010093" +
                                                                              "78fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f" +
                                                                              "4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c" +
                                                                              "9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5" +
                                                                              "fc261876726ccf23af445dec3fba53aed767fda", Name = "CatBrowser", Version = "0.1.1.0")]

    [DefaultProperty("Name")]
    public class CBEnvironment
    {
        //Private members
        private string _name;
        // Set by each constructor from the environment name through CBUtil.returnQuerySafeName.
        // generateScript puts it into the generated T-SQL literals and file names in place of the
        // raw name.
        private string _querySafeName;
        // Used in the generated script's file name. The fast-load and catalog constructors fill it
        // with CBUtil.returnFileSafeName, and the folder-and-name constructor fills it with
        // CBUtil.returnSqlParameterSafeName.
        private string _fileSafeName;
        private List<CBEnvironmentVariable> _cbenvironmentvariables;
        private CBFolder _cbfolder;
        // In the fast-load and catalog constructors this is the environments path plus the name
        // plus a trailing backslash, for example "X\Envs\" and "Prod" give "X\Envs\Prod\".
        // getEnvironment compares against this exact form.
        private string _path;
        private string _environmentFolderTrueName;
        private CBScript _cbscript;
        private CBComparison _cbcomparison;
        private CBObject _cbobject;
        // Built as folder name, a slash, then environment name, for example "Sales/Prod". It is
        // not set by the folder-and-name constructor.
        private string _catalogPath;
        // Kept only so that each child property and variable object can be handed the same log
        // folder and file name.
        private string _logFileFolder;
        private string _logFileName;

        //KLog
        KLog klog;
        // The logging fields are shared by every method of the instance. Each method reassigns the
        // fields it needs before building klm, so a message can carry values left over from an
        // earlier call, such as sourceClass after an error handler has changed it.
        KLogMessage klm;
        string sourceClass;
        string method;
        string msg;
        KLogMessage.EventType eventtype;
        KLogMessage.LevelType level;

        //Options
        private CBOptions _opt;

        //PUBLIC PROPERTIES
        public Int64 FolderId { get; set; }
        // Set only by the fast-load constructor and otherwise left at zero.
        // addEnvironmentProperties stores it as the "Environment ID" property.
        public Int64 EnvironmentId { get; set; }
        public string FolderName { get; set; }
        public string CreatedBySid { get; set; }
        public string CreatedByName { get; set; }
        public string CreatedTime { get; set; }
        public string Description { get; set; }
        public System.Drawing.Font BaseFont { get; set; }
        // When true, the fast-load constructor skips loading properties, and generateScript emits
        // no body, so the script is empty.
        public Boolean Broken { get; set; }
        // Filled only by addEnvironmentProperties, which runs in the fast-load constructor for
        // environments that are not broken. In every other case it stays null.
        public List<CBEnvironmentProperty> EnvironmentProperties { get; set; }
        // Both counts are supplied by the fast-load caller and are not recomputed from the
        // variables list.
        public int EnvironmentVariablesCount { get; set; }
        public int EnvironmentReferencesCount { get; set; }
        // The folder's true name, a slash, then the environment name, for example "Finance/Prod".
        public string DisplayName { get; set; }
        // The folder true name after it has passed through CBUtil.returnQuerySafeName with the
        // "folder" kind.
        public string EnvironmentFolderTrueQuerySafeName { get; set; }

        //Constructors
        internal CBEnvironment()
        {

        }

        /// <summary>
        /// Constructor to load environments from Fastload SQL
        /// </summary>
        internal CBEnvironment(CBOptions opt, ALog.KLog klog, CBFolder environmentFolder, string environmentName, string environmentFolderTrueName, string environmentsPath)
        {
            _opt = opt;
            this.klog = klog;
            this.Folder = environmentFolder;
            // environmentFolder must be non-null, because FolderId and FolderName are read from it
            // at once and a null throws a NullReferenceException.
            this.FolderId = this.Folder.FolderId;
            this.Name = environmentName;
            this.FolderName = this.Folder.Name;
            _querySafeName = CBUtil.returnQuerySafeName(environmentName, "environment");
            // Unlike the other constructors, this one derives the file-safe name with
            // returnSqlParameterSafeName.
            _fileSafeName = CBUtil.returnSqlParameterSafeName(environmentName, "environment");
            this.EnvironmentFolderTrueName = environmentFolderTrueName;
            this.EnvironmentFolderTrueQuerySafeName = CBUtil.returnQuerySafeName(
                environmentFolderTrueName, "folder");
            // Here the path is stored exactly as passed. No environment name and no trailing
            // backslash are added, so getEnvironment's path match only finds this object if the
            // caller passed the full environment path.
            this._path = environmentsPath;
            // With true name "Sales" and name "Prod", DisplayName becomes "Sales/Prod".
            if (this.EnvironmentFolderTrueName + "/" + this.Name != "[].[]")
                this.DisplayName = this.EnvironmentFolderTrueName + "/" + this.Name;
            else
                this.DisplayName = "";
            // This constructor creates no CBObject and loads no variables or properties.
            // CatalogBaseObject, EnvironmentVariables and EnvironmentProperties stay null, and
            // generateScript would script no variable steps.
            this._cbcomparison = new CBComparison();
        }

        /// <summary>
        /// Constructor for FastLoad
        /// </summary>
        internal CBEnvironment(CBOptions opt, Int64 folderId, Int64 environmentId, string environmentName, string folderName, string environmentFolderTrueName,
            string environmentDescription, string createdBySid, string createdByName, string createdTime, string environmentsPath, int environmentVariablesCount,
            int environmentReferencesCount, SqlConnection connection, string logFileFolder, string logFileName, KLog klog, CBFolder folder, CBCatalog catalog,
            Boolean brokenReference)
        {

            //Name properties
            this.FolderId = folderId;
            this.EnvironmentId = environmentId;
            this.Name = environmentName;
            this.FolderName = folderName;
            this.EnvironmentFolderTrueName = environmentFolderTrueName;
            this.EnvironmentFolderTrueQuerySafeName = CBUtil.returnQuerySafeName(environmentFolderTrueName, "folder");
            this.Description = environmentDescription;
            this.CreatedBySid = createdBySid;
            this.CreatedByName = createdByName;
            this.CreatedTime = createdTime;
            this.Folder = folder; //Passed from CBIS during load for performance
            // Broken is assigned before the branch below, which chooses between rebuilding a
            // missing folder and loading properties.
            this.Broken = brokenReference;

            this._logFileFolder = logFileFolder;
            this._logFileName = logFileName;
            this._opt = opt;

            this.klog = klog;
            sourceClass = "CBEnvironment";
            method = "Constructor (FastLoad)";
            msg = "Initializing CBEnvironment: " + environmentName;
            eventtype = KLogMessage.EventType.Compare;
            level = KLogMessage.LevelType.Info;
            // Both the start and end messages are written only when LogDepth is at least Minimal.
            if (_opt.LogDepth >= KLog.LogDepthType.Minimal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                                                KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            this._name = environmentName;
            this._querySafeName = CBUtil.returnQuerySafeName(environmentName, "environment");
            this._fileSafeName = CBUtil.returnFileSafeName(environmentName, "environment");
            this._environmentFolderTrueName = environmentFolderTrueName;
            this.Description = environmentDescription;
            // CatalogPath uses the true folder name, for example "Sales" and "Prod" give
            // "Sales/Prod".
            this._catalogPath = environmentFolderTrueName + "/" + this.Name;
            // The stored path gains the name and a trailing backslash, for example "X\Envs\" plus
            // "Prod" gives "X\Envs\Prod\". addEnvironmentProperties appends its subfolders to this
            // value.
            this._path = environmentsPath + environmentName + "\\";
            this.EnvironmentVariablesCount = environmentVariablesCount;
            this.EnvironmentReferencesCount = environmentReferencesCount;
            if (this.EnvironmentFolderTrueName + "/" + this.Name != "[].[]")
                this.DisplayName = this.EnvironmentFolderTrueName + "/" + this.Name;
            else
                this.DisplayName = "";
            // A broken environment gets no properties. If no folder was passed in, a CBFolder is
            // built from the parsed path instead, so that later code reading Folder does not meet
            // a null.
            if (this.Broken)
            {
                if (this.Folder == null)
                {
                    // CBUtil.parsePath with the "folder" kind extracts the folder part of this
                    // environment's path.
                    string path = CBUtil.parsePath(this.Path, "folder");
                    // A folder name of "." is replaced by the last backslash-separated segment of
                    // the parsed path. For example, a parsed path ending "\Sales" gives "Sales",
                    // and a path with no backslash is used whole because LastIndexOf returns -1.
                    if (this.FolderName == ".")
                        this.FolderName = path.Substring(path.LastIndexOf(@"\") + 1);
                    this.Folder = new CBFolder(opt, this.FolderName, catalog, path, logFileFolder, logFileName, klog);
                }
            }
            else
            {
                //Add environment properties & environment variables
                addEnvironmentProperties(this._path);
            }

            this._cbcomparison = new CBComparison();
            // The CBObject is created last, so it receives an environment whose names, paths and
            // properties are already filled.
            this._cbobject = new CBObject(this);
            msg = "Initialized CBEnvironment: " + environmentName;
            if (_opt.LogDepth >= KLog.LogDepthType.Minimal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                                            KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Constructor to load environments from catalog database
        /// </summary>
        internal CBEnvironment(CBOptions opt, CBFolder cbfolder, string name, string environmentFolderTrueName,
            string environmentDescription, string path, SqlConnection connection,
            string logFileFolder, string logFileName, KLog klog)
        {
            _logFileFolder = logFileFolder;
            _logFileName = logFileName;
            _opt = opt;

            this.klog = klog;
            sourceClass = "CBEnvironment";
            method = "Constructor";
            msg = "Initializing CBEnvironment: " + name;
            eventtype = KLogMessage.EventType.Compare;
            level = KLogMessage.LevelType.Info;
            if (_opt.LogDepth >= KLog.LogDepthType.Minimal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                    KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            // The folder is stored before anything else reads Folder. The CatalogPath line below
            // goes through the Folder property and would throw if this assignment moved after it.
            this._cbfolder = cbfolder;
            this._name = name;
            this._querySafeName = CBUtil.returnQuerySafeName(name, "environment");
            this._fileSafeName = CBUtil.returnFileSafeName(name, "environment");
            this._environmentFolderTrueName = environmentFolderTrueName;
            this.EnvironmentFolderTrueQuerySafeName = CBUtil.returnQuerySafeName(environmentFolderTrueName, "folder");
            this.Description = environmentDescription;

            if (this.EnvironmentFolderTrueName + "/" + this.Name != "[].[]")
                this.DisplayName = this.EnvironmentFolderTrueName + "/" + this.Name;
            else
                this.DisplayName = "";

            //Source For Comparison
            this._catalogPath = this.Folder.Name + "/" + this.Name;

            //Folder Path
            string myEnvironmentPath = path + name + "\\";
            // The same path is stored and passed to addEnvironmentVariables, so each variable is
            // given this environment's folder path.
            this._path = myEnvironmentPath;
            this._cbcomparison = new CBComparison();
            // The CBObject is built before the variables are loaded, so it sees an environment
            // whose EnvironmentVariables list is still null at that moment.
            this._cbobject = new CBObject(this);

            //Find Local SQL Server Name
            string instanceName = cbfolder.Catalog.IS.Server.Name;
            string catalogName = cbfolder.Catalog.Name;
            string folderName = cbfolder.Name;

            // Opens the connection if it is closed and replaces EnvironmentVariables with the rows
            // read from SSISDB. Any failure there propagates out of the constructor.
            this.addEnvironmentVariables(instanceName, catalogName, folderName, name, connection, myEnvironmentPath);

            msg = "Initialized CBEnvironment: " + name;
            if (_opt.LogDepth >= KLog.LogDepthType.Minimal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                        KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        // The object therefore shows as its bare name wherever it is converted to a string.
        public override string ToString()
        {
            return this.Name;
        }

        //PROPERTIES
        public string Name
        {
            get
            {
                return _name;
            }

            set
            {
                _name = value;
            }
        }

        public string QuerySafeName
        {
            get
            {
                return _querySafeName;
            }

            set
            {
                _querySafeName = value;
            }
        }
        public string FileSafeName
        {
            get
            {
                return _fileSafeName;
            }

            set
            {
                _fileSafeName = value;
            }
        }

        // Carries the trailing backslash added by the fast-load and catalog constructors.
        // getEnvironment compares paths with plain string equality.
        public string Path
        {
            get
            {
                return _path;
            }

            set
            {
                _path = value;
            }
        }

        public string EnvironmentFolderTrueName
        {
            get
            {
                return _environmentFolderTrueName;
            }

            set
            {
                _environmentFolderTrueName = value;
            }
        }

        public CBFolder Folder
        {
            get
            {
                return _cbfolder;
            }

            set
            {
                _cbfolder = value;
            }
        }

        // Stays null until addEnvironmentVariables runs or a caller assigns a list. generateScript
        // checks for null before iterating.
        public List<CBEnvironmentVariable> EnvironmentVariables
        {
            get
            {
                return _cbenvironmentvariables;
            }

            set
            {
                _cbenvironmentvariables = value;
            }
        }

        // Replaced by every call to generateScript. deployEnvironment reads Script.Script right
        // after regenerating it.
        public CBScript Script
        {
            get
            {
                return _cbscript;
            }

            set
            {
                _cbscript = value;
            }
        }

        public CBComparison Comparison
        {
            get
            {
                return _cbcomparison;
            }

            set
            {
                _cbcomparison = value;
            }
        }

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

        // Not used for lookups in this class. It is only stored for callers.
        public string CatalogPath
        {
            get
            {
                return _catalogPath;
            }

            set
            {
                _catalogPath = value;
            }
        }

        //CUSTOM METHODS

        /// <summary>
        /// Add environment properties: ID, Description, etc.
        /// </summary>
        private void addEnvironmentProperties(string mypath)
        {
            // Builds five child properties in a fixed order: Environment ID, Description, Created
            // By, Created Time and Environment Variables Count. Each one gets its own subfolder
            // under "Environment Properties\", so with mypath "X\Prod\" the ID property lives at
            // "X\Prod\Environment Properties\Environment ID\". mypath must end with a backslash
            // for these paths to join correctly.
            method = "addEnvironmentProperties for " + this.Name;
            msg = "Starting";
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Compare;
            if (_opt.LogDepth >= KLog.LogDepthType.Normal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                    KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            //*********************** PER PROPERTY START ***********************
            try
            {
                // A fresh list replaces any earlier one, so calling this again does not duplicate
                // entries.
                this.EnvironmentProperties = new List<CBEnvironmentProperty>();

                string myEnvironmentPropertiesPath = mypath + @"Environment Properties\";
                //ID
                string myEnvironmentIDPath = myEnvironmentPropertiesPath + @"Environment ID\";
                // EnvironmentId is turned into text, so an environment whose id was never set
                // reports "0".
                CBEnvironmentProperty id = new CBEnvironmentProperty(this._opt, this, "Environment ID", (this.EnvironmentId).ToString(),
                    myEnvironmentIDPath, this._logFileFolder, this._logFileName, klog);
                this.EnvironmentProperties.Add(id);

                //Description
                string myEnvironmentDescriptionPath = myEnvironmentPropertiesPath + @"Description\";
                CBEnvironmentProperty desc = new CBEnvironmentProperty(this._opt, this, "Description", this.Description,
                    myEnvironmentDescriptionPath, this._logFileFolder, this._logFileName, klog);
                this.EnvironmentProperties.Add(desc);

                //Created By
                string myEnvironmentCreatedByPath = myEnvironmentPropertiesPath + @"CreatedBy\";
                CBEnvironmentProperty createdby = new CBEnvironmentProperty(this._opt, this, "Created By", this.CreatedByName,
                    myEnvironmentCreatedByPath, this._logFileFolder, this._logFileName, klog);
                this.EnvironmentProperties.Add(createdby);

                //Created Time
                string myEnvironmentCreatedTimePath = myEnvironmentPropertiesPath + @"CreatedTime\";
                CBEnvironmentProperty createdtime = new CBEnvironmentProperty(this._opt, this, "Created Time", this.CreatedTime,
                    myEnvironmentCreatedTimePath, this._logFileFolder, this._logFileName, klog);
                this.EnvironmentProperties.Add(createdtime);

                //Environment Variables Count
                string myEnvironmentVariablesCountPath = myEnvironmentPropertiesPath + @"Environment Variables Count\";
                // The count comes from the value supplied to the constructor, not from the length
                // of EnvironmentVariables.
                CBEnvironmentProperty envvarscount = new CBEnvironmentProperty(this._opt, this, "Environment Variables Count",
                    this.EnvironmentVariablesCount.ToString(),
                    myEnvironmentVariablesCountPath, this._logFileFolder, this._logFileName, klog);
                this.EnvironmentProperties.Add(envvarscount);
            }
            catch (Exception e)
            {
                // The error is logged at Error level whatever LogDepth is set to. The bare throw
                // then rethrows the original exception with its stack intact.
                method = "addProjectProperties for " + this.Name;
                msg = "Error Message: " + e.Message;
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Compare;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                    KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw;
            }
            // Reached only on success, so EnvironmentProperties is non-null here and its Count is
            // five.
            msg = "Completed. Added " + this.EnvironmentProperties.Count.ToString() + " environment properties";
            method = "addEnvironmentProperties for " + this.Name;
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Compare;
            if (_opt.LogDepth >= KLog.LogDepthType.Normal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                    KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Add Environment Variables for folder.
        /// </summary>
        private void addEnvironmentVariables(string instanceName, string catalogName, string folderName, string environmentName,
            SqlConnection connection, string path)
        {
            // Reads every variable of this environment in one query, ordered by name. For each
            // sensitive row it issues a second query that decrypts the value, and it keeps the
            // first variable seen for each name.
            method = "addEnvironmentVariables";
            msg = "Starting";
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Compare;
            if (_opt.LogDepth >= KLog.LogDepthType.Normal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                    KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            try
            {
                string querySafeFolderName = CBUtil.returnQuerySafeName(folderName, "folder");
                // The query joins catalog folders, catalog environments and the internal
                // environment_variables table. Value is cast to sql_variant so that values of any
                // type come back through one column, and sensitive values come back separately.
                string sqlString =
                @"Select
                envvars.variable_id As VariableId,
                envvars.environment_id As EnvironmentId,
                envvars.name As Name,
                envvars.[type] As [Type],
                envvars.sensitive As Sensitive,
                Cast(envvars.value As sql_variant) As Value,
                envvars.sensitive_value As SensitiveValue,
                envvars.[description] As [Description]
                From SSISDB.[catalog].folders folders
                Join SSISDB.[catalog].environments envs
                  On envs.folder_id = folders.folder_id
                Join SSISDB.internal.environment_variables envvars
                  On envvars.environment_id = envs.environment_id
                Where envs.name = @environmentName
                  And folders.name = @folderName
                Order By envvars.name
                Option (FAST 100)";
                SqlCommand cmd = new SqlCommand(sqlString, connection);
                // The environment name parameter is taken from this.Name, not from the
                // environmentName argument, and the folder comes from the folderName argument.
                cmd.Parameters.Add(new SqlParameter("@environmentName", System.Data.SqlDbType.NVarChar)).Value = this.Name;
                cmd.Parameters.Add(new SqlParameter("@folderName", System.Data.SqlDbType.NVarChar)).Value = folderName;

                // The connection is opened only if it is not already open, and this method never
                // closes it.
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                SqlDataReader reader;
                // While this reader is still open, returnSensitiveValue runs another command on
                // the same connection. SqlClient allows that only when the connection has multiple
                // active result sets enabled; otherwise it throws an InvalidOperationException on
                // the first sensitive variable.
                reader = cmd.ExecuteReader();

                // The list is reset before reading, so an environment with no variables ends with
                // an empty list rather than null.
                this._cbenvironmentvariables = new List<CBEnvironmentVariable>();
                while (reader.Read())
                {
                    string myName = reader["Name"].ToString();
                    string myDescription = reader["Description"].ToString();
                    // Kept as a raw object, so a null value arrives as DBNull.Value and not as
                    // null.
                    object myValue = reader["Value"];
                    object mySensitiveValue = null;
                    // Convert.ToInt64 and Convert.ToBoolean throw on DBNull, so a row with a null
                    // id or a null sensitive flag aborts the whole load.
                    Int64 myVariableId = Convert.ToInt64(reader["VariableId"]);
                    Boolean mySensitive = Convert.ToBoolean(reader["Sensitive"]);
                    string myDataType = reader["Type"].ToString();
                    // The decrypted value is fetched only for sensitive rows. For the others
                    // mySensitiveValue stays null.
                    if (mySensitive)
                    {
                        mySensitiveValue = this.returnSensitiveValue(myName, connection);
                    }
                    Boolean entryAlreadyExists = false;
                    CBEnvironmentVariable envvar = new CBEnvironmentVariable(this._opt, this, myName,
                        myValue, mySensitiveValue, mySensitive, myDataType, 0, myVariableId,
                        path,
                        this._logFileFolder, this._logFileName, myDescription, klog);
                    // Linear scan by exact, case-sensitive Name. A later row with the same name is
                    // dropped and the first one wins; because rows are sorted by name, duplicates
                    // arrive next to each other.
                    foreach (CBEnvironmentVariable ctemp in _cbenvironmentvariables)
                    {
                        if (ctemp.Name == myName)
                        {
                            entryAlreadyExists = true;
                            break;
                        }
                    }
                    if (!entryAlreadyExists)
                    {
                        this._cbenvironmentvariables.Add(envvar);
                    };
                }
                // Reached only when every row has been read without error.
                reader.Close();
            }
            catch (Exception e)
            {
                method = "addEnvironmentVariables";
                msg = "Error Message: " + e.Message;
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Compare;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                    KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw;
            }
            msg = "Completed. Added " + this._cbenvironmentvariables.Count.ToString() + " environment variables";
            method = "addEnvironmentVariables";
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Compare;
            if (_opt.LogDepth >= KLog.LogDepthType.Normal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                    KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        ///  Return the sensitive value of an environment variable.
        /// </summary>
        private object returnSensitiveValue(string environmentVariableName, SqlConnection connection)
        {
            // Returns the decrypted value of one sensitive variable of this environment, or null
            // if no matching sensitive row exists. Folder must be non-null, because its Name is
            // used both in the log text and as a query parameter.
            method = "returnSensitiveValue [Environment Variable]";
            msg = "Starting for " + this.Folder.Name + "." + this.Name + "." + environmentVariableName;
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Compare;
            if (_opt.LogDepth >= KLog.LogDepthType.Normal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                    KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            string querySafePEVName = CBUtil.returnQuerySafeName(environmentVariableName, "environment variable");

            object cbsensitive = null;
            try
            {
                // The batch switches to SSISDB and checks that an encryption algorithm is set,
                // raising error 27156 if not. It finds the environment id by folder and
                // environment name, raising error 27182 if none is found. Inside a transaction it
                // opens the environment's symmetric key by its certificate, selects the decrypted
                // value converted by the variable's type, closes the key if it is still open, and
                // commits. For environment id 42 the key is MS_Enckey_Env_42 and the certificate
                // MS_Cert_Env_42.
                SqlCommand cmd = new SqlCommand(
                                                "Use SSISDB\n" +
                                                "declare @environment_variable_name nvarchar(128) = @environment_variable_name_param\n" +
                                                "declare @environment_name nvarchar(128) = @environment_name_param\n" +
                                                "declare @environment_folder_name nvarchar(128) = @environment_folder_name_param\n" +
                                                "declare @environment_id bigint\n" +
                                                "declare @result bit\n" +
                                                "declare @sqlString nvarchar(1024)\n" +
                                                "declare @encryption_algorithm nvarchar(255)\n" +
                                                "declare @env_key_name internal.adt_name\n" +
                                                "declare @env_certIficate_name internal.adt_name\n" +
                                                "Set @encryption_algorithm = (Select SSISDB.internal.get_encryption_algorithm())\n" +
                                                "If (@encryption_algorithm Is NULL)\n" +
                                                "begin\n" +
                                                "    RaisError(27156, 16, 1, 'ENCRYPTION_ALGORITHM') With NoWait\n" +
                                                "end\n" +
                                                "Select @environment_id = e.environment_id\n" +
                                                "From SSISDB.internal.folders f\n" +
                                                "Join SSISDB.internal.environments e\n" +
                                                "  On f.folder_id = e.folder_id\n" +
                                                "Where e.environment_name = @environment_name\n" +
                                                "  And f.[name] = @environment_folder_name\n" +
                                                "If (@environment_id Is Null)\n" +
                                                " begin\n" +
                                                "  RaisError(27182 , 16 , 1, @environment_name) With NoWait\n" +
                                                " end\n" +
                                                "begin tran\n" +
                                                "Set @env_key_name = 'MS_Enckey_Env_' + Convert(varchar, @environment_id)\n" +
                                                "Set @env_certificate_name = 'MS_Cert_Env_' + Convert(varchar, @environment_id)\n" +
                                                "Set @sqlString = 'OPEN SYMMETRIC KEY ' + @env_key_name\n" +
                                                "               + ' DECRYPTION BY CERTIFICATE ' + @env_certificate_name\n" +
                                                "Exec sp_executesql @sqlString\n" +
                                                "Select SSISDB.internal.get_value_by_data_type(DecryptByKey(ev.sensitive_value), ev.[type]) As sensitive_value\n" +
                                                "From SSISDB.internal.environment_variables ev\n" +
                                                "Join SSISDB.[catalog].environments e\n" +
                                                "  On e.environment_id = ev.environment_id\n" +
                                                "Join SSISDB.[catalog].folders f\n" +
                                                "  On f.folder_id = e.folder_id\n" +
                                                "Where f.[name] = @environment_folder_name\n" +
                                                "  And e.[name] = @environment_name\n" +
                                                "  And ev.[name] = @environment_variable_name\n" +
                                                "  And ev.sensitive = 1\n" +
                                                "If (@env_key_name <> '')\n" +
                                                " begin\n" +
                                                "  Set @sqlString = 'IF EXISTS (SELECT key_name FROM sys.openkeys WHERE key_name = ''' + @env_key_name +''') '\n" +
                                                "                 + 'CLOSE SYMMETRIC KEY '+ @env_key_name\n" +
                                                "  Exec sp_executesql @sqlString\n" +
                                                " end\n" +
                                                "commit ", connection);
                // The three names are passed as parameters and copied into local T-SQL variables
                // at the top of the batch. No name is concatenated into the SQL text.
                cmd.Parameters.Add(new SqlParameter("@environment_variable_name_param", System.Data.SqlDbType.NVarChar)).Value = environmentVariableName;
                cmd.Parameters.Add(new SqlParameter("@environment_name_param", System.Data.SqlDbType.NVarChar)).Value = this.Name;
                cmd.Parameters.Add(new SqlParameter("@environment_folder_name_param", System.Data.SqlDbType.NVarChar)).Value = this.Folder.Name;
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                SqlDataReader reader;
                reader = cmd.ExecuteReader();
                // If the query returns several rows, the last value read wins. If it returns none,
                // the result stays null.
                while (reader.Read())
                {
                    cbsensitive = reader["sensitive_value"];
                }
                reader.Close();
            }
            catch (Exception e)
            {
                // The original exception is replaced by a plain Exception whose message is
                // "CBReference.", the method name, and the original message. The sourceClass field
                // keeps the value "CBReference" for any later logging on this instance.
                method = "returnSensitiveValue [Environment Variable]";
                sourceClass = "CBReference";
                msg = string.Format("{0}.{1}\nError Message: {2}", sourceClass, method, e.Message);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Compare;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                    KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            msg = "Completed for " + this.Folder.Name + "." + this.Name + "." + environmentVariableName;
            method = "returnSensitiveValue [Environment Variable]";
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Compare;
            if (_opt.LogDepth >= KLog.LogDepthType.Normal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                    KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            return cbsensitive;
        }

        //Scripts Methods
        public string generateScript(string folderPath, Boolean deploy, CBFolder targetFolder = null)
        {
            // Scripts the parent folder first, then builds this environment's batch: a comment
            // block of variable declarations, a header, steps that create the folder if missing
            // and drop and recreate the environment, and then drop, create and set-value steps for
            // each variable. The result goes into Script.Script and is also returned. When deploy
            // is false, the folder script is written out through CBUtil.writeScript.
            method = "generateScript [CBEnvironment] for environment " + this.Name;
            msg = "Starting";
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Deploy;
            if (_opt.LogDepth >= KLog.LogDepthType.Minimal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                        KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            string returnValue = string.Empty;
            try
            {
                // The folder's generateScript must run first, because CBUtil.writeScript below
                // reads the folder's Script, which that call produces.
                string environmentScript = this.Folder.generateScript(folderPath);
                if (!deploy)
                {
                    CBUtil.writeScript(this.Folder.Script);
                }
                this._cbscript = new CBScript();
                StringBuilder sb = new StringBuilder();
                // Folder, its Catalog, its IS and its Server must all be set. This method reads
                // names from each of them.
                string databaseName = this.Folder.Catalog.Name;
                string instanceName = this.Folder.Catalog.IS.Server.Name;
                string instanceQuerySafeName = this.Folder.Catalog.IS.Server.QuerySafeName;
                string instanceFileSafeName = this.Folder.Catalog.IS.Server.FileSafeName;

                // A null folderPath becomes "_", the same value deployEnvironment passes in.
                if (folderPath == null)
                {
                    folderPath = "_";
                }
                // Single quotes are doubled so the path can sit inside a T-SQL string literal. For
                // example, O'Brien becomes O''Brien.
                string folderPathEscaped = folderPath.Replace("'", "''");
                string targetEnvironmentFilePath = string.Empty;
                string targetEnvironmentFilePathInQuery = string.Empty;

                // A backslash is inserted only if folderPath lacks one. With folderPath "C:\out",
                // server "SRV", catalog "SSISDB", folder "Sales" and environment "Prod", and
                // assuming the safe names equal the raw ones, the file is
                // "C:\out\4_SRV_SSISDB_Sales_Prod.environment.sql".
                if (!folderPath.EndsWith(@"\")) //path for the deployment script - can be nothing if switch isn't set
                {
                    targetEnvironmentFilePath = folderPath + @"\4_" + instanceFileSafeName + "_" + databaseName + "_" +
                            this.Folder.FileSafeName + "_" + this.FileSafeName + ".environment.sql";
                    targetEnvironmentFilePathInQuery = folderPathEscaped + @"\4_" + instanceQuerySafeName + "_" + databaseName + "_" + this.Folder.QuerySafeName + "_" + this.QuerySafeName + ".environment.sql";
                }
                else
                {
                    targetEnvironmentFilePath = folderPath + "4_" + instanceFileSafeName + "_" + databaseName + "_" +
                        this.Folder.FileSafeName + "_" + this.FileSafeName + ".environment.sql";
                    targetEnvironmentFilePathInQuery = folderPathEscaped + "4_" + instanceQuerySafeName + "_" + databaseName + "_" + this.Folder.QuerySafeName + "_" + this.QuerySafeName + ".environment.sql";
                }

                // A null description becomes an empty string. Otherwise the value from
                // CBUtil.returnQuerySafeValue is used in both headers and in the
                // create_environment call.
                string finalDescription = this.Description == null ? string.Empty : CBUtil.returnQuerySafeValue(this.Description, "environment");
                string listValuesGenerateScript = @"
Generated From Catalog Instance: {0}
Catalog Name: {1}
Folder Name: {2}
Environment Name: {3}
Environment Description: {4}";
                // Two headers with the same layout: the source one uses raw names, and the deploy
                // one uses query-safe names in the places where text ends up inside SQL.
                string sourceHeaderGenerateScript = string.Format(listValuesGenerateScript, this.Folder.Catalog.IS.Server.Name, this.Folder.Catalog.Name, this.Folder.Name, this.Name, finalDescription);
                string deployHeaderGenerateScript = string.Format(listValuesGenerateScript, instanceQuerySafeName, this.Folder.Catalog.Name, this.Folder.QuerySafeName, this.QuerySafeName, finalDescription);

                // The source header's text, built from the target file path, also becomes the
                // script's ScriptId.
                string createScriptHeader = CBUtil.returnCreateScriptHeader(targetEnvironmentFilePath, sourceHeaderGenerateScript, "");
                string createScriptHeaderDeploy = CBUtil.returnCreateScriptHeader(targetEnvironmentFilePathInQuery, deployHeaderGenerateScript, "");

                string uselessString = string.Empty;
                // For example "SSISDB\Sales\Prod", which is stored as the script object's Path.
                string sourceItemFolderPath = databaseName + @"\" + this.Folder.Name + @"\" + this.Name;
                string sourceItemFolderPathQuerySafe = databaseName + @"\" + this.Folder.QuerySafeName + @"\" + this.QuerySafeName;
                
                //Set properties for script object
                this._cbscript.FilePath = targetEnvironmentFilePath;
                this._cbscript.Parent = this.Folder;
                this._cbscript.HeaderList = sourceHeaderGenerateScript;
                this._cbscript.ParentTypeName = "folder";
                this._cbscript.TypeName = "environment";
                this._cbscript.ParentPath = folderPath;
                this._cbscript.Path = sourceItemFolderPath;
                this._cbscript.ScriptId = createScriptHeader;
                this._cbscript.FileNameExtension = "sql";
                this._cbscript.FileNameSubExtension = "environment";
                this._cbscript.FileNamePrefix = "0";
                this._cbscript.FileNameShortSubExtension = "env";
                string fileNameExtensionForward = "." + this._cbscript.FileNameSubExtension +
                    "." + this._cbscript.FileNameExtension;
                string fileNameExtensionBack = "." + this._cbscript.FileNameShortSubExtension +
                    "." + this._cbscript.FileNameExtension;
                // This counter numbers the variables. It must run from 0 in both loops below, so
                // that the nth declaration and the nth create step name the same variable.
                int intCounter = 0;
                
                if (this != null)
                {
                    method = "generateScript [CBEnvironment] for environment " + this.Name;
                    msg = "Starting";
                    level = KLogMessage.LevelType.Info;
                    eventtype = KLogMessage.EventType.Deploy;
                    if (_opt.LogDepth >= KLog.LogDepthType.Minimal)
                    {
                        klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                                KLogMessage.LogDepth.NoValues);
                        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                    }
                    try
                    {
                        // The format string uses only {0}, so only createScriptHeader appears
                        // between the comment markers.
                        string scriptHeader = @"/*
{0}
*/
";
                        scriptHeader = string.Format(scriptHeader, createScriptHeader, createScriptHeaderDeploy);

                        this._cbscript.ScriptHeader = scriptHeader;

                        // In this template {0} is the deploy header, {1} the query-safe folder
                        // name, {3} the query-safe environment name and {5} the description. The
                        // folder is created only if missing, but an existing environment is always
                        // dropped before it is created, so running the script replaces all its
                        // variables.
                        uselessString = @"
print '{0}'
print ''
print '------------------------------------------------------------'
print 'Deployed to Instance: ' + @@servername
print 'Deploy Date: ' + Convert(varchar,GetDate(), 101) + ' ' + Convert(varchar,GetDate(), 108)
print 'Deployed By: ' + original_login()
print '------------------------------------------------------------'
print ''
declare @EnvErrMsg varchar(100) 
declare @folder_id bigint

-- Test for the existence of / create Folder: {1} 
print 'Check for Folder: {1} ' 
If Not Exists(Select name 
              From SSISDB.[catalog].folders
              Where name = N'{1}') 
 begin 
  print ' - Creating {1} folder'  
  Exec SSISDB.[catalog].create_folder 
    @folder_name = N'{1}' 
  , @folder_id = @folder_id OUTPUT 
  print ' - {1} folder created' 
 end 
Else 
 begin 
  print ' - {1} folder exists.' 
 end 
print '' 

 -- Test for the existence of Environment: {4}/{2}
print 'Check for Environment: {1}/{3}'
If Exists(Select * 
          From SSISDB.[catalog].environments e 
          Join SSISDB.[catalog].folders f 
            On f.folder_id = e.folder_id 
          Where e.name = N'{3}'
            And f.name = N'{1}')
 begin
  print ' - Dropping Environment {1}/{3}'
  Exec SSISDB.[catalog].delete_environment 
      @folder_name = N'{1}'
    , @environment_name = N'{3}'
  print ' - Environment {1}/{3} dropped'
 end
print ''
print ' - Creating Environment {1}/{3}'
Exec SSISDB.[catalog].create_environment 
    @environment_name = N'{3}'
  , @environment_description=N'{5}'
  , @folder_name = N'{1}'
print ' - Environment {1}/{3} created'
print ''
";
                        // The arguments fill slots {0} to {5} in order. {2} and {4} carry the raw
                        // environment and folder names and appear only in a T-SQL comment line.
                        uselessString = string.Format(uselessString, createScriptHeaderDeploy, this.Folder.QuerySafeName, this.Name, this.QuerySafeName,
                            this.Folder.Name, finalDescription);

                        string setEnvironmentVariableValue = string.Empty;
                        //Write other properties
                        if (!this.Broken)
                        {
                            string EnvironmentVariables =
                                 " -- " + this.Name + " ENVIRONMENT VARIABLE VALUES --";
                            string EnvironmentVariablesQuerySafe =
                                " -- " + this.QuerySafeName + " ENVIRONMENT VARIABLE VALUES --";
                            // A null list skips the declarations, but the header and environment
                            // steps are still appended below.
                            if (this.EnvironmentVariables != null)
                            {

                                // Sorted by Name so that the order matches the second loop
                                // exactly. That order, together with the counter, is how each
                                // create step finds its value variable.
                                foreach (CBEnvironmentVariable environmentVariable in this.EnvironmentVariables.OrderBy(e => e.Name))
                                {
                                    string dts = environmentVariable.DataType.ToString();
                                    string sourceItemPath =
                                        this.Folder.Name + @"\" + this.Name + @"\" + environmentVariable.Name;
                                    string sourceItemQuerySafePath =
                                        this.Folder.QuerySafeName + @"\" + this.QuerySafeName + @"\" + environmentVariable.QuerySafeName;
                                    EnvironmentVariables = EnvironmentVariables +
                                        "\r\n\r\n" +
                                        "-- Environment Variable " + sourceItemPath;
                                    // When deploy is true the third argument is always false,
                                    // whatever UseSSMSTemplates is set to. When deploy is false
                                    // the option decides.
                                    if (!deploy)
                                    {
                                        EnvironmentVariables = EnvironmentVariables +
                                        CBUtil.returnCBTypedDeclaration(environmentVariable, intCounter.ToString(), this._opt.UseSSMSTemplates);
                                        EnvironmentVariablesQuerySafe = EnvironmentVariablesQuerySafe +
                                        CBUtil.returnCBTypedDeclaration(environmentVariable, intCounter.ToString(),this._opt.UseSSMSTemplates);
                                    }
                                    else
                                    {
                                        EnvironmentVariables = EnvironmentVariables +
                                        CBUtil.returnCBTypedDeclaration(environmentVariable, intCounter.ToString(), false);
                                        EnvironmentVariablesQuerySafe = EnvironmentVariablesQuerySafe +
                                        CBUtil.returnCBTypedDeclaration(environmentVariable, intCounter.ToString(), false);
                                    }
                                    // After this loop, intCounter equals the number of variables.
                                    intCounter++;
                                }
                            }
                            // Layout: the declarations block, a dashed separator, the commented
                            // header, then the folder and environment steps. Each variable's steps
                            // are appended after this.
                            string sourceTargetScript = string.Format(@"{0}

 ---------------------------------

{1}

{2}", EnvironmentVariables, scriptHeader, uselessString);
                            sb.Append(sourceTargetScript);
                            // The counter is reset so that the second loop numbers its variables
                            // 0, 1, 2 and so on, the same as the declarations.
                            intCounter = 0;
                            if (this.EnvironmentVariables != null)
                            {
                                foreach (CBEnvironmentVariable environmentVariable in this.EnvironmentVariables.OrderBy(e => e.Name))
                                {
                                    string sourceItemPath =
                                        this.Folder.Name + @"\" + this.Name + @"\" + environmentVariable.Name;
                                    string sourceItemQuerySafePath =
                                        this.Folder.QuerySafeName + @"\" + this.QuerySafeName + @"\" + environmentVariable.QuerySafeName;
                                    // The description passes through CBUtil.returnQuerySafeName
                                    // with the "environment variable" kind before it is placed
                                    // inside N'' literals.
                                    string scriptDescription =
                                        CBUtil.returnQuerySafeName(environmentVariable.Description, "environment variable");

                                    // The flag becomes the literal 1 or 0 for the @sensitive
                                    // argument of create_environment_variable.
                                    if (environmentVariable.Sensitive)
                                    {
                                        setEnvironmentVariableValue = "1";
                                    }
                                    else
                                    {
                                        setEnvironmentVariableValue = "0";
                                    }

                                    // For each variable: drop it if it exists under this
                                    // environment and folder, create it with @value taken from a
                                    // declared variable named by {6}_{7}, then set the same value
                                    // again with set_environment_variable_value.
                                    string environmentScriptTemp = @"

-- Environment Variable {0}
print 'Environment Variable {1}'
If Exists(Select * 
          From SSISDB.[catalog].environment_variables ev 
	       Join SSISDB.[catalog].environments e 
			On e.environment_id = ev.environment_id 
		   Join SSISDB.[catalog].folders f 
			On f.folder_id = e.folder_id 
		   Where e.name = N'{2}' 
			And ev.name = N'{3}' 
			And f.name = N'{4}') 
 begin
  print ' - Dropping Environment Variable {1}'
  Exec SSISDB.[catalog].delete_environment_variable 
    @variable_name=N'{3}' 
  , @environment_name=N'{2}' 
  , @folder_name=N'{4}' 
  print ' - Environment Variable {1} dropped'
 end
print ' - Creating Environment Variable {1}'
Exec SSISDB.[catalog].create_environment_variable 
      @variable_name = N'{3}'
    , @sensitive = {5}
    , @environment_name = N'{2}'
    , @folder_name = N'{4}'
    , @value = @{6}_{7}
    , @data_type = N'{8}'
    , @description = N'{9}'

print ' - Environment Variable {1} created'

-- Set Environment Variable {0}
print ' - Set Environment Variable {1} value'
Exec SSISDB.[catalog].set_environment_variable_value 
      @variable_name = N'{3}' 
    , @environment_name = N'{2}' 
    , @folder_name = N'{4}' 
    , @value = @{6}_{7}
print ' - Environment Variable {1} value set'
print ''";
                                    // The value variable name is ParameterSafeName, an underscore
                                    // and the counter. For example, a variable whose
                                    // ParameterSafeName is RetryCount, in third place, gives
                                    // @RetryCount_2.
                                    environmentScriptTemp = string.Format(environmentScriptTemp,
                                            sourceItemPath,
                                            sourceItemQuerySafePath,
                                            this.QuerySafeName,
                                            environmentVariable.QuerySafeName,
                                            this.Folder.QuerySafeName,
                                            setEnvironmentVariableValue,
                                            environmentVariable.ParameterSafeName,
                                            intCounter.ToString(),
                                            environmentVariable.DataType,
                                            scriptDescription);
                                    sb.Append(environmentScriptTemp);
                                    intCounter++;
                                }
                            }
                        }

                        method = "generateScript [CBEnvironment] for environment " + this.Name;
                        msg = "Completed [scriptHeader]";
                        level = KLogMessage.LevelType.Info;
                        eventtype = KLogMessage.EventType.Deploy;
                        if (_opt.LogDepth >= KLog.LogDepthType.Minimal)
                        {
                            klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                                    KLogMessage.LogDepth.NoValues);
                            klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                        }
                    }
                    catch (Exception e)
                    {
                        method = "generateScript [CBEnvironment] for environment " + this.Name;
                        sourceClass = "CBReference";
                        msg = string.Format("{0}.{1}\nError Message: {2}", sourceClass, method, e.Message);
                        level = KLogMessage.LevelType.Error;
                        eventtype = KLogMessage.EventType.Compare;
                        klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                            KLogMessage.LogDepth.NoValues);
                        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                        throw new Exception(msg);
                    }
                }

                // Every tab character is removed from the whole script, including any tabs inside
                // names, descriptions or declared values.
                returnValue = sb.ToString();
                returnValue = returnValue.Replace("\t", "");
                // Script.Script and FolderPath are set only when the whole build succeeds.
                this._cbscript.Script = returnValue;
                this._cbscript.FolderPath = folderPath;
            }
            catch (Exception e)
            {
                // An error raised in the inner block is logged and rethrown there, then logged and
                // wrapped again here. The final message therefore carries the "CBReference."
                // prefix twice, and the original exception type is not kept.
                method = "generateScript [CBEnvironment] for environment " + this.Name;
                sourceClass = "CBReference";
                msg = string.Format("{0}.{1}\nError Message: {2}", sourceClass, method, e.Message);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Compare;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                    KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            method = "generateScript [CBEnvironment] for environment " + this.Name;
            msg = "Completed";
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Deploy;
            if (_opt.LogDepth >= KLog.LogDepthType.Minimal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                        KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // Tabs were already removed above, so this second Replace changes nothing.
            return returnValue.Replace("\t", ""); ;
        }

        // Finds an environment by a full path. The folder is matched on Path equal to the parsed
        // folder path plus a backslash, then the environment on Path equal to the parsed
        // environment path plus a backslash. It returns null when the folder has no environment
        // list or no environment matches.
        public static CBEnvironment getEnvironment(string path, CBServer cbserver)
        {
            CBEnvironment myEnvironment = null;
            try
            {
                // If no folder matches, Find returns null and the next access throws. The catch
                // below turns that into an Exception whose message names the path.
                string folderpath = CBUtil.parsePath(path, "folder") + @"\";
                CBFolder myFolder = cbserver.CBIS.Catalog.Folders.Find(
                    delegate (CBFolder f) { return f.Path == folderpath; });
                string environmentpath = CBUtil.parsePath(path, "environment") + @"\";
                if (myFolder.Environments != null)
                {
                    myEnvironment = myFolder.Environments.Find(
                        delegate (CBEnvironment e) { return e.Path == environmentpath; });
                }
            }
            catch (Exception e)
            {
                // Any failure, including a missing server, catalog or folder, is reported as a
                // plain Exception whose message contains the path and the original message.
                throw new Exception(string.Format("CBEnvironment.getEnvironment for path: {0}\nError Message: {1}",
                    path, e.Message));
            }
            return myEnvironment;
        }

        // Returns distinct "folder/project" names of projects that reference the given
        // environment. The result is ordered by that name and is an empty list when nothing
        // references it.
        public List<string> getEnvironmentReferences(SqlConnection connection, string environmentFolderName, string environmentName)
        {
            method = "getEnvironmentReferences for environment " + this.Name;
            msg = "Starting";
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.ActionTree;
            if (_opt.LogDepth >= KLog.LogDepthType.Normal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                    KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            List<string> cbreferences = new List<string>();
            try
            {
                string querySafeEnvironmentFolderName = CBUtil.returnQuerySafeName(environmentFolderName, "folder");
                string querySafeEnvironmentName = CBUtil.returnQuerySafeName(environmentName, "environment");

                // Coalesce treats a reference with no environment folder name as pointing to the
                // project's own folder. Such a reference matches when the project's folder equals
                // environmentFolderName.
                string sqlString = @"Select distinct f.name + '/' + pr.name As folder_project_name
From SSISDB.[catalog].environment_references er
Join SSISDB.[catalog].projects pr
  On pr.project_id = er.project_id
Join SSISDB.[catalog].folders f
  On f.folder_id = pr.folder_id
Where Coalesce(er.environment_folder_name, f.name) = @environmentFolderName
  And er.environment_name = @environmentName
Order By folder_project_name
Option (FAST 100) ";
                SqlCommand cmd = new SqlCommand(sqlString, connection);
                cmd.Parameters.Add(new SqlParameter("@environmentFolderName", System.Data.SqlDbType.NVarChar)).Value =
                    environmentFolderName;
                cmd.Parameters.Add(new SqlParameter("@environmentName", System.Data.SqlDbType.NVarChar)).Value =
                     environmentName;

                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                SqlDataReader reader;
                reader = cmd.ExecuteReader();

                // Each row adds one string such as "Sales/LoadOrders". DISTINCT removes repeats
                // when a project references the environment more than once.
                while (reader.Read())
                {
                    cbreferences.Add(reader["folder_project_name"].ToString());
                }
                reader.Close();
            }
            catch (Exception e)
            {
                // The method field still holds the value set at the start of this call, so the
                // error log names this method.
                msg = "Error Message: " + e.Message;
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.ActionTree;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                    KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw;
            }
            method = "getEnvironmentReferences for environment " + this.Name;
            msg = "Completed.";
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.ActionTree;
            if (_opt.LogDepth >= KLog.LogDepthType.Normal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                    KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            return cbreferences;
        }

        // Deletes the environment from the catalog if it exists, then removes this object from
        // folder.Environments. It returns true on success and throws on any failure, so it never
        // returns false.
        public Boolean deleteEnvironment(SqlConnection connection, CBFolder folder)
        {
            method = "deleteEnvironment for environment " + this.Name;
            msg = "Starting";
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.ActionTree;
            if (_opt.LogDepth >= KLog.LogDepthType.Minimal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                    KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            Boolean returnValue = false;
            try
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                // The existence check makes the call a no-op on the server when the environment is
                // already gone, and the local list is still updated.
                string sqlString = @"If Exists(Select env.[name]
          From SSISDB.[catalog].environments env
          Join SSISDB.[catalog].folders fld
            On fld.folder_id = env.folder_id
          Where env.[name] = @environmentName
            And fld.[name] = @folderName)
 begin
  Exec SSISDB.[catalog].delete_environment @environment_name=@environmentName, @folder_name=@folderName
 end
";
                SqlCommand sqlcmd = new SqlCommand();
                sqlcmd.Connection = connection;

                sqlcmd.CommandText = sqlString;
                sqlcmd.Parameters.Add(new SqlParameter("@environmentName", System.Data.SqlDbType.NVarChar)).Value = this.Name;
                sqlcmd.Parameters.Add(new SqlParameter("@folderName", System.Data.SqlDbType.NVarChar)).Value = folder.Name;
                // For a connection string that points at Azure SQL Database, the timeout is raised
                // to 90 seconds. Other servers keep the SqlCommand default of 30 seconds.
                if (connection.ConnectionString.Contains("database.windows.net"))
                {
                    sqlcmd.CommandTimeout = 90;
                }
                sqlcmd.ExecuteNonQuery();

                // This runs only after the server call succeeds. folder must have a non-null
                // Environments list, or this line throws and the method reports an error even
                // though the server-side delete has already happened.
                folder.Environments.Remove(this);
                returnValue = true;
            }
            catch (Exception e)
            {
                method = "deleteEnvironment for environment " + this.Name; ;
                msg = "Error Message: " + e.Message;
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.ActionTree;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                    KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw;
            }
            method = "deleteEnvironment for environment " + this.Name;
            msg = "Completed.";
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.ActionTree;
            if (_opt.LogDepth >= KLog.LogDepthType.Minimal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                    KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            return returnValue;
        }

        // Regenerates the script with folder path "_" and runs it as one batch on
        // targetConnection. It returns true after a successful run or an empty script, and throws
        // otherwise.
        public Boolean deployEnvironment(SqlConnection targetConnection, Boolean deploy, CBFolder targetFolder = null)
        {
            method = "deployEnvironment for environment " + this.Name;
            msg = "Starting";
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.ActionDeploy;
            if (_opt.LogDepth >= KLog.LogDepthType.Minimal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                    KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            Boolean returnValue = false;
            // This call is outside the try block, so a scripting failure comes out with
            // generateScript's own message and is not logged again here. The "_" path has no
            // trailing backslash, so the script's file path is built as "_\4_…".
            this.generateScript("_", deploy, targetFolder);
            try
            {
                if (targetConnection.State != ConnectionState.Open)
                {
                    targetConnection.Open();
                }
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = targetConnection;
                // The whole script, from the declarations through every variable step, goes to the
                // server as a single command text.
                sqlCommand.CommandText = this.Script.Script;
                sqlCommand.CommandType = CommandType.Text;
                if (targetConnection.ConnectionString.Contains("database.windows.net"))
                {
                    sqlCommand.CommandTimeout = 90; // seconds
                }
                // A broken environment produces an empty script. Nothing is executed, but the
                // method still returns true.
                if (this.Script.Script != "")
                {
                    sqlCommand.ExecuteNonQuery();
                }
                // Only reached when the batch ran without a SqlException or was skipped because
                // the script was empty.
                returnValue = true;
            }
            catch (Exception e)
            {
                method = "deployEnvironment for environment " + this.Name;
                msg = string.Format("{0}.{1}\nError Message: {2}", sourceClass, method, e.Message);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.ActionDeploy;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                    KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            method = "deployEnvironment for environment " + this.Name;
            msg = "Completed.";
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.ActionDeploy;
            if (_opt.LogDepth >= KLog.LogDepthType.Minimal)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype,
                    KLogMessage.LogDepth.NoValues);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            return returnValue;
        }
    }
}
