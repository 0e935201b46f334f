/*
 * Represents one catalog read over a SqlConnection, with its folders, environments, projects,
 * packages, connections, parameters, references and mappings, plus read-only catalog settings. The
 * full constructor logs a start message, builds the catalog path, creates the comparison and
 * object helpers, and calls LoadCatalog. LoadCatalog runs a fixed sequence of Load and Assign
 * steps. The simple constructor loads only folders. Every list except Folders is static, so all
 * instances share them, and each LoadCatalog call first resets them to null. Logging goes through
 * a set of shared scratch fields that each log call overwrites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;

using ALog; // Klog
using System.Security.Permissions;
using System.Drawing;

namespace CatalogBase
{
    // Declares four strong-name identity demands, each pairing a public key with an assembly name
    // and version, which code-access security checks against callers; runtimes without code-access
    // security do not enforce them.
    [StrongNameIdentityPermissionAttribute(SecurityAction.Demand,
    PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa",
    Name = "CatalogCompare", Version = "1.5.2.0")]
    [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, 
    PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2", 
    Name = "CatCompare", Version = "0.5.2.1")]
    [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, 
    PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3", 
    Name = "CatalogBrowser", Version = "0.5.1.0")]
    [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, 
    PublicKey = "00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda", 
    Name = "CatBrowser", Version = "0.1.1.0")]

    public partial class CBCatalog
    {
        // Both constructors set this to path + name + a backslash, so path @"Srv\" and name "Cat"
        // give @"Srv\Cat\"; the Path setter can replace it later.
        private string _path;

        // Stays null until something assigns the Script property.
        private CBScript _cbscript;

        // Only the full constructor creates this, so it is null after the simple or parameterless
        // constructor.
        private CBComparison _cbcomparison;

        private CBObject _cbobject;

        private String _logFileFolder;
        private String _logFileName;
        // Set by the constructors and kept apart from the Klog property, which only LoadCatalog
        // sets.
        private KLog klog = null;
        // Scratch state for logging: each log call overwrites these fields before building a
        // message, so a message depends on whatever was assigned last.
        private KLogMessage klm = null;
        private String sourceClass;
        private String method;
        private String msg;
        private KLogMessage.EventType eventtype;
        private KLogMessage.LevelType level;
        // Its LogDepth decides whether a constructor writes log messages, and both logging
        // constructors read it, so it must not be null there.
        private CBOptions _opt;

        // The fields below back the public getters, which have no setters. Trailing comments give
        // the matching column names.
        private List<CBCatalogProperty> _cbcatalogproperties;
        private String _lastRefreshDate; // last_refresh_date
        private String _encryptionAlgorithm; // encryption_algorithm
        private int _maxProjectVersions;
        private Boolean _operationCleanupEnabled;
        private int _retentionWindow;
        private String _schemaBuild; // schema_build
        private int _schemaVersion; // schema_version
        private String _schemaVersionAzure; // schema_version_azure
        private String _schemaVersionAzureFrom; // schema_version_azure_from
        private int _jobWorkerAgentsCount; // job_worker_agents_count

        private int _workerAgentsCount;
        private String _azureStatus;
        private String _serverCustomizedLoggingLevel; // server_customized_logging_level
        private LOGGING_LEVEL _serverLoggingLevel;
        private SERVER_OPERATION_ENCRYPTION_LEVEL _serverOperationEncryptionLevel; // server_operation_encryption_level
        private Boolean _versionCleanupEnabled;
        private String _integrationRuntimeIdentity; // integration_runtime_identity

        private Boolean _scaleOutEnabled;
        private int _defaultExecutionMode; // default_execution_mode

        private int _currentOperationLogSize; // current_operation_log_size

        private int _catalogVersion;
        private int _versionLogSize; // version_log_size

        private int _versionsRetained;
        private int _operationsCount; // operations_count

        private String _sqlServerEdition; // sql_server_edition
        private const int DEFAULT_TIMEOUT = 90;

        public string Name
        {
            get;
            set;
        }

        public CBIS CBIS
        {
            get;
            set;
        }
        public List<CBFolder> Folders
        {
            get;
            set;
        }
        // Static, so all instances share one list. Loading a second catalog through the full
        // constructor resets the list, and the first catalog's data is no longer there.
        public static List<CBEnvironment> Environments
        {
            get;
            set;
        }
        public static List<CBEnvironmentVariable> EnvironmentVariables
        {
            get;
            set;
        }
        public static List<CBProject> Projects
        {
            get;
            set;
        }
        public static List<CBPackage> Packages
        {
            get;
            set;
        }
        public static List<CBConnection> Connections
        {
            get;
            set;
        }
        public static List<CBParameter> Parameters
        {
            get;
            set;
        }
        public static List<CBReference> References
        {
            get;
            set;
        }
        public static List<CBReferenceMapping> ReferenceMappings
        {
            get;
            set;
        }
        public static List<CBParameterMapping> ParameterMappings
        {
            get;
            set;
        }
        // Only the full constructor sets this.
        public Font BaseFont {get;set;}

        private KLog Klog { get; set; }

        public CBCatalog.CATALOGBASE_APPLICATION CatalogBaseApplication { get; set; }
        // Runs in this order: properties, then folders, environments, environment variables,
        // projects, packages and connections, then the Assign steps for those. After that come
        // references, parameter mappings, parameters and their Assign steps, then reference
        // mappings. AssignParameterValuesEverywhere runs last, after all the mappings are in
        // place.
        private void LoadCatalog(SqlConnection connection, String catalogPath, KLog klog, CATALOGBASE_APPLICATION application = CATALOGBASE_APPLICATION.Other)
        {
            Klog = klog;
            // Starts from null lists so nothing from an earlier load stays in the shared static
            // lists.
            clearCatalogLists();

            // The FrameworkApplicationManager application skips the catalog-property query; every
            // other value, including the default Other, runs it.
            if (application != CATALOGBASE_APPLICATION.FrameworkApplicationManager)
            {
                this.getCatalogProperties(connection, catalogPath);
            }
            this.LoadFolders(connection, catalogPath);
            this.LoadEnvironments(connection, catalogPath);
            this.LoadEnvironmentVariables(connection, catalogPath);
            this.LoadProjects(connection, catalogPath);
            this.LoadPackages(connection, catalogPath);
            this.LoadConnections(connection, catalogPath);
            this.AssignEnvironments();
            this.AssignEnvironmentVariables();
            this.AssignProjects();
            this.AssignPackages();
            this.AssignProjectConnections();
            this.AssignPackageConnections();
            this.LoadReferences(connection, catalogPath);
            this.AssignReferencesToScopedLists();
            // parameter mappings must be loaded BEFORE parameters, necessary to resolve parametervariables in parameter mappings list, and parameter file from json string in the catalog parameter value column
            this.LoadParameterMappings(connection, catalogPath);
            this.LoadParameters(connection, catalogPath);
            this.AssignProjectParameters();
            this.AssignProjectConnectionParameters();
            this.AssignPackageParameters();
            this.AssignPackageConnectionParameters();
            this.LoadReferenceMappings(connection, catalogPath);
            this.AssignReferenceMappings();
            this.AssignParameterValuesEverywhere(); // assigns resolved parameter values, or at least the original values, everywhere, even when there are no parameter mappings for it
        }
        // Leaves every field at its default, including a null _opt, path and name.
        internal CBCatalog()
        {
 
        }
        // The lighter constructor: it loads only the folders. It does not clear the static lists
        // or create the comparison and object helpers.
        internal CBCatalog(CBOptions opt, CBIS cbis, String name, String path, SqlConnection connection, KLog klog)
        {
            this._opt = opt;
            this.klog = klog;
            this.sourceClass = "CBCatalog";
            this.method = "Constructor [Simple]";
            this.msg = "Initializing";
            this.eventtype = KLogMessage.EventType.Start;
            this.level = KLogMessage.LevelType.DEBUG;
            // The enum comparison means a message is written at Simple or any deeper log depth;
            // klog is then used without a null check.
            if (_opt.LogDepth >= CBOptions.LOG_DEPTH.Simple)
            {
                this.klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Basic);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            this.CBIS = cbis;
            this.Name = name;

            // The trailing backslash makes the path a prefix for the child objects, e.g. @"Srv\" +
            // "Cat" gives @"Srv\Cat\".
            String p = path + name + @"\";
            this._path = p;

            String s = cbis.Server.Name;

            this.LoadFolders(connection, p);
        }

        // The full constructor: it stores the options and font, creates the comparison and object
        // helpers, then loads and links the whole catalog through LoadCatalog.
        internal CBCatalog(CBOptions opt, CBIS cbis, String name, String path, SqlConnection connection, KLog klog, Boolean populateProjects, Font baseFont, CATALOGBASE_APPLICATION application = CATALOGBASE_APPLICATION.Other )
        {
            this._opt = opt;
            this.BaseFont = baseFont;
            this.klog = klog;
            this.sourceClass = "CBCatalog";
            this.method = "Constructor";
            this.msg = "Initializing";
            this.eventtype = KLogMessage.EventType.Start;
            this.level = KLogMessage.LevelType.DEBUG;
            if (_opt.LogDepth >= CBOptions.LOG_DEPTH.Simple)
            {
                this.klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Basic);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }


            this.CBIS = cbis;
            this.Name = name;

            String p = path + name + @"\";
            this._path = p;

            String s = cbis.Server.Name;

            this._cbcomparison = new CBComparison();
            // CBObject receives this instance before LoadCatalog runs, so at that point the
            // catalog's lists are still unloaded.
            this._cbobject = new CBObject(this);

            // The application value passes straight to LoadCatalog and decides there whether
            // catalog properties are queried.
            LoadCatalog(connection, p, klog, application);

            // A second log entry after loading ends, reusing the scratch fields with the catalog
            // name in the message.
            msg = "Initialized CBCatalog: " + name;
            this.method = "Constructor";
            this.eventtype = KLogMessage.EventType.Start;
            this.level = KLogMessage.LevelType.DEBUG;
            if (_opt.LogDepth >= CBOptions.LOG_DEPTH.Simple)
            {
                this.klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Basic);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        // Sets each list to null rather than emptying it, so a caller that reads a list before its
        // Load step has run sees null. Folders is per instance; the rest are static and shared.
        private void clearCatalogLists()
        {
            ReferenceMappings = null;
            References = null;
            ParameterMappings = null;
            Parameters = null;
            Connections = null;
            Packages = null;
            Projects = null;
            EnvironmentVariables = null;
            Environments = null;
            Folders = null;
        }

        // Returns the catalog name, which is null for an instance built with the parameterless
        // constructor.
        public override string ToString() 
        {
            return this.Name;
        }
        public string Path 
        {
            get { return _path; }
            set { _path = value; }
        }
        // Another name for the CBIS property: both read and write the same backing value.
        public CBIS IS
        {
            get { return this.CBIS; }
            set { this.CBIS = value; }
        }
        public CBComparison Comparison
        {
            get { return _cbcomparison; }
            set { _cbcomparison = value; }
        }
        public CBScript Script
        {
            get { return _cbscript; }
            set { _cbscript = value; }
        }
        public CBObject CatalogBaseObject
        {
            get { return _cbobject; }
            set { _cbobject = value; }
        }
        public List<CBCatalogProperty> CatalogProperties
        {
            get { return _cbcatalogproperties; }
            set { _cbcatalogproperties = value; }
        }

        // Read-only from outside; the value comes from the private field and keeps its default
        // until the class sets it.
        public String EncryptionAlgorithm
        {
            get { return _encryptionAlgorithm; }
        }
        public String LastRefreshDate
        {
            get { return this._lastRefreshDate; }
        }
        public int MaxProjectVersions
        {
            get { return _maxProjectVersions; }
        }
        public Boolean OperationCleanupEnabled
        {
            get { return _operationCleanupEnabled; }
        }
        public int RetentionWindow
        {
            get { return _retentionWindow; }
        }
        public String SchemaBuild
        {
            get { return _schemaBuild; }
        }
        public int SchemaVersion
        {
            get { return _schemaVersion; }
        }
        public String SchemaVersionAzure
        {
            get { return _schemaVersionAzure; }
        }
        public String SchemaVersionAzureFrom
        {
            get { return _schemaVersionAzureFrom; }
        }
        public String AzureStatus
        {
            get { return _azureStatus; }
        }
        public String IntegrationRuntimeIdentity
        {
            get { return _integrationRuntimeIdentity; }
        }
        public int JobWorkerAgentsCount
        {
            get { return _jobWorkerAgentsCount; }
        }
        public String ServerCustomizedLoggingLevel
        {
            get { return _serverCustomizedLoggingLevel; }
        }
        public LOGGING_LEVEL ServerLoggingLevel
        {
            get { return _serverLoggingLevel; }
        }
        public SERVER_OPERATION_ENCRYPTION_LEVEL ServerOperationEncryptionLevel
        {
            get { return _serverOperationEncryptionLevel; }
        }
        public Boolean VersionCleanupEnabled
        {
            get { return _versionCleanupEnabled; }
        }
        public int CatalogVersion
        {
            get { return _catalogVersion; }
        }
        public Boolean ScaleOutEnabled
        {
            get { return _scaleOutEnabled; }
        }
        public int DefaultExecutionMode
        {
            get { return _defaultExecutionMode; }
        }
        public int CurrentOperationLogSize
        {
            get { return _currentOperationLogSize; }
        }
        public int VersionLogSize
        {
            get { return _versionLogSize; }
        }
        public int VersionsRetained
        {
            get { return _versionsRetained; }
        }
        public int OperationsCount
        {
            get { return _operationsCount; }
        }
        public String SQLServerEdition
        {
            get { return _sqlServerEdition; }
        }

    } // end class CBCatalog
} // end namespace CatalogBase
