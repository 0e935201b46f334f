/*
 * Represents one project in an SSIS catalog folder. It loads the project's property nodes and, in
 * the full constructor, its packages from SSISDB. It builds T-SQL scripts that clear and then set
 * project and project-connection parameter literals, and it can run those scripts. It also exports
 * the project bytes to an .ispac file and deletes the project. The builders fill the shared Script
 * in a fixed section order, because later T-SQL sections use variables that earlier ones declare.
 * Each method logs through the shared klog, using instance fields that every call overwrites, and
 * wraps failures in a new Exception that names the method.
 */
using ALog;
using CatalogBase.Tables;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Text;

namespace CatalogBase
{
    // CBProject
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa", Name = "CatalogCompare", Version = "1.5.2.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2", Name = "CatCompare", Version = "0.5.2.1")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3", Name = "CatalogBrowser", Version = "0.5.1.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda", Name = "CatBrowser", Version = "0.1.1.0")]
    public class CBProject
    {
        // Every log write in this class passes this constant as the second argument to
        // writeOneLog. That includes error messages, which are written whatever the LogDepth
        // setting.
        private const String OnlineLogUrl = "http://telemetry.example/tables/CatalogCompareTelemetry";

        public String Name { get; set; }
        // Derived from Name by CBUtil.returnQuerySafeName with the kind "project". The T-SQL
        // templates place this form inside N'...' literals and print strings. The comment lines
        // and file names use the raw Name instead.
        public String QuerySafeName { get; set; }
        public String FileSafeName { get; set; }
        // Project parameters read by returnProjectParamsList. When this is null, every filtered
        // list is empty, so the project literal generators report zero overrides and build no
        // script text.
        public List<CBParameter> Parameters { get; set; }
        public List<CBParameterOverride> ParameterLiterals { get; set; }
        public CBFolder Folder { get; set; }
        // Tree path of this project, always ending in a backslash. Child paths for properties,
        // packages and connections are appended to it, and getProject finds a project by comparing
        // against it exactly.
        public String Path { get; set; }
        // Filled by exportProjectBytes with the scalar returned by internal.get_project_internal.
        // It stays null until that method runs.
        public Byte[] ProjectBytes { get; set; }
        public Int64 ProjectId { get; set; }
        // Sent as @project_version_lsn to internal.get_project_internal. It is stored as Int32 but
        // bound as BigInt, and it is shown as the "Project LSN" property node.
        public Int32 ProjectLSN { get; set; }
        // Holds the script currently being built. The literal generators replace or fill it, so
        // each result must be written or executed before the next generator call overwrites it.
        public CBScript Script { get; set; }
        public CBComparison Comparison { get; set; }
        public CBObject CatalogBaseObject { get; set; }
        // Shared SqlConnection. Methods in this class open it when it is not already Open and
        // never close it.
        public SqlConnection Connection { get; set; }

        // These start at 0. addPackages raises each one to the highest value seen across the
        // packages, each component on its own. The fast-load constructor leaves all three at 0.
        public Int32 ProjectVersionMajor { get; set; }
        public Int32 ProjectVersionMinor { get; set; }
        public Int32 ProjectVersionBuild { get; set; }

        // This field and the metadata strings and counts below are set only by the fast-load
        // constructor. addProjectProperties turns their null strings into empty text.
        public String ValidationStatus { get; set; }
        public String ProjectDescription { get; set; }
        public String DeployedByName { get; set; }
        public String LastDeployedTime { get; set; }
        public String CreatedTime { get; set; }
        public Int32 ProjectAvailableDeploymentsCount { get; set; }
        public Int32 ProjectPackagesCount { get; set; }
        public String LastValidationTime { get; set; }
        public String Description { get; set; }
        public List<CBProjectProperty> ProjectProperties { get; set; }
        // Set from the package count passed to the fast-load constructor, so it can be true while
        // Packages is still null. CheckHasPackages looks at the loaded list instead.
        public Boolean HasPackages { get; set; }

        // Filled only by addPackages in the full constructor, in package-name order with repeated
        // names dropped. It stays null after the fast-load constructor.
        public List<CBPackage> Packages { get; set; }
        public List<CBReference> References { get; set; }
        // Project connection managers read by the connection literal generators. Only connections
        // with at least one parameter produce a script.
        public List<CBConnection> Connections { get; set; }
        public List<CBReferenceSuperset> ReferenceSupersets { get; set; }
        public Int64 FolderId { get; set; }
        public String FolderName { get; set; }

        // The log file location is passed unchanged to every property, package and connection
        // object this project creates.
        private String _logFileFolder;
        private String _logFileName;

        // Logging state shared by every method. Each method overwrites sourceClass, method, msg,
        // level and eventtype before writing, and a nested call leaves its own values behind. That
        // is why callers reassign method before their completion log. Because of this state, and
        // the shared Script, one instance should not run two operations at once on different
        // threads.
        ALog.KLog klog;
        ALog.KLogMessage klm;
        private String sourceClass;
        private String method;
        private String msg;
        private ALog.KLogMessage.EventType eventtype;
        private ALog.KLogMessage.LevelType level = ALog.KLogMessage.LevelType.Information;
        // Supplies LogDepth and UseSSMSTemplates. Important gates the load, delete and environment
        // messages, while Heavy gates the script and export messages.
        private CBOptions _opt;

        // Fast-load constructor. It builds the project from catalog metadata values the caller has
        // already read, and it creates the property nodes. It runs no package query, so Packages
        // stays null and HasPackages is derived from projectPackagesCount alone.
        internal CBProject(CBOptions opt, String folderName, String projectName, SqlConnection connection, String projectsPath, long folderid, long projectid, Int32 projectlsn, String validationStatus, String deployedByName, String lastDeployedTime, String createdTime, Int32 projectAvailableDeploymentsCount, Int32 projectPackagesCount, String projectDescription, String lastValidationTime, String logFileFolder, String logFileName, ALog.KLog klog, Font BaseFont, CBFolder folder)
        {
            // Set before the first log and before addProjectProperties, because each property node
            // receives these log settings.
            _logFileFolder = logFileFolder;
            _logFileName = logFileName;
            _opt = opt;
            Folder = folder;
            if(this.klog == null)
                this.klog = klog;
            this.sourceClass = "CBProject";
            this.method = "Constructor (FastLoad)";
            this.msg = "Initializing CBProject: " + projectName;
            this.eventtype = ALog.KLogMessage.EventType.Deployment;
            this.level = ALog.KLogMessage.LevelType.Information;
            // The start and end messages are written only when LogDepth is at least Important.
            // This relies on the ordering of the LogDepth enum values.
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Important)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
            }

            this.Folder = folder;
            this.FolderName = folderName;
            this.Name = projectName;
            this.QuerySafeName = CBUtil.returnQuerySafeName(projectName, "project");
            this.FileSafeName = CBUtil.returnFileSafeName(projectName, "project"); ;
            // projectsPath must already end in a backslash. For example,
            // "Catalog\Finance\Projects\" plus "Sales" gives "Catalog\Finance\Projects\Sales\".
            this.Path = projectsPath + projectName + "\\";
            this.ProjectId = projectid;
            this.FolderId = folderid;
            this.ProjectLSN = projectlsn;
            // Each project gets its own comparison state and its own CBObject, built with this
            // instance as its owner.
            this.Comparison = new CBComparison();
            this.CatalogBaseObject = new CBObject(this);
            this.Connection = connection;
            this.ValidationStatus = validationStatus;
            this.DeployedByName = deployedByName;
            this.LastDeployedTime = lastDeployedTime;
            this.CreatedTime = createdTime;
            this.ProjectAvailableDeploymentsCount = projectAvailableDeploymentsCount;
            this.ProjectPackagesCount = projectPackagesCount;
            // Derived from the count column without loading packages. A count of 0 gives false,
            // and a count of 3 gives true.
            this.HasPackages = this.ProjectPackagesCount > 0;
            this.ProjectDescription = projectDescription;
            this.LastValidationTime = lastValidationTime;

            // Must run after the metadata assignments above, because each property node is built
            // from the current values of those fields.
            this.addProjectProperties(this.Path);

            this.msg = "Initialized CBProject: " + projectName;
            this.sourceClass = "CBProject";
            this.method = "Constructor (FastLoad)";
            this.eventtype = ALog.KLogMessage.EventType.Deployment;
            this.level = ALog.KLogMessage.LevelType.Information;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Important)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
            }

        }

        // Full constructor. It sets the identity fields and builds the property nodes, then
        // queries SSISDB for the project's packages and creates a CBPackage for each.
        // populatePackageCollateral is forwarded to every package.
        internal CBProject(CBOptions opt, CBFolder folder, String name, SqlConnection connection, String path, Int64 projectid, Int32 projectlsn, String logFileFolder, String logFileName, ALog.KLog klog, Boolean populateProjects, Font BaseFont, bool populatePackageCollateral)
        {
            _logFileFolder = logFileFolder;
            _logFileName = logFileName;
            _opt = opt;
            if (this.klog == null)
                this.klog = klog;
            this.sourceClass = "CBProject";
            this.method = "Constructor";
            this.msg = "Initializing CBProject: " + name + " (populateProjects: " + populateProjects.ToString() + ")";
            this.eventtype = ALog.KLogMessage.EventType.Deployment;
            this.level = ALog.KLogMessage.LevelType.Information;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Important)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
            }

            this.Folder = folder;
            this.Name = name;
            this.QuerySafeName = CBUtil.returnQuerySafeName(name, "project");
            this.FileSafeName = CBUtil.returnFileSafeName(name, "project");
            // Same path rule as the fast-load constructor: path must end in a backslash, because
            // the name and a trailing backslash are appended to it.
            this.Path = path + name + "\\";
            this.ProjectId = projectid;
            this.ProjectLSN = projectlsn;
            this.Comparison = new CBComparison();
            this.CatalogBaseObject = new CBObject(this);
            this.Connection = connection;

            // Walks Folder.Catalog.IS.Server. The folder and its whole chain must be set, or this
            // line throws before any package is loaded.
            String instanceName = folder.Catalog.IS.Server.Name;
            String catalogName = folder.Catalog.Name;
            String folderName = folder.Name;

            // This constructor never assigns the metadata fields. The property nodes therefore
            // show empty strings, counts of 0 and "Validated", because a null ValidationStatus is
            // not "N".
            this.addProjectProperties(this.Path);

            // Any failure in the package query is logged and rethrown, so the constructor fails
            // and no CBProject is produced.
            this.addPackages(instanceName, catalogName, folderName, name, connection, this.Path, BaseFont, populatePackageCollateral);
         
            this.msg = "Initialized CBProject: " + name;
            this.sourceClass = "CBProject";
            this.method = "Constructor";
            this.eventtype = ALog.KLogMessage.EventType.Deployment;
            this.level = ALog.KLogMessage.LevelType.Information;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Important)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
            }
        }

        // Formats as "[folder].project". For example, folder Finance and project Sales give
        // "[Finance].Sales". Folder must be set.
        public override string ToString()
        {
            return String.Format("[{0}].{1}", this.Folder.Name, this.Name);
        }

        


        // Rebuilds ProjectProperties as nine fixed nodes, each under "<mypath>Project
        // Properties\<key>\", from the current field values. Null strings become empty text and
        // numbers use ToString. ValidationStatus "N" reads "Not validated", and any other value
        // reads "Validated".
        private void addProjectProperties(String mypath)
        {
            method = "addProjectProperties for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.Deployment;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Important)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            try
            {
                this.ProjectProperties = new List<CBProjectProperty>();

                String projectPropertiesPath = mypath + "Project Properties\\";
                String projectPropertyFolderPath = projectPropertiesPath + "Project ID\\";
                // The path key and the display name are separate arguments, and some of them
                // differ. For example, this node is keyed "Project ID", while later nodes use keys
                // such as "DeployedBy" with the display name "Deployed By".
                CBProjectProperty projectProp = new CBProjectProperty(_opt, this, "Project ID", this.ProjectId.ToString(), projectPropertyFolderPath, _logFileFolder, _logFileName, this.klog);
                this.ProjectProperties.Add(projectProp);

                projectPropertyFolderPath = projectPropertiesPath + "Description\\";
                CBProjectProperty description = new CBProjectProperty(_opt, this, "Description", this.ProjectDescription == null ? "" : this.ProjectDescription, projectPropertyFolderPath, _logFileFolder, _logFileName,this.klog);
                this.ProjectProperties.Add(description);

                projectPropertyFolderPath = projectPropertiesPath + "DeployedBy\\";
                CBProjectProperty deployedby = new CBProjectProperty(_opt, this, "Deployed By", this.DeployedByName == null ? "" : this.DeployedByName, projectPropertyFolderPath, _logFileFolder, _logFileName,this.klog);
                this.ProjectProperties.Add(deployedby);

                projectPropertyFolderPath = projectPropertiesPath + "LastDeployedTime\\";
                CBProjectProperty lastdeployed = new CBProjectProperty(_opt, this, "Last Deployed Time", this.LastDeployedTime == null ? "" : this.LastDeployedTime, projectPropertyFolderPath, _logFileFolder, _logFileName, this.klog);
                this.ProjectProperties.Add(lastdeployed);

                projectPropertyFolderPath = projectPropertiesPath + "ProjectLsn\\";
                CBProjectProperty lsn = new CBProjectProperty(_opt, this, "Project LSN", this.ProjectLSN.ToString(), projectPropertyFolderPath, _logFileFolder, _logFileName, this.klog);
                this.ProjectProperties.Add(lsn);

                projectPropertyFolderPath = projectPropertiesPath + "ValidationStatus\\";
                // Only the exact string "N" maps to "Not validated". For example, "V", "" and null
                // all display as "Validated".
                CBProjectProperty validationStatus = new CBProjectProperty(_opt, this, "Project Validation", this.ValidationStatus == "N" ? "Not validated" : "Validated", projectPropertyFolderPath, _logFileFolder, _logFileName,this.klog);
                this.ProjectProperties.Add(validationStatus);

                projectPropertyFolderPath = projectPropertiesPath + "LastValidationTime\\";
                CBProjectProperty lastvalidationtime = new CBProjectProperty(_opt, this, "Project Last Validation Time", this.LastValidationTime == null ? "" : this.LastValidationTime, projectPropertyFolderPath, _logFileFolder, _logFileName,this.klog);
                this.ProjectProperties.Add(lastvalidationtime);

                projectPropertyFolderPath = projectPropertiesPath + "Package Count\\";
                CBProjectProperty projectPackagecount = new CBProjectProperty(_opt, this, "Package Count", this.ProjectPackagesCount.ToString(), projectPropertyFolderPath, _logFileFolder, _logFileName,this.klog);
                this.ProjectProperties.Add(projectPackagecount);

                // The node is stored under "Available Deployment Count" but displays as
                // "Environment Count". Its value is ProjectAvailableDeploymentsCount.
                projectPropertyFolderPath = projectPropertiesPath + "Available Deployment Count\\";
                CBProjectProperty projectEnvironmentcount = new CBProjectProperty(_opt, this, "Environment Count", this.ProjectAvailableDeploymentsCount.ToString(), projectPropertyFolderPath, _logFileFolder, _logFileName,this.klog);
                this.ProjectProperties.Add(projectEnvironmentcount);



            }
            catch (Exception ex)
            {
                this.method = "addProjectProperties for " + this.Name;
                this.msg = "Error Message: " + ex.Message;
                this.level = ALog.KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                // A bare throw keeps the original exception and its stack trace. Callers of the
                // constructor therefore see the underlying error rather than a message-wrapped
                // copy, which is what most other methods here produce.
                throw;
            }

            this.msg = "Completed. Added " + this.ProjectProperties.Count.ToString() + " folder properties";
            this.method = "addProjectProperties for " + this.Name;
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.Deployment;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Important)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
            }
        }





        // Loads every package of folderName\projectName from the SSISDB catalog views, ordered by
        // package name, and builds a CBPackage for each row under "<path>Packages\". Along the way
        // it raises the project version fields and skips rows whose name repeats a package already
        // added.
        private void addPackages(String instanceName, String catalogName, String folderName, String projectName, SqlConnection connection, String path, Font BaseFont, bool populatePackageCollateral)
        {
            method = "addPackages for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.Deployment;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Important)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            try
            {
                // Changes only the local copy of path, so package nodes live under "<project
                // path>Packages\".
                path += "Packages\\";
                String querysafeFoldername = CBUtil.returnQuerySafeName(folderName, "folder");
                String querysafeProjectname = CBUtil.returnQuerySafeName(projectName, "project");

                // Joining folders to projects and filtering on both names tells apart projects
                // that share a name in different folders.
                String querystring = "Select\n" +
                                        "packages.[package_id] AS [PackageId],\n" +
                                        "packages.[name] AS [Name],\n" +
                                        "packages.[package_guid] AS [PackageGuid],\n" +
                                        "packages.[description] AS [Description],\n" +
                                        "packages.[package_format_version] AS [PackageFormatVersion],\n" +
                                        "packages.[version_major] AS [VersionMajor],\n" +
                                        "packages.[version_minor] AS [VersionMinor],\n" +
                                        "packages.[version_build] AS [VersionBuild],\n" +
                                        "packages.[version_comments] AS [VersionComments],\n" +
                                        "packages.[version_guid] AS [VersionGuid],\n" +
                                        "packages.[package_guid] AS [PackageGuid],\n" +
                                        "packages.[project_id] AS [ProjectId],\n" +
                                        "packages.[entry_point] AS [EntryPoint],\n" +
                                        "packages.[validation_status] AS [ValidationStatus]\n" +
                                        ", CAST (packages.[last_validation_time] AS datetime) AS [LastValidationTime]\n" +
                                     "FROM SSISDB.[catalog].folders As folders\n" +
                                     "Join [SSISDB].[catalog].projects As projects\n" +
                                     "  On projects.[folder_id]=folders.[folder_id]\n" +
                                     "Join [SSISDB].[catalog].packages As packages\n" +
                                     "  On packages.[project_id]=projects.[project_id]\n" +
                                     "Where " +
                                        "projects.[name] = @projectName\n" +
                                        "  And folders.[name] = @folderName\n" +
                                    "Order By packages.[name] ";

                SqlCommand command = new SqlCommand(querystring, connection);
                // The names are bound as NVarChar parameters rather than spliced into the text, so
                // quotes in folder or project names need no escaping here.
                command.Parameters.Add(new SqlParameter("@projectName", SqlDbType.NVarChar)).Value = projectName;
                command.Parameters.Add(new SqlParameter("@folderName", SqlDbType.NVarChar)).Value = folderName;

                // Reuses a connection that is already open, and leaves it open after reading.
                if (connection.State != ConnectionState.Open)
                    connection.Open();

                // A new list replaces any earlier one, so calling this again discards previously
                // loaded packages rather than merging with them.
                this.Packages = new List<CBPackage>();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Columns are read by alias. Version parts go through Convert.ToInt32,
                        // which throws on a DBNull value and so fails the whole load.
                        String packageName = reader["Name"].ToString();
                        int packageVersionMajor = Convert.ToInt32(reader["VersionMajor"]);
                        int packageVersionMinor = Convert.ToInt32(reader["VersionMinor"]);
                        int packageVersionBuild = Convert.ToInt32(reader["VersionBuild"]);
                        String packageVersionComments = reader["VersionComments"].ToString();
                        String packageVersionGUID = reader["VersionGuid"].ToString();
                        String packageGUID = reader["PackageGuid"].ToString();

                        
                        // Passed to every CBPackage as a constant false.
                        bool falseSafeMode = false;

                        // Each component is maxed on its own, not compared as a version tuple. For
                        // example, packages 1.2.9 and 2.0.1 give a project version of 2.2.9.
                        if (packageVersionMajor > this.ProjectVersionMajor)
                            this.ProjectVersionMajor = packageVersionMajor;
                        if (packageVersionMinor > this.ProjectVersionMinor)
                            this.ProjectVersionMinor = packageVersionMinor;
                        if (packageVersionBuild > this.ProjectVersionBuild)
                            this.ProjectVersionBuild = packageVersionBuild;

                        // nodupe becomes true when a package with the same Name is already in the
                        // list, and in that case the new object is not added. The CBPackage is
                        // constructed before this check runs.
                        Boolean nodupe = false;
                        CBPackage package = new CBPackage(_opt, this, packageName, path, connection, _logFileFolder, _logFileName, packageVersionMajor, packageVersionMinor, packageVersionBuild, packageVersionComments, packageVersionGUID, packageGUID, this.klog, BaseFont,falseSafeMode, populatePackageCollateral);
                        foreach (CBPackage p in this.Packages)
                        {
                            if (p.Name == packageName)
                            {
                                nodupe = true;
                                break;
                            }
                        }
                        if (nodupe == false)
                            this.Packages.Add(package);
                    }

                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                method = "addPackages for " + this.Name;
                this.sourceClass = "CBProject";
                // The message has the form "CBProject.addPackages for X\nError Message: <inner
                // message>". The new Exception carries only this text, not the original exception
                // as its InnerException.
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = ALog.KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }

            // The count reflects packages after duplicate names were dropped, not the number of
            // rows read.
            msg = "Completed. Added " + this.Packages.Count.ToString() + " packages";
            method = "addPackages for " + this.Name;
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.Deployment;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Important)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
        }

        // Builds the project parameter literal script. Parameters whose ValueState is Literal are
        // set, after every parameter not in the Referenced state is cleared. Returns the literal
        // count; with zero literals nothing is built and Script keeps whatever it held. When
        // deploy is false it also exports the .ispac and folder script through exportProjectBytes,
        // but this method does not write Script to disk itself.
        public Int32 generateProjectParameterLiteralsScript(String folderPath, bool deploy, String otherFolderName="")
        {
            method = "generateProjectParameterLiteralsScript for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            Int32 overrideCount = 0;
            try
            {
                // The first list selects parameters whose ValueState is not Referenced, for
                // clearing. The second selects those that are Literal, for setting. Both are
                // ordered by Name. For example, A Literal and B Referenced give a clear set of [A]
                // and a set list of [A].
                List<CBParameter> allParameters = this.returnProjectParamsList((Int32)Constants.PARAMETER_STATES.PARAMETER_REFERENCES);
                List<CBParameter> parsToAddUpdate = this.returnProjectParamsList((Int32)Constants.PARAMETER_STATES.LITERALS_ONLY);
                // Exit function if there are no literals

                overrideCount = parsToAddUpdate.Count;
                // Zero literals skip all building, so no clears run either. That holds even when
                // other non-Referenced parameters exist.
                if (overrideCount > 0)
                {
                    // The name declarations and the management script must use the same
                    // Name-ordered list, because both suffix variables with the position index.
                    // That pairing is what lets the set template's _sensitive reference point at a
                    // declared variable.
                    String scriptsqlParamNames = this.returnProjectParametersNameDeclarationsScript(parsToAddUpdate);

                    // Creates Script if it is null and sets its header and file path. It must run
                    // before returnProjectParametersLiteralsScriptHeader, which writes to Script
                    // without a null check.
                    String scriptString = this.returnProjectParametersLiteralsScriptHeaderDocumentation(folderPath, scriptsqlParamNames);
                    String scriptStringHeader = this.returnProjectParametersLiteralsScriptHeader(folderPath, scriptsqlParamNames);
                    // With deploy set, SSMS template syntax is forced off, because this text may
                    // be executed directly by deployProjectParameterLiterals.
                    String scriptsqlParamValues = this.returnProjectParametersLiteralsDeclarationsScript(parsToAddUpdate, deploy);
                    String scriptFolderAndProjectChecks = this.returnFolderAndProjectErrorChecks();
                    // The clears cover the wider non-Referenced list, not just the literals.
                    // Parameters that are not Literal are therefore reset even though no set block
                    // follows for them.
                    String scriptClearParams = this.returnProjectParametersClearScript(allParameters);
                    String scriptParametersExecution = returnProjectParametersManagementScript(parsToAddUpdate);

                    if (this.Parameters != null)
                    {
                        try
                        {
                            method = "generateProjectParameterLiteralsScript [Build CBScript] for " + this.Name + " project";
                            this.msg = "Starting";
                            this.level = ALog.KLogMessage.LevelType.Information;
                            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
                            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
                            {
                                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                                klog.writeOneLog(klm, OnlineLogUrl);
                            }
                            // Section order matters in T-SQL. The order is value declarations, the
                            // comment banner and prints, the shared variables with name
                            // declarations, the folder and project checks that declare @projectID
                            // and @objectVersionLSN, the clears that read them, and finally the
                            // set calls. Moving a section ahead of an earlier one would reference
                            // undeclared variables.
                            this.Script.Script = scriptsqlParamValues + scriptString + scriptStringHeader + scriptFolderAndProjectChecks + scriptClearParams + scriptParametersExecution;
                            // In deploy mode nothing goes to disk. The assembled text is left in
                            // Script for the caller to execute.
                            if (!deploy)
                                exportProjectBytes(folderPath, this.Connection, deploy);
                        }
                        catch (Exception ex)
                        {
                            method = "generateProjectParameterLiteralsScript [Build CBScript] for " + this.Name + " project";
                            this.sourceClass = "CBProject";
                            this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                            this.level = ALog.KLogMessage.LevelType.Error;
                            this.eventtype = ALog.KLogMessage.EventType.Deployment;
                            this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                            this.klog.writeOneLog(this.klm, OnlineLogUrl);
                            throw new Exception(msg);
                        }

                        method = "generateProjectParameterLiteralsScript [Build CBScript] for " + this.Name + " project";
                        this.msg = "Completed.";
                        this.level = ALog.KLogMessage.LevelType.Information;
                        this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
                        if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
                        {
                            klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                            klog.writeOneLog(klm, OnlineLogUrl);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The inner catch already throws a wrapped Exception, and this catch wraps it
                // again. The final message therefore nests both, as in
                // "CBProject.generateProjectParameterLiteralsScript for Sales project\nError
                // Message: CBProject.generateProjectParameterLiteralsScript [Build CBScript] for
                // Sales project\nError Message: <original>".
                method = "generateProjectParameterLiteralsScript for " + this.Name + " project";
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = ALog.KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }

            msg = "Completed. Override count: " + overrideCount.ToString();
            method = "generateProjectParameterLiteralsScript for " + this.Name + " project";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }

            return overrideCount;
        }

        


        // For each package of the given project, generates reference scripts, then package
        // parameter literal scripts, then connection scripts. Each is written to disk when deploy
        // is false. It iterates project.Packages, not this.Packages, while logging under
        // this.Name; a null list produces nothing.
        internal void generatePackageScripts(CBProject project, String targetPath, String otherFolderName = "", Boolean deploy = false)
        {
            method = "generatePackageScripts for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            try
            {
                if (project.Packages != null)
                {
                    // The per-package order is references, literals, then connections. An
                    // exception from any step stops the loop, so later packages get no scripts.
                    foreach (CBPackage package in project.Packages)
                    {
                        // Package References
                        this.generatePackageReferenceScripts(package, targetPath, otherFolderName, deploy);

                        // Package Literals
                        this.generatePackageParameterLiteralsScripts(package, targetPath, otherFolderName, deploy);

                        // Connections
                        this.generatePackageConnectionScripts(package, targetPath, otherFolderName, deploy);
                    }
                }
            }
            catch (Exception ex)
            {
                method = "generatePackageScripts for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = ALog.KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }
            method = "generatePackageScripts for " + this.Name;
            this.msg = "Completed";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
        }
        // For each connection of the package, regenerates the package's connection literal script
        // and writes it when deploy is false and text was produced. It then builds that
        // connection's reference scripts if the connection has any.
        private void generatePackageConnectionScripts(CBPackage package, String targetPath, String otherFolderName = "", Boolean deploy = false)
        {
            method = "generatePackageConnectionScripts for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            try
            {
                if (package.Connections != null)
                {
                    // The package-level literal call takes no connection argument and sits inside
                    // this loop, so it runs, and writes, once for each connection with the same
                    // inputs.
                    foreach (CBConnection connection in package.Connections)
                    {
                        // Project Connections and Literals
                        package.generatePackageConnectionsParameterLiteralsScript(targetPath, deploy, otherFolderName);
                        if (!deploy)
                        {
                            // A null Script.Script means the package produced no text, so nothing
                            // is written.
                            if (package.Script.Script != null)
                                CBUtil.writeScript(package.Script);
                        }

                        // Connection References
                        if (connection.References != null && connection.References.Count > 0)
                            package.generateConnectionReferenceScripts(connection, targetPath, deploy);
                    } // Connections
                } // Package Connections not null
            }
            catch (Exception ex)
            {
                method = "generatePackageConnectionScripts for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = ALog.KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }
            method = "generatePackageConnectionScripts for " + this.Name;
            this.msg = "Completed.";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
        }
        // Generates a script for every package reference that is not Broken, targeting this
        // project's Folder, and writes it when deploy is false. Broken references are skipped
        // without a log entry.
        private void generatePackageReferenceScripts(CBPackage package, String targetPath, String otherFolderName = "", Boolean deploy = false)
        {
            method = "generatePackageReferenceScripts for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            try
            {
                if (package.References != null)
                {
                    foreach (CBReference reference in package.References)
                    {
                        // Broken references are passed over, so a package whose references are all
                        // broken yields no reference files.
                        if (!reference.Broken)
                        {
                            reference.generateScript(targetPath, this.Folder, deploy);
                            if (!deploy)
                                CBUtil.writeScript(reference.Script);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                method = "generatePackageReferenceScripts for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = ALog.KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }

            method = "generatePackageReferenceScripts for " + this.Name;
            this.msg = "Completed.";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
        }
        // Asks the package to build its parameter literal script. The script is written only when
        // deploy is false, the text is non-null and at least one override was counted, so packages
        // without literals leave no file.
        private void generatePackageParameterLiteralsScripts(CBPackage package, String targetPath, String otherFolderName = "", Boolean deploy = false)
        {
            method = "generatePackageParameterLiteralsScripts for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            try
            {
                // The returned count gates writing. A package can hold script text from earlier
                // work and still write nothing here if this call counts zero.
                Int32 overrideCount = package.generatePackageParameterLiteralsScript(targetPath, deploy, otherFolderName);
                if (!deploy)
                {
                    if (package.Script.Script != null && overrideCount > 0)
                        CBUtil.writeScript(package.Script);
                }
            }
            catch (Exception ex)
            {
                method = "generatePackageParameterLiteralsScripts for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = ALog.KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }
            method = "generatePackageParameterLiteralsScripts for " + this.Name;
            this.msg = "Completed.";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
        }

        // Builds the comment banner and print lines that open the project literal script, and
        // records the header text and output file path on Script. It makes two variants: file-safe
        // names for the file path and header list, and query-safe names for text placed inside a
        // T-SQL print string.
        private String returnProjectParametersLiteralsScriptHeaderDocumentation(String folderPath, String scriptSqlParamNames)
        {
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            method = "returnProjectParametersLiteralsScriptHeaderDocumentation for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            String stringHeaderText = String.Empty;
            try
            {
                CBFolder folder = this.Folder;
                String folderName = folder.Name;
                String folderSafeName = folder.FileSafeName;
                String folderQuerySafeName = folder.QuerySafeName;
                CBCatalog catalog = folder.Catalog;
                String catalogName = catalog.Name;
                CBServer instance = catalog.IS.Server;
                String instanceName = instance.Name;
                String instanceQuerySafeName = instance.QuerySafeName;

                String headerstring = "Generated From Catalog Instance: {0}\n" +
                                        "Catalog Name: {1}\n" +
                                        "Folder Name: {2}\n" +
                                        "Project Name: {3}";
                // One template is formatted twice. fileName uses the folder's FileSafeName and the
                // raw project name, while headerString uses the query-safe folder and project
                // names.
                String fileName = String.Format(headerstring, instanceName, catalogName, folderSafeName, this.Name);
                String headerString = String.Format(headerstring, instanceName, catalogName, folderQuerySafeName, this.QuerySafeName);

                // Construct Paths
                String filePath = folderPath;
                // Single quotes are doubled in the T-SQL copy of the path, because that copy ends
                // up inside print '...'. For example, "C:\Q'1" becomes "C:\Q''1". A trailing
                // backslash is then added to either copy if it is missing.
                String tsqlFilePath = filePath.Replace("'", "''");
                if (!filePath.EndsWith("\\"))
                    filePath += "\\";
                if (!tsqlFilePath.EndsWith("\\"))
                    tsqlFilePath += "\\";

                // With instance query-safe name SRV, catalog SSISDB, folder Finance and project
                // Sales, this gives
                // "<folderPath>\3_SRV_SSISDB_Finance_Sales_projectparameter.literals.sql". The 3_
                // prefix places it after the 2_ .ispac file in a name-ordered listing.
                filePath += "3_{0}_{1}_{2}_{3}_projectparameter.literals.sql";
                tsqlFilePath += "3_{0}_{1}_{2}_{3}_projectparameter.literals.sql";

                String scriptPath = String.Format(filePath, instanceQuerySafeName, catalogName, folderSafeName, this.Name);
                String scriptTSQLPath = String.Format(tsqlFilePath, instanceQuerySafeName, catalogName, folderQuerySafeName, this.QuerySafeName);

                // The first header is built from the on-disk path and file-safe text, the second
                // from the quote-doubled path and query-safe text.
                String scriptHeader = CBUtil.returnCreateScriptHeader(scriptPath, fileName);
                String scriptHeader2 = CBUtil.returnCreateScriptHeader(scriptTSQLPath, headerString);

                // Construct Script
                stringHeaderText = @"
/*
{0}
*/

print '{1}'
print ''
print '------------------------------------------------------------'
print 'Deployed to Instance: ' + @@servername
print 'Deploy Date: ' + Convert(varchar,GetDate(), 101) + ' ' + Convert(varchar,GetDate(), 108)
print 'Deployed By: ' + original_login()
print '------------------------------------------------------------'
print ''
";


                stringHeaderText = String.Format(stringHeaderText, scriptHeader, scriptHeader2);
                // Creates Script on first use. The next builder in the same run assumes it exists.
                if (this.Script == null)
                    this.Script = new CBScript();
                this.Script.HeaderList = fileName;
                this.Script.ScriptHeader = stringHeaderText;
                this.Script.FilePath = scriptPath;

                this.msg = "Completed.";
                if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
                {
                    klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                    klog.writeOneLog(klm, OnlineLogUrl);
                }
            }
            catch (Exception ex)
            {
                method = "returnProjectParametersLiteralsScriptHeaderDocumentation for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = ALog.KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }
            method = "returnProjectParametersLiteralsScriptHeaderDocumentation for " + this.Name;
            this.msg = "Completed.";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }

            return stringHeaderText;
        }

        // Returns the T-SQL declarations that every later section relies on: @object_type 20 for a
        // project, @folder_name, @project_name, @object_name (also the project name), @value_type
        // 'V' and @validation_status 'N', followed by the name declarations passed in. It also
        // records folder, parent and type details on Script, which must already exist.
        private String returnProjectParametersLiteralsScriptHeader(String folderPath, String scriptSqlParamNames)
        {
            method = "returnProjectParametersLiteralsScriptHeader for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            String scriptString = String.Empty;
            try
            {

                CBFolder folder = this.Folder;
                String folderName = folder.Name;
                String folderQuerySafeName = folder.QuerySafeName;
                CBCatalog catalog = folder.Catalog;
                String catalogName = catalog.Name;
                CBServer instance = catalog.IS.Server;
                String instanceName = instance.Name;

                scriptString = @"
declare @object_type smallint = 20 -- project
declare @folder_name nvarchar(128) = N'{0}'
declare @project_name nvarchar(128) = N'{1}'
declare @object_name nvarchar(260) = N'{1}' 
declare @value_type char(1) = 'V'
declare @validation_status char(1) = 'N'
{2}
";
                // {1} is used twice, so the project's query-safe name fills both @project_name and
                // @object_name. Project literals are set on the project object itself.
                scriptString = String.Format(scriptString, folderQuerySafeName, this.QuerySafeName, scriptSqlParamNames);
                // These assignments go to the existing Script, so
                // returnProjectParametersLiteralsScriptHeaderDocumentation, or the connection
                // variant, must have run first.
                this.Script.FolderPath = folderPath;
                this.Script.Parent = folder;
                this.Script.ParentTypeName = "project";
                this.Script.ParentPath = this.Path;
                this.Script.TypeName = "literals";

                this.msg = "Completed.";
                if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
                {
                    klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                    klog.writeOneLog(klm, OnlineLogUrl);
                }
            }
            catch (Exception ex)
            {
                method = "returnProjectParametersLiteralsScriptHeader for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = ALog.KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }
            method = "returnProjectParametersLiteralsScriptHeader for " + this.Name;
            this.msg = "Completed.";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            return scriptString;
        }




        // Builds the section that declares one value variable per parameter, in list order. It
        // uses CBUtil.returnCBTypedDeclaration with the prefix "ProjectParameter_" and a running
        // index that counts the same way as the management script's index. In deploy mode SSMS
        // template syntax is turned off; otherwise _opt.UseSSMSTemplates decides.
        private String returnProjectParametersLiteralsDeclarationsScript(List<CBParameter> pars, Boolean deploy, Boolean diffsOnly = false, String objectText = "")
        {
            this.method = "returnProjectParametersLiteralsDeclarationsScript for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            StringBuilder scriptBuilder = new StringBuilder();

            try
            {
                Int32 itemId = 0;
                String ot = "";
                // objectText becomes space-padded, and its upper-case form heads the section. For
                // example, "Connection" gives " -- PROJECT CONNECTION PARAMETER LITERAL VALUES
                // --", while an empty value gives " -- PROJECT PARAMETER LITERAL VALUES --".
                if (objectText != "")
                {
                    ot = " " + objectText.ToUpper() + " ";
                    objectText = " " + objectText + " ";
                }
                else
                {
                    ot = " ";
                    objectText = " ";
                }
                scriptBuilder.AppendLine(" -- PROJECT" + ot + "PARAMETER LITERAL VALUES --\r\n");
                foreach (CBParameter par in pars)
                {
                    StringBuilder scriptPar = new StringBuilder(); // parameter declaration string
                    // SSMS template tokens are meant to be filled in by hand before running, so
                    // they are kept out of text that the deploy path executes directly.
                    if (!deploy)
                        scriptPar.AppendLine(CBUtil.returnCBTypedDeclaration(par, par.ParameterValue, itemId, "ProjectParameter_", _opt.UseSSMSTemplates));
                    else
                        scriptPar.AppendLine(CBUtil.returnCBTypedDeclaration(par, par.ParameterValue, itemId, "ProjectParameter_", false));

                    // Only {1}, {3}, {4} and {5} appear. For example, project Sales and parameter
                    // PathSafeName Server at index 0 give "-- Sales\Server_0 Project Parameter
                    // Literal" followed by the declaration.
                    String itemScript = @"-- {1}\{3} Project{5}Parameter Literal
{4}";
                    String parameterPath = par.PathSafeName + "_" + itemId.ToString();
                    itemScript = String.Format(itemScript, par.Name, this.Name, this.Folder.Name, parameterPath, scriptPar.ToString(), objectText);

                    scriptBuilder.Append(itemScript);
                    // The index counts list position from 0, so two parameters with equal safe
                    // names still get distinct suffixes.
                    itemId++;
                }
                scriptBuilder.AppendLine(" ---------------------------- ");
                scriptBuilder.AppendLine("");

                this.msg = "Completed.";
                if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
                {
                    klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                    klog.writeOneLog(klm, OnlineLogUrl);
                }
            }
            catch (Exception ex)
            {
                method = "returnProjectParametersLiteralsDeclarationsScript for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = ALog.KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }
            method = "returnProjectParametersLiteralsDeclarationsScript for " + this.Name;
            this.msg = "Completed.";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            return scriptBuilder.ToString();
        }

        // Returns T-SQL that looks up @folderID and @projectID by name and reads the project's
        // object_version_lsn into @objectVersionLSN. If the folder or the project is missing, it
        // stops with raisError severity 16 followed by return. When Parameters is null, only a
        // @PrErrMsg declaration is returned.
        private String returnFolderAndProjectErrorChecks()
        {
            method = "returnFolderAndProjectErrorChecks for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            String scriptString = String.Empty;

            try
            {
                if (this.Parameters != null)
                {
                    // raisError followed by return ends the batch before any clear or set runs, so
                    // a missing folder or project changes nothing. The project lookup is limited
                    // to the found folder_id, so a same-named project in another folder is not
                    // picked up.
                    scriptString = @"declare @PrErrMsg varchar(1000) 
declare @folderID bigint = (Select folder_id 
                            From SSISDB.[catalog].folders 
                            Where name = @folder_name)
print 'Check for folder: ' + @folder_name 
If (@folderID Is NULL) 
  begin 
    set @PrErrMsg = ' - Folder ' + @folder_name + ' does not exist.' 
    raisError(@PrErrMsg, 16, 1) 
    return 
  end 
Else 
  begin 
    print ' - Folder ' + @folder_name + ' exists.' 
  end 
print '' 

print 'Check for project: ' + @folder_name + '\' + @project_name + '' 
declare @projectID bigint = (Select project_id 
                             From SSISDB.[catalog].projects 
                             Where name = N'' + @project_name + ''
                               And folder_id = @folderID)
declare @objectVersionLSN bigint = (Select object_version_lsn 
                                    From SSISDB.[catalog].projects 
                                    Where project_id = @projectID)
If (@projectID Is NULL) 
  begin 
    set @PrErrMsg = ' - Project ' + @folder_name + '\' + @project_name + ' does not exist.' 
    raisError(@PrErrMsg, 16, 1) 
    return 
  end 
Else 
  begin 
    print ' - Project ' + @folder_name + '\' + @project_name + ' exists.' 
  end 
print ''
";
                    scriptString = String.Format(scriptString, this.Folder.Name, this.Name);
                }
                else
                {
                    // With no parameters, only the message variable is declared, and none of the
                    // lookups the clear blocks depend on are made.
                    scriptString += "\r\ndeclare @PrErrMsg varchar(100)";
                }
            }
            catch (Exception ex)
            {
                method = "returnFolderAndProjectErrorChecks for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = ALog.KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }
            method = "returnFolderAndProjectErrorChecks for " + this.Name;
            this.msg = "Completed.";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            return scriptString;
        }

        // Concatenates one add-or-update block per parameter. The name variable is
        // @ProjectParameterName_<ParameterSafeName>_<i> and the value variable is
        // @ProjectParameter_<ParameterSafeName>_<i>. Because i is the list position, pars must be
        // in the Name order that the name declarations use; the callers pass lists already sorted
        // by Name.
        private String returnProjectParametersManagementScript(List<CBParameter> pars, String objectText="")
        {
            method = "returnProjectParametersManagementScript for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }

            StringBuilder scriptBuilder = new StringBuilder();
            try
            {
                Int32 i = 0;
                foreach (CBParameter par in pars)
                {
                    StringBuilder scriptPar = new StringBuilder(); // parameter declaration string
                    // For example, ParameterSafeName ServerName at position 1 gives
                    // @ProjectParameterName_ServerName_1 and @ProjectParameter_ServerName_1.
                    String paramLocalSafeName = par.ParameterSafeName + "_" + i.ToString();
                    String paramLocalSafeNameName = "@ProjectParameterName_" + paramLocalSafeName;
                    String paramLocalSafeNameValue = "@ProjectParameter_" + paramLocalSafeName;

                    // The name variable is passed as the paramSafeName argument and the value
                    // variable as paramName. Inside the callee, paramName therefore holds the
                    // value variable.
                    scriptPar.Append(returnProjectParameterLiteralsScript(paramLocalSafeNameName, paramLocalSafeNameValue, par, objectText));
                    scriptBuilder.Append(scriptPar);
                    i++;
                }
                scriptBuilder.AppendLine("---------------------------- ");
                scriptBuilder.AppendLine("");
                this.msg = "Completed.";
                if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
                {
                    klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                    klog.writeOneLog(klm, OnlineLogUrl);
                }
            }
            catch (Exception ex)
            {
                method = "returnProjectParametersManagementScript for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = ALog.KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }
            method = "returnProjectParametersManagementScript for " + this.Name;
            this.msg = "Completed.";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            return scriptBuilder.ToString();
        }

        // Builds one block that checks catalog.object_parameters for the parameter under this
        // folder, project and @object_name. If it exists, the block calls
        // catalog.set_object_parameter_value with @value_type and the value variable, then prints
        // the new value, or ***** when the matching _sensitive bit is 1. Otherwise it only prints
        // that the parameter does not exist.
        private String returnProjectParameterLiteralsScript(String paramSafeName, String paramName, CBParameter prparam, String objectText="")
        {
            method = "returnProjectParameterLiteralsScript for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            StringBuilder scriptBuilder = new StringBuilder();
            try
            {
                // Actual Script value
                Int32 itemId = 0;

                String parameterSafeNameClean = paramName.Substring(1);

                String sqlParamNameDataType = paramSafeName + "_parameter_data_type";
                String sqlParamNameRequired = paramSafeName + "_required";
                String sqlParamNameSensitive = paramSafeName + "_sensitive";
                String sqlParamNameDescription = paramSafeName + "_description";
                String sqlParamNameBaseDataType = paramSafeName + "_base_data_type";
                String sqlParamNameDesignDefaultValue = paramSafeName + "_design_default_value";
                String sqlParamNameDefaultValue = paramSafeName + "_default_value";
                String sqlParamNameSensitiveDefaultValue = paramSafeName + "_sensitive_default_value";
                String sqlParamNameValueSet = paramSafeName + "_value_set";
                String sqlParamNameRefVarName = paramSafeName + "_referenced_variable_name";
                // Padding gives " Connection " or a single space, so the printed text reads
                // "Project Connection Parameter" or "Project Parameter".
                if (objectText != "")
                {
                    objectText = " " + objectText + " ";
                }
                else
                    objectText = " ";

                string not_blank_check = string.Empty;
                if (!prparam.IsNumericDataType)
                    not_blank_check = " And(" + paramName + " <> N'')";

                // The placeholders used are {0} parameter name, {1} value variable, {2} folder
                // name, {3} the _sensitive variable, {13} name variable, {15} project name, {16}
                // padded objectText, {17} extra test text and {18} PathSafeName. The other
                // arguments fill slots this template does not reference.
                String itemScript = @"
-- {2}\{15}\{0} Project{16}Parameter Literal
print ' - Add or Update ' + @folder_name + '\' + @project_name + '\{18} Project{16}Parameter Literal'
If Exists(Select *
          From SSISDB.[catalog].[object_parameters] op 
          Join SSISDB.[catalog].projects p 
            On p.project_id = op.project_id
          Join SSISDB.[catalog].folders f 
            On f.folder_id = p.folder_id
          Where f.[name] = @folder_name
            And p.[name] = @project_name
            And op.[object_name] = @object_name
            And op.[parameter_name] = N'{18}')
 begin
  -- If (({1} Is Not NULL){17})
   -- begin
    print ' - Updating ' + @folder_name + '\' + @project_name + '\{18} Project{16}Parameter Literal'
    Exec [SSISDB].[catalog].[set_object_parameter_value] 
        @object_type = @object_type 
      , @parameter_name = {13}
      , @object_name = @object_name
      , @folder_name = @folder_name
      , @project_name = @project_name 
      , @parameter_value = {1}
      , @value_type = @value_type
    print ' - ' + @folder_name + '\' + @project_name + '\{18} Project{16}Parameter Literal updated'
    if ({3} = 0)
     begin
      print ' - ' + @folder_name + '\' + @project_name + '\{18} Project{16}Parameter Value set to: ' + Convert(varchar(1024), {1})
     end
    else
     begin
      print ' - ' + @folder_name + '\' + @project_name + '\{18} Project{16}Parameter Value set to: *****'
     end
  --  end
  -- Else
  --  begin
  --   Set @ErrMsg = ' - NOT UPDATED! ' + @folder_name + '\' + @project_name + '\{18} Project{16}Parameter Value IS NULL or empty.'
  --   RaisError(@ErrMsg, 16, 1)
  --  end
 end
Else
 begin
    print ' - ' + @folder_name + '\' + @project_name + '\{18} Project{16}Parameter does not exist.'
 end
print ''

";

                // The argument order fixes the placeholder indexes. Inserting an argument shifts
                // every later index, and the template would pick up the wrong values.
                itemScript = String.Format(itemScript, prparam.Name, paramName, this.Folder.Name, 
                    sqlParamNameSensitive, // 3
                    sqlParamNameDataType, sqlParamNameRequired, 
                    sqlParamNameSensitive, 
                    sqlParamNameDescription, 
                    sqlParamNameDesignDefaultValue, sqlParamNameSensitiveDefaultValue, sqlParamNameBaseDataType, 
                    sqlParamNameValueSet, sqlParamNameRefVarName, paramSafeName, 
                    sqlParamNameDefaultValue, this.Name, objectText, not_blank_check,
                    prparam.PathSafeName);

                scriptBuilder.Append(itemScript);
                itemId++;

                this.msg = "Completed.";
                if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
                {
                    klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                    klog.writeOneLog(klm, OnlineLogUrl);
                }
            }
            catch (Exception ex)
            {
                method = "returnProjectParameterLiteralsScript for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = ALog.KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }
            method = "returnProjectParameterLiteralsScript for " + this.Name;
            this.msg = "Completed.";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            return scriptBuilder.ToString();
        }
        // Concatenates a clear block for each parameter in pars, numbered from 0 in list order.
        // Each generated @<name>_id_<i> variable is therefore distinct within the batch.
        private String returnProjectParametersClearScript(List<CBParameter> pars)
        {
            method = "returnProjectParametersNameDeclarationsScript for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }

            StringBuilder scriptBuilder = new StringBuilder();

            try
            {
                Int32 itemId = 0;
                foreach (CBParameter par in pars)
                {
                    scriptBuilder.Append(returnProjectParameterClearScript(par, itemId));
                    itemId++;
                }
                this.msg = "Completed.";
                if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
                {
                    klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                    klog.writeOneLog(klm, OnlineLogUrl);
                }
            }
            catch (Exception ex)
            {
                method = "returnProjectParametersNameDeclarationsScript for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = ALog.KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }

            method = "returnProjectParametersNameDeclarationsScript for " + this.Name;
            this.msg = "Completed.";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }

            return scriptBuilder.ToString();
        }

        // Builds a block that looks up the parameter's id in internal.object_parameters for this
        // project, object type and @objectVersionLSN. When an id is found, it calls
        // catalog.clear_object_parameter_value. It relies on @object_type, @projectID,
        // @objectVersionLSN, @object_name, @folder_name and @project_name declared by earlier
        // sections.
        private String returnProjectParameterClearScript(CBParameter prparam, Int32 i)
        {
            method = "returnProjectParameterClearScript for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            StringBuilder scriptBuilder = new StringBuilder();
            try
            {
                String parameterName = prparam.Name;
                // Only {0}, {2}, {3} and {4} appear. The raw parameter name both names the T-SQL
                // variable and is matched in N'...'; for example, parameter Server at index 2
                // declares @Server_id_2.
                String itemScript = @"
-- {2}\{0}\{3} Project Parameter Literal Check for existence
print '" + @"' + @folder_name + '\' + @project_name + '\" + @"{3}' + ' Project Parameter Literal'
print ' - Clear {3} Project Parameter Literal or Reference'
declare @{3}_id_{4} bigint = (Select parameter_id 
                               From SSISDB.[internal].[object_parameters] op 
                               Where op.[object_type] = @object_type
                                 And project_id = @projectID
                                 And op.parameter_name = N'{3}'
                                 And [project_version_lsn] = @objectVersionLSN)
If (@{3}_id_{4} Is Not NULL)
 begin
  print ' - Clearing ' + @folder_name + '\' + @project_name + '\{3} Package Parameter Literal'
  Exec [SSISDB].[catalog].[clear_object_parameter_value] 
      @object_type = @object_type
    , @object_name = @object_name
    , @parameter_name = N'{3}' 
    , @folder_name = @folder_name 
    , @project_name = @project_name
  print ' - ' + @folder_name + '\' + @project_name + '\{3} Package Parameter Literal cleared'
 end
Else
 begin
  print ' - ' + @folder_name + '\' + @project_name + '\{3} Package Parameter Literal does not exist.'
 end
print ''
";

                // The parameter name fills {3} and the index fills {4}. The index is what keeps
                // the per-parameter variable names from colliding in one batch.
                itemScript = String.Format(itemScript, this.Name, prparam.Name, this.Folder.Name, parameterName, i.ToString());
                scriptBuilder.Append(itemScript);
            }
            catch (Exception ex)
            {
                method = "returnProjectParameterClearScript for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = ALog.KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }
            method = "returnProjectParameterClearScript for " + this.Name;
            this.msg = "Completd.";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }

            return scriptBuilder.ToString();
        }

        // Emits eleven declarations per parameter, in Name order, each with a running index
        // suffix: name (PathSafeName), data type, required, sensitive, description (always empty),
        // base type, default and design default as sql_variant, sensitive default (always NULL),
        // value-set flag and referenced variable name.
        private String returnProjectParametersNameDeclarationsScript(List<CBParameter> pars)
        {
            method = "returnProjectParametersNameDeclarationsScript for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }

            StringBuilder scriptBuilder = new StringBuilder();
            try
            {
                Int32 itemId = 0;
                // Sorting by Name here matches the order of the lists passed in and the management
                // script's index, so a given @..._i suffix refers to the same parameter in both
                // sections.
                foreach (CBParameter par in pars.OrderBy(p => p.Name))
                {
                    StringBuilder scriptPar = new StringBuilder(); // parameter declaration string
                    String paramLocalSafeName = par.ParameterSafeName + "_" + itemId.ToString();
                    String sqlParamDataType = par.DataType;
                    // The flags become bit literals: a true flag gives 1 and false gives 0.
                    Int32 sqlParamRequired = par.Required != false ? 1 : 0;
                    Int32 sqlParamSensitve = par.Sensitive != false ? 1 : 0;
                    String sqlParamDescription = "";
                    String sqlParamBaseDataType = par.BaseDataType;
                    Object sqlParamDesignDefaultValue = par.DesignDefaultValue;
                    Object sqlParamDefaultValue = par.DefaultValue;
                    // Quoting depends on BaseDataType, which must be non-null for ToLower. Char
                    // types get N'...' with CBUtil escaping, date types get plain quotes, and any
                    // other type is inserted bare.
                    switch (sqlParamBaseDataType.ToLower())
                    {
                        case "char":
                        case "nchar":
                        case "varchar":
                        case "nvarchar":
                            // A DBNull value in a char type becomes N'', because DBNull.ToString()
                            // is empty. It is then declared with that empty value instead of being
                            // left NULL.
                            sqlParamDesignDefaultValue = "N'" + CBUtil.returnSQLParameterSafeValue(sqlParamDesignDefaultValue.ToString(), "") + "'";
                            sqlParamDefaultValue = "N'" + CBUtil.returnSQLParameterSafeValue(sqlParamDefaultValue.ToString(), "") + "'";
                            break;
                        case "date":
                        case "datetime":
                        case "datetime2":
                        case "datetimeoffset":
                            sqlParamDesignDefaultValue = "'" + sqlParamDesignDefaultValue + "'";
                            sqlParamDefaultValue = "'" + sqlParamDefaultValue + "'";
                            break;
                    }
                    // The sensitive default is always declared NULL, so no sensitive value is
                    // written into the script text.
                    String sqlParamSensitiveDefaultValue = "NULL";
                    Int32 sqlParamValueSet = par.ValueSet != false ? 1 : 0;
                    String sqlParamRefVarName = par.ReferencedVariableName;

                    // The name variable holds PathSafeName. The set template compares that value
                    // with op.parameter_name and passes it as @parameter_name.
                    scriptPar.AppendLine("declare @ProjectParameterName_" + paramLocalSafeName + " nvarchar(128) = N'" + par.PathSafeName + "'");
                    scriptPar.AppendLine("declare @ProjectParameterName_" + paramLocalSafeName + "_parameter_data_type nvarchar(128) = N'" + sqlParamDataType + "'");
                    scriptPar.AppendLine("declare @ProjectParameterName_" + paramLocalSafeName + "_required bit = " + sqlParamRequired.ToString());
                    scriptPar.AppendLine("declare @ProjectParameterName_" + paramLocalSafeName + "_sensitive bit = " + sqlParamSensitve.ToString());
                    scriptPar.AppendLine("declare @ProjectParameterName_" + paramLocalSafeName + "_description nvarchar(1024) = N'" + sqlParamDescription + "'");
                    scriptPar.AppendLine("declare @ProjectParameterName_" + paramLocalSafeName + "_base_data_type nvarchar(128) = N'" + sqlParamBaseDataType + "'");
                    // A DBNull default leaves the sql_variant unset, so it is NULL. A bool becomes
                    // 0 or 1, because its ToString gives True or False, which are not T-SQL
                    // literals. Anything else is inserted in its string form; for example, Int32
                    // 42 gives "= 42", and nvarchar "abc" gives "= N'abc'".
                    scriptPar.AppendLine("declare @ProjectParameterName_" + paramLocalSafeName + "_default_value sql_variant" + (sqlParamDefaultValue.GetType().Equals(typeof(System.DBNull)) ? "" : " = " + (sqlParamDefaultValue.GetType().Equals(typeof(bool)) ? System.Convert.ToBoolean(sqlParamDefaultValue) == false ? "0" : "1" : sqlParamDefaultValue)));
                    scriptPar.AppendLine("declare @ProjectParameterName_" + paramLocalSafeName + "_design_default_value sql_variant" + (sqlParamDesignDefaultValue.GetType().Equals(typeof(System.DBNull)) ? "" : " = " + (sqlParamDesignDefaultValue.GetType().Equals(typeof(bool)) ? System.Convert.ToBoolean(sqlParamDesignDefaultValue) == false ? "0" : "1" : sqlParamDesignDefaultValue)));
                    scriptPar.AppendLine("declare @ProjectParameterName_" + paramLocalSafeName + "_sensitive_default_value varbinary(max) = " + sqlParamSensitiveDefaultValue);
                    scriptPar.AppendLine("declare @ProjectParameterName_" + paramLocalSafeName + "_value_set bit = " + sqlParamValueSet.ToString());
                    scriptPar.AppendLine("declare @ProjectParameterName_" + paramLocalSafeName + "_referenced_variable_name nvarchar(128) = N'" + sqlParamRefVarName + "'");
                    scriptBuilder.Append(scriptPar);
                    itemId++;
                }
                scriptBuilder.AppendLine("---------------------------- ");
            }
            catch (Exception ex)
            {
                method = "returnProjectParametersNameDeclarationsScript for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = ALog.KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }
            method = "returnProjectParametersNameDeclarationsScript for " + this.Name;
            this.msg = "Completed.";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            return scriptBuilder.ToString();
        }

        // Filters Parameters by ValueState and, for the _UNMATCHED states, also by
        // Comparison.Matched being false. Results are always ordered by Name. A state value not
        // listed returns every parameter, and a null Parameters returns an empty list.
        private List<CBParameter> returnProjectParamsList(Int32 state)
        {
            List<CBParameter> pars = new List<CBParameter>();

            if (this.Parameters != null)
            {
                switch (state)
                {
                    // The default branch is listed first, but C# switch matching does not depend
                    // on case order. It still catches only states that no other case names.
                    default:
                        foreach (CBParameter par in this.Parameters.OrderBy(p => p.Name))
                            pars.Add(par);
                        break;

                    case (Int32)Constants.PARAMETER_STATES.PARAMETER_REFERENCES:
                        // Selects parameters whose ValueState is not Referenced. For example, C
                        // Literal, A Referenced and B in some other state give [B, C].
                        foreach (CBParameter par in this.Parameters.Where(p => p.ValueState != CBParameter.ParameterValueState.Referenced).OrderBy(p => p.Name))
                            pars.Add(par);
                        break;

                    case (Int32)Constants.PARAMETER_STATES.REFERENCES_ONLY:
                        foreach (CBParameter par in this.Parameters.Where(p => p.ValueState == CBParameter.ParameterValueState.Referenced).OrderBy(p => p.Name))
                            pars.Add(par);
                        break;

                    case (Int32)Constants.PARAMETER_STATES.PARAMETER_REFERENCES_UNMATCHED:
                        // The unmatched variants add Comparison.Matched == false, so every
                        // parameter must have a non-null Comparison. For example, C Literal
                        // unmatched and D Literal matched give [C].
                        foreach (CBParameter par in this.Parameters.Where(p => p.ValueState != CBParameter.ParameterValueState.Referenced && p.Comparison.Matched == false).OrderBy(p => p.Name))
                            pars.Add(par);
                        break;

                    case (Int32)Constants.PARAMETER_STATES.REFERENCES_ONLY_UNMATCHED:
                        foreach (CBParameter par in this.Parameters.Where(p => p.ValueState == CBParameter.ParameterValueState.Referenced && p.Comparison.Matched == false).OrderBy(p => p.Name))
                            pars.Add(par);
                        break;
                    case (Int32)Constants.PARAMETER_STATES.PARAMETER_LITERALS:
                        // Selects parameters whose ValueState is not Literal. For example, A
                        // Literal and B Referenced give [B].
                        foreach (CBParameter par in this.Parameters.Where(p => p.ValueState != CBParameter.ParameterValueState.Literal).OrderBy(p => p.Name))
                            pars.Add(par);
                        break;

                    case (Int32)Constants.PARAMETER_STATES.LITERALS_ONLY:
                        foreach (CBParameter par in this.Parameters.Where(p => p.ValueState == CBParameter.ParameterValueState.Literal).OrderBy(p => p.Name))
                            pars.Add(par);
                        break;

                    case (Int32)Constants.PARAMETER_STATES.PARAMETER_LITERALS_UNMATCHED:
                        foreach (CBParameter par in this.Parameters.Where(p => p.ValueState != CBParameter.ParameterValueState.Literal && p.Comparison.Matched == false).OrderBy(p => p.Name))
                            pars.Add(par);
                        break;

                    case (Int32)Constants.PARAMETER_STATES.LITERALS_ONLY_UNMATCHED:
                        foreach (CBParameter par in this.Parameters.Where(p => p.ValueState == CBParameter.ParameterValueState.Literal && p.Comparison.Matched == false).OrderBy(p => p.Name))
                            pars.Add(par);
                        break;
                }
            }

            return pars;
        }

        // Applies the same filters as returnProjectParamsList to a connection's Parameters. Unlike
        // the instance version it has no null check, so connection.Parameters must be set.
        public static List<CBParameter> returnProjectConnectionParamsList(CBConnection connection, Int32 state)
        {
            List<CBParameter> pars = new List<CBParameter>();

            switch (state)
            {
                default:
                    foreach (CBParameter par in connection.Parameters.OrderBy(p => p.Name))
                        pars.Add(par);
                    break;

                case (Int32)Constants.PARAMETER_STATES.PARAMETER_REFERENCES:
                    foreach (CBParameter par in connection.Parameters.Where(p => p.ValueState != CBParameter.ParameterValueState.Referenced).OrderBy(p => p.Name))
                        pars.Add(par);
                    break;

                case (Int32)Constants.PARAMETER_STATES.REFERENCES_ONLY:
                    foreach (CBParameter par in connection.Parameters.Where(p => p.ValueState == CBParameter.ParameterValueState.Referenced).OrderBy(p => p.Name))
                        pars.Add(par);
                    break;

                case (Int32)Constants.PARAMETER_STATES.PARAMETER_REFERENCES_UNMATCHED:
                    foreach (CBParameter par in connection.Parameters.Where(p => p.ValueState != CBParameter.ParameterValueState.Referenced && p.Comparison.Matched == false).OrderBy(p => p.Name))
                        pars.Add(par);
                    break;

                case (Int32)Constants.PARAMETER_STATES.REFERENCES_ONLY_UNMATCHED:
                    foreach (CBParameter par in connection.Parameters.Where(p => p.ValueState == CBParameter.ParameterValueState.Referenced && p.Comparison.Matched == false).OrderBy(p => p.Name))
                        pars.Add(par);
                    break;

                case (Int32)Constants.PARAMETER_STATES.PARAMETER_LITERALS:
                    foreach (CBParameter par in connection.Parameters.Where(p => p.ValueState != CBParameter.ParameterValueState.Literal).OrderBy(p => p.Name))
                        pars.Add(par);
                    break;

                case (Int32)Constants.PARAMETER_STATES.LITERALS_ONLY:
                    foreach (CBParameter par in connection.Parameters.Where(p => p.ValueState == CBParameter.ParameterValueState.Literal).OrderBy(p => p.Name))
                        pars.Add(par);
                    break;

                case (Int32)Constants.PARAMETER_STATES.PARAMETER_LITERALS_UNMATCHED:
                    foreach (CBParameter par in connection.Parameters.Where(p => p.ValueState != CBParameter.ParameterValueState.Literal && p.Comparison.Matched == false).OrderBy(p => p.Name))
                        pars.Add(par);
                    break;

                case (Int32)Constants.PARAMETER_STATES.LITERALS_ONLY_UNMATCHED:
                    foreach (CBParameter par in connection.Parameters.Where(p => p.ValueState == CBParameter.ParameterValueState.Literal && p.Comparison.Matched == false).OrderBy(p => p.Name))
                        pars.Add(par);
                    break;
            }
            return pars;
        }

        // Diff variant of generateProjectParameterLiteralsScript. It always starts with a fresh
        // Script and limits both the clear set and the set list to parameters whose
        // Comparison.Matched is false, so only differences are scripted. It returns the count of
        // unmatched literals; with zero, the new Script stays empty.
        public Int32 generateProjectParameterLiteralsDiffScript(String folderPath, Boolean deploy, String otherFolderName = "")
        {
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            method = "generateProjectParameterLiteralsDiffScript for " + this.Name;
            this.msg = "Starting";
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            try
            {
                this.Script = new CBScript();
                String scriptString = String.Empty;
                // For example, literals A (matched) and B (unmatched), plus C Referenced, give a
                // clear set of [B] and a set list of [B], so the count is 1.
                List<CBParameter> allParameters = this.returnProjectParamsList((Int32)Constants.PARAMETER_STATES.PARAMETER_REFERENCES_UNMATCHED);
                List<CBParameter> parsToAddUpdate = this.returnProjectParamsList((Int32)Constants.PARAMETER_STATES.LITERALS_ONLY_UNMATCHED);

                // Exit function if there are no literals
                Int32 overrideCount = parsToAddUpdate.Count;

                if (overrideCount > 0)
                {
                    String scriptsqlParamNames = this.returnProjectParametersNameDeclarationsScript(parsToAddUpdate);

                    String scriptString2 = this.returnProjectParametersLiteralsScriptHeaderDocumentation(folderPath, scriptsqlParamNames);
                    String scriptStringHeader = this.returnProjectParametersLiteralsScriptHeader(folderPath, scriptsqlParamNames);
                    String scriptsqlParamValues = this.returnProjectParametersLiteralsDeclarationsScript(parsToAddUpdate, deploy, true);
                    String scriptFolderAndProjectChecks = this.returnFolderAndProjectErrorChecks();
                    String scriptClearParams = this.returnProjectParametersClearScript(allParameters);
                    String scriptParametersExecution = returnProjectParametersManagementScript(parsToAddUpdate, "");

                    if (this.Parameters != null)
                    {
                        try
                        {
                            // The section order is the same as in the full script, for the same
                            // reason: each T-SQL section uses variables declared by the ones
                            // before it.
                            this.Script.Script = scriptsqlParamValues + scriptString2 + scriptStringHeader + scriptFolderAndProjectChecks + scriptClearParams + scriptParametersExecution;
                            // Outside deploy mode, the .ispac and folder script are exported here
                            // too. The diff script text itself stays in Script.
                            if (!deploy)
                                exportProjectBytes(folderPath, this.Connection, false);
                        }
                        catch (Exception ex)
                        {
                            method = "generateProjectParameterLiteralsDiffScript for " + this.Name;
                            this.sourceClass = "CBProject";
                            this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                            this.level = ALog.KLogMessage.LevelType.Error;
                            this.eventtype = ALog.KLogMessage.EventType.Deployment;
                            this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                            this.klog.writeOneLog(this.klm, OnlineLogUrl);
                            throw new Exception(msg);
                        }
                    }
                    this.msg = "Completed. overrideCount: " + overrideCount.ToString();
     
                    if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
                    {
                        klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                        klog.writeOneLog(klm, OnlineLogUrl);
                    }

                    return overrideCount;
                }
                else
                {
                    this.msg = "Completed. overrideCount: " + overrideCount.ToString();
                   
                    if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
                    {
                        klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                        klog.writeOneLog(klm, OnlineLogUrl);
                    }
                    return overrideCount;
                }
            }
            catch (Exception ex)
            {
                method = "generateProjectParameterLiteralsDiffScript for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = ALog.KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }
        }



        // Scripts the literals for each project connection that has parameters and sums the
        // per-connection counts. The per-connection generator replaces Script on every call, so in
        // non-deploy mode each connection's script is written inside the loop, before the next
        // connection overwrites it. In deploy mode only the count comes back, and Script holds the
        // last connection's text.
        public Int32 generateProjectConnectionsParameterLiteralsScript(String folderPath, Boolean deploy, String otherFolderName = "")
        {
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            method = "generateProjectConnectionsParameterLiteralsScript for " + this.Name;
            this.msg = "Starting";
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }

            try
            {
                Int32 overrideCount = 0;

                if (this.Connections != null)
                {
                    // The filter reads c.Parameters.Count, so every connection in the list must
                    // have a non-null Parameters.
                    foreach (CBConnection connection in this.Connections.Where(c => c.Parameters.Count > 0))
                    {
                        if (Script == null)
                            Script = new CBScript();

                        List<CBParameter> allParameters = returnProjectConnectionParamsList(connection, (Int32)Constants.PARAMETER_STATES.PARAMETER_REFERENCES);
                        List<CBParameter> parsToAddUpdate = returnProjectConnectionParamsList(connection, (Int32)Constants.PARAMETER_STATES.LITERALS_ONLY);

                        // The final false marks a full, non-diff run. The clear section is built
                        // from the connection's own parameters inside the callee.
                        overrideCount += this.generateProjectConnectionParameterLiteralsScript(allParameters, parsToAddUpdate, connection, folderPath, deploy, otherFolderName, false);

                        if (!deploy)
                        {
                            CBUtil.writeScript(Script);
                            // The export runs once for every connection that produced a script,
                            // rewriting the same .ispac path and folder script each time.
                            exportProjectBytes(folderPath, this.Connection, deploy);
                        }
                    }
                }

                this.msg = "Completed. i: " + overrideCount.ToString();
   
                if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
                {
                    klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                    klog.writeOneLog(klm, OnlineLogUrl);
                }
                return overrideCount;
            }
            catch (Exception ex)
            {
                method = "generateProjectConnectionsParameterLiteralsScript for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = ALog.KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }
        }
        // Same as generateProjectConnectionsParameterLiteralsScript, but with the _UNMATCHED
        // filters, so only connection parameters whose Comparison.Matched is false are counted and
        // set. Connections must be non-null here.
        public Int32 generateProjectConnectionsParameterLiteralsDiffScript(String folderPath, Boolean deploy, String otherFolderName = "")
        {
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            method = "generateProjectConnectionsParameterLiteralsDiffScript for " + this.Name;
            this.msg = "Starting";
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            try
            {
                 Int32 overrideCount = 0;

                foreach (CBConnection connection in this.Connections.Where(c => c.Parameters.Count > 0))
                {
                    if (Script == null)
                        Script = new CBScript();

                    List<CBParameter> allParameters = returnProjectConnectionParamsList(connection, (Int32)Constants.PARAMETER_STATES.PARAMETER_REFERENCES_UNMATCHED);
                    List<CBParameter> parsToAddUpdate = returnProjectConnectionParamsList(connection, (Int32)Constants.PARAMETER_STATES.LITERALS_ONLY_UNMATCHED);

                    // Passes true as the diff flag. The count returned is that of the unmatched
                    // literals only.
                    overrideCount += this.generateProjectConnectionParameterLiteralsScript(allParameters, parsToAddUpdate, connection, folderPath, deploy, otherFolderName, true);

                    if (!deploy)
                    {
                        CBUtil.writeScript(Script);
                        exportProjectBytes(folderPath, this.Connection, deploy);
                    }
                }

                this.msg = "Completed. i: " + overrideCount.ToString();
   
                if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
                {
                    klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                    klog.writeOneLog(klm, OnlineLogUrl);
                }

                return overrideCount;
            }
            catch (Exception ex)
            {
                method = "generateProjectConnectionsParameterLiteralsDiffScript for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = ALog.KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }
        }
        // Builds one connection's literal script into a new Script. It returns the number of
        // literals to set, or 0 when connection.Parameters is null, in which case Script.Script is
        // left unset. The label "Connection" marks the declarations and the set blocks.
        public Int32 generateProjectConnectionParameterLiteralsScript( List<CBParameter> parsToClear, List<CBParameter> parsToAddUpdate, CBConnection connection, String folderPath, Boolean deploy, String otherFolderName = "",Boolean diffsOnly = false)
        {
            method = "generateProjectConnectionParameterLiteralsScript for " + this.Name;
            this.msg = "Starting";
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            try
            {
                String scriptString = String.Empty;
                Int32 overrideCount = parsToAddUpdate.Count;
                // A fresh CBScript per call discards any earlier text, so each result must be
                // written or executed before the next connection is scripted.
                Script = new CBScript();
                String scriptsqlParamNames = this.returnProjectParametersNameDeclarationsScript(parsToAddUpdate);

                String scriptString2 = this.returnProjectConnectionParametersLiteralsScriptHeaderDocumentation(connection, folderPath, scriptsqlParamNames);
                String scriptStringHeader = this.returnProjectParametersLiteralsScriptHeader(folderPath, scriptsqlParamNames);
                String scriptsqlParamValues = this.returnProjectParametersLiteralsDeclarationsScript(parsToAddUpdate, deploy, diffsOnly,"Connection");
                String scriptFolderAndProjectChecks = this.returnFolderAndProjectErrorChecks();
                // The clear section is built directly from connection.Parameters, covering its
                // non-Referenced parameters in Name order.
                String scriptClearParams = this.returnProjectConnectionParametersClearScript(connection);
                String scriptParametersExecution = returnProjectParametersManagementScript(parsToAddUpdate, "Connection");

                if (connection.Parameters != null)
                {
                    // The order is the same as in the project script: value declarations, banner,
                    // shared variables, existence checks, clears, then sets.
                    Script.Script = scriptsqlParamValues + scriptString2 + scriptStringHeader + scriptFolderAndProjectChecks + scriptClearParams + scriptParametersExecution;
                    return overrideCount;
                }

                return 0;
            }
            catch (Exception ex)
            {
                method = "generateProjectConnectionParameterLiteralsScript for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }
        }

        // Connection counterpart of the project banner builder, adding the connection name to the
        // header text and the file name. Unlike the project version it writes to Script without
        // creating it, so Script must already exist;
        // generateProjectConnectionParameterLiteralsScript creates it just before calling.
        private String returnProjectConnectionParametersLiteralsScriptHeaderDocumentation(CBConnection connection, String folderPath, String scriptSqlParamNames)
        {
            method = "returnProjectConnectionParametersLiteralsScriptHeaderDocumentation for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            String scriptString = String.Empty;
            
            try
            {
                CBFolder folder = this.Folder;
                String folderName = folder.Name;
                String folderQuerySafeName = folder.QuerySafeName;
                String folderSafeName = folder.FileSafeName;
                CBCatalog catalog = folder.Catalog;
                String catalogName = catalog.Name;
                CBServer instance = catalog.IS.Server;
                String instanceName = instance.Name;
                String instanceQuerySafeName = instance.QuerySafeName;

                String headerstring = "Generated From Catalog Instance: {0}\n" +
                                        "Catalog Name: {1}\n" +
                                        "Folder Name: {2}\n" +
                                        "Project Name: {3}\n" +
                                        "Project Connection Name: {4}";
                String fileName = String.Format(headerstring, instanceName, catalogName, folderSafeName, this.Name,connection.Name);
                String headerString = String.Format(headerstring, instanceName, catalogName, folderQuerySafeName, this.QuerySafeName,connection.PathSafeName);

                // Construct Paths
                String filePath = folderPath;
                // As in the project banner, single quotes are doubled only in the copy that is
                // embedded in a T-SQL print string.
                String tsqlFilePath = filePath.Replace("'", "''");
                if (!filePath.EndsWith("\\"))
                    filePath += "\\";
                if (!tsqlFilePath.EndsWith("\\"))
                    tsqlFilePath += "\\";

                // For example, instance SRV, catalog SSISDB, folder Finance, project Sales and
                // connection Db give
                // "<folderPath>\3_SRV_SSISDB_Finance_Sales_Db_projectconnection.literals.sql".
                filePath += "3_{0}_{1}_{2}_{3}_{4}_projectconnection.literals.sql";
                tsqlFilePath += "3_{0}_{1}_{2}_{3}_{4}_projectconnection.literals.sql";

                String scriptPath = String.Format(filePath, instanceQuerySafeName, catalogName, folderSafeName, this.Name,connection.Name);
                String scriptTSQLPath = String.Format(tsqlFilePath, instanceQuerySafeName, catalogName, folderQuerySafeName, this.QuerySafeName,connection.FileSafeName);

                String scriptHeader = CBUtil.returnCreateScriptHeader(scriptPath, fileName);
                String scriptHeader2 = CBUtil.returnCreateScriptHeader(scriptTSQLPath, headerString);

                // Construct Script
                scriptString = @"/*
{0}*/

print '{1}'
print ''
print '------------------------------------------------------------'
print 'Deployed to Instance: ' + @@servername
print 'Deploy Date: ' + Convert(varchar,GetDate(), 101) + ' ' + Convert(varchar,GetDate(), 108)
print 'Deployed By: ' + original_login()
print '------------------------------------------------------------'
print ''
";

                scriptString = String.Format(scriptString, scriptHeader, scriptHeader2);
                // These values overwrite the header fields of the Script just created by the
                // caller, so the file path points at the connection-specific name.
                this.Script.HeaderList = fileName;
                this.Script.ScriptHeader = scriptString;
                this.Script.FilePath = scriptPath;

            }
            catch (Exception ex)
            {
                method = "returnProjectConnectionParametersLiteralsScriptHeaderDocumentation for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }
            method = "returnProjectConnectionParametersLiteralsScriptHeaderDocumentation for " + this.Name;
            this.msg = "Completed.";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }

            return scriptString;
        }

        // Builds one clear block for each connection parameter that is not in the Referenced
        // state, in Name order. Each block checks internal.object_parameters by object type 20,
        // the project's query-safe name and the raw parameter name. It then calls
        // catalog.clear_object_parameter_value with those same literal values rather than the
        // script variables.
        private String returnProjectConnectionParametersClearScript(CBConnection connection)
        {
            method = "returnProjectConnectionParametersClearScript for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            StringBuilder scriptBuilder = new StringBuilder();
            try
            {
                foreach (CBParameter prparam in connection.Parameters.Where(p => p.ValueState != CBParameter.ParameterValueState.Referenced).OrderBy(p => p.Name))
                {

                    String itemScript = @"
-- {2}\{1}\{3}\{0} Project Connection Parameter Literal
print '{4}\{6}\{7}\{5} Project Connection Parameter Literal'
-- Check for {2}\{1}\{3}\{0} Project Connection Parameter Literal
print ' - Check for {4}\{6}\{7}\{5} Project Connection Parameter Literal'
If Exists(Select * 
          From SSISDB.[internal].[object_parameters] op 
		  Where op.[object_type] = 20
		    And op.[object_name] = N'{6}'
			And op.parameter_name = N'{0}' )
 begin
  -- Clearing {2}\{1}\{3}\{0} Project Connection Parameter Literal
  print ' - Clearing {4}\{6}\{7}\{5} Project Connection Parameter Literal'
  Exec [SSISDB].[catalog].[clear_object_parameter_value] 
      @object_type = 20 -- project 
    , @parameter_name = N'{0}' 
    , @object_name = N'{6}' 
    , @project_name = N'{6}' 
    , @folder_name = N'{4}' 
  print ' - {4}\{6}\{7}\{5} Project Connection Parameter Literal cleared'
 end
Else
 begin
  print ' - {4}\{6}\{7}\{5} Project Connection Parameter Literal does not exist.'
 end
print ''

";
                    // The placeholders are {0} raw parameter name, {1} project, {2} folder, {3}
                    // connection, {4} query-safe folder, {5} PathSafeName, {6} query-safe project
                    // and {7} connection PathSafeName. The comment lines use the raw names, and
                    // the print and exec lines use the safe forms.
                    itemScript = String.Format(itemScript, prparam.Name, this.Name, this.Folder.Name, connection.Name, this.Folder.QuerySafeName, prparam.PathSafeName,this.QuerySafeName,connection.PathSafeName);

                    // Remove TABS. They was only included to line up.
                    itemScript = itemScript.Replace("\t", "");

                    // AppendLine adds a newline after each block, which already ends in blank
                    // lines, so the blocks stay visually separated.
                    scriptBuilder.AppendLine(itemScript);
                }
            }
            catch (Exception ex)
            {
                method = "returnProjectConnectionParametersClearScript for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }
            method = "returnProjectConnectionParametersClearScript for " + this.Name;
            this.msg = "Completed.";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }

            return scriptBuilder.ToString();
        }

        // Generates a connection script for every reference of sourceConnection that is not
        // Broken, using the referenced project's Folder, and writes each one when deploy is false.
        public void generateConnectionReferenceScripts(CBConnection sourceConnection, String targetPath, Boolean deploy = false)
        {
            method = "generateConnectionReferenceScripts for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            try
            {
                if (sourceConnection.References != null)
                {
                    foreach (CBReference reference in sourceConnection.References)
                    {
                        if (!reference.Broken)
                        {
                            // The target folder comes from reference.Project.Folder rather than
                            // this project's Folder, so each reference must have its Project set.
                            reference.generateConnectionScript(sourceConnection, targetPath, reference.Project.Folder, deploy);
                            if (!deploy)
                                CBUtil.writeScript(reference.Script);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                method = "generateConnectionReferenceScripts for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = ALog.KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }
            method = "generateConnectionReferenceScripts for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
        }


        // Builds the connection literal script with the folder path "_" and executes it on
        // connection as one batch, returning true on success. Generation happens before the try,
        // so generation errors surface through the generator's own wrapping; SQL errors are logged
        // here and rethrown.
        public Boolean deployProjectConnectionParameterLiterals(CBConnection cbconnection, SqlConnection connection, Boolean deploy, String otherFolderName = "")
        {
            method = "deployProjectConnectionParameterLiterals for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.Database;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            Boolean result = false;

            List<CBParameter> allParameters = returnProjectConnectionParamsList(cbconnection, (Int32)Constants.PARAMETER_STATES.PARAMETER_REFERENCES);
            List<CBParameter> parsToAddUpdate = returnProjectConnectionParamsList(cbconnection, (Int32)Constants.PARAMETER_STATES.LITERALS_ONLY);

            // The script is built even when the connection has no literals. If its parameters are
            // all in other states, the batch still runs their clears.
            this.generateProjectConnectionParameterLiteralsScript(allParameters, parsToAddUpdate, cbconnection, "_", deploy, otherFolderName);

            try
            {
                if (connection.State != ConnectionState.Open)
                    connection.Open();
                // The whole script runs as one Text batch. A raisError in the existence checks
                // ends it before any clear or set.
                SqlCommand command = new SqlCommand();
                command.Connection = connection;
                command.CommandText = Script.Script;
                command.CommandType = CommandType.Text;
                // Connection strings naming a database.windows.net host (Azure SQL Database) get a
                // 90-second timeout instead of the SqlCommand default of 30 seconds.
                if (connection.ConnectionString.Contains("database.windows.net"))
                    command.CommandTimeout = 90;
                command.ExecuteNonQuery();
                result = true;
            }

            catch (Exception ex)
            {
                method = "deployProjectConnectionParameterLiterals for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }

            method = "deployProjectConnectionParameterLiterals for " + this.Name;
            this.msg = "Completed.";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.Database;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }

            return result;
        }
        // Generates the project literal script with the folder path "_" and executes whatever text
        // Script then holds as one batch. If Script is null, it returns false without touching the
        // database.
        public Boolean deployProjectParameterLiterals(SqlConnection connection, Boolean deploy, String otherFolderName = "")
        {
            method = "deployProjectParameterLiterals for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.Database;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            Boolean result = false;

            // With deploy true, the generator skips all file output. The "_" path only affects the
            // header text and file path recorded on Script.
            this.generateProjectParameterLiteralsScript("_", deploy, otherFolderName);

            try
            {
                if (Script != null)
                {
                    if (connection.State != ConnectionState.Open)
                        connection.Open();
                    SqlCommand command = new SqlCommand();
                    command.Connection = connection;
                    command.CommandText = Script.Script;
                    command.CommandType = CommandType.Text;
                    if (connection.ConnectionString.Contains("database.windows.net"))
                        command.CommandTimeout = 90;
                    command.ExecuteNonQuery();
                    result = true;
                }
            }
            catch (Exception ex)
            {
                method = "deployProjectParameterLiterals for " + this.Name;
                this.sourceClass = "CBReference";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }

            method = "deployProjectParameterLiterals for " + this.Name;
            this.msg = "Completed.";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.Database;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }


            return result;
        }

        // Fetches the project's bytes from SSISDB into ProjectBytes and, when deploy is false,
        // writes them as an .ispac file. It then has the Folder generate its script, which is also
        // written when deploy is false. A null folderPath is treated as "_", and with "_" no
        // directory is created.
        public void exportProjectBytes(String folderPath, SqlConnection sourceConnection, Boolean deploy=false)
        {
            method = "exportProjectBytes for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.Database;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }

            String catalogName = this.Folder.Catalog.Name;
            String instanceName = this.Folder.Catalog.IS.Server.Name;
            String folderName = this.Folder.Name;
            if (folderPath == null)
                folderPath = "_";

            // folderPath is expected to end in a backslash, because the file name is appended
            // directly. For example, "C:\out\" with instance "SRV\INST", catalog SSISDB and
            // project Sales gives "C:\out\2_SRV-INST_SSISDB_[Sales].ispac".
            String path = @"" + folderPath + @"2_" + instanceName.Replace("\\", "-") + "_" + catalogName + "_[" + this.Name + "].ispac";
            // This collapses doubled backslashes from joining paths. The leading "\\" of a UNC
            // path is kept.
            Boolean isUncPath = path.StartsWith("\\\\");
            // String.Replace works left to right without overlap. For example, "C:\out\\2_x.ispac"
            // becomes "C:\out\2_x.ispac". A UNC prefix collapsed to one backslash here gets its
            // second backslash back on the next line.
            path = path.Replace("\\\\", "\\");
            if (isUncPath)
                path = "\\" + path;
            
            try
            {
                // The bytes are fetched in both modes, so ProjectBytes is refreshed from the
                // catalog even when nothing is written.
                this.ProjectBytes = this.getProjectBytes(this.Name, this.ProjectLSN, this.ProjectId, sourceConnection);

                if (!deploy)
                {
                    // Deploy callers pass "_" as the folder path, and no directory is created for
                    // it. Any other path is created if missing before the file is written.
                    if (!(folderPath == "_"))
                    {
                        // Create the directory
                        if (!Directory.Exists(folderPath))
                            Directory.CreateDirectory(folderPath);
                    }
                    System.IO.File.WriteAllBytes(path, this.ProjectBytes);
                }

                // Folder script generation runs in both modes. Only writing that script to disk is
                // skipped when deploying.
                this.Folder.generateScript(folderPath);

                if (!deploy)
                    CBUtil.writeScript(this.Folder.Script);
            }
            catch (Exception ex)
            {
                method = "exportProjectBytes for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }

            method = "exportProjectBytes for " + this.Name;
            this.msg = "Completed.";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.Database;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
        }

        // Calls the stored procedure internal.get_project_internal with the project name (nvarchar
        // 128), the version LSN and the id (both bigint). It returns the first column of the first
        // row cast to Byte[]. ExecuteScalar returns null when no row comes back, which gives a
        // null result.
        internal Byte[] getProjectBytes(String projectname, Int32 projectversionlsn, Int64 projectid, SqlConnection sourceConnection)
        {
            method = "getProjectBytes for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }

            Byte[] result = null;
            try
            {
                if (sourceConnection.State != ConnectionState.Open)
                    sourceConnection.Open();
                String projectSPName = "internal.get_project_internal";

                SqlCommand command = new SqlCommand() { CommandText = projectSPName, Connection = sourceConnection, CommandType = CommandType.StoredProcedure };
                SqlParameter parameter = new SqlParameter();
                parameter.Direction = ParameterDirection.Input;
                parameter.ParameterName = "@project_name";
                parameter.Size = 128;
                parameter.SqlDbType = System.Data.SqlDbType.NVarChar;
                parameter.Value = projectname;
                command.Parameters.Add(parameter);

                parameter = new SqlParameter();
                parameter.Direction = ParameterDirection.Input;
                parameter.ParameterName = "@project_version_lsn";
                parameter.SqlDbType = System.Data.SqlDbType.BigInt;
                // The Int32 LSN widens without loss into the bigint parameter.
                parameter.Value = projectversionlsn;
                command.Parameters.Add(parameter);

                parameter = new SqlParameter();
                parameter.Direction = ParameterDirection.Input;
                parameter.ParameterName = "@project_id";
                parameter.SqlDbType = System.Data.SqlDbType.BigInt;
                parameter.Value = projectid;
                command.Parameters.Add(parameter);

                // The cast requires the scalar to be a byte array or null. Any other column type
                // throws and is wrapped by the catch below.
                result = (Byte[])command.ExecuteScalar();
            }
            catch (Exception ex)
            {
                method = "getProjectBytes for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }

            method = "getProjectBytes for " + this.Name;
            this.msg = "Completed.";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.FileProcessing;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }


            return result;
        }





        // Runs catalog.delete_project for this project name and folder, then removes this object
        // from Folder.Projects. Returns true on success. Errors are wrapped and rethrown rather
        // than returned as false.
        public Boolean deleteProject(SqlConnection connection)
        {
            method = "deleteProject for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.Other;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Important)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            Boolean result = false;
            try
            {
                if (connection.State != ConnectionState.Open)
                    connection.Open();

                // The names are bound as named parameters rather than concatenated, so quotes need
                // no escaping. The command uses the default Text type with an Exec statement.
                String querystring = "Exec SSISDB.[catalog].delete_project @project_name=@project_name, @folder_name=@folder_name";
                SqlCommand command = new SqlCommand();

                command.Connection = connection;
                command.CommandText = querystring;
                command.Parameters.Add(new SqlParameter("@project_name", SqlDbType.NVarChar, 128)).Value = this.Name;
                command.Parameters.Add(new SqlParameter("@folder_name", SqlDbType.NVarChar, 128)).Value = this.Folder.Name;
                if (connection.ConnectionString.Contains("database.windows.net"))
                    command.CommandTimeout = 90;

                command.ExecuteNonQuery();

                // Removal happens only after the server call succeeds, so a failed delete leaves
                // the in-memory list unchanged.
                this.Folder.Projects.Remove(this);
                result = true;
            }
            catch (Exception ex)
            {
                method = "deleteProject for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, OnlineLogUrl);
                throw new Exception(msg);
            }

            method = "deleteProject for " + this.Name;
            this.msg = "Completed.";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.Other;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Important)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            return result;
        }

        // True only when Packages is loaded and non-empty. After the fast-load constructor it
        // returns false even when HasPackages is true.
        public Boolean CheckHasPackages()
        {
            Boolean result = false;
            if (this.Packages != null && this.Packages.Count > 0)
                result = true;
            return result;
        }

        // Finds a project by tree path. CBUtil.parsePath extracts the folder and project parts,
        // the folder is looked up with CBFolder.getFolder, and the result is the first project in
        // that folder whose Path equals the parsed project part plus a trailing backslash. The
        // method is static, so it logs with local variables instead of the instance fields.
        public static CBProject getProject(String path, CBServer cbserver, CBOptions _opt, ALog.KLog klog)
        {
            String method = "getProject for path: " + path;
            String sourceClass = "CBProject";
            String msg = "Starting";
            KLogMessage.LevelType level = ALog.KLogMessage.LevelType.Information;
            KLogMessage.EventType eventtype = ALog.KLogMessage.EventType.Other;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Important)
            {
                ALog.KLogMessage klm1 = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm1, OnlineLogUrl);
            }
            CBProject result = null;

            try
            {
                // The parsed parts get a trailing backslash to match the form every stored Path
                // takes.
                CBFolder projFolder = CBFolder.getFolder(CBUtil.parsePath(path, "folder") + "\\", cbserver);
                String projectpath = CBUtil.parsePath(path, "project") + "\\";

                // An empty project part parses to "\" and returns null without searching, as does
                // a missing folder or a null Projects list. Find also yields null when nothing
                // matches.
                if (projectpath != @"\" && projFolder != null && projFolder.Projects != null)
                    result = projFolder.Projects.Find(p => p.Path == projectpath);
            }
            catch (Exception ex)
            {
                method = "getProject for path: " + path;
                sourceClass = "CBProject";
                msg = String.Format("{0}.{1}\nError Message: {2}", sourceClass, method, ex.Message);
                level = KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Deployment;
                ALog.KLogMessage klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
                throw new Exception(msg);
            }
            return result;
        }

        // Returns the first loaded package with the given PackageId, or null when Packages is
        // null, empty or has no match.
        public CBPackage getPackageById(Int64 packageId)
        {
            CBPackage result = null;
            if (this.Packages != null && this.Packages.Count > 0)
            {
                foreach (CBPackage pkg in this.Packages.Where(p => p.PackageId == packageId))
                {
                    result = pkg;
                    break;
                }
            }
            return result;
        }

        // Creates a new CBConnection each call under "<Path>Project Connections\<name>\". For
        // example, Path "...\Sales\" and name Db give "...\Sales\Project Connections\Db\". The
        // result is neither added to Connections nor cached.
        public CBConnection getConnectionByName(String connectionName, Font BaseFont)
        {
            String connectionPath = String.Format("{0}Project Connections\\{1}\\", this.Path, connectionName);
            return new CBConnection(this._opt, this, null, connectionName, this.Connection, connectionPath, _logFileFolder, _logFileName, this.klog, BaseFont);

        }

        // Builds a CBEnvironment carrying the given name and folder name, and attaches the catalog
        // folder whose Name equals environmentFolderName. With no match, Folder stays unset; if
        // several folders match, the last one wins. Nothing is read from or written to the
        // database.
        public CBEnvironment returnBrokenEnvironment(String environmentName, String environmentFolderName)
        {
            method = "returnBrokenEnvironment for " + this.Name;
            this.msg = "Starting";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.Deployment;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Important)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }
            CBCatalog cbcatalog = this.Folder.Catalog;
            CBEnvironment env = new CBEnvironment();
            env.EnvironmentFolderTrueName = environmentFolderName;
            env.Name = environmentName;
            try
            {
                // Every folder is compared, with no early exit, which is why a later match
                // replaces an earlier one. A null Folders collection throws and is wrapped by the
                // catch.
                foreach (CBFolder fldr in cbcatalog.Folders)
                {
                    if (environmentFolderName == fldr.Name)
                        env.Folder = fldr;
                }
            }
            catch (Exception ex)
            {
                method = "returnBrokenEnvironment for " + this.Name;
                this.sourceClass = "CBProject";
                this.msg = String.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                this.level = KLogMessage.LevelType.Error;
                this.eventtype = ALog.KLogMessage.EventType.Deployment;
                KLogMessage klm1 = new KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(klm1, OnlineLogUrl);

                throw new Exception(msg);
            }


            method = "returnBrokenEnvironment for " + this.Name;
            this.msg = "Completed.";
            this.level = ALog.KLogMessage.LevelType.Information;
            this.eventtype = ALog.KLogMessage.EventType.Deployment;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Important)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, OnlineLogUrl);
            }

            return env;
        }
    }

}
