/*
 * Models one environment reference of an SSISDB catalog: the link from a project or package,
 * directly or through one of its connections, to an environment. It also turns that reference into
 * T-SQL. The long constructor resolves catalog ids into folder, project, package, environment and
 * connection objects and derives the display, compare, file-safe and query-safe names. Static and
 * instance lookup methods find a stored reference again from its backslash-separated tree path.
 * generateScript and generateConnectionScript build a batch that checks its prerequisites, creates
 * the reference only when absent and binds referenced parameters, which deployReference and
 * deployConnectionReference run on an open connection, while deleteReference drops the reference
 * by id. Logging goes through shared mutable fields gated by the options' log depth.
 */
using ALog;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Security.Permissions;
using static CatalogBase.CBConnection;
using static CatalogBase.CBEnvironment;

namespace CatalogBase
{
    // DefaultProperty makes Name the property a property grid selects first. Each of the four
    // StrongNameIdentityPermission entries names one caller assembly by public key, name and
    // version for a code access security demand on the class.
    [
        DefaultProperty("Name"),
        StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa", Name = "CatalogCompare", Version = "1.5.2.0"),
        StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2", Name = "CatCompare", Version = "0.5.2.1"),
        StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3", Name = "CatalogBrowser", Version = "0.5.1.0"),
        StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda", Name = "CatBrowser", Version = "0.1.1.0")
    ]
    public class CBReference
    {
        #region Constructors
        // Creates an empty instance whose properties stay null or zero. getReference and
        // getConnectionReferences later fill Path, Project, scope, environment, type and mappings
        // on such an instance from a reference already stored in the catalog tree.
        public CBReference() { }
        //For referneces it is easier to pass the Integration Services Catalog primary keys and use it to find 
        // the folder, project, package, and environment needed for the reference
        public CBReference(long projectFolderId, long projectId, long packageId, long referenceId
                , long environmentFolderId, long environmentId
                , string connectionName
                , EnumReferenceScope referenceScope, ReferenceType referenceType
                , bool brokenReference, string environmentReferenceDisplayName
                , SqlConnection sqlConnection, string logFileFolder, string logFileName, KLog klog
                , CBCatalog catalog, CBOptions opt, Font BaseFont, string path
                , string brokenEnvironmentName = "", string brokenEnvironmentFolderName = "")
        {
            // Seeds the shared logging fields that every log write in the constructor reuses;
            // method stays Constructor until some later method call overwrites it.
            sourceClass = "CBReference";
            method = "Constructor";
            eventtype = KLogMessage.EventType.Infrastructure;
            level = KLogMessage.LevelType.Debug;

            // The klog field starts out null, so construction always takes the passed logger. The
            // log file folder and name then come from that logger, not from the logFileFolder and
            // logFileName arguments, which are only handed on when a folder has to be rebuilt
            // further down.
            if (this.klog == null) { this.klog = klog; }

            // Both values are read from the logger argument, so a null klog argument fails here
            // before any catalog lookup is made.
            this.LogFileFolder = klog.LogFileFolder;
            this.LogFileName = klog.LogFileName;

            // Plain copies of the arguments. A value of -1 in the folder, project, package or
            // environment ids means that level was not supplied, and the lookups below skip it.
            Options = opt;
            ProjectFolderId = projectFolderId;
            ProjectId = projectId;
            PackageId = packageId;
            ReferenceId = referenceId;
            EnvironmentFolderId = environmentFolderId;
            EnvironmentId = environmentId;
            ConnectionName = connectionName;
            ReferenceScope = referenceScope;
            Type = referenceType;
            Broken = brokenReference;
            EnvironmentReferenceDisplayName = environmentReferenceDisplayName;
            SqlConnection = sqlConnection;
            // These two start as the arguments but are overwritten in both branches of the Broken
            // test further down, so their final value never simply echoes the arguments.
            BrokenEnvironmentName = brokenEnvironmentName;
            BrokenEnvironmentFolderName = brokenEnvironmentFolderName;

            // environmentName feeds every composed name below. It is filled from the broken name
            // when no environment id is given, and from the resolved environment when the
            // reference is not broken.
            string environmentName = string.Empty;
            string environmentQuerySafeName = string.Empty, environmentFileSafeName = string.Empty;
            string referenceFolderName = string.Empty, referenceFolderFileSafeName = string.Empty;
            string projectName = string.Empty, packageName = string.Empty, serverName = string.Empty;
            string projectQuerySafeName = string.Empty, referenceFolderQuerySafeName = string.Empty, serverQuerySafeName = string.Empty;
            string packageQuerySafeName = string.Empty, catalogName = string.Empty;
            string referenceFolderFileName = string.Empty, serverFileSafeName = string.Empty, projectFileSafeName = string.Empty, packageFileSafeName = string.Empty;

            //Find this project folder
            CBFolder thisProjectFolder = null;
            // Lookups go folder, then project within that folder, then package within that
            // project, so each id needs the level above it resolved. List.Find returns null when
            // no element matches.
            if (ProjectFolderId != -1)
            {
                thisProjectFolder = catalog.Folders.Find(delegate (CBFolder pf) 
                { return pf.FolderId == ProjectFolderId; });
            }

            //Find this project in the project folder
            if (ProjectId != -1)
            {
                // Matches by ProjectId inside the chosen folder's project list only, not across
                // the whole catalog.
                Project = thisProjectFolder.Projects.Find(delegate (CBProject p)
                { return p.ProjectId == ProjectId; });
            }

            //Find this package in the project
            if (PackageId != -1)
            {
                // Package stays null for project-scoped references. The log text at the end of the
                // constructor uses exactly that null test to say Package or Project.
                Package = Project.Packages.Find(delegate (CBPackage pk)
                { return pk.PackageId == PackageId; });
            }

            // refEnvironment ends up as either the catalog's own environment object or a fresh
            // CBEnvironment built from one found by name.
            CBEnvironment refEnvironment = null;
            // A real environment id is looked up in the static, catalog-wide environment list.
            // With -1 the reference is treated as pointing at an environment known only by its
            // name.
            if (EnvironmentId != -1)
            {
                //Find the environment for the reference
                refEnvironment = CBCatalog.Environments.Find(delegate (CBEnvironment e) 
                { return e.EnvironmentId == EnvironmentId; });
            }
            else
            {
                //remedy for string delimiter escape sequence
                brokenEnvironmentName = brokenEnvironmentName.Replace("''", "'");

                // The name arrives with T-SQL quote doubling, so A''B becomes A'B before
                // comparing. The first catalog environment with that exact, case-sensitive name
                // then supplies folder, folder name and path for a new CBEnvironment.
                environmentName = brokenEnvironmentName;
                CBEnvironment broken = CBCatalog.Environments.Find(
                                        delegate (CBEnvironment be) { return be.Name == environmentName; });
                // broken.Path and broken.Folder are read directly, so a name with no match among
                // the catalog's environments ends in a NullReferenceException here.
                string brokenEnvironmentPath = broken.Path;

                //create new environment
                refEnvironment = new CBEnvironment(opt, klog, broken.Folder, broken.Name, broken.Folder.Name
                    , brokenEnvironmentPath);
            }
            // Environment is the object that every later name and every generated script reads
            // from.
            Environment = refEnvironment;

            //find the folder name for the environment variable
            if (EnvironmentFolderId != -1)
            {
                // With an environment folder id the folder comes from the environment; without one
                // the project folder stands in. The non-broken branch below assigns
                // Environment.Folder again, so this choice lasts only for broken references.
                EnvironmentFolder = Environment.Folder;
            }
            else
            {
                EnvironmentFolder = thisProjectFolder;
            }

            // A broken reference keeps the names it was given: its safe names come from the broken
            // environment and folder arguments, while the Broken properties are reset to the names
            // of the resolved folder and environment. A healthy reference takes every name from
            // its environment and clears the Broken properties to empty.
            if (Broken)
            {
                environmentQuerySafeName = CBUtil.returnQuerySafeName(brokenEnvironmentName, "environment");
                environmentFileSafeName = CBUtil.returnFileSafeName(brokenEnvironmentName, "environment");

                //Lookup the catalog ependent folder and environment
                EnvironmentFolderName = brokenEnvironmentFolderName;
                referenceFolderQuerySafeName = CBUtil.returnQuerySafeName(brokenEnvironmentFolderName, "folder");
                referenceFolderFileSafeName = CBUtil.returnFileSafeName(brokenEnvironmentFolderName, "folder");

                BrokenEnvironmentFolderName = EnvironmentFolder.Name;
                BrokenEnvironmentName = Environment.Name;
            }
            else
            {
                //Lookup the catalog ependent folder and environment
                environmentName = Environment.Name;
                environmentQuerySafeName = Environment.QuerySafeName;
                environmentFileSafeName = Environment.FileSafeName;

                EnvironmentFolder = Environment.Folder;
                EnvironmentFolderName = Environment.Folder.Name;
                referenceFolderQuerySafeName = Environment.Folder.QuerySafeName;
                referenceFolderFileSafeName = Environment.Folder.FileSafeName;
                BrokenEnvironmentFolderName = string.Empty;
                BrokenEnvironmentName = string.Empty;
            }

            // Connection is resolved only when a connection name was passed. A match needs the
            // same name, the same Project object and the same PackageId, so a connection of
            // another package with the same name is not picked.
            if (ConnectionName != "")
            {
                //Find referenced connection
                Connection = CBCatalog.Connections.Find(delegate (CBConnection c) 
                { return c.Name == ConnectionName && c.Project == Project && c.PackageId == PackageId; });
            }

            // Example: folder Finance and environment Prod give ./Prod for a relative reference
            // and Finance/Prod for an absolute one.
            if (referenceType == ReferenceType.Relative) { FolderValueName = "./" + environmentName; }
            else { FolderValueName = EnvironmentFolderName + "/" + environmentName; }

            // Rebuilds a missing environment from the tree path. When there is no environment
            // folder and the broken folder name is a dot, a CBFolder is built for the folder found
            // in the path. The environment is then created in the project folder, named after the
            // project folder when the broken folder argument is a dot.
            if ((Broken) && (Environment == null))
            {
                if ((EnvironmentFolder == null) && (BrokenEnvironmentFolderName == ".")) 
                {
                    // Example: a parsed folder path ending in \Finance yields Finance. A path
                    // without any backslash is taken whole, since LastIndexOf returns -1 and the
                    // substring then starts at 0.
                    string envFolderPath = CBUtil.parsePath(path, "folder");
                    BrokenEnvironmentFolderName = envFolderPath.Substring(envFolderPath.LastIndexOf(@"\") + 1);

                    EnvironmentFolder = new CBFolder
                    (
                          opt
                        , BrokenEnvironmentFolderName
                        , catalog
                        , envFolderPath
                        , logFileFolder
                        , logFileName
                        , klog
                    );
                }

                string path1 = CBUtil.parsePath(path, "environment");

                Environment = new CBEnvironment(opt, this.klog, Project.Folder, brokenEnvironmentName, brokenEnvironmentFolderName == "." 
                                                        ? Project.Folder.Name : brokenEnvironmentFolderName, path1);
            }

            // Path is the tree path that the static getters compare against with exact,
            // case-sensitive string equality.
            this.Path = path;

            // A dot is shown only when the two ids are equal; otherwise the environment folder's
            // name is shown.
            EnvironmentFolderDisplayName = EnvironmentId == EnvironmentFolderId ? "." : EnvironmentFolderName;
            // Worked example for folder Finance, environment Prod, relative type: Name
            // Finance/Prod, CatalogName ./Prod, CompareName .|Prod, FullName Finance|Prod. With
            // absolute type, CatalogName and CompareName use Finance in place of the dot.
            // DisplayName uses the display folder name chosen just above.
            Name = EnvironmentFolderName + "/" + environmentName;
            CatalogName = (referenceType == ReferenceType.Relative ? "." : EnvironmentFolderName) + "/" + environmentName;
            DisplayName = EnvironmentFolderDisplayName + "|" + environmentName;
            CompareName = (referenceType == ReferenceType.Relative ? "." : EnvironmentFolderName) + "|" + environmentName;

            // The safe names pair the folder and environment safe forms with a pipe, the same
            // separator that the display, compare and full names use.
            FileSafeName = referenceFolderFileSafeName 
                + "|" + environmentFileSafeName;
            QuerySafeName = referenceFolderQuerySafeName
                + "|" + environmentQuerySafeName;
            FullName = EnvironmentFolderName + "|" + environmentName;

            // Each reference gets its own empty comparison and a CBObject wrapping itself.
            // SqlConnection is assigned again from the same argument.
            Comparison = new CBComparison();
            CatalogBaseObject = new CBObject(this);
            SqlConnection = sqlConnection;

            // Both log blocks assemble a one-line description: Package when a package was
            // resolved, else Project, then the connection name if any, then the owning package or
            // project name. The Project branch reads Project.Name, so a reference with neither
            // package nor project resolved throws here when mid-level logging is on.
            if (Options.LogDepth >= KLogMessage.LogDepth.MidLevel)
            {
                msg = "Initializing CBReference: " + Name + " for ";
                if (Package != null) { msg += "Package"; }
                else { msg += "Project"; }
                if (Connection != null) { msg += " Connection: " + Connection.Name; }
                if (Package != null) { msg += " in " + Package.Name; }
                else { msg += " in " + Project.Name; }
                msg += " with Environment: " + (Environment == null ? "null" : Environment.Name);
                level = KLogMessage.LevelType.Debug;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                this.klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            // The completion record repeats the description without the environment part, at the
            // same depth gate.
            if (Options.LogDepth >= KLogMessage.LogDepth.MidLevel)
            {
                msg = "Initialized CBReference: " + Name + " for ";
                if (Package != null) { msg += "Package"; }
                else { msg += "Project"; }
                if (Connection != null) { msg += " Connection: " + Connection.Name; }
                if (Package != null) { msg += " in " + Package.Name; }
                else { msg += " in " + Project.Name; }
                level = KLogMessage.LevelType.Debug;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                this.klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }
        #endregion

        #region Member Variables and Properties
        // Logging state shared by all methods. Each method overwrites sourceClass, method, msg,
        // level and eventtype before writing. A method that does not set one of them logs whatever
        // the previous call left; generateScript, for instance, never sets eventtype before its
        // start record.
        KLog klog = null;
        KLogMessage klm = null;
        string sourceClass, method, msg;
        KLogMessage.EventType eventtype;
        KLogMessage.LevelType level;

        // Options is private and is read only for LogDepth, which gates the debug records at
        // MidLevel or deeper.
        CBOptions Options { set; get; }
        // Name has a private setter and is assigned only by the long constructor, as environment
        // folder name, slash, environment name.
        public string Name { get; private set; }
        public string Path { set; get; }
        // Script is replaced with a new CBScript on each generate call. It then holds the last
        // batch generated, with its header, file path, tree path and parent.
        public CBScript Script { set; get; }
        public CBComparison Comparison { set; get; }
        public CBObject CatalogBaseObject { set; get; }
        public SqlConnection SqlConnection { set; get; }

        public string DisplayName { set; get; }

        public string QuerySafeName { set; get; }

        public string FileSafeName { set; get; }

        // Empty for a healthy reference. For a broken one they hold the names of the environment
        // and folder resolved during construction.
        public string BrokenEnvironmentName { set; get; }

        public string BrokenEnvironmentFolderName { set; get; }

        public string EnvironmentFolderName { set; get; }

        public string EnvironmentFolderDisplayName { set; get; }

        public string LogFileFolder { set; get; }

        public string LogFileName { set; get; }

        // ReferenceId is the catalog's reference id; deleteReference sends it as the bigint
        // @referenceId parameter.
        public long ReferenceId { set; get; }

        public long ProjectFolderId { set; get; }

        public long ProjectId { set; get; }

        public long PackageId { set; get; }

        public long EnvironmentFolderId { set; get; }

        public long EnvironmentId { set; get; }

        public CBProject Project { set; get; }

        public CBPackage Package { set; get; }

        public CBFolder EnvironmentFolder { set; get; }

        public CBEnvironment Environment { set; get; }

        // The long constructor does not set ReferenceMappings. The lookup methods copy or merge it
        // from stored references, and the mapping script generators read it, producing nothing
        // when it is null or empty.
        public List<CBReferenceMapping> ReferenceMappings { set; get; }

        // ReferenceScope selects the script parent, the package segment of the file name, the
        // shape of the tree path and the list that deleteReference removes the reference from.
        public EnumReferenceScope ReferenceScope { set; get; }

        // Type decides between reference type A and R in the scripts, and whether the environment
        // folder is written as a quoted name or as NULL.
        public ReferenceType Type { set; get; }

        // Broken selects the name-only branch of the constructor, and deployReference skips
        // execution for a broken source reference.
        public bool Broken { set; get; }

        public string ConnectionName { set; get; }

        public CBConnection Connection { set; get; }

        public string CatalogName { set; get; }

        public string FolderValueName { set; get; }

        public string EnvironmentReferenceDisplayName { set; get; }

        public string CompareName { set; get; }
        public string FullName { set; get; }
        #endregion

        #region non-public methods
        //retrieve a CBEnvironmentVariable for an Environment 
        CBEnvironmentVariable returnEnvironmentVariable(CBEnvironment environment, string environmentVariableName)
        {
            // Linear search of the environment's variables for an exact, case-sensitive name. The
            // first match is returned at once. The method returns null when the environment is
            // null, has no variable list, or nothing matches. The method name logged for this call
            // includes both arguments.
            method = "returnEnvironmentVariable for Environment " + (environment == null ? "null" : environment.Name)
                + " and Environment Variable Name " + environmentVariableName;
            msg = "Starting";
            eventtype = KLogMessage.EventType.Infrastructure;
            level = KLogMessage.LevelType.Debug;

            if (Options.LogDepth >= KLogMessage.LogDepth.MidLevel)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // A null environment is not treated as an error: it only logs a warning at
                // mid-level depth and then falls through to the null return.
                if (environment != null)
                {
                    if (environment.EnvironmentVariables != null)
                    {
                        foreach (CBEnvironmentVariable ev in environment.EnvironmentVariables)
                        {
                            if (environmentVariableName == ev.Name)
                            {
                                return ev;
                            }
                        }
                    }
                }
                else
                {
                    if (Options.LogDepth >= KLogMessage.LogDepth.MidLevel)
                    {
                        msg = "Environment is NULL";
                        level = KLogMessage.LevelType.Warning;
                        klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged at error level with its message and then thrown on to
                // the caller.
                msg = ex.Message;
                level = KLogMessage.LevelType.Error;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw ex;
            }

            // The completion record is reached only on the miss path, because a match returns
            // before getting here.
            if (Options.LogDepth >= KLogMessage.LogDepth.MidLevel)
            {
                msg = "Completed. Added " + ReferenceMappings.Count.ToString() + " package reference mapping(s)";
                level = KLogMessage.LevelType.Debug;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            return null;
        }
        #endregion

        #region Static and Public Methods
        // Produces name.project.package.environment.[scope].connection, e.g.
        // Finance/Prod.Sales.Load.dtsx.Prod.[Package].Conn1. _null_ replaces only a null package
        // name, so Project, Package and Environment must all be set or the call throws.
        public override string ToString()
        {
            return string.Format("{0}.{1}.{2}.{3}.[{4}].{5}", Name, Project.Name, Package.Name == null ? "_null_" : Package.Name
                , Environment.Name, ReferenceScope.ToString(), ConnectionName);
        }
        /// <summary>
        /// This static method is called by getRefernce below
        /// </summary>
        public static CBReference getProjectReference(string path, CBServer cbserver)
        {
            // Walks the tree path. parsePath cuts out the folder and project prefixes, and a
            // backslash is appended so they match stored paths ending in one. The result is the
            // first reference in the project's list whose Path equals the whole input path. A
            // missing folder or project throws on the next dereference; a missing reference
            // returns null.
            string folderpath = CBUtil.parsePath(path, "folder") + @"\";
            CBFolder folder = CBFolder.getFolder(folderpath, cbserver);
            string projectpath = CBUtil.parsePath(path, "project") + @"\";
            CBProject project = folder.Projects.Find(delegate (CBProject p) { return p.Path == projectpath; });

            return project.References.Find(delegate (CBReference r) { return r.Path == path; });
        }
        /// <summary>
        /// This static method is called by getRefernce below
        /// </summary>
        public static CBReference getPackageReference(string path, CBServer cbserver)
        {
            // Package references sit under a Package References node, while the package prefix is
            // parsed from a Packages node. The node name is therefore swapped before cutting, and
            // the package's own reference list is then searched by exact path.
            string folderpath = CBUtil.parsePath(path, "folder") + @"\";
            CBFolder folder = CBFolder.getFolder(folderpath, cbserver);
            string projectpath = CBUtil.parsePath(path, "project") + @"\";
            CBProject project = folder.Projects.Find(delegate (CBProject p) { return p.Path == projectpath; });
            // Example: a path containing \Package References\ is parsed as if it contained
            // \Packages\, and the rest of the path is kept as is.
            string packagepath = CBUtil.parsePath(path.Replace("Package References", "Packages"), "package") + @"\";
            CBPackage package = project.Packages.Find(delegate (CBPackage p) { return p.Path == packagepath; });

            return package.References.Find(delegate (CBReference r) { return r.Path == path; });
        }
        // Same walk for a project connection: folder, then project, then the connection whose Path
        // equals the parsed project connection prefix, and finally that connection's reference
        // with the exact input path.
        public static CBReference getProjectConnectionReference(string path, CBServer cbserver)
        {
            string folderpath = CBUtil.parsePath(path, "folder") + @"\";
            CBFolder folder = CBFolder.getFolder(folderpath, cbserver);
            string projectpath = CBUtil.parsePath(path, "project") + @"\";
            CBProject project = folder.Projects.Find(delegate (CBProject p) { return p.Path == projectpath; });
            string projectconnectionpath = CBUtil.parsePath(path, "project connection") + @"\";
            CBConnection connection = project.Connections.Find(delegate (CBConnection c) { return c.Path == projectconnectionpath; });

            return connection.References.Find(delegate (CBReference r) { return r.Path == path; });
        }
        // Package connection variant. The package is located through the same node-name swap, and
        // the connection is looked up in the project's connection list by the parsed package
        // connection prefix.
        public static CBReference getPackageConnectionReference(string path, CBServer cbserver)
        {
            string folderpath = CBUtil.parsePath(path, "folder") + @"\";
            CBFolder folder = CBFolder.getFolder(folderpath, cbserver);
            string projectpath = CBUtil.parsePath(path, "project") + @"\";
            CBProject project = folder.Projects.Find(delegate (CBProject p) { return p.Path == projectpath; });
            string packagepath = CBUtil.parsePath(path.Replace("Package References", "Packages"), "package") + @"\";
            CBPackage package = project.Packages.Find(delegate (CBPackage p) { return p.Path == packagepath; });
            string packageconnectionpath = CBUtil.parsePath(path, "package connection") + @"\";
            CBConnection connection = project.Connections.Find(delegate (CBConnection c) { return c.Path == packageconnectionpath; });

            return connection.References.Find(delegate (CBReference r) { return r.Path == path; });
        }
        // Scans every reference of every project connection. Each one whose FullName equals
        // referenceName becomes the result, so the last match wins. The mappings of all matches
        // are gathered into one list that then replaces the result's mappings; a match whose
        // mappings are null adds nothing.
        public static CBReference returnProjectConnectionReference(string path, CBServer server)
        {
            CBReference reference = null;
            string folderpath = CBUtil.parsePath(path, "folder") + @"\";
            CBFolder folder = CBFolder.getFolder(folderpath, server);
            string projectpath = CBUtil.parsePath(path, "project") + @"\";
            CBProject project = folder.Projects.Find(delegate (CBProject p) { return p.Path == projectpath; });

            string referenceName = string.Empty;

            var RefMappingList = new List<CBReferenceMapping>();
            foreach (CBConnection conn in project.Connections)
            {
                foreach (CBReference r in conn.References)
                {
                    if (r.FullName == referenceName) 
                    {
                        reference = r;

                        if (r.ReferenceMappings != null)
                            RefMappingList.AddRange(r.ReferenceMappings);
                    }
                }
            }
            
            if(RefMappingList != null)
                reference.ReferenceMappings = RefMappingList;

            return reference;
        }
        // Package connection counterpart. The reference is identified by the last segment of the
        // tree path, not by the whole path, and that segment is compared with DisplayName.
        public static CBReference returnPackageConnectionReference(string path, CBServer server)
        {
            CBReference reference = null;
            string folderpath = CBUtil.parsePath(path, "folder") + @"\";
            CBFolder folder = CBFolder.getFolder(folderpath, server);
            string projectpath = CBUtil.parsePath(path, "project") + @"\";
            CBProject project = folder.Projects.Find(delegate (CBProject p) { return p.Path == projectpath; });
            string packagepath = CBUtil.parsePath(path, "package") + @"\";
            CBPackage package = project.Packages.Find(delegate (CBPackage pk) { return pk.Path == packagepath; });

            // The input must end in a backslash. One character is cut and the rest split, so
            // ...\Conn1\.|Prod\ yields .|Prod as the last part. An empty path makes Substring
            // throw.
            string[] pathParts = path.Substring(0, path.Length - 1).Split('\\'); //remove trailing "\"
            string referencePart = pathParts[pathParts.Length - 1]; //get reference name part, e.g. [EnvFolder|Environment]

            var RefMappingList = new List<CBReferenceMapping>();
            foreach (CBConnection conn in package.Connections)
            {
                foreach (CBReference r in conn.References)
                {
                    // A leading .| stands for the project's own folder and is rewritten with the
                    // folder of the connection's project, e.g. .|Prod becomes Finance|Prod. After
                    // the first rewrite the test is false, so the first connection examined
                    // supplies the folder.
                    if (referencePart.StartsWith(".|"))
                    {
                        referencePart = conn.Project.Folder.Name + "|" + referencePart.Substring(referencePart.IndexOf("|") + 1);
                    }

                    if (r.DisplayName == referencePart)
                    {
                        reference = r;
                        // Every matching reference must have a non-null mapping list here, since
                        // AddRange throws on null. The merged list replaces the mappings of the
                        // last match.
                        RefMappingList.AddRange(r.ReferenceMappings);
                    }
                }
            }
            reference.ReferenceMappings = RefMappingList;

            return reference;
        }
        #endregion
        
        #region Reference Constructor Methods
        // Fills this instance from the reference found at path and returns the found reference,
        // not this. The folder comes straight from the server's catalog folder list by exact path.
        // Package scope is tried first; any exception inside the try switches to project scope and
        // the project lookup.
        public CBReference getReference(string path, CBServer cbserver)
        {
            this.Path = path;
            string folderpath = CBUtil.parsePath(path, "folder") + @"\";
            CBFolder folder = cbserver.CBIS.Catalog.Folders.Find(delegate (CBFolder f) { return f.Path == folderpath; });
            string projectpath = CBUtil.parsePath(path, "project") + @"\";
            CBProject project = folder.Projects.Find(delegate (CBProject p) { return p.Path == projectpath; });
            this.Project = project;

            CBPackage package = null;
            CBReference reference = null;
            try
            {
                string packagepath = CBUtil.parsePath(path, "package") + @"\";
                package = project.Packages.Find(delegate (CBPackage p) { return p.Path == packagepath; });
                // ReferenceScope is set before the lookup and Package only after it succeeds.
                // After a fallback, ReferenceScope is Project and this.Package keeps whatever
                // value it had before.
                ReferenceScope = EnumReferenceScope.Package;
                reference = CBReference.getPackageReference(path, cbserver);

                this.Package = package;
            }
            catch
            {
                ReferenceScope = EnumReferenceScope.Project;
                reference = CBReference.getProjectReference(path, cbserver);
            }

            // Copies the found reference's environment, type and mappings into this. A null result
            // from either lookup throws here.
            Environment = reference.Environment;
            Type = reference.Type;
            ReferenceMappings = reference.ReferenceMappings;

            return reference;
        }
        // Collects every reference of the connection at the input path, trying package connections
        // first and project connections after any exception. Each loop pass copies the reference's
        // environment, type and mappings into this, so afterwards this holds the values of the
        // last reference. An empty list leaves them as they were.
        public List<CBReference> getConnectionReferences(string path, CBServer cbserver)
        {
            this.Path = path;
            string folderpath = CBUtil.parsePath(path, "folder") + @"\";
            CBFolder folder = cbserver.CBIS.Catalog.Folders.Find(delegate (CBFolder f) { return f.Path == folderpath; });
            string projectpath = CBUtil.parsePath(path, "project") + @"\";
            CBProject project = folder.Projects.Find(delegate (CBProject p) { return p.Path == projectpath; });
            this.Project = project;

            CBPackage package = null;
            List<CBReference> references = new List<CBReference>();
            try
            {
                string packagepath = CBUtil.parsePath(path, "package") + @"\";
                package = project.Packages.Find(delegate (CBPackage p) { return p.Path == packagepath; });
                ReferenceScope = EnumReferenceScope.Package;
                this.Package = package;
                // Here the connection's own Path must equal the input path. The static getters
                // instead compare the input path with the references' paths.
                CBConnection conn = package.Connections.Find(delegate (CBConnection c) { return c.Path == path; });
                foreach (CBReference r in conn.References)
                {
                    Environment = r.Environment;
                    Type = r.Type;
                    ReferenceMappings = r.ReferenceMappings;
                    references.Add(r);
                }
            }
            catch
            {
                ReferenceScope = EnumReferenceScope.Project;
                CBConnection conn = project.Connections.Find(delegate (CBConnection c) { return c.Path == path; });
                foreach (CBReference r in conn.References)
                {
                    Environment = r.Environment;
                    Type = r.Type;
                    ReferenceMappings = r.ReferenceMappings;
                    references.Add(r);
                }
            }

            return references;
        }
        #endregion

        #region Deployment Methods
        /// <summary>
        /// Generates a t-sql script to deploy this reference to a SQL Server
        /// </summary>
        public string generateScript(string folderFilePath, CBFolder targetFolder = null, bool deploy = false)
        {
            // Builds one batch: a comment header, existence checks for the project folder, for the
            // environment folder when it differs, for the project and for the environment, a
            // guarded create_environment_reference call, then clear-and-set statements for each
            // referenced parameter mapping. The pieces are stored on Script, the environment
            // scripts are written unless deploying, and the project exports its bytes in both
            // modes. deployReference executes the returned string.
            method = "generateScript [CBProject, CBPackage]";
            msg = "Starting";
            level = KLogMessage.LevelType.Debug;
            if (Options.LogDepth >= KLogMessage.LogDepth.MidLevel)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            string lastMsg = "Starting";
            string ret = "";
            try
            {
                //For deployment use the target folder instead of the source folder; if none was provided then use the source folder
                CBFolder folder = targetFolder == null ? Project.Folder : targetFolder;

                if (this != null)
                {
                    lastMsg = "Initializing variables";

                    Script = new CBScript();
                    string safeFolderFilePath = string.Empty;
                    if(folderFilePath != null)
                    { 
                        // Single quotes are doubled so the path can sit inside a T-SQL string
                        // literal: C:\a'b\ becomes C:\a''b\. A null path leaves the safe path
                        // empty.
                        safeFolderFilePath = folderFilePath.Replace("'", @"''"); 
                    }
                    // folder is the target folder when one is given. So catalog, server and
                    // reference folder names taken here describe that folder, while Project names
                    // still come from the source project.
                    string potentialReferenceFolderName = Name;
                    string projectName = Project.Name;
                    string projectQuerySafeName = Project.QuerySafeName;
                    string projectFileSafeName = Project.FileSafeName;
                    string referenceFolderName = folder.Name;
                    string referenceFolderFileSafeName = folder.FileSafeName;
                    string referenceFolderQuerySafeName = folder.QuerySafeName;
                    string catalogName = folder.Catalog.Name;
                    string sourceServerName = folder.Catalog.IS.Server.Name;
                    string sourceServerFileSafeName = folder.Catalog.IS.Server.FileSafeName;
                    string sourceServerQuerySafeName = folder.Catalog.IS.Server.QuerySafeName;

                    string packageName = string.Empty;
                    string packageQuerySafeName = string.Empty;
                    string packageFileSafeName = string.Empty;

                    string referenceName, fileName, querySafeFileName, headerList
                            , qsServerName
                            , locationRefFolderName, locationRefFolderQuerySafeName
                            ;
                    //Set the reference folder name, package name, package query safe name, reference name, reference query safe name, and script parent
                    switch (ReferenceScope)
                    {
                        // Project and project connection scopes make the project the script parent
                        // under the output folder path. Package scopes make the package the parent
                        // under the project's tree path, and they also need Package non-null for
                        // its names. Scope None leaves the parent unset.
                        case EnumReferenceScope.Project:
                        case EnumReferenceScope.ProjectConnection:
                            Script.Parent = (object)Project;
                            Script.ParentTypeName = "project";
                            Script.ParentPath = folderFilePath;
                            break;
                        case EnumReferenceScope.Package:
                        case EnumReferenceScope.PackageConnection:
                            packageName = Package.Name;
                            packageQuerySafeName = Package.QuerySafeName;
                            packageFileSafeName = Package.FileSafeName;
                            Script.Parent = (object)Package;
                            Script.ParentPath = Project.Path;
                            Script.ParentTypeName = "package";
                            break;
                    }

                    //if the reference Environment is not found and this is not a connection qualifier, look finad the reference environment by id
                    if (Environment == null && EnvironmentFolder != null && EnvironmentId != 0)
                    {
                        // A second chance to resolve the environment, by id within the environment
                        // folder, when construction left it null; an id of 0 skips it. Environment
                        // is dereferenced right after this, so it must be set by now.
                        Environment = EnvironmentFolder.getEnvironmentById(EnvironmentId);
                    }

                    //replace the . foldername with the reference folder name; this is done to re-qualify the environment
                    string potentialEnvironmentName = Environment.Name.Replace(".", referenceFolderName);
                    // Each dot in the environment's names is replaced by the folder's matching
                    // name, so an environment named with a single dot becomes, e.g., Finance;
                    // these forms appear only in the bracketed tail of the tree path. The file
                    // name built next reads, e.g.,
                    // C:\out\5_SRV_SSISDB_Finance_Sales_Load_Finance_Prod.packagereference.sql for
                    // package Load.dtsx.
                    string potentialEnvironmentFileSafeName = Environment.FileSafeName.Replace(".", referenceFolderFileSafeName);
                    string potentialEnvironmentQuerySafeName = Environment.QuerySafeName.Replace(".", referenceFolderQuerySafeName);

                    //build the deploy time file name
                    fileName = string.Format("{0}5_{1}_{2}_{3}_{4}{5}_{6}_{7}.{8}reference.sql",
                          folderFilePath
                        , Project.Folder.Catalog.IS.Server.FileSafeName
                        , Project.Folder.Catalog.Name
                        , Project.Folder.FileSafeName
                        , Project.FileSafeName
                        , ReferenceScope == EnumReferenceScope.Package || ReferenceScope == EnumReferenceScope.PackageConnection 
                        ? "_" + Package.FileSafeName.Replace(".dtsx", "") : ""
                        , Environment.Folder.FileSafeName
                        , Environment.FileSafeName
                        , ReferenceScope.ToString().ToLower());

                    //build the deploy time file name used for display
                    querySafeFileName = string.Format("{0}5_{1}_{2}_{3}_{4}{5}_{6}_{7}.{8}reference.sql",
                          safeFolderFilePath
                        , Project.Folder.Catalog.IS.Server.QuerySafeName
                        , Project.Folder.Catalog.Name
                        , Project.Folder.QuerySafeName
                        , Project.QuerySafeName
                        , ReferenceScope == EnumReferenceScope.Package || ReferenceScope == EnumReferenceScope.PackageConnection
                        ? "_" + Package.QuerySafeName.Replace(".dtsx", "") : ""
                        , Environment.Folder.QuerySafeName
                        , Environment.QuerySafeName
                        , ReferenceScope.ToString().ToLower());

                    // Location names: the environment folder comes from the environment and the
                    // reference folder from the project's own folder, not from the target folder
                    // chosen above.
                    string locationEnvFolderName = Environment.Folder.Name;
                    string locationEnvFolderFileSafeName = Environment.Folder.FileSafeName;
                    string locationEnvFolderQuerySafeName = Environment.Folder.QuerySafeName;
                    locationRefFolderName = Project.Folder.Name;
                    string locationRefFolderFileSafeName = Project.Folder.FileSafeName;
                    locationRefFolderQuerySafeName = Project.Folder.QuerySafeName;

                    string objectName = string.Empty; string folderQuerySafeName = string.Empty;
                    // objectName and its query-safe partner name the package for package scopes
                    // and the project otherwise. They label the header and go to the mapping
                    // generator.
                    if (ReferenceScope == EnumReferenceScope.Package || ReferenceScope == EnumReferenceScope.PackageConnection)
                    {
                        objectName = packageName;
                        folderQuerySafeName = packageQuerySafeName;
                    }
                    else
                    {
                        objectName = projectName;
                        folderQuerySafeName = projectQuerySafeName;
                    }

                    // lastMsg records each step so that an error message can say how far
                    // generation got.
                    lastMsg = "Building headerListBase";
                    string headerListBase = "\nGenerated From Catalog Instance: {0}\nCatalog Name: {1}\nProject Folder Name: {7}\nEnvironment Folder Name: {2}\n{3} Name: {4}\nReference Name: {5}\nEnvironment Name: {6}";
                    // Placeholder {7} carries the project folder although it prints third, so
                    // argument order and text order differ. qsServerName is the same header built
                    // from query-safe names, used in the printed copy of the id.
                    headerList = string.Format(headerListBase
                        , sourceServerName
                        , catalogName
                        , locationEnvFolderName
                        , ReferenceScope.ToString()
                        , objectName
                        , Name
                        , Environment.Name
                        , Project.Folder.Name);
                    qsServerName = string.Format(headerListBase
                        , sourceServerQuerySafeName
                        , catalogName
                        , locationEnvFolderQuerySafeName
                        , ReferenceScope.ToString()
                        , folderQuerySafeName
                        , QuerySafeName
                        , Environment.QuerySafeName
                        , Project.Folder.QuerySafeName);


                    lastMsg = "Starting create_environment_reference script";
                    if (this != null)
                    {
                        try
                        {
                            string refType = string.Empty;
                            string equalValue = string.Empty;
                            string refFolderName = string.Empty;
                            string refFolderStartValue = string.Empty;
                            string refFolderEndValue = string.Empty;

                            // An absolute reference names its environment folder. A relative one
                            // lets the server take the project's folder, so the location folder
                            // becomes the literal NULL and the comparison operator becomes Is.
                            switch (this.Type)
                            {
                                case ReferenceType.Absolute:
                                    refType = "A";
                                    locationEnvFolderName = Environment.Folder.Name;
                                    locationEnvFolderQuerySafeName = Environment.Folder.QuerySafeName;
                                    equalValue = " = N'";
                                    refFolderStartValue = "'";
                                    refFolderName = " = N'";
                                    refFolderEndValue = "'";
                                    break;
                                case ReferenceType.Relative:
                                    refType = "R";
                                    locationEnvFolderName = "NULL";
                                    locationEnvFolderQuerySafeName = "NULL";
                                    equalValue = " = ";
                                    refFolderStartValue = "";
                                    refFolderName = " Is ";
                                    refFolderEndValue = "";
                                    break;
                            }

                            lastMsg = "Building scriptId";
                            string scriptId = CBUtil.returnCreateScriptHeader(fileName, headerList, "");
                            string querySafeScriptId = CBUtil.returnCreateScriptHeader(querySafeFileName, qsServerName, "");

                            Script.FilePath = fileName;
                            Script.HeaderList = headerList;
                            Script.TypeName = "reference";
                            Script.ScriptId = scriptId;

                            //Build the deploy script path/name
                            string deployScriptPath = string.Empty;
                            string querySafeScriptPath = string.Empty;
                            string packageScriptPath = string.Empty;
                            string querySafePackageScriptPath = string.Empty;

                            switch (ReferenceScope)
                            {
                                case EnumReferenceScope.Project:
                                    deployScriptPath = catalogName + @"\" + locationRefFolderName + @"\" + Project.Name + @"\";
                                    querySafeScriptPath = catalogName + @"\" + locationRefFolderQuerySafeName + @"\" + Project.QuerySafeName + @"\";
                                    break;
                                case EnumReferenceScope.ProjectConnection:
                                    // Connection scopes read Connection, which the constructor
                                    // resolves only when a connection name was given.
                                    deployScriptPath = catalogName + @"\" + locationRefFolderName + @"\" + Project.Name + @"\" + Connection.Name + @"\";
                                    querySafeScriptPath = catalogName + @"\" + locationRefFolderQuerySafeName + @"\" + Project.QuerySafeName + @"\" + Connection.Name + @"\";
                                    break;
                                case EnumReferenceScope.Package:
                                    deployScriptPath = catalogName + @"\" + locationRefFolderName + @"\" + Project.Name + @"\" + Package.Name + @"\";
                                    querySafeScriptPath = catalogName + @"\" + locationRefFolderQuerySafeName + @"\" + Project.QuerySafeName + @"\" + Package.QuerySafeName + @"\";
                                    break;
                                case EnumReferenceScope.PackageConnection:
                                    deployScriptPath = catalogName + @"\" + locationRefFolderName + @"\" + Project.Name + @"\" + Package.Name + @"\" + Connection.Name + @"\";
                                    querySafeScriptPath = catalogName + @"\" + locationRefFolderQuerySafeName + @"\" + Project.QuerySafeName + @"\" + Package.QuerySafeName + @"\" + Connection.Name + @"\";
                                    break;
                            }
                            // The tree path ends with the reference in brackets, e.g.
                            // SSISDB\Finance\Sales\[.|Prod] for a project-scoped relative
                            // reference and SSISDB\Finance\Sales\[Finance|Prod] for an absolute
                            // one.
                            if (locationEnvFolderName == "NULL")
                            {
                                deployScriptPath += "[.|" + potentialEnvironmentName + "]";
                                querySafeScriptPath += "[.|" + potentialEnvironmentQuerySafeName + "]";
                            }
                            else
                            {
                                deployScriptPath += "[" + locationEnvFolderName + "|" + potentialEnvironmentName + "]";
                                querySafeScriptPath += "[" + locationEnvFolderQuerySafeName + "|" + potentialEnvironmentQuerySafeName + "]";
                            }
                            Script.Path = deployScriptPath;

                            // Built before NULL is swapped out below, so a relative reference
                            // tests er.environment_folder_name Is NULL and an absolute one tests =
                            // N'Finance'. Moving the swap above this line would yield Is Finance,
                            // which is not valid T-SQL.
                            equalValue = refFolderName + locationEnvFolderQuerySafeName + refFolderEndValue;

                            lastMsg = "Building scriptHeader";
                            // The header is a block comment holding the script id, a line comment
                            // with the readable tree path, and a print of the query-safe id so
                            // that the id shows in the server's messages.
                            string scriptHeader = "/*\n" + scriptId + "\n*/\n -- " + deployScriptPath + "\nprint '" + querySafeScriptId + "'";
                            Script.ScriptHeader = scriptHeader;

                            lastMsg = "Building createScript";
                            string folderExistsScript = string.Empty;
                            // From here on, a relative reference's environment folder is the
                            // project folder. The environment existence check and the folder
                            // declaration given to create_environment_reference both use it.
                            if (locationEnvFolderName == "NULL")
                            {
                                locationEnvFolderName = locationRefFolderName;
                                locationEnvFolderQuerySafeName = locationRefFolderQuerySafeName;
                            }
                            // The extra folder check is emitted only when the environment lives in
                            // another folder. For relative references the swap above makes the two
                            // equal, so they never get it.
                            if (locationEnvFolderName != locationRefFolderName)
                            {
                                folderExistsScript = string.Format("-- Test for the existence of environment folder {0}\nprint 'Check for environment folder: {1} ' \nIf Not Exists(Select name \n              From SSISDB.[catalog].folders \n              Where name = N'{1}') \n begin \n  set @RefErrMsg = ' - {1}  environment folder does not exist.' \n  raisError(@RefErrMsg, 16, 1) \n  return \n end \nElse \n begin \n  print ' - {1} environment folder exists.' \n end \nprint ''", locationEnvFolderName, locationEnvFolderQuerySafeName);
                            }

                            // Placeholders: {7} and {9} are the project folder and project in safe
                            // form, for the checks and the call; {14}/{8} the environment folder
                            // and environment; {10} the optional folder check; {5} the folder
                            // comparison; {4} the folder argument; {6} A or R; {3} the safe tree
                            // path for messages. Each failed check raises severity 16 and returns,
                            // which ends the batch. The create is skipped when a matching
                            // reference exists, so the batch can run again.
                            string createScript = "\nprint ''\nprint '------------------------------------------------------------'\nprint 'Deployed to Instance: ' + @@servername\nprint 'Deploy Date: ' + Convert(varchar,GetDate(), 101) + ' ' + Convert(varchar,GetDate(), 108)\nprint 'Deployed By: ' + original_login()\nprint '------------------------------------------------------------'\nprint ''\ndeclare @RefErrMsg varchar(100) \n\n -- Test for the existence of project folder {0}\nprint 'Check for project folder: {7} ' \nIf Not Exists(Select name \n              From SSISDB.[catalog].folders \n              Where name = N'{7}') \n begin \n  set @RefErrMsg = ' - {7}  project folder does not exist.' \n  raisError(@RefErrMsg, 16, 1) \n  return \n end \nElse \n begin \n  print ' - {7} project folder exists.' \n end \nprint '' \n\n{10}\n\n -- Check for project {11}/{1}\nprint 'Check for project: {12}/{9} ' \nIf Not Exists(Select pr.[name] \n              From SSISDB.[catalog].projects pr \n              Join SSISDB.[catalog].folders fld \n                On fld.folder_id = pr.folder_id\n              Where pr.[name] = N'{9}'\n                And fld.[name] = N'{12}') \n begin \n  set @RefErrMsg = ' - {12}/{9} project does not exist.' \n  raisError(@RefErrMsg, 16, 1) \n  return \n end \nElse \n begin \n  print ' - {12}/{9} project exists.' \n end \nprint '' \n \n -- Check for environment {13}/{2}\nprint 'Check for environment: {14}/{8} ' \nIf Not Exists(Select env.[name] \n              From SSISDB.[catalog].environments env \n              Join SSISDB.[catalog].folders fld \n                On fld.folder_id = env.folder_id\n              Where env.[name] = N'{8}'\n                And fld.[name] = N'{14}') \n begin \n  set @RefErrMsg = ' - {14}/{8} environment does not exist.' \n  raisError(@RefErrMsg, 16, 1) \n  return \n end \nElse \n begin \n  print ' - {14}/{8} environment exists.' \n end \nprint '' \n \n -- Deploy {15} reference \nprint 'Reference {3}'\nIf Not Exists(Select * \n              From SSISDB.[catalog].environment_references er \n              Join SSISDB.[catalog].projects cp \n                On cp.project_id = er.project_id \n              Join SSISDB.[catalog].folders cf \n                On cf.folder_id = cp.folder_id \n              Where cf.name = N'{7}'\n                And cp.name = N'{9}'\n                And er.environment_name = N'{8}'\n                And er.environment_folder_name{5})\n begin\n  print ' - Creating Reference {3}'\n  Declare @reference_id bigint \n  Exec [SSISDB].[catalog].[create_environment_reference] \n       @environment_name = N'{8}' \n     , @reference_id = @reference_id OUTPUT \n     , @project_name = N'{9}' \n     , @folder_name = N'{7}' \n     , @environment_folder_name{4}\n     , @reference_type = '{6}' \n  print ' - Reference {3} created'\n end\nelse\n print ' - Reference {3} already exists.'\nprint '' ";

                            // Example: A with folder Finance gives = N'Finance', R gives = NULL;
                            // either text completes @environment_folder_name in the procedure
                            // call.
                            referenceName = returnReferenceScriptEnvironmentFolderName(refType, locationEnvFolderQuerySafeName, locationRefFolderQuerySafeName);

                            createScript = string.Format(createScript
                                        , locationRefFolderName
                                        , Project.Name
                                        , Environment.Name
                                        , querySafeScriptPath
                                        , referenceName
                                        , equalValue
                                        , refType
                                        , locationRefFolderQuerySafeName
                                        , Environment.QuerySafeName
                                        , Project.QuerySafeName
                                        , folderExistsScript
                                        , Project.Folder.Name
                                        , Project.Folder.QuerySafeName,
                                        locationEnvFolderName, locationEnvFolderQuerySafeName, QuerySafeName);

                            lastMsg = "Building rmCreateScript for " + locationRefFolderName + " in " + projectName;
                            // The mapping statements follow the create call in the same batch, so
                            // a failed check's return also stops them from running.
                            string rmCreateScript = generateReferenceMappingScript(locationRefFolderName, projectName, objectName);

                            lastMsg = "Adding scriptHeader, createScript, and rmCreateScript to ret";
                            // ret is empty at this point, so the batch is exactly header, create
                            // script and mappings. Script keeps the same text together with the
                            // output folder.
                            ret = ret + scriptHeader + createScript + rmCreateScript;
                            this.Script.Script = ret;
                            this.Script.FolderPath = folderFilePath;

                            //Synch Environment scripts
                            lastMsg = "Generating Environment.Folder script for " + Environment.Folder.Name;

                            // When not deploying, the environment and environment folder scripts
                            // are written out as their own files. A deploy leaves them out: the
                            // reference needs its environment on the target already, and one the
                            // target holds is left as it is.
                            if (!deploy)
                            {
                                // Both writes rely on Environment.generateScript having filled the
                                // folder's script as well as the environment's own.
                                lastMsg = "Generating Environment script for " + Environment.Name;
                                Environment.generateScript(folderFilePath, deploy);
                                lastMsg = "Generating Environment and Environment Folder scripts. deploy == " + deploy.ToString();
                                CBUtil.writeScript(Environment.Folder.Script);
                                CBUtil.writeScript(Environment.Script);
                            }

                            lastMsg = "Exporting Project Bytes for " + Project.Name;
                            // Runs for deploys too, passing the deploy flag and this reference's
                            // SqlConnection. A failure here reaches the catch below with lastMsg
                            // naming the project.
                            this.Project.exportProjectBytes(folderFilePath, this.SqlConnection, deploy);

                            lastMsg = "Done";
                        }
                        catch (Exception ex)
                        {
                            // Errors are logged with the last step reached and rethrown as a new
                            // Exception carrying that text. The outer catch wraps it again, so the
                            // final message contains both step texts.
                            method = "generateScript [CBProject, CBPackage]";
                            sourceClass = "CBReference";
                            msg = string.Format
                                ("{0}.{1}\nError Message: {2}\nLastMsg: {3}",
                                    sourceClass, method, ex.Message, lastMsg);
                            level = KLogMessage.LevelType.Error;
                            eventtype = KLogMessage.EventType.Infrastructure;
                            klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                            klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                            throw new Exception(msg);
                        }
                    }
                }

                // On success the completion record is debug level and written only at mid-level
                // depth or deeper.
                method = "generateScript [CBProject, CBPackage]";
                msg = "Completed.";
                level = KLogMessage.LevelType.Debug;
                if (Options.LogDepth >= KLogMessage.LogDepth.MidLevel)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                }
                return ret;
            }
            catch (Exception ex)
            {
                method = "generateScript for " + Name;
                sourceClass = "CBReference";
                msg = string.Format
                        ("{0}.{1}\nError Message: {2}\n LastMsg: {3}",
                         sourceClass, method, ex.Message, lastMsg);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Infrastructure;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
        }
        // Connection-scoped counterpart of generateScript. It emits the same checks and create
        // call, keyed to the connection's scope, with the connection's safe name in the file name
        // and tree path and mapping statements that name the connection. Errors are logged and
        // rethrown unchanged, not wrapped.
        public string generateConnectionScript(CBConnection connection, string folderFilePath, CBFolder targetFolder = null, bool deploy = false)
        {
            method = "generateScript [CBConnection]";
            msg = "Starting for connection " + connection.Name;
            level = KLogMessage.LevelType.Debug;
            if (Options.LogDepth >= KLogMessage.LogDepth.MidLevel)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            string lastMsg = "Starting";
            string ret = "";
            string fileSafeReferenceName = CBUtil.returnFileSafeName(folderFilePath, "folder path");
            try
            {
                //For deployment use the target folder instead of the source folder; if none was provided then use the source folder
                CBFolder folder = targetFolder == null ? Project.Folder : targetFolder;
                if (this != null)
                {
                    lastMsg = "Initializing variables";

                    Script = new CBScript();
                    string safeFolderFilePath = string.Empty;
                    if(folderFilePath != null)
                    { 
                        safeFolderFilePath = folderFilePath.Replace("'", @"''"); 
                    }

                    // potentialReferenceFolderName holds this reference's query-safe name and
                    // labels the deploy comment. projectName holds folder.Name and
                    // projectQuerySafeNameLocal the folder's query-safe name.
                    string potentialReferenceFolderName = this.QuerySafeName;
                    string potentialReferenceFolderFileSafeName = this.FileSafeName;
                    string projectQuerySafeName = this.Project.QuerySafeName;
                    string projectFileSafeName = this.Project.FileSafeName;
                    string referenceFolderName = folder.QuerySafeName;
                    string referenceFolderFileSafeName = folder.FileSafeName;
                    string catalogName = folder.Catalog.Name;
                    string sourceServerName = folder.Catalog.IS.Server.Name;
                    string sourceServerQuerySafeName = folder.Catalog.IS.Server.QuerySafeName;
                    string sourceServerFileSafeName = folder.Catalog.IS.Server.FileSafeName;
                    string packageName = string.Empty;

                    string environmentFolderName = Environment.Folder.Name;
                    string projectName = folder.Name;
                    string projectQuerySafeNameLocal = referenceFolderName;
                    string environmentFolderQuerySafeName = Environment.Folder.QuerySafeName;
                    string environmentFolderFileSafeName = Environment.Folder.FileSafeName;

                    // The script parent follows the connection's own scope, not ReferenceScope. A
                    // package connection hangs under the package with the project's tree path, a
                    // project connection under the project with the folder's tree path.
                    if (connection.Scope == CBConnection.ConnectionManagerScope.Package)
                    {
                        packageName = this.Package.QuerySafeName;

                        Script.Parent = this.Package;
                        Script.ParentPath = Project.Path;
                        Script.ParentTypeName = "packageconnection";
                    }
                    else
                    {
                        Script.Parent = this.Project;
                        Script.ParentTypeName = "projectconnection";
                        Script.ParentPath = folder.Path;
                    }

                    string refType = string.Empty;
                    string equalIs = string.Empty;
                    string refFolderEnd = string.Empty;
                    string refFolderStart = string.Empty;
                    string refFolderEndIs = string.Empty;
                    // A relative reference writes NULL as the safe environment folder and compares
                    // with Is; an absolute reference quotes the folder name.
                    switch (this.Type)
                    {
                        case ReferenceType.Absolute:
                            refType = "A";
                            environmentFolderQuerySafeName = Environment.Folder.QuerySafeName;
                            equalIs = " = N'";
                            refFolderEnd = "'";
                            refFolderStart = " = N'";
                            refFolderEndIs = "'";
                            break;
                        case ReferenceType.Relative:
                            refType = "R";
                            environmentFolderQuerySafeName = "NULL";
                            equalIs = " Is ";
                            refFolderEnd = "";
                            refFolderStart = " = ";
                            refFolderEndIs = "";
                            break;
                    }

                    // Example: absolute in Finance gives = N'Finance', relative gives Is NULL.
                    // This text goes into the reference existence test of the create script.
                    string envFolderEqualIs = equalIs + environmentFolderQuerySafeName + refFolderEnd;
                    string envFolderQSEqualIs = refFolderStart + environmentFolderQuerySafeName + refFolderEndIs;
                    string fileName = string.Format("{0}5_{1}_{2}_{3}_{4}{5}_{6}_{7}_{8}.{9}reference.sql"
                                        , folderFilePath
                                        , Project.Folder.Catalog.IS.Server.FileSafeName
                                        , Project.Folder.Catalog.Name
                                        , Project.Folder.FileSafeName
                                        , Project.FileSafeName
                                        , ReferenceScope == EnumReferenceScope.Package || ReferenceScope == EnumReferenceScope.PackageConnection
                                            ? "_" + Package.FileSafeName.Replace(".dtsx", "") : ""
                                        , connection.FileSafeName
                                        , Environment.Folder.FileSafeName
                                        , Environment.FileSafeName
                                        , ReferenceScope.ToString().ToLower());

                    string querySafeFileName = string.Format("{0}5_{1}_{2}_{3}_{4}{5}_{6}_{7}_{8}_{9}reference.sql"
                                        , folderFilePath
                                        , Project.Folder.Catalog.IS.Server.QuerySafeName
                                        , Project.Folder.Catalog.Name
                                        , Project.Folder.QuerySafeName
                                        , Project.QuerySafeName
                                        , connection.Scope == CBConnection.ConnectionManagerScope.Package
                                            ? "_" + connection.Package.QuerySafeName.Replace(".dtsx", "") : ""
                                        , connection.PathSafeName
                                        , Environment.Folder.QuerySafeName
                                        , Environment.QuerySafeName
                                        , ReferenceScope.ToString().ToLower());
                    lastMsg = "Building headerListBase";
                    // The header adds a Connection Name line and {8} is the project folder. For a
                    // package connection the readable header drops the .dtsx suffix from the
                    // package name, while the safe header keeps the package's query-safe name as
                    // it is.
                    string headerListBase = "\nGenerated From Catalog Instance: {0}\nCatalog Name: {1}\nProject Folder Name: {8}\nEnvironment Folder Name: {2}\n{3} Name: {4}\nConnection Name: {5}\nReference Name: {6}\nEnvironment Name: {7}";
                    string connectionName = connection.Name;
                    string headerList = string.Format(headerListBase, Project.Folder.Catalog.IS.Server.Name, Project.Folder.Catalog.Name, Environment.Folder.Name, connection.Scope.ToString(),
                        (connection.Scope == CBConnection.ConnectionManagerScope.Package ? Package.Name.Replace(".dtsx", "") : Project.Name), connection.Name, Name, Environment.Name, Project.Folder.Name);
                    string querySafeHeaderList = string.Format(headerListBase, Project.Folder.Catalog.IS.Server.QuerySafeName, Project.Folder.Catalog.Name, Environment.Folder.QuerySafeName, connection.Scope.ToString(),
                        (connection.Scope == CBConnection.ConnectionManagerScope.Package ? Package.QuerySafeName : Project.QuerySafeName), connection.PathSafeName, QuerySafeName, Environment.QuerySafeName, Project.Folder.QuerySafeName);

                    lastMsg = "Starting create_environment_reference script";
                    if (this != null)
                    {
                        try
                        {
                            string scriptId = CBUtil.returnCreateScriptHeader(fileName, headerList, "");
                            string querySafeScriptId = CBUtil.returnCreateScriptHeader(querySafeFileName, querySafeHeaderList, "");

                            Script.FilePath = fileName;
                            Script.HeaderList = headerList;
                            Script.TypeName = "reference";
                            Script.ScriptId = scriptId;

                            //Build the deploy script path/name
                            string deployScriptPath;
                            string qsScriptPath;

                            // The tree path follows the connection's scope and ends in the
                            // connection, e.g.
                            // SSISDB\Finance\Sales\Load.dtsx\Conn1\[Finance|Prod]. The folder part
                            // is the target folder's name, and the safe form uses the connection's
                            // PathSafeName.
                            if (connection.Scope == CBConnection.ConnectionManagerScope.Package)
                            {
                                deployScriptPath = catalogName + @"\" + folder.Name + @"\" + Project.Name
                                                + @"\" + Package.Name + @"\" + connection.Name + @"\";
                                qsScriptPath = catalogName + @"\" + referenceFolderName + @"\" + Project.QuerySafeName
                                                + @"\" + Package.QuerySafeName + @"\" + connection.PathSafeName + @"\";
                            }
                            else
                            {
                                deployScriptPath = catalogName + @"\" + folder.Name + @"\" + Project.Name + @"\"
                                                + connection.Name + @"\";
                                qsScriptPath = catalogName + @"\" + referenceFolderName + @"\" + Project.QuerySafeName + @"\"
                                                + connection.PathSafeName + @"\";
                            }

                            // Uses [.|env] when the relative branch set the safe folder to NULL,
                            // otherwise [folder|env].
                            if (environmentFolderQuerySafeName == "NULL")
                            {
                                deployScriptPath += "[.|" + Environment.Name + "]";
                                qsScriptPath += "[.|" + Environment.QuerySafeName + "]";
                            }
                            else
                            {
                                deployScriptPath += "[" + Environment.Folder.Name + "|" + Environment.Name + "]";
                                qsScriptPath += "[" + Environment.Folder.QuerySafeName + "|" + Environment.QuerySafeName + "]";
                            }

                            Script.Path = deployScriptPath;

                            lastMsg = "Building scriptHeader";
                            //Build the human readable script header
                            string scriptHeader = "/*\n" + scriptId + "\n*/\n -- " + deployScriptPath + "\nprint '" + querySafeScriptId + "'";
                            Script.ScriptHeader = scriptHeader;

                            lastMsg = "Building createScript";

                            string folderExistsScript = string.Empty;
                            if (environmentFolderName == "NULL")
                            {
                                environmentFolderName = projectName;
                                environmentFolderQuerySafeName = projectQuerySafeNameLocal;
                            }

                            // Here the folder check depends only on whether the environment's
                            // folder differs from the project's folder, for both reference types.
                            if (Environment.Folder.Name != Project.Folder.Name)
                            {
                                folderExistsScript = string.Format("-- Test for the existence of environment folder {0}\nprint 'Check for environment folder: {1} ' \nIf Not Exists(Select name \n              From SSISDB.[catalog].folders \n              Where name = N'{1}') \n begin \n  set @ConRefErrMsg = ' - {1} environment folder does not exist.' \n  raisError(@ConRefErrMsg, 16, 1) \n  return \n end \nElse \n begin \n  print ' - {1} environment folder exists.' \n end \nprint ''", environmentFolderName, environmentFolderQuerySafeName);
                            }

                            // Placeholders: {0} and {1} are the project folder and project in safe
                            // form; {13}/{2} the environment folder and environment; {11} the
                            // optional folder check; {5} the folder comparison; {4} the folder
                            // argument; {6} A or R; {10} this reference's safe name in the deploy
                            // comment. The error variable is @ConRefErrMsg, and the checks, early
                            // return and create-if-absent guard behave as in generateScript.
                            string createScript = "\nprint ''\nprint '------------------------------------------------------------'\nprint 'Deployed to Instance: ' + @@servername\nprint 'Deploy Date: ' + Convert(varchar,GetDate(), 101) + ' ' + Convert(varchar,GetDate(), 108)\nprint 'Deployed By: ' + original_login()\nprint '------------------------------------------------------------'\nprint ''\ndeclare @ConRefErrMsg varchar(100) \n\n -- Test for existence of {7} project folder\nprint 'Check for project folder: {0} ' \nIf Not Exists(Select name \n              From SSISDB.[catalog].folders \n              Where name = N'{0}') \n begin \n  set @ConRefErrMsg = ' - {0} project folder does not exist.' \n  raisError(@ConRefErrMsg, 16, 1) \n  return \n end \nElse \n begin \n  print ' - {0} project folder exists.' \n end \nprint '' \n \n{11}\n\n -- Check for {7}/{8} project\nprint 'Check for project: {0}/{1} ' \nIf Not Exists(Select pr.[name] \n              From SSISDB.[catalog].projects pr \n              Join SSISDB.[catalog].folders fld \n                On fld.folder_id = pr.folder_id\n              Where pr.[name] = N'{1}'\n                And fld.[name] = N'{0}') \n begin \n  set @ConRefErrMsg = ' - {0}/{1} project does not exist.' \n  raisError(@ConRefErrMsg, 16, 1) \n  return \n end \nElse \n begin \n  print ' - {0}/{1} project exists.' \n end \nprint '' \n \n -- Check for {12}/{9} environment\nprint 'Check for environment: {13}/{2} ' \nIf Not Exists(Select env.[name] \n              From SSISDB.[catalog].environments env \n              Join SSISDB.[catalog].folders fld \n                On fld.folder_id = env.folder_id\n              Where env.[name] = N'{2}'\n                And fld.[name] = N'{13}') \n begin \n  set @ConRefErrMsg = ' - {13}/{2} environment does not exist.' \n  raisError(@ConRefErrMsg, 16, 1) \n  return \n end \nElse \n begin \n  print ' - {13}/{2} environment exists.' \n end \nprint '' \n\n -- Deploy {10} reference \nprint 'Reference {3}'\nIf Not Exists(Select * \n              From SSISDB.[catalog].environment_references er \n              Join SSISDB.[catalog].projects cp \n                On cp.project_id = er.project_id \n              Join SSISDB.[catalog].folders cf \n                On cf.folder_id = cp.folder_id \n              Where cf.name = N'{0}'\n                And cp.name = N'{1}'\n                And er.environment_name = N'{2}'\n                And er.environment_folder_name{5})\n begin\n  print ' - Creating Reference {3}'\n  Declare @reference_id bigint \n  Exec [SSISDB].[catalog].[create_environment_reference] \n       @environment_name = N'{2}' \n     , @reference_id = @reference_id OUTPUT \n     , @project_name = N'{1}' \n     , @folder_name = N'{0}' \n     , @environment_folder_name{4}\n     , @reference_type = '{6}' \n  print ' - Reference {3} created'\n end\nelse\n print ' - Reference {3} already exists.'\nprint '' ";

                            // The relative branch passes the literal NULL as folder name, which
                            // returns = NULL; absolute returns = N'Finance'.
                            envFolderQSEqualIs = returnReferenceScriptEnvironmentFolderName(refType, environmentFolderQuerySafeName, Project.Folder.QuerySafeName);
                            createScript = string.Format(createScript
                                , Project.Folder.QuerySafeName
                                , Project.QuerySafeName
                                , Environment.QuerySafeName
                                , qsScriptPath
                                , envFolderQSEqualIs
                                , envFolderEqualIs
                                , refType
                                , Project.Folder.Name, Project.Name, Environment.Name
                                , potentialReferenceFolderName, folderExistsScript, Environment.Folder.Name, Environment.Folder.QuerySafeName);

                            lastMsg = "Building rmCreateScript for " + projectName + " in " + Project.Name;
                            // This overload takes the object, type and labels from the connection
                            // instead of from ReferenceScope.
                            string rmCreateScript = generateReferenceMappingScript(connection, Project.Folder.Name, Project.Name, connectionName);

                            lastMsg = "Adding scriptHeader, createScript, and rmCreateScript to ret";
                            ret = ret + scriptHeader + createScript + rmCreateScript;
                            this.Script.Script = ret;
                            this.Script.FolderPath = folderFilePath;

                            //Synch Environment scripts
                            // The environment script also generates its folder's script; both are
                            // written to their own files below and kept out of the returned batch.
                            if (!deploy)
                            {
                                lastMsg = "Generating Environment script for " + Environment.Name;
                                Environment.generateScript(folderFilePath, deploy);
                                lastMsg = "Generating Environment and Environment Folder scripts. deploy == " + deploy.ToString();
                                CBUtil.writeScript(Environment.Folder.Script);
                                CBUtil.writeScript(Environment.Script);
                            }

                            lastMsg = "Exporting Project Bytes for " + Project.Name;
                            this.Project.exportProjectBytes(folderFilePath, this.SqlConnection, deploy);

                            lastMsg = "Done";
                        }
                        catch (Exception ex)
                        {
                            method = "generateScript [CBConnection]";
                            msg = "lastMsg: " + lastMsg + "\r\nError Message: " + ex.Message;
                            level = KLogMessage.LevelType.Error;
                            klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                            klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                            // throw; keeps the original exception and stack. The outer catch logs
                            // it a second time and rethrows it as well.
                            throw;
                        }
                    }
                }
                method = "generateScript [CBConnection]";
                msg = "Completed for connection " + connection.Name;
                level = KLogMessage.LevelType.Debug;
                if (Options.LogDepth >= KLogMessage.LogDepth.MidLevel)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                }
                return ret;
            }
            catch (Exception ex)
            {
                level = KLogMessage.LevelType.Error;
                klm = new KLogMessage(sourceClass, method, ex.Message, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                msg = "Error Message: " + ex.Message;
                throw;
            }
        }

        private string generateReferenceMappingScript(string referenceFolderName, string projectName, string objectName)
        {
            // For each mapping whose parameter is in the Referenced value state, emits T-SQL that
            // clears any current value of that parameter on the project or package. It then binds
            // the parameter to the environment variable with value_type R, so the parameter takes
            // the variable's value at run time. Returns an empty string when there are no
            // mappings; errors are logged and rethrown as a new Exception.
            sourceClass = "CBReference";
            method = "generateReferenceMappingScript";
            msg = "Starting";
            level = KLogMessage.LevelType.Debug;
            eventtype = KLogMessage.EventType.Output;
            if (Options.LogDepth >= KLogMessage.LogDepth.MidLevel)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            System.Text.StringBuilder ret = new System.Text.StringBuilder();
            try
            {
                if (this.ReferenceMappings != null && this.ReferenceMappings.Count > 0)
                { 
                    // Only mappings whose parameter is Referenced produce statements; all other
                    // mappings are skipped without output.
                    foreach (CBReferenceMapping rm in this.ReferenceMappings.Where(r => r.Parameter.ValueState == CBParameter.ParameterValueState.Referenced))
                    {
                        //only want to deploy referenced parameters
                        if (rm.Parameter.ValueState == CBParameter.ParameterValueState.Referenced)
                        {
                            string evName = rm.Name;
                            string evSafeName = rm.QuerySafeName;

                            string folderName = this.ReferenceScope.ToString();
                            string sourceName = string.Empty;
                            string sourceFolderName = string.Empty;
                            string objectType = string.Empty;
                            // object_type 20 is written for project scopes and 30 for package
                            // scopes, matching the Project and Package values of
                            // EnumReferenceScope. The text after -- is a T-SQL comment, which is
                            // why each use in the template is followed by a line break.
                            switch (this.ReferenceScope)
                            {
                                case EnumReferenceScope.Project:
                                case EnumReferenceScope.ProjectConnection:
                                    sourceName = Project.Name;
                                    sourceFolderName = Project.QuerySafeName;
                                    objectType = "20 -- project";
                                    break;
                                case EnumReferenceScope.Package:
                                case EnumReferenceScope.PackageConnection:
                                    sourceName = this.Package.Name;
                                    sourceFolderName = this.Package.QuerySafeName;
                                    objectType = "30 -- package";
                                    break;
                            }

                            // The folder name is made query-safe here, while the project name
                            // comes already safe from Project.
                            string refFolderName = CBUtil.returnQuerySafeName(referenceFolderName, "folder");
                            string projName = Project.QuerySafeName;
                            // Placeholders: {6} the object name in safe form, {5} the parameter
                            // name, {8} folder, {9} project, {10} the environment variable's safe
                            // name as the referenced value, {0} to {2} scope and mapping names for
                            // messages. The existence test joins object_parameters to the
                            // project's current version through object_version_lsn, so only
                            // parameters of the deployed version count.
                            string createScript = "\n -- Reference {0} Parameter Mapping {1}\nprint ' - Reference {0} Parameter Mapping {2}'\nprint ' - Clear Reference {0} Parameter Mapping {2}'\nIf Exists(Select * \n          From SSISDB.[internal].[object_parameters] op \n          Join SSISDB.[catalog].projects p \n            On p.project_id = op.project_id \n           And p.object_version_lsn = op.project_version_lsn\n          Where object_type = {3}\n            And [object_name] = N'{6}'\n            And op.parameter_name = N'{5}') \n begin \n  Exec [SSISDB].[catalog].[clear_object_parameter_value] \n     @object_type = {7} \n   , @object_name = N'{6}'\n   , @parameter_name = N'{5}' \n   , @folder_name = N'{8}' \n   , @project_name = N'{9}'\n  print ' - Reference {0} Parameter Mapping {2} cleared'\n end\nElse \n begin \n  print ' - Reference {0} Parameter Mapping {2} does not exist.' \n end \nprint '' \nprint ' - Add or Update Reference {0} Parameter Mapping {2}'\nExec [SSISDB].[catalog].[set_object_parameter_value] \n     @object_type = {7} \n   , @object_name = N'{6}'\n   , @parameter_name = N'{5}'\n   , @folder_name = N'{8}'\n   , @project_name = N'{9}'\n   , @parameter_value = N'{10}' \n   , @value_type = 'R' \nprint ' - Reference {0} Parameter Mapping {2} added / updated' \nprint ''";

                            createScript = string.Format(createScript,
                                folderName, evSafeName, evName
                                , objectType, sourceName, rm.Parameter.Name, sourceFolderName
                                , objectType, refFolderName, projName
                                , rm.EnvironmentVariable.QuerySafeName);

                            // Every doubled backslash in the statement is collapsed to one, e.g.
                            // a\\b becomes a\b, before the statement is appended.
                            ret.Append(createScript.Replace(@"\\", @"\"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                method = "generateReferenceMappingScript";
                sourceClass = "CBCatalogCompare";
                msg = string.Format("{0}.{1}\nError Message: {2}",
                                        sourceClass, method, ex.Message);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Infrastructure;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            sourceClass = "CBReference";
            method = "generateReferenceMappingScript";
            msg = "Completed.";
            level = KLogMessage.LevelType.Debug;
            eventtype = KLogMessage.EventType.Output;
            if (Options.LogDepth >= KLogMessage.LogDepth.MidLevel)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            return ret.ToString();
        }
        private string generateReferenceMappingScript(CBConnection connection, string referenceFolderName, string projectName, string objectName)
        {
            // Connection form: scope, object and type come from the connection itself. A package
            // connection maps parameters on its package with object_type 30, a project connection
            // on its project with 20. Messages say Package Connection or Project Connection and
            // carry the connection's PathSafeName. No backslash collapsing is applied in this
            // overload.
            method = "generateReferenceMappingScript";
            msg = "Starting for Connection: " + connection.Name;
            level = KLogMessage.LevelType.Debug;
            if (Options.LogDepth >= KLogMessage.LogDepth.MidLevel)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                System.Text.StringBuilder ret = new System.Text.StringBuilder();
                if (this.ReferenceMappings != null && this.ReferenceMappings.Count > 0)
                {
                    foreach (CBReferenceMapping rm in this.ReferenceMappings.Where(r => r.Parameter.ValueState == CBParameter.ParameterValueState.Referenced))
                    {
                        string rmName = rm.Name;
                        string rmQuerySafeName = rm.QuerySafeName;

                        string folderName = connection.Scope.ToString() + " Connection";
                        string sourceName = (connection.Scope == CBConnection.ConnectionManagerScope.Package
                                                ? connection.Package.Name : connection.Project.Name);
                        string sourceFolderName = connection.Scope == CBConnection.ConnectionManagerScope.Package
                                                ? connection.Package.QuerySafeName : connection.Project.QuerySafeName;
                        string objectType = connection.Scope == CBConnection.ConnectionManagerScope.Package
                                                ? "30 -- package" : "20 -- project";

                        string refFolderName = CBUtil.returnQuerySafeName(referenceFolderName, "folder");
                        // Here both the folder and the project name pass through the query-safe
                        // helper.
                        string projName = CBUtil.returnQuerySafeName(projectName, "project");
                        // {7} is the object name, {12} the parameter name, {9} the folder, {10}
                        // the project, {11} the environment variable's safe name, and {4} and {8}
                        // the object type.
                        string createScript = "\n-- Reference {0} Parameter Mapping {1}\nprint ' - Reference {0} Parameter Mapping {2}' \nprint ' - Clear Reference {0} Parameter Mapping {2} for Connection: {3}' \nIf Exists(Select * \n          From SSISDB.[internal].[object_parameters] op \n          Join SSISDB.[catalog].projects p \n            On p.project_id = op.project_id \n           And p.object_version_lsn = op.project_version_lsn\n          Where object_type = {4}\n            And [object_name] = N'{7}'\n            And op.parameter_name = N'{12}') \n begin \n  Exec [SSISDB].[catalog].[clear_object_parameter_value] \n     @object_type = {8} \n   , @object_name = N'{7}'\n   , @parameter_name = N'{12}' \n   , @folder_name = N'{9}' \n   , @project_name = N'{10}'\n  print ' - Reference {0} Parameter Mapping {2} cleared for Connection: {3}' \n end \nElse \n begin \n  print ' - Reference {0} Parameter Mapping {2} for Connection: {3} does not exist.' \n end \nprint '' \nprint ' - Add or Update Reference {0} Parameter Mapping {2} for Connection: {3}' \nExec [SSISDB].[catalog].[set_object_parameter_value] \n     @object_type = {8} \n   , @object_name = N'{7}'\n   , @parameter_name = N'{12}'\n   , @folder_name = N'{9}'\n   , @project_name = N'{10}'\n   , @parameter_value = N'{11}' \n   , @value_type = 'R' \nprint ' - Reference {0} Parameter Mapping {2} added / updated for Connection: {3}' \nprint '' ";
                        createScript = string.Format(createScript
                            , folderName, rmName, rmQuerySafeName, connection.PathSafeName, objectType, sourceName
                            , rm.Parameter.PathSafeName, sourceFolderName, objectType, refFolderName, projName
                            , rm.EnvironmentVariable.QuerySafeName, rm.Parameter.Name);
                        ret.Append(createScript);
                    }
                }
                return ret.ToString();
            }
            catch (Exception ex)
            {
                level = KLogMessage.LevelType.Error;
                klm = new KLogMessage(sourceClass, method, ex.Message, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                msg = "Error Message: " + ex.Message;
                throw;
            }
        }
        // Returns the text that follows @environment_folder_name in create_environment_reference.
        // For A it is = N'name', using the environment folder name or, when that is null or empty,
        // the project folder name: A with an empty name and Finance gives = N'Finance'. For R with
        // any non-empty folder name it is = NULL. Any other type, or R without a folder name,
        // returns the bare default NULL.
        internal string returnReferenceScriptEnvironmentFolderName(string referenceType, string environmentFolderName, string folderName)
        {
            string environmentFolderDeclaration = "NULL";
            switch (referenceType)
            {
                case "A":
                    if (environmentFolderName == null || environmentFolderName == "")
                    {
                        environmentFolderDeclaration = " = N'" + folderName + "'";
                    }
                    else
                    {
                        environmentFolderDeclaration = " = N'" + environmentFolderName + "'";
                    }
                    break;
                case "R":
                    if (environmentFolderName != null && environmentFolderName != "")
                    {
                        environmentFolderDeclaration = " = NULL";
                    }
                    break;
            }
            return environmentFolderDeclaration;
        }
        public bool deployReference(SqlConnection connection, CBReference sourceReference, CBEnvironment environment,
            CBFolder folder, CBProject project, bool IsLocalReference, CBPackage package = null, string targetPath = null)
        {
            // Generates the batch in deploy mode with no target folder and targetPath as output
            // folder, so the environment script files are skipped while the project export still
            // runs. Tabs are removed and each literal backslash-r-backslash-n sequence becomes a
            // real line break. A broken source reference is not executed and yields false. Success
            // yields true; errors are logged as TelemetryCrash and rethrown.
            bool result = false;

            string deploymentScript = generateScript(targetPath, null, true).Replace("\t", "").Replace(@"\r\n", "\r\n");
            try
            {
                // The connection is opened only when not already open and is left open afterwards,
                // so closing it stays with the caller.
                if (connection.State != ConnectionState.Open)
                    connection.Open();

                SqlCommand command = new SqlCommand();
                command.Connection = connection;
                command.CommandText = deploymentScript;
                command.CommandType = CommandType.Text;

                // A connection string containing the host suffix tested here gets a 90 second
                // timeout; every other connection keeps SqlCommand's default of 30 seconds.
                if (connection.ConnectionString.Contains("database.windows.net")) { command.CommandTimeout = 90; } //extend command time out to handle project bit-flow time

                if (!sourceReference.Broken)
                {
                    command.ExecuteNonQuery();
                    result = true;
                }
                else
                {
                    result = false;
                }

            }
            catch (Exception ex)
            {
                sourceClass = "CBReference";
                method = "deployReference";
                msg = "Error Message: " + ex.Message;
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.TelemetryCrash;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

                throw;
            }

            return result;
        }
        public bool deployConnectionReference(CBConnection cbconnection, SqlConnection connection, CBReference sourceReference, CBEnvironment environment,
            CBFolder folder, CBProject project, bool IsLocalReference, CBPackage package = null, string targetPath = null)
        {
            bool result = false;

            // Same flow for a connection reference, but it executes whether or not the source
            // reference is broken. The second cleanup pass leaves the text as the first pass made
            // it.
            string deploymentScript = generateConnectionScript(cbconnection, targetPath, null, true).Replace("\t", "").Replace(@"\r\n", "\r\n");
            deploymentScript = deploymentScript.Replace("\t", "").Replace(@"\r\n", "\r\n");
            try
            {
                if (connection.State != ConnectionState.Open)
                    connection.Open();

                SqlCommand command = new SqlCommand();
                command.Connection = connection;
                command.CommandText = deploymentScript;
                command.CommandType = CommandType.Text;

                if (connection.ConnectionString.Contains("database.windows.net")) { command.CommandTimeout = 90; } //extend command time out to handle project bit-flow time

                command.ExecuteNonQuery();

                result = true;
            }
            catch (Exception ex)
            {
                sourceClass = "CBReference";
                method = "deployConnectionReference";
                msg = "Error Message: " + ex.Message;
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.TelemetryCrash;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw;
            }

            return result;
        }
        public bool deleteReference(SqlConnection connection)
        {
            // Deletes the reference on the server by ReferenceId through
            // delete_environment_reference, opening the connection if needed, and returns true.
            // Any failure is logged as TelemetryCrash and rethrown.
            bool result = false;
            
            try
            {
                if (connection.State != ConnectionState.Open)
                    connection.Open();

                string deleteScript = "EXEC [SSISDB].[catalog].[delete_environment_reference] @reference_id=@referenceId";
                SqlCommand command = new SqlCommand();
                command.Connection = connection;
                command.CommandText = deleteScript;
                // The id is sent as a bigint parameter rather than spliced into the command text.
                command.Parameters.Add(new SqlParameter("@referenceId", SqlDbType.BigInt)).Value = this.ReferenceId;

                if (connection.ConnectionString.Contains("database.windows.net")) { command.CommandTimeout = 90; } //extend command time out to handle project bit-flow time

                command.ExecuteNonQuery();

                result = true;
                
                // The reference is removed from the list its scope put it in (the project's, the
                // package's or the connection's) only after the server delete succeeds; on
                // failure the exception is rethrown and the list is unchanged.
                (this.ReferenceScope == EnumReferenceScope.Project ? this.Project.References
                    : this.ReferenceScope == EnumReferenceScope.Package ? this.Package.References : this.Connection.References).Remove(this);
            }
            catch(Exception ex)
            {
                sourceClass = "CBReference";
                method = "deleteReference";
                msg = "Error Message: " + ex.Message;
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.TelemetryCrash;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw;
            }

            return result;
        }
        #endregion

        #region Enums
        // 20 and 30 are the object_type numbers that the mapping scripts write for project and
        // package. ToString of a value names file suffixes and header lines, e.g.
        // PackageConnection gives packageconnectionreference.sql.
        public enum EnumReferenceScope
        {
            None = 0,
            Project = 20,
            ProjectConnection = 25,
            Package = 30,
            PackageConnection = 35
        }
        // Absolute becomes reference type A and Relative becomes R in the generated scripts.
        public enum ReferenceType
        {
            Absolute = 0,
            Relative = 1
        }
        #endregion
    }
}
