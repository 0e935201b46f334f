/*
 * Models one folder of a SQL Server Integration Services catalog (SSISDB) and runs the
 * folder-level work against it: loading its environments, copying projects between servers,
 * generating T-SQL deployment scripts, and renaming or deleting the folder. A constructor fills
 * the names, the tree path and the property list. Environments comes from getFolderEnvironments.
 * Projects has to be assigned from outside, or it grows through addProject during deployProject.
 * generateScripts writes the folder's own create script first, then walks Environments and
 * Projects and hands each item to its own script generator. The telemetry scratch fields and
 * _opt.LogDepth are shared by every method.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Permissions;

using Microsoft.Data.SqlClient;
using ALog;


namespace CatalogBase
{
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa", Name = "CatalogCompare", Version = "1.5.2.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2", Name = "CatCompare", Version = "0.5.2.1")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3", Name = "CatalogBrowser", Version = "0.5.1.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda", Name = "CatBrowser", Version = "0.1.1.0")]

    public class CBFolder
    {
        // The folder name exactly as it exists on the server. It is bound as a SQL parameter in
        // every query, used in log text and ToString, and compared in renameFolder's duplicate
        // check.
        private string _name;
        // Result of CBUtil.returnQuerySafeName for the folder name. createScript puts this form,
        // not _name, inside the N'...' literals of the generated T-SQL, and it also feeds the
        // second header and file name.
        private string _querySafeName;
        // Result of CBUtil.returnFileSafeName for the folder name. generateScript uses it to build
        // the script file name when no other folder name is given.
        private string _fileSafeName;
        private string _description;
        // Backing list for Projects. Neither constructor fills it, so it stays null until a caller
        // assigns Projects or addProject creates an empty list here.
        private List<CBProject> _cbprojects;
        private CBCatalog _cbcatalog;
        // Tree path of this folder, ending in a backslash. Child paths are built by appending to
        // it, and getFolder and deployFolder find folders by exact match on this string.
        private string _path;
        // Holds the most recently generated folder script. generateScripts and generateScript both
        // replace it with a new CBScript before filling it.
        private CBScript _cbscript;
        // Only the FastLoad constructor creates the comparison and object instances, so both are
        // null after the lighter constructor.
        private CBComparison _cbcomparison;
        private CBObject _cbobject;
        // The log folder and file name are passed unchanged to every child object this folder
        // creates.
        private string _logFileFolder;
        private string _logFileName;
        // Logger used by methods that have no klog parameter. Methods that do take one
        // (addEnvironments, deployProject, addProject) log through the parameter, because it hides
        // this field.
        private KLog klog;
        private KLogMessage klm;
        // sourceClass, method, msg, eventtype, level and klm are scratch state shared by every
        // telemetry block. Each block overwrites some of them before building a KLogMessage, and a
        // nested call (for example deleteFolder inside deleteFolderAll) leaves its own values
        // behind.
        private string sourceClass;
        private string method;
        private string msg;
        private KLogMessage.EventType eventtype;
        private KLogMessage.LevelType level;
        // Supplies LogDepth, which gates logging. Constructor and deploy paths log at BASIC or
        // deeper, script, rename and delete paths only at ALL. Most error entries are written
        // regardless of depth.
        internal CBOptions _opt;

        // Filled only by addFolderProperties, which the FastLoad constructor calls. It holds five
        // entries in a fixed order: Folder ID, Description, Created By, Project Count, Environment
        // Count.
        public List<CBFolderProperty> FolderProperties { get; set; }
        // Null until getFolderEnvironments runs. generateEnvironmentScripts and deleteFolderAll do
        // nothing with environments while it is null.
        public List<CBEnvironment> Environments { get; set; }
        public long FolderId { get; set; }
        public string CreatedBySid { get; set; }
        public string CreatedByName { get; set; }
        public string CreatedDate { get; set; }
        public Font BaseFont { get; set; }
        // Count supplied by the caller, not derived from Projects. It drives HasProjects and the
        // "Project Count" property only, so it can disagree with Projects.Count.
        public int FolderProjectCount { get; set; }
        public int FolderEnvironmentCount { get; set; }
        // Set from FolderProjectCount in the FastLoad constructor. CheckHasProjects computes the
        // same question from the actual list instead.
        public bool HasProjects { get; set; }
        // Set false by the FastLoad constructor unless a loaded project reports packages. Later
        // only CheckHasPackages changes it, and only ever to true.
        public bool HasPackages { get; set; }

        // Leaves every field null, including _opt and klog. Methods that read _opt.LogDepth or
        // write telemetry need those assigned first.
        internal CBFolder() { }

        // Lightweight constructor. It stores the given path as is, without appending the folder
        // name, writes no telemetry, builds no FolderProperties and creates no comparison or
        // object instance.
        internal CBFolder(CBOptions opt, string folderName, CBCatalog catalog, string path, string logFileFolder, string logFileName, KLog klog)
        {
            _opt = opt;
            _name = folderName;
            _querySafeName = CBUtil.returnQuerySafeName(folderName, "folder");
            _fileSafeName = CBUtil.returnFileSafeName(folderName, "folder");
            Catalog = catalog;
            _path = path;
            _logFileFolder = logFileFolder;
            _logFileName = logFileName;
            // A fresh instance has no logger yet, so the passed logger is stored.
            if (this.klog == null)
            {
                this.klog = klog;
            }
        }

        // FastLoad constructor. It takes the folder's counts and description from the caller
        // rather than querying the server, then builds the tree path and the folder property list.
        internal CBFolder(CBOptions opt, string folderName, long folderId, SqlConnection connection, string foldersPath, string logFileFolder, string logFileName, string description, string createdByName, int folderProjectCount, int folderEnvironmentCount, KLog klog, Font BaseFont, CBCatalog catalog)
        {
            _logFileFolder = logFileFolder;
            _logFileName = logFileName;
            _opt = opt;
            Catalog = catalog;
            FolderId = folderId;
            if (this.klog == null)
            {
                this.klog = klog;
            }

            // write telemetrics
            sourceClass = "CBFolder";
            method = "Constructor (FastLoad)";
            msg = "Initializing CBFolder: " + folderName;
            eventtype = KLogMessage.EventType.CCFOLDER;
            level = KLogMessage.LevelType.INFO;
            // The start entry is written only at BASIC depth or deeper. The matching completion
            // entry at the end of the constructor uses the same gate.
            if (_opt.LogDepth >= KLogMessage.LogDepth.BASIC)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                this.klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            _name = folderName;
            _querySafeName = CBUtil.returnQuerySafeName(folderName, "folder");
            _fileSafeName = CBUtil.returnFileSafeName(folderName, "folder");
            _description = description;
            // foldersPath must end in a backslash. For example, "Cat\Folders\" and "Sales" give
            // "Cat\Folders\Sales\", which child paths then extend.
            _path = foldersPath + folderName + "\\";
            _cbcomparison = new CBComparison();
            // The CBObject receives this folder as its parent, so it is created only after the
            // name and path fields are set.
            _cbobject = new CBObject(this);

            FolderEnvironmentCount = folderEnvironmentCount;
            FolderProjectCount = folderProjectCount;
            // Any positive count marks the folder as having projects. For example, 0 gives false
            // and 3 gives true.
            if (FolderProjectCount > 0)
            {
                HasProjects = true;
            }
            else
            {
                HasProjects = false;
            }
            // HasPackages can only turn true if Projects is already populated and one project
            // reports packages. With a null Projects list, or with no projects, it is set false.
            if (HasProjects)
            {
                if (Projects != null)
                {
                    foreach (CBProject p in Projects)
                    {
                        if (p.HasPackages)
                        {
                            HasPackages = true;
                            break;
                        }
                    }
                }
                else
                {
                    HasPackages = false;
                }
            }
            else
            {
                HasPackages = false;
            }
            // addFolderProperties reads FolderId, Description, CreatedByName and both counts, so
            // it must run after they are assigned. A null Description or CreatedByName is stored
            // as an empty string.
            addFolderProperties(_path);

            // write telemetrics
            if (_opt.LogDepth >= KLogMessage.LogDepth.BASIC)
            {
                msg = "Initialized CBFolder: " + folderName;
                method = "Constructor (FastLoad)";
                eventtype = KLogMessage.EventType.CCFOLDER;
                level = KLogMessage.LevelType.INFO;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                this.klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry
        }

        // Returning Name means list controls and string concatenation show the plain folder name.
        public override string ToString() { return Name; }

        public string Name { get { return _name; } set { _name = value; } }

        public string QuerySafeName { get { return _querySafeName; } set { _querySafeName = value; } }

        public string FileSafeName { get { return _fileSafeName; } set { _fileSafeName = value; } }

        public string Description { get { return _description; } set { _description = value; } }

        public string Path { get { return _path; } set { _path = value; } }

        public CBCatalog Catalog { get { return _cbcatalog; } set { _cbcatalog = value; } }

        public List<CBProject> Projects { get { return _cbprojects; } set { _cbprojects = value; } }

        public CBScript Script { get { return _cbscript; } set { _cbscript = value; } }

        public CBComparison Comparison { get { return _cbcomparison; } set { _cbcomparison = value; } }

        public CBObject CatalogBaseObject { get { return _cbobject; } set { _cbobject = value; } }

        // Answers from the loaded Projects list rather than from FolderProjectCount, so it returns
        // false when the list is null or empty even if the count is positive.
        public bool CheckHasProjects()
        {
            bool hasProjects = false;
            if (Projects != null && Projects.Count > 0) { hasProjects = true; }
            return hasProjects;
        }

        // Stops at the first project whose HasPackages is true and sets the flag. With no
        // projects, or no match, the current value of HasPackages is left as it is.
        public void CheckHasPackages()
        {
            if (Projects != null && Projects.Count > 0)
            {
                foreach (CBProject p in Projects)
                {
                    if (p.HasPackages) { HasPackages = true; return; }
                }
            }
            else { return; }
        }

        // Rebuilds FolderProperties from scratch on each call. Each CBFolderProperty gets its own
        // path under mypath + "Folder Properties\" and shares this folder's options, log file
        // settings and logger.
        private void addFolderProperties(string mypath)
        {
            // write telemetrics
            method = "addFolderProperties for " + Name;
            msg = "Starting";
            sourceClass = "CBFolder";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.CCFOLDER;
            if (_opt.LogDepth >= KLogMessage.LogDepth.BASIC)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            try
            {
                FolderProperties = new List<CBFolderProperty>();
                // For example, mypath "Cat\Folders\Sales\" gives "Cat\Folders\Sales\Folder
                // Properties\", and the first property's path becomes "...\Folder
                // Properties\Folder ID\". The Created By path segment is "CreatedBy", without the
                // space used in its label.
                string mypath2 = mypath + "Folder Properties\\";

                // folderId
                string mypath3 = mypath2 + "Folder ID" + "\\";
                CBFolderProperty fp = new CBFolderProperty(_opt, this, "Folder ID", FolderId.ToString(), mypath3, _logFileFolder, _logFileName, klog);
                FolderProperties.Add(fp);

                // desc
                mypath3 = mypath2 + "Description" + "\\";
                CBFolderProperty fp1 = new CBFolderProperty(_opt, this, "Description", Description is null ? "" : Description, mypath3, _logFileFolder, _logFileName, klog);
                FolderProperties.Add(fp1);

                // created by
                mypath3 = mypath2 + "CreatedBy" + "\\";
                CBFolderProperty fp2 = new CBFolderProperty(_opt, this, "Created By", CreatedByName is null ? "" : CreatedByName, mypath3, _logFileFolder, _logFileName, klog);
                FolderProperties.Add(fp2);

                #region new fields added in 4.3.0.0

                mypath3 = mypath2 + "Project Count" + "\\";
                CBFolderProperty fp3 = new CBFolderProperty(_opt, this, "Project Count", FolderProjectCount.ToString(), mypath3, _logFileFolder, _logFileName, klog);
                FolderProperties.Add(fp3);

                mypath3 = mypath2 + "Environment Count" + "\\";
                CBFolderProperty fp4 = new CBFolderProperty(_opt, this, "Environment Count", FolderEnvironmentCount.ToString(), mypath3, _logFileFolder, _logFileName, klog);
                FolderProperties.Add(fp4);

                #endregion new fields added in 4.3.0.0
            }
            catch (Exception ex)
            {
                // write telemetrics
                method = "addFolderProperties for " + Name;
                // The error entry is written at any LogDepth, then `throw;` rethrows the original
                // exception with its stack. A failure part way through leaves FolderProperties
                // holding only the entries added so far.
                msg = "Error Message: " + ex.Message;
                level = KLogMessage.LevelType.ERROR;
                eventtype = KLogMessage.EventType.CCFOLDER;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // end telemetry
                throw;
            }// end catch

            // write telemetrics
            msg = "Completed. Added " + FolderProperties.Count.ToString() + " folder properties";
            method = "addFolderProperties for " + Name;
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.CCFOLDER;
            if (_opt.LogDepth >= KLogMessage.LogDepth.BASIC)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry
        }

        // Reads this folder's environments from SSISDB on the given connection, ordered by name,
        // and builds one CBEnvironment per distinct name. It replaces Environments only once the
        // reader has been opened.
        private void addEnvironments(SqlConnection connection, string path, KLog klog)
        {
            // write telemetrics
            method = "addEnvironments for " + Name;
            msg = "Starting";
            sourceClass = "CBFolder";
            eventtype = KLogMessage.EventType.CCFOLDER;
            level = KLogMessage.LevelType.INFO;
            if (_opt.LogDepth >= KLogMessage.LogDepth.BASIC)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            try
            {
                // The environment path nests under the given path. For example,
                // "Cat\Folders\Sales\" becomes "Cat\Folders\Sales\Environments\".
                path += "Environments" + "\\";
                // The CASE yields '.' when the environment's folder_id equals the id of the folder
                // named @folderName, and otherwise the owning folder's name. OPTION (FAST 100)
                // asks SQL Server to optimize for returning the first 100 rows quickly.
                SqlCommand command = new SqlCommand("Select envs.[environment_id] As EnvironmentId,\n" +
                                                    "envs.name As EnvironmentName,\n" +
                                                    "folders.name As EnvironmentFolderName,\n" +
                                                    "Case When envs.folder_id = (Select folder_id\n" +
                                                    "                            From SSISDB.[catalog].folders f\n" +
                                                    "                            Where Name = @folderName)\n" +
                                                    "     Then '.'\n" +
                                                    "     Else (Select f1.name\n" +
                                                    "           From SSISDB.[catalog].folders f1\n" +
                                                    "           Where f1.folder_id = envs.folder_id)\n" +
                                                    "End As EnvironmentFolderTrueName,\n" +
                                                    "envs.folder_id AS FolderId,\n" +
                                                    "envs.[description] As EnvironmentDescription,\n" +
                                                    "envs.created_by_sid As CreatedBySid,\n" +
                                                    "envs.created_by_name As CreatedByName,\n" +
                                                    "Convert(datetime, envs.created_time) As CreatedTime\n" +

                                                    "From SSISDB.[catalog].folders As folders\n" +
                                                    "Join SSISDB.[catalog].environments As envs\n" +
                                                    "  On envs.folder_id = folders.folder_id\n" +
                                                    "Where folders.Name = @folderName\n" +
                                                    "Order By envs.name\n" +
                                                    "Option (FAST 100)", connection);
                // The folder name goes in as an NVarChar parameter rather than being spliced into
                // the SQL text, so quotes in folder names need no escaping here.
                command.Parameters.Add(new SqlParameter("@folderName", System.Data.SqlDbType.NVarChar)).Value = Name;
                // The connection is opened only when needed and is left open afterwards, so the
                // caller still owns its lifetime.
                if (connection.State != System.Data.ConnectionState.Open)
                {
                    connection.Open();
                }

                var reader = command.ExecuteReader();
                // Assigned after ExecuteReader succeeds. If the query throws, the previous
                // Environments list (or null) is kept.
                Environments = new List<CBEnvironment>();
                while (reader.Read())
                {
                    string environmentName = reader["EnvironmentName"].ToString();
                    string environmentFolderTrueName = reader["EnvironmentFolderTrueName"].ToString();
                    string environmentDescription = reader["EnvironmentDescription"].ToString();
                    bool alreadyAdded = false;
                    // Each CBEnvironment receives the same connection, and it is built before the
                    // duplicate check, so a duplicate row still constructs an object that is then
                    // dropped.
                    CBEnvironment env = new CBEnvironment(_opt, this, environmentName, environmentFolderTrueName, environmentDescription, path, connection, _logFileFolder, _logFileName, klog);

                    foreach (CBEnvironment e in Environments)
                    {
                        // Duplicates are matched by exact Name and the first row wins. For
                        // example, rows "Dev", "Dev", "Prod" leave two environments.
                        if (e.Name == environmentName) { alreadyAdded = true; break; }
                    }
                    if (!alreadyAdded) { Environments.Add(env); }
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                // write telemetrics
                method = "addEnvironments for " + Name;
                msg = "Error Message: " + ex.Message;
                level = KLogMessage.LevelType.ERROR;
                eventtype = KLogMessage.EventType.CCFOLDER;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // end telemetry
                throw;
            }

            // write telemetrics
            method = "addEnvironments for " + Name;
            msg = "Completed. Added " + Environments.Count.ToString() + " environments";
            eventtype = KLogMessage.EventType.CCFOLDER;
            level = KLogMessage.LevelType.INFO;
            if (_opt.LogDepth >= KLogMessage.LogDepth.BASIC)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry
        }

        // Loads the environments and returns this same instance, so a caller can load and use the
        // folder in one expression.
        internal CBFolder getFolderEnvironments(SqlConnection connection, string path, KLog klog)
        {
            addEnvironments(connection, path, klog);
            return this;
        }

        // Copies a project from this folder on sourceServer into the same-named folder on
        // targetServer. It reads the latest version's id and LSN from the source, fetches the
        // project bytes with an internal SSISDB procedure, deploys them with
        // catalog.deploy_project on the target, then registers the result in targetFolder.Projects
        // through addProject.
        public CBProject deployProject(CBServer sourceServer, CBServer targetServer, CBFolder targetFolder, string targetProjectPath, string projectName, bool populateProjects, Font BaseFont, KLog klog)
        {
            // write telemetrics
            method = "deployProject for " + Name + "/" + projectName;
            msg = "Starting";
            sourceClass = "CBFolder";
            eventtype = KLogMessage.EventType.CCPROJECT;
            level = KLogMessage.LevelType.INFO;
            if (_opt.LogDepth >= KLogMessage.LogDepth.BASIC)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            CBProject project = null;
            string querySafeProjectName = CBUtil.returnQuerySafeName(projectName, "project");
            byte[] projectBytes;
            long objectVersionLsn = 0;
            long projectId = 0;

            #region getProjectBytes

            SqlConnection sourceConnection = sourceServer.SqlConnection;
            SqlConnection targetConnection = targetServer.SqlConnection;
            try
            {
                // Finds the project's highest object_version_lsn (object_type 20 is marked as
                // project in the SQL comment) by folder and project name. If no row matches,
                // objectVersionLsn and projectId stay 0 for the next step.
                SqlCommand commandStep1 = new SqlCommand(@"Select Max(ov.object_version_lsn) As ObjectVersionLsn
                    , p.project_id As ProjectId
                    From SSISDB.internal.object_versions ov
                    Join SSISDB.[catalog].projects p
                      On p.project_id = ov.[object_id]
                    Join SSISDB.[catalog].folders f
                      On f.folder_id = p.folder_id
                    Where ov.[object_type] = 20 -- project
                      And ov.object_version_lsn = (Select Max(o.object_version_lsn)
                                                   From SSISDB.internal.object_versions o
                                                   Where o.[object_id] = p.project_id)
                      And f.[name] = @folderName
                      And p.[name] = @projectName
                    Group By p.project_id".Replace("\t", ""), sourceConnection);
                commandStep1.Parameters.Add(new SqlParameter("@folderName", System.Data.SqlDbType.NVarChar)).Value = Name;
                commandStep1.Parameters.Add(new SqlParameter("@projectName", System.Data.SqlDbType.NVarChar)).Value = projectName;

                if (sourceConnection.State != System.Data.ConnectionState.Open)
                {
                    sourceConnection.Open();
                }

                using (var reader = commandStep1.ExecuteReader())
                {
                    // Grouping by project_id gives at most one row per project, and the loop keeps
                    // the values of the last row read.
                    while (reader.Read())
                    {
                        objectVersionLsn = Convert.ToInt64(reader["ObjectVersionLsn"]);
                        projectId = Convert.ToInt64(reader["ProjectId"]);
                    }
                }

                // The stored procedure is called on the source connection with the LSN and id from
                // step 1. ExecuteScalar takes the first column of the first row, which is cast
                // straight to the project byte stream.
                SqlCommand commandStep2 = new SqlCommand("[internal].get_project_internal", sourceConnection) { CommandType = System.Data.CommandType.StoredProcedure };
                commandStep2.Parameters.AddWithValue("@project_version_lsn", objectVersionLsn);
                commandStep2.Parameters.AddWithValue("@project_id", projectId);
                commandStep2.Parameters.AddWithValue("@project_name", projectName);
                projectBytes = (byte[])commandStep2.ExecuteScalar();

                #endregion getProjectBytes

                #region deployProject into target file system

                SqlCommand commandStep3 = new SqlCommand("[catalog].deploy_project", targetConnection);
                // Connections whose string names a database.windows.net host (Azure SQL Database)
                // get a 150-second timeout. Others keep SqlCommand's 30-second default.
                if (targetConnection.ConnectionString.Contains("database.windows.net")) { commandStep3.CommandTimeout = 150; }
                commandStep3.CommandType = System.Data.CommandType.StoredProcedure;
                commandStep3.Parameters.AddWithValue("@folder_name", Name);
                commandStep3.Parameters.AddWithValue("@project_name", projectName);
                commandStep3.Parameters.AddWithValue("@project_stream", projectBytes);
                commandStep3.Parameters.Add("@operation_id", System.Data.SqlDbType.BigInt).Direction = System.Data.ParameterDirection.Output;
                commandStep3.Connection = targetConnection;

                if (targetConnection.State != System.Data.ConnectionState.Open)
                {
                    targetConnection.Open();
                }

                // The deploy runs before addProject so that the target query inside addProject can
                // see the newly deployed project row.
                commandStep3.ExecuteNonQuery();

                #endregion deployProject into target file system

                // create or update CBProject object (target Project)
                project = addProject(projectName, targetConnection, targetFolder, targetProjectPath, populateProjects, BaseFont, klog);
            }
            catch (Exception ex)
            {
                // write telemetrics
                method = "deployProject for " + Name + "/" + projectName;
                msg = "Error Message: " + ex.Message;
                eventtype = KLogMessage.EventType.CCPROJECT;
                level = KLogMessage.LevelType.ERROR;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // end telemetry

                throw;
            }

            // write telemetrics
            method = "deployProject for " + Name + "/" + projectName;
            msg = "Completed";
            eventtype = KLogMessage.EventType.CCPROJECT;
            level = KLogMessage.LevelType.INFO;
            if (_opt.LogDepth >= KLogMessage.LogDepth.BASIC)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            return project;
        }

        // Reads the project's row back from the target catalog, builds a CBProject from its id and
        // LSN, and adds it to targetFolder.Projects unless a project of that name is already
        // there. It returns the new project, or null when it was already present or no row came
        // back.
        private CBProject addProject(string projectName, SqlConnection targetConnection, CBFolder targetFolder, string targetProjectPath, bool populateProjects, Font BaseFont, KLog klog)
        {
            // write telemetrics
            method = "addProject";
            msg = "Starting - adding " + projectName + " for " + Name;

            sourceClass = "CBFolder";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.CCFOLDER;
            if (_opt.LogDepth >= KLogMessage.LogDepth.BASIC)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            CBProject project = null;
            try
            {
                string querySafeProjectName = CBUtil.returnQuerySafeName(projectName, "project");
                SqlCommand command = new SqlCommand(@"Select
                    projects.project_id As ProjectId,
                    projects.folder_id As FolderId,
                    projects.name As Name,
                    projects.description As [Description],
                    projects.project_format_version As ProjectFormatVersion,
                    projects.deployed_by_sid As DeployedBySid,
                    projects.deployed_by_name As DeployedByName,
                    Cast(projects.last_deployed_time As datetime) As LastDeployedTime,
                    Cast(projects.created_time As datetime) As CreatedTime,
                    projects.object_version_lsn As ObjectVersionLsn,
                    projects.validation_status As ValidationStatus,
                    Cast(projects.last_validation_time As datetime) As LastValidationTime
                    From SSISDB.[catalog].folders As folders
                    Join SSISDB.[catalog].projects As projects
                      On projects.folder_id = folders.folder_id
                    Where folders.name = @folderName
                      And projects.name = @projectName
                    Option (FAST 100) ", targetConnection);
                command.Parameters.Add(new SqlParameter("@folderName", System.Data.SqlDbType.NVarChar)).Value = Name;
                command.Parameters.Add(new SqlParameter("@projectName", System.Data.SqlDbType.NVarChar)).Value = projectName;

                if (targetConnection.State != System.Data.ConnectionState.Open)
                {
                    targetConnection.Open();
                }

                // This folder's own project list is created if missing, although the new project
                // is added to targetFolder.Projects.
                if (_cbprojects == null)
                {
                    _cbprojects = new List<CBProject>();
                }

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        //  Reconstruct the project
                        long projectIdInt = Convert.ToInt64(reader["ProjectId"]);
                        int objectVersionLsnTemp = Convert.ToInt32(reader["ObjectVersionLsn"]);

                        bool alreadyAdded = false;

                        // The project is created with this folder as its parent, and
                        // populateProjects is passed for two separate arguments.
                        CBProject newProject = new CBProject(_opt, this, projectName, targetConnection, targetProjectPath, projectIdInt, objectVersionLsnTemp, _logFileFolder, _logFileName, klog, populateProjects, BaseFont, populateProjects);

                        // A null project list on the target folder is replaced with an empty one
                        // so the duplicate scan and Add can run.
                        if (targetFolder.Projects == null) { targetFolder.Projects = new List<CBProject>(); }
                        foreach (CBProject p in targetFolder.Projects)
                        {
                            if (p.Name == projectName) { alreadyAdded = true; break; }
                        }
                        // When a project of the same name already exists, the freshly built object
                        // is discarded and project stays null, so deployProject returns null in
                        // that case.
                        if (!alreadyAdded)
                        {
                            project = newProject;
                            targetFolder.Projects.Add(newProject);
                        }
                    }
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                // write telemetrics
                method = "addProject " + projectName + " for " + Name;
                msg = "Error Message: " + ex.Message;
                eventtype = KLogMessage.EventType.CCFOLDER;
                level = KLogMessage.LevelType.ERROR;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // end telemetry

                throw;
            }
            // write telemetrics
            method = "addProject " + projectName + " for " + Name;
            msg = "Completed. Added 1 project named " + projectName;
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.CCFOLDER;
            if (_opt.LogDepth >= KLogMessage.LogDepth.BASIC)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            return project;
        }

        // Searches the server's catalog folder list for an exact Path match. List.Find returns
        // null when no folder matches.
        public static CBFolder getFolder(string path, CBServer cbserver)
        {
            return cbserver.CBIS.Catalog.Folders.Find(f => f.Path == path);
        }

        // Returns the first project whose ProjectId matches, or null when Projects is null, empty
        // or has no match.
        public CBProject getProjectById(long projectId)
        {
            CBProject project = null;
            try
            {
                if (Projects != null && Projects.Count > 0)
                {
                    var myCBProjectList =
                        from p in Projects
                        where p.ProjectId == projectId
                        select p;
                    foreach (CBProject p in myCBProjectList) { project = p; break; }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return project;
        }

        // Returns the first environment whose EnvironmentId matches, or null when Environments is
        // null, empty or has no match. generateProjectReferenceScripts relies on this to resolve
        // references lazily.
        public CBEnvironment getEnvironmentById(long environmentId)
        {
            CBEnvironment environment = null;
            try
            {
                if (Environments != null && Environments.Count > 0)
                {
                    var myCBEnvironmentList =
                        from e in Environments
                        where e.EnvironmentId == environmentId
                        select e;
                    foreach (CBEnvironment e in myCBEnvironmentList) { environment = e; break; }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }//end catch
            return environment;
        } //end getEnvironmentById

        // Builds and writes the folder create script, then environment scripts, then per-project
        // scripts. When targetFolder is given, its name, catalog and server label the folder
        // script, while the environments and projects still come from this folder.
        public void generateScripts(string targetFilePath, SqlConnection sourceConnection, CBFolder targetFolder = null, bool deploy = false)
        {
            // write telemetrics
            method = "generateScripts for " + Name;
            msg = "Starting";
            sourceClass = "CBFolder";
            eventtype = KLogMessage.EventType.CCSCRIPT;
            level = KLogMessage.LevelType.INFO;
            if (_opt.LogDepth >= KLogMessage.LogDepth.ALL)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            _cbscript = new CBScript();

            // For example, scripting source folder "Sales" for target folder "SalesQA" labels the
            // script with SalesQA's catalog, instance and name.
            CBFolder workingFolder = this;
            if (targetFolder != null) { workingFolder = targetFolder; }
            string catalogName = workingFolder.Catalog.Name;
            string instanceName = workingFolder.Catalog.IS.Server.Name;
            string instanceQuerySafeName = workingFolder.Catalog.IS.Server.QuerySafeName;
            try
            {
                string headerFormatString = "\nGenerated From Catalog Instance: {0}\nCatalog Name: {1}\nFolder Name: {2}";
                string headerList = string.Format(headerFormatString, instanceName, catalogName, workingFolder.Name);
                // headerList carries the display name, and headerList2 the query-safe name for the
                // print statements inside the script.
                string headerList2 = string.Format(headerFormatString, instanceName, catalogName, workingFolder.QuerySafeName);
                string printFilePath = targetFilePath;
                string printFilePath2 = targetFilePath;

                // Both paths get a trailing backslash so the file name does not merge into the
                // last directory name.
                if (!printFilePath.EndsWith("\\")) { printFilePath = printFilePath + "\\"; }
                if (!printFilePath2.EndsWith("\\")) { printFilePath2 = printFilePath2 + "\\"; }

                // For example, "C:\Out" with instance "SRV1", catalog "SSISDB" and folder "Sales"
                // gives "C:\Out\1_SRV1_SSISDB_Sales.folder.sql". FilePath keeps the display-name
                // form, while printFilePath2 uses the query-safe name.
                printFilePath = printFilePath + "1_" + instanceQuerySafeName + "_" + catalogName + "_" + workingFolder.Name + ".folder.sql";
                printFilePath2 = printFilePath2 + "1_" + instanceQuerySafeName + "_" + catalogName + "_" + workingFolder.QuerySafeName + ".folder.sql";

                _cbscript.FilePath = printFilePath;
                _cbscript.FolderPath = targetFilePath;
                _cbscript.HeaderList = headerList;
                _cbscript.Parent = workingFolder.Catalog;
                _cbscript.ParentPath = workingFolder.Catalog.Path;
                _cbscript.Path = workingFolder.Path;
                _cbscript.TypeName = "folder";

                // Both path/header pairs go in, the display pair for the header comment and the
                // query-safe pair for the print lines. No otherFolderName is passed, so
                // createScript uses this folder's names in the body.
                string scriptString = createScript(catalogName, printFilePath, headerList, printFilePath2, headerList2, true);
                _cbscript.Script = scriptString;
                // CBUtil.writeScript receives Script, which is _cbscript as just filled.
                CBUtil.writeScript(Script);

                // Environment scripts come before project scripts. The working folder's name is
                // passed as otherFolderName so project scripts refer to the target folder.
                generateEnvironmentScripts(targetFilePath, workingFolder, deploy);
                generateProjectScripts(targetFilePath, sourceConnection, workingFolder.Name, deploy);
            }
            catch (Exception ex)
            {
                // write telemetrics
                method = "generateScripts for " + Name;
                sourceClass = "CBFolder";
                // The new exception carries "CBFolder.<method>" plus the original message, and it
                // replaces the original exception and its type for callers.
                msg = String.Format("{0}.{1}\nError Message: {2}", sourceClass, method, ex.Message);
                level = KLogMessage.LevelType.ERROR;
                eventtype = KLogMessage.EventType.CCFOLDER;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // end telemetry

                throw new Exception(msg);
            }
            // write telemetrics
            method = "generateScripts for " + Name;
            msg = "Completed.";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.CCFOLDER;
            if (_opt.LogDepth >= KLogMessage.LogDepth.ALL)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry
        }

        // Scripts each environment of this folder, handing targetFolder to every environment's
        // generator.
        private void generateEnvironmentScripts(string targetPath, CBFolder targetFolder = null, bool deploy = false)
        {
            // write telemetrics
            method = "generateEnvironmentScripts for " + Name;
            msg = "Starting";
            eventtype = KLogMessage.EventType.CCSCRIPT;
            sourceClass = "CBFolder";
            level = KLogMessage.LevelType.INFO;
            if (_opt.LogDepth >= KLogMessage.LogDepth.ALL)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            try
            {
                if (Environments != null)
                {
                    foreach (CBEnvironment e in Environments)
                    {
                        // Environments marked Broken are skipped. In deploy mode each script is
                        // generated but not written to disk.
                        if (!e.Broken)
                        {
                            e.generateScript(targetPath, deploy, targetFolder);
                            if (!deploy) { CBUtil.writeScript(e.Script); }
                        }//end if
                    }//end foreach
                }//end if
            }//end try
            catch (Exception ex)
            {
                // write telemetrics
                method = "generateEnvironmentScripts for " + Name;
                sourceClass = "CBFolder";
                msg = String.Format("{0}.{1}\nError Message: {2}", sourceClass, method, ex.Message);
                level = KLogMessage.LevelType.ERROR;
                eventtype = KLogMessage.EventType.CCFOLDER;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // end telemetry

                throw new Exception(msg);
            }//end catch

            // write telemetrics
            method = "generateEnvironmentScripts " + Name;
            msg = "Completed.";
            eventtype = KLogMessage.EventType.CCSCRIPT;
            level = KLogMessage.LevelType.INFO;
            if (_opt.LogDepth >= KLogMessage.LogDepth.ALL)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry
        }

        // For every project, in this order: export its bytes, then parameter literal scripts,
        // reference scripts, connection scripts and package scripts.
        private void generateProjectScripts(string targetPath, SqlConnection connection, string otherFolderName = "", bool deploy = false)
        {
            // write telemetrics
            method = "generateProjectScripts for " + Name;
            msg = "Starting";
            sourceClass = "CBFolder";
            eventtype = KLogMessage.EventType.CCSCRIPT;
            level = KLogMessage.LevelType.INFO;
            if (_opt.LogDepth >= KLogMessage.LogDepth.ALL)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            try
            {
                if (Projects != null)
                {
                    foreach (CBProject p in Projects)
                    {
                        // The project bytes are exported to targetPath on the given connection
                        // before any of that project's scripts are generated.
                        p.exportProjectBytes(targetPath, connection, false);
                        generateProjectParameterLiteralsScripts(p, targetPath, otherFolderName, deploy);
                        generateProjectReferenceScripts(p, targetPath, deploy);
                        generateProjectConnectionScripts(p, targetPath, otherFolderName, deploy);
                        p.generatePackageScripts(p, targetPath, otherFolderName, deploy);
                    }//end foreach
                }//end if
            }//end try
            catch (Exception ex)
            {
                // write telemetrics
                method = "generateProjectScripts for " + Name;
                sourceClass = "CBFolder";
                msg = String.Format("{0}.{1}\nError Message: {2}", sourceClass, method, ex.Message);
                level = KLogMessage.LevelType.ERROR;
                eventtype = KLogMessage.EventType.CCFOLDER;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // end telemetry
                throw new Exception(msg);
            }//end catch

            // write telemetrics
            method = "generateProjectScripts for " + Name;
            msg = "Completed.";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.CCSCRIPT;
            if (_opt.LogDepth >= KLogMessage.LogDepth.ALL)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry
        }

        // Generates the project's parameter-literal script once, provided at least one parameter
        // has a Literal value state, and writes it unless deploying.
        private void generateProjectParameterLiteralsScripts(CBProject sourceProject, string targetPath, string otherFolderName = "", bool deploy = false)
        {
            // write telemetrics
            method = "generateProjectParameterLiteralsScripts for " + Name;
            msg = "Starting";
            sourceClass = "CBFolder";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.CCSCRIPT;
            if (_opt.LogDepth >= KLogMessage.LogDepth.ALL)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            try
            {
                if (sourceProject.Parameters != null && sourceProject.Parameters.Count > 0)
                {
                    bool writeIt = false;
                    // only create the script if there are parameters with Literal values
                    var parameters = from p in sourceProject.Parameters
                                     where p.ValueState == CBParameter.ParameterValueState.Literal
                                     select p;
                    // The loop exits after the first Literal parameter, so the project script is
                    // generated at most once. For example, three parameters with one Literal
                    // produce one script.
                    foreach (CBParameter p in parameters)
                    {
                        writeIt = false;
                        if (p.ValueState == CBParameter.ParameterValueState.Literal) { writeIt = true; }
                        if (writeIt)
                        {
                            sourceProject.generateProjectParameterLiteralsScript(targetPath, deploy, otherFolderName);
                            if (!deploy) { CBUtil.writeScript(sourceProject.Script); }
                            break;
                        }//end if
                    }//end foreach
                }//end if
            }//end try
            catch (Exception ex)
            {
                // write telemetrics
                method = "generateProjectParameterLiteralsScripts for " + Name;
                msg = "Error Message: " + ex.Message;
                level = KLogMessage.LevelType.ERROR;
                eventtype = KLogMessage.EventType.CCSCRIPT;
                klm = new KLogMessage(sourceClass, method, ex.Message, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // end telemetry
                throw;
            }//end catch

            // write telemetrics
            method = "generateProjectParameterLiteralsScripts for " + Name;
            msg = "Completed";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.CCSCRIPT;
            if (_opt.LogDepth >= KLogMessage.LogDepth.ALL)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry
        }

        // Scripts each unbroken reference that has mappings, resolving its environment first when
        // only the id is known.
        private void generateProjectReferenceScripts(CBProject folderProject, string targetPath, bool deploy = false)
        {
            // write telemetrics
            method = "generateProjectReferenceScripts for " + Name;
            msg = "Starting";
            sourceClass = "CBFolder";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.CCSCRIPT;
            if (_opt.LogDepth >= KLogMessage.LogDepth.ALL)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            try
            {
                if (folderProject.References != null)
                {
                    foreach (CBReference r in folderProject.References)
                    {
                        // References with no mappings, or marked Broken, produce no script.
                        if (r.ReferenceMappings != null && r.ReferenceMappings.Count > 0 && !r.Broken)
                        {
                            // then we want to create an Environment_Reference_Map script
                            // which maps the Reference contents to the referenced Environment_variables.
                            if (r.Environment is null && r.EnvironmentId != 0)
                            {
                                // When only EnvironmentId is known, the environment is looked up
                                // in the reference's EnvironmentFolder by id. An id of 0 skips the
                                // lookup, so r.Environment must already be set in that case.
                                CBFolder folder = r.EnvironmentFolder;
                                r.Environment = folder.getEnvironmentById(r.EnvironmentId);
                            }
                            // The environment's own folder is passed as the target folder for the
                            // reference script.
                            r.generateScript(targetPath, r.Environment.Folder, deploy);
                            if (!deploy) { CBUtil.writeScript(r.Script); }
                        }//end if
                    }//end foreach
                }//end if
            }
            catch (Exception ex)
            {
                // write telemetrics
                method = "generateProjectReferenceScripts for " + Name;
                sourceClass = "CBFolder";
                msg = String.Format("{0}.{1}\nError Message: {2}", sourceClass, method, ex.Message);
                level = KLogMessage.LevelType.ERROR;
                eventtype = KLogMessage.EventType.CCFOLDER;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // end telemetry

                throw new Exception(msg);
            }// end catch

            // write telemetrics
            method = "generateProjectReferenceScripts for " + Name;
            msg = "Completed.";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.CCSCRIPT;
            if (_opt.LogDepth >= KLogMessage.LogDepth.ALL)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry
        }

        // For each connection of the project, regenerates the project's connection
        // parameter-literal script and, for connections that have references, generates their
        // reference scripts.
        private void generateProjectConnectionScripts(CBProject sourceProject, string targetPath, string otherFolderName = "", bool deploy = false)
        {
            // write telemetrics
            method = "generateProjectConnectionScripts for " + Name;
            msg = "Starting";
            sourceClass = "CBFolder";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.CCSCRIPT;
            if (_opt.LogDepth >= KLogMessage.LogDepth.ALL)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            try
            {
                if (sourceProject.Connections != null)
                {
                    foreach (CBConnection c in sourceProject.Connections)
                    {
                        // Each pass regenerates into sourceProject.Script, so it is written within
                        // the same pass, before the next connection overwrites it. Null script
                        // text is not written.
                        sourceProject.generateProjectConnectionsParameterLiteralsScript(targetPath, deploy, otherFolderName);
                        if (!deploy && sourceProject.Script.Script != null) { CBUtil.writeScript(sourceProject.Script); }
                        // Connection reference scripts are generated only for connections that
                        // carry at least one reference.
                        if (c.References != null && c.References.Count > 0)
                        {
                            sourceProject.generateConnectionReferenceScripts(c, targetPath, deploy);
                        }
                    }// end foreach
                } //end if
            } //end try
            catch (Exception ex)
            {
                // write telemetrics
                method = "generateProjectConnectionScripts for " + Name;
                msg = "Error: " + ex.Message;
                level = KLogMessage.LevelType.ERROR;
                eventtype = KLogMessage.EventType.CCSCRIPT;
                klm = new KLogMessage(sourceClass, method, ex.Message, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // end telemetry

                throw;
            } //end catch

            // write telemetrics
            method = "generateProjectConnectionScripts for " + Name;
            msg = "Completed";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.CCSCRIPT;
            if (_opt.LogDepth >= KLogMessage.LogDepth.ALL)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry
        }

        // Builds the folder script text and stores it in _cbscript without writing a file. It
        // returns the text, optionally scripting the folder under otherFolderName.
        public string generateScript(string targetPath, string otherFolderName = "")
        {
            // write telemetrics
            method = "generateScript [CBFolder] for " + Name;
            msg = "Starting";
            sourceClass = "CBFolder";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.CCSCRIPT;
            if (_opt.LogDepth >= KLogMessage.LogDepth.ALL)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            _cbscript = new CBScript();

            try
            {
                // A null targetPath becomes "_", so the file name reads like
                // "_1_SRV1_SSISDB_Sales.folder.sql".
                if (targetPath is null) { targetPath = "_"; }
                string catalogName = Catalog.Name;
                string instanceName = Catalog.IS.Server.Name;
                string instanceQuerySafeName = Catalog.IS.Server.QuerySafeName;
                string name = string.Empty;
                string querySafeName = string.Empty;
                string fileSafeName = string.Empty;
                // A non-empty otherFolderName replaces all three name forms, recomputed through
                // CBUtil. An empty string keeps this folder's stored names.
                if (otherFolderName != "")
                {
                    name = otherFolderName;
                    querySafeName = CBUtil.returnQuerySafeName(name, "folder");
                    fileSafeName = CBUtil.returnFileSafeName(name, "folder");
                }
                else
                {
                    name = Name;
                    querySafeName = QuerySafeName;
                    fileSafeName = FileSafeName;
                }
                string headerFormatString = "\nGenerated From Catalog Instance: {0}\nCatalog Name: {1}\nFolder Name: {2}";
                string headerList = string.Format(headerFormatString, instanceName, catalogName, name);
                string headerList2 = string.Format(headerFormatString, instanceName, catalogName, querySafeName);
                // printFilePath uses the file-safe name. printFilePath2 doubles single quotes in
                // the directory and uses the query-safe name. For example, "C:\Dev's\" becomes
                // "C:\Dev''s\".
                string printFilePath = targetPath + "1_" + instanceQuerySafeName + "_" + catalogName + "_" + fileSafeName + ".folder.sql";
                string printFilePath2 = targetPath.Replace("'", "''") + "1_" + instanceQuerySafeName + "_" + catalogName + "_" + querySafeName + ".folder.sql";
                _cbscript.FilePath = printFilePath;
                _cbscript.FolderPath = targetPath;
                _cbscript.HeaderList = headerList;
                _cbscript.Parent = Catalog;
                _cbscript.ParentPath = Catalog.Path;
                _cbscript.Path = Path;
                _cbscript.TypeName = "folder";

                // otherFolderName is passed on so the script body names the same folder as the
                // header and file name.
                _cbscript.Script = createScript(catalogName, printFilePath, headerList, printFilePath2, headerList2, true, otherFolderName);
            }
            catch (Exception ex)
            {
                // write telemetrics
                method = "generateScript [CBFolder]";
                sourceClass = "CBReference";
                msg = String.Format("{0}.{1}\nError Message: {2}", sourceClass, method, ex.Message);
                level = KLogMessage.LevelType.ERROR;
                eventtype = KLogMessage.EventType.CCFOLDER;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // end telemetry

                throw new Exception(msg);
            }
            // write telemetrics
            method = "generateScript [CBFolder] for " + Name;
            msg = "Completed.";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.CCSCRIPT;
            if (_opt.LogDepth >= KLogMessage.LogDepth.ALL)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            return _cbscript.Script;
        }

        // Builds the folder's T-SQL deployment script. Placeholder {0} is the header inside a
        // block comment, {1} the catalog\folder display label, {2} the query-safe folder name, {3}
        // the escaped description, {4} the print-form header and {5} the query-safe label.
        public string createScript(string catalogName, string fileName, string headerList, string fileNamePrint, string headerListPrint, bool scriptGo = true, string otherFolderName = "")
        {
            // write telemetrics
            method = "createScript for " + Name;
            msg = "Starting";
            sourceClass = "CBFolder";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.CCSCRIPT;
            if (_opt.LogDepth >= KLogMessage.LogDepth.ALL)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            string folderScript = string.Empty;
            try
            {
                string name = string.Empty;
                string querySafeName = string.Empty;
                string fileSafeName = string.Empty;
                // The name choice mirrors generateScript. The query-safe form is what goes into
                // the N'...' literals.
                if (otherFolderName != "")
                {
                    name = otherFolderName;
                    querySafeName = CBUtil.returnQuerySafeName(name, "folder");
                    fileSafeName = CBUtil.returnFileSafeName(name, "folder");
                }
                else
                {
                    name = Name;
                    querySafeName = QuerySafeName;
                    fileSafeName = FileSafeName;
                }
                // A null Description is scripted as an empty string. Single quotes are doubled so
                // the value can sit inside N'...' literals.
                string folderDescription = (Description ?? "").Replace("'", "''");

                // Two headers are built: one from the display file name and header, placed in the
                // opening comment, and one from the print forms, emitted through print '{4}'.
                string createScriptHeader = CBUtil.returnCreateScriptHeader(fileName, headerList);
                string createScriptHeader2 = CBUtil.returnCreateScriptHeader(fileNamePrint, headerListPrint);
                // For example, catalog "SSISDB" and folder "Sales" give the label "SSISDB\Sales".
                string catalogFolderName = catalogName + "\\" + name;
                string catalogFolderName2 = catalogName + "\\" + querySafeName;

                // The script switches to SSISDB first because the catalog procedures it calls live
                // there.
                folderScript = "/*\n{0}\n*/\nUse SSISDB \n";
                #region printStatements
                // When run, the print block reports the server (@@servername), the date in styles
                // 101 (mm/dd/yyyy) and 108 (hh:mi:ss), and the login from original_login().
                folderScript += @"
