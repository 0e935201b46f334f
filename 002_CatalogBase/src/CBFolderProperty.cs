/*
 * Holds one named property of a folder: its name, string value and path, plus the owning CBFolder,
 * a CBComparison and a CBObject. The constructor stores the options, folder and logging settings,
 * then fills in the property's own data between two trace messages, one before and one after.
 * Those messages are written through the KLog only when the options' LogDepth is at least 2;
 * otherwise construction logs nothing. Besides the constructor, the members are plain getters and
 * setters and a ToString that returns the name.
 */
using ALog;
using System;
using System.Security.Permissions;
using Microsoft.Data.SqlClient;

namespace CatalogBase
{
    // Each attribute declares a Demand for one strong-name identity, given by public key, assembly
    // name and version.
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa", Name = "CatalogCompare", Version = "1.5.2.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2", Name = "CatCompare", Version = "0.5.2.1")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3", Name = "CatalogBrowser", Version = "0.5.1.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda", Name = "CatBrowser", Version = "0.1.1.0")]
    public class CBFolderProperty
    {
        private string _name;
        private string _path;
        private CBFolder _folder;
        private CBComparison _cbcomparison;
        private CBObject _cbobject;
        private string _logFileFolder;
        private string _logFileName;
        // The log fields below are scratch state for building messages; the constructor reuses
        // them for both of its entries, overwriting msg in between.
        private KLog klog;
        private KLogMessage klm;
        private string sourceClass;
        private string method;
        private string msg;
        private KLogMessage.EventType eventtype;
        private KLogMessage.LevelType level;
        private CBOptions _opt;

        public string Value { get; set; }

        public CBFolderProperty(
            CBOptions opt,
            CBFolder folder,
            string name,
            string value,
            string path,
            string logFileFolder,
            string logFileName,
            KLog klog)
        {
            _logFileFolder = logFileFolder;
            _logFileName = logFileName;
            _opt = opt;
            _folder = folder;
            // The field is still null inside the constructor, so the passed logger is always
            // taken; it must be non-null whenever LogDepth reaches 2, since both log writes call
            // it.
            if (this.klog == null) this.klog = klog;
            sourceClass = "CBFolderProperty";
            method = "Constructor";
            msg = $"Initializing CBFolderProperty: {name}";
            eventtype = KLogMessage.EventType.DatabaseInteraction;
            level = KLogMessage.LevelType.Trace;
            // opt is read here without a null check, so callers must pass options; a LogDepth
            // below 2 skips both this message and the closing one.
            if (_opt.LogDepth >= (KLogMessage.LogDepth)2)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, default(KLogMessage.LogDepth));
                this.klog.writeOneLog(
                    klm,
                    "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            _cbcomparison = new CBComparison();
            // The CBObject receives this instance before _name, Value and _path are assigned, so
            // anything it reads from it during its own construction is still null.
            _cbobject = new CBObject(this);
            _name = name;
            Value = value;
            _path = path;
            // The opening message used the name parameter because _name was not yet set; this one
            // reads the stored field.
            msg = $"Initialized CBFolderProperty: {_name}";
            if (_opt.LogDepth >= (KLogMessage.LogDepth)2)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, default(KLogMessage.LogDepth));
                this.klog.writeOneLog(
                    klm,
                    "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        public override string ToString()
        {
            return Name;
        }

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

        public CBFolder Folder
        {
            get { return _folder; }
            set { _folder = value; }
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
    }
}
