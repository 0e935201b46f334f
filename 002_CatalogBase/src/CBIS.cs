/*
 * Builds the middle node of a server, IS and catalog tree. It derives its path from the parent's
 * path plus its own name, then creates the single CBCatalog it holds and passes itself down as
 * that catalog's parent. A simple constructor only loads the catalog. A full one also creates a
 * CBObject and forwards project, font and application options. A database-free one loads nothing.
 * Logging goes through shared instance fields that each step overwrites. Each failure is logged as
 * CRITICAL at every level it passes and rethrown as a new Exception whose message nests the lower
 * levels' messages.
 */
using System;
using System.IO;
using System.Drawing;
using System.Security.Permissions;

using ALog;

using Microsoft.Data.SqlClient;

namespace CatalogBase
{
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa", Name = "CatalogCompare", Version = "1.5.2.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2", Name = "CatCompare", Version = "0.5.2.1")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3", Name = "CatalogBrowser", Version = "0.5.1.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda", Name = "CatBrowser", Version = "0.1.1.0")]
    public class CBIS
    {
        #region Members
        // Every entry this class writes, including the CRITICAL ones, is sent with this constant
        // as its target.
        private const string TelemetryPath = "http://telemetry.example/tables/CatalogCompareTelemetry";

        private CBServer _cbserver;
        private CBObject _cbobject;
        private CBCatalog _cbcatalog;
        private string _name;
        private string _path;
        private CBComparison _cbcomparison;
        private string _logFileFolder;
        private string _logFileName;

        // These are scratch fields shared by every method. Each method sets sourceClass, method
        // and msg before writing. Only the constructors and the catch blocks set level and
        // eventtype, so after a failure any later entry from this instance stays CRITICAL.
        private KLog klog = null;
        private KLogMessage klm = null;
        private string sourceClass = null;
        private string method = null;
        private string msg = null;
        private KLogMessage.EventType eventtype;
        private KLogMessage.LevelType level;

        // The first two constructors read LogDepth from _opt before anything else, so it must be
        // non-null there. Entries other than failures are written only when LogDepth is Level2 or
        // above.
        private CBOptions _opt;
        #endregion
        #region Public Attributes
        public Font BaseFont { get; set; }
        #endregion
        #region Constructors
        // Simple setup: no CBObject is created and BaseFont is never set, so CatalogBaseObject and
        // BaseFont read null afterwards. klog must be non-null when LogDepth is Level2 or above,
        // because the first entry is written before the try block.
        internal CBIS(CBOptions opt, CBServer cbServer, string name, SqlConnection connection, string path, KLog klog)
        {
            _opt = opt;
            this.klog = klog;
            sourceClass = "CBIS";
            method = "Constructor [Simple]";
            msg = "Initializing";
            eventtype = KLogMessage.EventType.Other;
            level = KLogMessage.LevelType.INFO;
            if (_opt.LogDepth >= LOGDEPTH.Level2)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.No_Db);
                this.klog.writeOneLog(klm, TelemetryPath);
            }

            try
            {
                _cbserver = cbServer;
                _cbcomparison = new CBComparison();
                _name = name;
                // Path is the parent path plus name plus a backslash. For example, path "\SRV\"
                // and name "IS" give "\SRV\IS\", which is then handed to addCatalog. The incoming
                // path needs its own trailing backslash, or the segments run together.
                this.Path = path + name + @"\";
                addCatalog(this, name, this.Path, connection);
                // By this point addCatalog has overwritten method with its own name. This entry is
                // therefore written under "addCatalog [Simple]", not under the constructor's name.
                msg = "Initialized CBIS: " + name;
                if (_opt.LogDepth >= LOGDEPTH.Level2)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.No_Db);
                    this.klog.writeOneLog(klm, TelemetryPath);
                }
            }
            catch (Exception e)
            {
                sourceClass = "CBIS";
                method = "Constructor [Simple]";
                // Failures from addCatalog arrive already wrapped, so the messages nest. An error
                // X becomes "CBIS.addCatalog [Simple].Error Message: X\n" there and
                // "CBIS.Constructor [Simple].Error Message: CBIS.addCatalog [Simple].Error
                // Message: X\n\n" here, with one CRITICAL entry written at each level.
                msg = String.Format("{0}.{1}.Error Message: {2}\n", sourceClass, method, e.Message);
                level = KLogMessage.LevelType.CRITICAL;
                eventtype = KLogMessage.EventType.Other;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.No_Db);
                // This entry is written regardless of LogDepth, so a null klog turns the failure
                // into a NullReferenceException. The rethrown Exception carries only the text, not
                // the original exception or its type.
                klog.writeOneLog(klm, TelemetryPath);
                throw new Exception(msg);
            }
        }
        // Full setup: it also sets BaseFont, creates the CBObject, and forwards populateProjects,
        // baseFont and application to the catalog. application defaults to Other.
        internal CBIS(CBOptions opt, CBServer cbServer, string name, SqlConnection connection, string path, KLog klog, bool populateProjects, Font baseFont, CBCatalog.CATALOGBASE_APPLICATION application = CBCatalog.CATALOGBASE_APPLICATION.Other)
        {
            _opt = opt;
            this.BaseFont = baseFont;
            this.klog = klog;
            sourceClass = "CBIS";
            method = "Constructor";
            msg = "Initializing";
            eventtype = KLogMessage.EventType.Other;
            level = KLogMessage.LevelType.INFO;
            if (_opt.LogDepth >= LOGDEPTH.Level2)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.No_Db);
                this.klog.writeOneLog(klm, TelemetryPath);
            }

            try
            {
                _cbserver = cbServer;
                _cbcomparison = new CBComparison();
                _name = name;
                string p = path + name + @"\";
                _path = p;

                // The CBObject is created before addCatalog, so it already exists while the
                // catalog is being built from this instance.
                _cbobject = new CBObject(this);

                addCatalog(this, name, p, connection, populateProjects, baseFont, application);
                msg = "Initialized CBIS: " + name;
                if (_opt.LogDepth >= LOGDEPTH.Level2)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.No_Db);
                    this.klog.writeOneLog(klm, TelemetryPath);
                }
            }
            catch (Exception e)
            {
                sourceClass = "CBIS";
                method = "Constructor";
                // Nesting works as in the simple constructor. Here, and in the matching
                // addCatalog, the format ends with a newline and a space, so each level appends
                // that pair.
                msg = String.Format("{0}.{1}.Error Message: {2}\n ", sourceClass, method, e.Message);
                level = KLogMessage.LevelType.CRITICAL;
                eventtype = KLogMessage.EventType.Other;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.No_Db);
                klog.writeOneLog(klm, TelemetryPath);
                throw new Exception(msg);
            }
        }
        // Database-free constructor for a graph built from a manifest: no catalog is loaded; the
        // caller attaches it.
        internal CBIS(CBOptions opt, CBServer cbServer, string name, string path, KLog klog)
        {
            _opt = opt;
            this.klog = klog;
            // Unlike the other constructors, this one neither logs nor catches. cbServer must be
            // non-null because its BaseFont is copied here, so the server's font has to be set
            // before this node is built.
            this.BaseFont = cbServer.BaseFont;
            _cbserver = cbServer;
            _cbcomparison = new CBComparison();
            _name = name;
            _path = path + name + @"\";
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
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }
        public CBServer Server
        {
            get { return _cbserver; }
            set { _cbserver = value; }
        }
        public CBCatalog Catalog
        {
            get { return _cbcatalog; }
            set { _cbcatalog = value; }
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
        #endregion
        #region Private Methods

        // Creates the catalog under the fixed name "SSISDB" with the given path, passing this CBIS
        // as its parent. level and eventtype are not set here, so entries use whatever the
        // constructor last set, which is INFO and Other on a normal run.
        private void addCatalog(CBIS cbis, string name, string path, SqlConnection connection)
        {
            sourceClass = "CBIS";
            method = "addCatalog [Simple]";
            msg = "Starting";
            if (_opt.LogDepth >= LOGDEPTH.Level2)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.No_Db);
                klog.writeOneLog(klm, TelemetryPath);
            }

            try
            {
                this._cbcatalog = new CBCatalog(_opt, cbis, "SSISDB", path, connection, klog);
                // If the catalog's Name is null, the message only ends early, because string
                // concatenation treats null as empty.
                msg = "Completed. CBCatalog name: " + _cbcatalog.Name;
                if (_opt.LogDepth >= LOGDEPTH.Level2)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.No_Db);
                    klog.writeOneLog(klm, TelemetryPath);
                }
            }
            catch (Exception e)
            {
                sourceClass = "CBIS";
                method = "addCatalog [Simple]";
                msg = String.Format("{0}.{1}.Error Message: {2}\n", sourceClass, method, e.Message);
                level = KLogMessage.LevelType.CRITICAL;
                eventtype = KLogMessage.EventType.Other;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.No_Db);
                klog.writeOneLog(klm, TelemetryPath);
                // The rethrow lets the calling constructor's catch see the failure, log it again
                // and wrap it once more.
                throw new Exception(msg);
            }
        }
        // Follows the same steps as the simple overload and forwards the extra options to the
        // catalog unchanged. Its entries are tagged "addCatalog" without "[Simple]", so failures
        // from the two overloads can be told apart by method.
        private void addCatalog(CBIS cbis, string name, string path, SqlConnection connection, bool populateProjects, Font baseFont, CBCatalog.CATALOGBASE_APPLICATION application = CBCatalog.CATALOGBASE_APPLICATION.Other)
        {
            sourceClass = "CBIS";
            method = "addCatalog";
            msg = "Starting";
            if (_opt.LogDepth >= LOGDEPTH.Level2)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.No_Db);
                klog.writeOneLog(klm, TelemetryPath);
            }

            try
            {
                this._cbcatalog = new CBCatalog(_opt, cbis, "SSISDB", path, connection, klog, populateProjects, baseFont, application);
                msg = "Completed. CBCatalog name: " + _cbcatalog.Name;
                if (_opt.LogDepth >= LOGDEPTH.Level2)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.No_Db);
                    klog.writeOneLog(klm, TelemetryPath);
                }
            }
            catch (Exception e)
            {
                sourceClass = "CBIS";
                method = "addCatalog";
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