print '{4}'
print ''
print '------------------------------------------------------------'
print 'Deployed to Instance: ' + @@servername
print 'Deploy Date: ' + Convert(varchar,GetDate(), 101) + ' ' + Convert(varchar,GetDate(), 108)
print 'Deployed By: ' + original_login()
print '------------------------------------------------------------'
print ''
-- {1}


print 'Folder {5}'
";
                #endregion printStatements
                // The folder is created only if none of that name exists, and the description is
                // set on every run. Running the script again therefore leaves one folder and
                // resets its description.
                folderScript += @"If Not Exists(Select * 
From SSISDB.[catalog].folders 
Where name = N'{2}') 
begin 
print ' - Creating {2} folder' 
declare @folder_id bigint 
Exec SSISDB.[catalog].create_folder 
  @folder_name = N'{2}' 
, @folder_id = @folder_id OUTPUT 
print ' - {2} folder created' 
 end 
else 
 begin 
  print ' - {2} folder already exists.' 
 end 
 print ' - Setting {2} folder description to {3}'
 Exec SSISDB.[catalog].set_folder_description 
       @folder_name = N'{2}' 
     , @folder_description=N'{3}' 
 print ' - {2} folder description set to {3}'";
                // The template contains no literal braces. Any brace added to it must be doubled,
                // or string.Format throws FormatException, which the catch then rethrows as a
                // plain Exception.
                folderScript = string.Format(folderScript, createScriptHeader, catalogFolderName, querySafeName, folderDescription, createScriptHeader2, catalogFolderName2);
            }
            catch (Exception ex)
            {
                // write telemetrics
                method = "createScript for " + Name;
                sourceClass = "CBFolder";
                msg = String.Format("{0}.{1}\nError Message: {2}", sourceClass, method, ex.Message);
                level = KLogMessage.LevelType.ERROR;
                eventtype = KLogMessage.EventType.CCFOLDER;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // end telemetry

                throw new Exception(msg);
            }

            // write telemetrics
            method = "createScript for " + Name;
            msg = "Completed.";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.CCSCRIPT;
            if (_opt.LogDepth >= KLogMessage.LogDepth.ALL)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            return folderScript;
        }

        // Renames the folder on the server when the new name differs and is not already in the
        // loaded catalog. It returns true once the rename command has run, and does not change
        // this object's Name or Path.
        public bool renameFolder(SqlConnection connection, string newFolderName)
        {
            bool success = false;
            // write telemetrics
            method = "renameFolder for " + Name;
            msg = "Starting";
            sourceClass = "CBFolder";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.RENAMEFOLDER;
            if (_opt.LogDepth >= KLogMessage.LogDepth.ALL)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            try
            {
                // An unchanged name returns false without touching the server.
                if (Name != newFolderName)
                {
                    #region checkRenameItemNoDuplicate
                    bool notADuplicate = true;
                    // The duplicate check uses the in-memory Catalog.Folders and ordinal string
                    // equality. For example, with folders "Sales" and "HR", renaming to "HR"
                    // returns false, while "hr" passes this check.
                    if (Catalog.Folders != null && Catalog.Folders.Count > 0)
                    {
                        foreach (CBFolder f in Catalog.Folders)
                        {
                            if (f.Name == newFolderName) { notADuplicate = false; break; }
                        }
                    }//end if
                    #endregion checkRenameItemNoDuplicate

                    if (notADuplicate)
                    {
                        if (connection.State != System.Data.ConnectionState.Open) { connection.Open(); }

                        // The server-side guard renames only if the old name exists and the new
                        // one does not. When the guard skips the rename, the method still returns
                        // true.
                        string query = @"If Exists(Select [name]
          From SSISDB.[catalog].folders
          Where [name] = @oldName)
 begin
  If Not Exists(Select [name]
            From SSISDB.[catalog].folders
            Where [name] = @newName)
   begin
    EXEC [SSISDB].[catalog].[rename_folder] @old_name = @oldName, @new_name = @newName
   end
 end";
                        SqlCommand command = new SqlCommand();
                        command.Connection = connection;
                        command.CommandText = query;
                        command.Parameters.Add(new SqlParameter("@oldName", System.Data.SqlDbType.NVarChar)).Value = Name;
                        command.Parameters.Add(new SqlParameter("@newName", System.Data.SqlDbType.NVarChar)).Value = newFolderName;
                        // Connections to database.windows.net hosts get a 90-second timeout.
                        if (connection.ConnectionString.Contains("database.windows.net")) { command.CommandTimeout = 90; }
                        command.ExecuteNonQuery();
                        success = true;

                    }//end if notADuplicate
                }
            }//end try
            catch (Exception ex)
            {
                // write telemetrics
                method = "renameFolder for " + Name;
                // The log entry carries the raw ex.Message, while the thrown exception carries the
                // formatted msg with the class and method prefix.
                msg = String.Format("{0}.{1}\nError Message: {2}\n", sourceClass, method, ex.Message);
                level = KLogMessage.LevelType.ERROR;
                eventtype = KLogMessage.EventType.RENAMEFOLDER;
                klm = new KLogMessage(sourceClass, method, ex.Message, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // end telemetry

                throw new Exception(msg);
            }//end catch

            // write telemetrics
            method = "renameFolder for " + Name;
            msg = "Completed.";
            sourceClass = "CBFolder";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.RENAMEFOLDER;
            if (_opt.LogDepth >= KLogMessage.LogDepth.ALL)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            return success;
        }

        // Deletes the folder on the server and removes this instance from Catalog.Folders. If the
        // server reports the folder is not empty, it hands off to deleteFolderAll.
        public bool deleteFolder(SqlConnection connection)
        {
            // write telemetrics
            method = "deleteFolder for " + Name;
            msg = "Starting";
            sourceClass = "CBFolder";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.RENAMEFOLDER;
            if (_opt.LogDepth >= KLogMessage.LogDepth.ALL)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            bool success = false;

            try
            {
                if (connection.State != System.Data.ConnectionState.Open) { connection.Open(); }

                // The IF EXISTS guard makes a folder that is already gone count as deleted, so the
                // method still removes it from the local list and returns true.
                string query = @"If Exists(Select [name]
          From SSISDB.[catalog].folders
          Where [name] = @folderName)
 begin
  EXEC [SSISDB].[catalog].[delete_folder] @folder_name=@folderName
 end";
                SqlCommand command = new SqlCommand();
                command.Connection = connection;
                command.CommandText = query;
                command.Parameters.Add(new SqlParameter("@folderName", System.Data.SqlDbType.NVarChar)).Value = Name;
                if (connection.ConnectionString.Contains("database.windows.net")) { command.CommandTimeout = 90; }
                command.ExecuteNonQuery();
                // The local list is updated only after the server command succeeds.
                Catalog.Folders.Remove(this);
                success = true;
            }//end try
            catch (Exception ex)
            {
                // Recognition depends on the exact ordinal prefix of the server's error text for
                // this folder name. Any other error is logged and rethrown as a plain Exception.
                string sqlMessage = "Failed to delete the folder '" + Name + "' because it is not empty.";
                if (ex.Message.StartsWith(sqlMessage, StringComparison.Ordinal))
                {
                    success = deleteFolderAll();
                }
                else
                {
                    // write telemetrics
                    method = "deleteFolder for " + Name;
                    msg = String.Format("{0}.{1}\nError Message: {2}\n", sourceClass, method, ex.Message);
                    level = KLogMessage.LevelType.ERROR;
                    eventtype = KLogMessage.EventType.RENAMEFOLDER;
                    klm = new KLogMessage(sourceClass, method, ex.Message, level, eventtype);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                    // end telemetry

                    throw new Exception(msg);
                }
            }//end catch

            // write telemetrics
            method = "deleteFolder for " + Name;
            msg = "Completed.";
            sourceClass = "CBFolder";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.RENAMEFOLDER;
            if (_opt.LogDepth >= KLogMessage.LogDepth.ALL)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            return success;
        }

        // Clears the folder's contents through the server connection of its own catalog (not a
        // passed connection), then deletes the folder itself through deleteFolder.
        public bool deleteFolderAll()
        {
            //  deletes the folder's environments, then its projects, then the folder itself

            // write telemetrics
            method = "deleteFolderAll for " + Name;
            msg = "Starting";
            sourceClass = "CBFolder";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.RENAMEFOLDER;
            if (_opt.LogDepth == KLogMessage.LogDepth.ALL)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            bool success = false;

            try
            {
                // All deletes below share Catalog.IS.Server.SqlConnection, so it is opened here
                // once if needed.
                if (Catalog.IS.Server.SqlConnection.State != System.Data.ConnectionState.Open) { Catalog.IS.Server.SqlConnection.Open(); }

                if (Environments != null)
                {
                    // Count is read once, so the loop makes exactly that many calls, each on
                    // whatever sits at index 0. It moves through the list only if
                    // deleteEnvironment takes the item out of Environments.
                    for (int i = Environments.Count; i > 0; i--)
                    {
                        Environments[0].deleteEnvironment(Catalog.IS.Server.SqlConnection, this);
                    }
                }// end if

                if (Projects != null)
                {
                    // Projects are removed the same way, by a fixed number of calls on index 0.
                    // They are deleted after the environments.
                    for (int i = Projects.Count; i > 0; i--)
                    {
                        Projects[0].deleteProject(Catalog.IS.Server.SqlConnection);
                    }
                }// end if

                // The folder itself goes last. Its removal from Catalog.Folders happens inside
                // deleteFolder.
                success = deleteFolder(Catalog.IS.Server.SqlConnection);
            }
            catch (Exception ex)
            {
                // write telemetrics
                method = "deleteFolderAll for " + Name;
                msg = String.Format("{0}.{1}.\nError Message: {2} \n ", sourceClass, method, ex.Message);
                level = KLogMessage.LevelType.ERROR;
                eventtype = KLogMessage.EventType.RENAMEFOLDER;
                // Unlike most catches in this class, this error entry is written only at ALL
                // depth. The exception is rethrown either way.
                if (_opt.LogDepth >= KLogMessage.LogDepth.ALL)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                }
                // end telemetry

                throw new Exception(msg);
            }//end catch

            // write telemetrics
            method = "deleteFolderAll for " + Name;
            msg = "Completed.";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.RENAMEFOLDER;
            if (_opt.LogDepth >= KLogMessage.LogDepth.ALL)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            return success;
        }

        // Creates a folder on the target server that mirrors sourceFolder's name and description,
        // then returns the target catalog's folder object found by the mapped path.
        internal CBFolder deployFolder(CBServer sourceServer, CBServer targetServer, CBFolder sourceFolder)
        {
            // write telemetrics
            sourceClass = "CBFolder";
            method = "deployFolder";
            msg = "Starting for server " + sourceServer.Name + ".folder " + sourceFolder.Name + " to targetServer " + targetServer.Name;
            sourceClass = "CBFolder";
            eventtype = KLogMessage.EventType.CCPROJECT;
            level = KLogMessage.LevelType.INFO;
            if (_opt.LogDepth >= KLogMessage.LogDepth.BASIC)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            CBFolder folder = null;

            try
            {
                SqlConnection sourceConnection = sourceServer.SqlConnection;
                SqlConnection targetConnection = targetServer.SqlConnection;
                int catalogVersionOrigin = sourceServer.CBIS.Catalog.CatalogVersion;
                int catalogVersionTarget = targetServer.CBIS.Catalog.CatalogVersion;

                // Every occurrence of the source server's path is replaced with the target's. For
                // example, "Srv\A\Folders\Sales\" with source "Srv\A\" and target "Srv\B\" becomes
                // "Srv\B\Folders\Sales\".
                string targetFolderPath = sourceFolder.Path.Replace(sourceServer.Path, targetServer.Path);
                targetServer.CBIS.Catalog.addFolder(targetServer.CBIS.Catalog, sourceFolder.Name, targetConnection, targetFolderPath, sourceFolder.Description);
                // The lookup is an exact Path match. If addFolder stored a different path, this
                // returns null and so does the method.
                folder = targetServer.CBIS.Catalog.Folders.Find(f => f.Path == targetFolderPath);
            }
            catch (Exception ex)
            {
                // write telemetrics
                sourceClass = "CBFolder";
                method = "deployFolder";
                msg = String.Format("{0}.{1}.\nError Message: {2} \n ", sourceClass, method, ex.Message);
                level = KLogMessage.LevelType.ERROR;
                eventtype = KLogMessage.EventType.CCPROJECT;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // end telemetry

                throw new Exception(msg);
            }

            // write telemetrics
            method = "deployFolder";
            msg = "Completed for server " + sourceServer.Name + ".folder " + sourceFolder.Name + " to targetServer " + targetServer.Name;
            eventtype = KLogMessage.EventType.CCPROJECT;
            level = KLogMessage.LevelType.INFO;
            if (_opt.LogDepth >= KLogMessage.LogDepth.BASIC)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // end telemetry

            return folder;
        }
    }
}
