/*
 * Builds the root of a server, IS and catalog tree for one SQL Server connection. It derives
 * query-safe and file-safe forms of the server name, sets its path to the query-safe name between
 * backslashes, and creates the single CBIS child named "IS", which in turn builds the catalog.
 * Product name, version and title are read from CBUtil by the two loading constructors. A
 * manifest-based constructor sets up the node but loads nothing. Failures below are logged at
 * every level and rethrown with their messages nested.
 */
using System;
using System.Text;
using System.Drawing;
using System.Security.Permissions;

using Microsoft.Data.SqlClient;

using ALog;

namespace CatalogBase
{
    // These are the same four strong-name identity demands as on the other classes here, plus a
    // fifth naming another assembly. Whether they are enforced depends on the runtime's code
    // access security support.
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa", Name = "CatalogCompare", Version = "1.5.2.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2", Name = "CatCompare", Version = "0.5.2.1")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3", Name = "CatalogBrowser", Version = "0.5.1.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda", Name = "CatBrowser", Version = "0.1.1.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100652fccf73ba7df0c7d19d3421fac46ec738adb28b8ed468c12f3dfabc1bed729375272b04416a7a290068de0ebcac10970acf1aaf2be2411055579a92ede8c4fe6525a82336eae0024d68fa78f62d0b1ff5e5579789d5568fa9b47521f5c50f8e59dd066c9512e53d6ed904a1d4865014aafee56a415ddd11bbcd0e7e13145c8", Name = "SSISFrameworkManager", Version = "0.4.0.1")]
    public class CBServer
    {
        #region Members
        private const string TelemetryPath = "http://telemetry.example/tables/CatalogCompareTelemetry";

        // The connection is stored and passed down, but nothing in this class opens, closes or
        // disposes it.
        private SqlConnection _sqlconnection;
        private CBIS _cbis;
        private string _path;
        private string _name;
        private string _fileSafeName;
        private string _querySafeName;
        private CBComparison _cbcomparison;
        private string _logFileFolder;
        private string _logFileName;
        private string _productName;
        private string _productVersion;
        private string _productTitle;

        // Shared scratch for log entries, as in CBIS. grabIS overwrites method, and a failure
        // leaves level at CRITICAL for any later entry from this server.
        private KLog klog = null;
        private KLogMessage klm = null;
        private string sourceClass = null;
        private string method = null;
        private string msg = null;
        private KLogMessage.EventType eventtype;
        private KLogMessage.LevelType level;

        private CBOptions _opt;
        private CBObject _cbobject;
        #endregion
        #region Public Attributes
        public int Index { get; set; }
        public Font BaseFont { get; set; }
        // The field initializer creates this builder for every constructor, and the internal
        // constructor replaces it with a fresh one. After any constructor it is therefore
        // non-null, unless a caller assigns null to the public field.
        public StringBuilder CatStats = new StringBuilder();
        #endregion
        #region Constructor
        // Public simple setup. Unlike the internal constructor, it leaves Comparison,
        // CatalogBaseObject and BaseFont null, writes no completion entry, and leaves Index at 0.
        // opt must be non-null, and klog must be non-null when LogDepth is Level2 or above.
        public CBServer(CBOptions opt, string name, SqlConnection connection, string path, KLog klog)
        {
            _opt = opt;
            this.klog = klog;

            _productName = CBUtil.returnProductName();
            // The version gets a leading " v". For example, a name "Tool" and a version "1.0" give
            // the title "Tool v1.0".
            _productVersion = " v" + CBUtil.returnProductVersion();
            _productTitle = _productName + _productVersion;

            sourceClass = "CBServer";
            method = "Constructor [Simple]";
            msg = "Initializing server: " + name;
            eventtype = KLogMessage.EventType.Other;
            level = KLogMessage.LevelType.INFO;
            if (_opt.LogDepth >= LOGDEPTH.Level2)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.No_Db);
                this.klog.writeOneLog(klm, TelemetryPath);
            }

            this.Name = name;
            this.QuerySafeName = CBUtil.returnQuerySafeName(name, "server");
            this.FileSafeName = CBUtil.returnFileSafeName(name, "server");

            // Path uses the query-safe form of the name, not the raw name. For example, a
            // query-safe name "SRV01" gives "\SRV01\", and the IS child then gets "\SRV01\IS\".
            this.Path = @"\" + this.QuerySafeName + @"\";
            this.SqlConnection = connection;

            // This constructor has no try block, so a failure escapes it exactly as grabIS rethrew
            // it, after grabIS has already logged it.
            grabIS(this, connection, this.Path);
        }
        // Internal full setup: it records Index and BaseFont, creates Comparison and
        // CatalogBaseObject before loading, and forwards populateProjects, baseFont and
        // application to the IS node. application defaults to Other.
        internal CBServer(CBOptions opt, string name, SqlConnection connection, string path, KLog klog, bool populateProjects, int index, Font baseFont, CBCatalog.CATALOGBASE_APPLICATION application = CBCatalog.CATALOGBASE_APPLICATION.Other)
        {
            this.Index = index;
            _opt = opt;

            _productName = CBUtil.returnProductName();
            _productVersion = " v" + CBUtil.returnProductVersion();
            _productTitle = _productName + _productVersion;
            this.BaseFont = baseFont;
            CatStats = new StringBuilder();

            this.klog = klog;
            sourceClass = "CBServer";
            method = "Constructor";
            msg = "Initializing server: " + name + " Index: " + index.ToString();
            eventtype = KLogMessage.EventType.Other;
            level = KLogMessage.LevelType.INFO;
            if (_opt.LogDepth >= LOGDEPTH.Level2)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.No_Db);
                this.klog.writeOneLog(klm, TelemetryPath);
            }

            _name = name;
            _querySafeName = CBUtil.returnQuerySafeName(name, "server");
            _fileSafeName = CBUtil.returnFileSafeName(name, "server");

            _path = @"\" + _querySafeName + @"\";
            _sqlconnection = connection;

            _cbcomparison = new CBComparison();
            // Comparison and the CBObject are created before grabIS, so both exist while the CBIS
            // child is being built with this server as its parent.
            _cbobject = new CBObject(this);

            // Builds the whole subtree synchronously, so CBIS and its catalog are set when this
            // call returns. A failure escapes the constructor as grabIS rethrew it.
            grabIS(this, connection, this.Path, populateProjects, baseFont, application);

            // The log entry reuses method, which grabIS has already overwritten with "grabIS" by
            // this point.
            msg = "Initialized  server: " + name + " Index: " + index.ToString();
            if (_opt.LogDepth >= LOGDEPTH.Level2)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.No_Db);
                this.klog.writeOneLog(klm, TelemetryPath);
            }
        }
        // Database-free constructor for a graph built from a manifest: it sets the node up as the
        // full constructor does but loads nothing; the caller attaches the IS node.
        internal CBServer(CBOptions opt, string name, KLog klog, Font baseFont)
        {
            // Index stays 0, and SqlConnection and CBIS stay null. ProductName, ProductVersion and
            // ProductTitle are never read from CBUtil here, so they stay null. Nothing is logged.
            _opt = opt;
            this.klog = klog;
            this.BaseFont = baseFont;
            _name = name;
            _querySafeName = CBUtil.returnQuerySafeName(name, "server");
            _fileSafeName = CBUtil.returnFileSafeName(name, "server");
            _path = @"\" + _querySafeName + @"\";
            _cbcomparison = new CBComparison();
            _cbobject = new CBObject(this);
        }
        #endregion
        #region ToString
        public override string ToString()
        {
            return this.Name;
        }
        #endregion
        #region Public Properties
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        public string QuerySafeName
        {
            get { return _querySafeName; }
            set { _querySafeName = value; }
        }
        public string FileSafeName
        {
            get { return _fileSafeName; }
            set { _fileSafeName = value; }
        }
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }
        public CBIS CBIS
        {
            get { return _cbis; }
            set { _cbis = value; }
        }
        public SqlConnection SqlConnection
        {
            get { return _sqlconnection; }
            set { _sqlconnection = value; }
        }
        public CBComparison Comparison
        {
            get { return _cbcomparison; }
            set { _cbcomparison = value; }
        }
        public CBObject CatalogBaseObject
        {
            get { return _cbobject; }
            set { _cbobject = value; }
        }
        // Replacing Options changes the LogDepth that this server checks from then on. It does not
        // change the options object the CBIS child and its catalog already hold.
        public CBOptions Options
        {
            get { return _opt; }
            set { _opt = value; }
        }
        public string LogFileFolder
        {
            get { return _logFileFolder; }
            set { _logFileFolder = value; }
        }
        public string LogFileName
        {
            get { return _logFileName; }
            set { _logFileName = value; }
        }
        // Replacing the log here affects only this server's later entries. The CBIS child keeps
        // the KLog it was constructed with.
        public KLog Log
        {
            get { return klog; }
            set { this.klog = value; }
        }
        public string ProductName
        {
            get { return _productName; }
            set { _productName = value; }
        }
        public string ProductVersion
        {
            get { return _productVersion; }
            set { _productVersion = value; }
        }
        public string ProductTitle
        {
            get { return _productTitle; }
            set { _productTitle = value; }
        }
        #endregion
        #region Private Methods
        // Creates the child under the fixed name "IS" with this server's path, so the child's path
        // is that path plus "IS\". level and eventtype are not set here, so entries use the
        // constructor's INFO and Other.
        private void grabIS(CBServer server, SqlConnection connection, string path)
        {
            sourceClass = "CBServer";
            method = "grabIS [Simple]";
            msg = "Retrieving CBIS";
            if (_opt.LogDepth >= LOGDEPTH.Level2)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.No_Db);
                klog.writeOneLog(klm, TelemetryPath);
            }

            try
            {
                this._cbis = new CBIS(_opt, server, "IS", connection, path, klog);
                msg = "Completed. CBIS name: " + _cbis.Name;
                if (_opt.LogDepth >= LOGDEPTH.Level2)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.No_Db);
                    klog.writeOneLog(klm, TelemetryPath);
                }
            }
            catch (Exception e)
            {
                sourceClass = "CBServer";
                method = "grabIS";
                // Nests the child's message once more. A catalog error X reaches this catch as
                // "CBIS.Constructor [Simple].Error Message: CBIS.addCatalog [Simple].Error
                // Message: X\n\n" and leaves prefixed by "CBServer.grabIS.Error Message: " with
                // another "\n" appended. This catch tags both overloads "grabIS", without the
                // "[Simple]" that the overload's start entry used.
                msg = String.Format("{0}.{1}.Error Message: {2}\n", sourceClass, method, e.Message);
                level = KLogMessage.LevelType.CRITICAL;
                eventtype = KLogMessage.EventType.Other;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.No_Db);
                klog.writeOneLog(klm, TelemetryPath);
                throw new Exception(msg);
            }
        }
        // Full-setup overload: it follows the same steps and forwards populateProjects, baseFont
        // and application to the CBIS constructor that also creates a CBObject.
        private void grabIS(CBServer server, SqlConnection connection, string path, bool populateProjects, Font baseFont, CBCatalog.CATALOGBASE_APPLICATION application = CBCatalog.CATALOGBASE_APPLICATION.Other)
        {
            sourceClass = "CBServer";
            method = "grabIS";
            msg = "Retrieving CBIS";
            if (_opt.LogDepth >= LOGDEPTH.Level2)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.No_Db);
                klog.writeOneLog(klm, TelemetryPath);
            }

            try
            {
                this._cbis = new CBIS(_opt, server, "IS", connection, path, klog, populateProjects, baseFont, application);
                msg = "Completed. CBIS name: " + _cbis.Name;
                if (_opt.LogDepth >= LOGDEPTH.Level2)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.No_Db);
                    klog.writeOneLog(klm, TelemetryPath);
                }
            }
            catch (Exception e)
            {
                sourceClass = "CBServer";
                method = "grabIS";
                // Like the CBIS full path, this format ends with a newline and a space. A catalog
                // failure therefore reaches the caller ending in three newline-and-space pairs,
                // one added by each level.
                msg = String.Format("{0}.{1}.Error Message: {2}\n ", sourceClass, method, e.Message);
                level = KLogMessage.LevelType.CRITICAL;
                eventtype = KLogMessage.EventType.Other;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.No_Db);
                klog.writeOneLog(klm, TelemetryPath);
                throw new Exception(msg);
            }
        }
        #endregion
    }
}
