using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using Microsoft.Win32;
using ALog;
using Microsoft.Data.SqlClient;

using Microsoft.Identity.Client;

namespace CatalogBase
{
    /// <summary>
    /// Initializes a new instance of the CBProjectProperty class
    /// </summary>
    /// <param name="project">A CBProject object</param>
    /// <param name="name">The name of the Project</param>
    /// <param name="value">The Value. Warning! Sensitive depends on the type of Protection Level you used when you deployed the project to the server.</param>
    /// <remarks>You need to use a constructor to make sure the path property gets set to avoid problems with synchronizing with the server.</remarks>
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa", Name = "CatalogCompare", Version = "1.5.2.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2", Name = "CatCompare", Version = "0.5.2.1")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3", Name = "CatalogBrowser", Version = "0.5.1.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda", Name = "CatBrowser", Version = "0.1.1.0")]
    public class CBProjectProperty
    {
        #region Constructor 
        // klog is never created here, so the caller must pass a non-null KLog whenever LogDepth is
        // at least Execution, or the log writes throw.
        public CBProjectProperty(CBOptions opt, CBProject project, string name, string value, string path, string logFileFolder, string logFileName, KLog klog)
        {
            _logFileFolder = logFileFolder;
            _logFileName = logFileName;
            _opt = opt;

            _project = project;
            // this.klog is always null at this point, so the caller's logger is always the one
            // taken.
            if (this.klog == null)
            {
                this.klog = klog;
            }
            sourceClass = "CBProjectProperty";
            method = "Constructor";
            msg = "Initializing CBProjectProperty: " + name;
            eventtype = KLogMessage.EventType.Telemetry;
            level = KLogMessage.LevelType.Debug;
            if (_opt.LogDepth >= KLogMessage.LogDepth.Execution)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Minimum);
                this.klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // Comparison and CatalogBaseObject are created before the name, value and path fields
            // are set. So CBObject sees this property while Name, Value and Path are still null.
            _cbcomparison = new CBComparison();
            _cbobject = new CBObject(this);
            _name = name;
            _value = value;
            _path = path;
            // The closing message reuses the level and eventtype set above, so it is logged as
            // Debug telemetry like the opening one.
            msg = "Initialized CBProjectProperty: " + _name;
            if (_opt.LogDepth >= KLogMessage.LogDepth.Execution)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Minimum);
                this.klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }
        #endregion Constructor 
        // Returns null until a name is set. The constructor sets it, but the name argument itself
        // may be null.
        public override string ToString()
        {
            return this.Name;
        }

        #region Properties
        /// <summary>
        /// Stores the name of the Project Property
        /// </summary>
        /// <value>set the value at initialization</value>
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

        /// <summary>
        /// Value of the Project Property
        /// </summary>
        /// <value>Set the value at intialization</value>
        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }

        /// <summary>
        /// Path of the Project Property
        /// </summary>
        /// <value></value>
        /// <remarks>Set by the AppendToPath() for TreeView Nodes</remarks>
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

        /// <summary>
        /// Parent Project object
        /// </summary>
        /// <value>Automatically sets when created from a CBProject object.</value>
        /// <remarks>For Conenction managers created in VSTA at the project level set this to "new CBProject()" or SiSSF/DILM Suite to NULL"</remarks>
        public CBProject Project
        {
            get
            {
                return _project;
            }
            set
            {
                _project = value;
            }
        }

        /// <summary>
        /// Sets comparisons between BaseProject and CompareProject objects.
        /// </summary>
        /// <value>Set's automatically on Comparison, but can be set after the comparison.</value>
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

        /// <summary>
        /// A CB object to use to wrap any objects that need a CB object interface.
        /// </summary>
        /// <value></value>
        /// <remarks>Set with the Compare method, if wanted.</remarks>
        public CBObject CatalogBaseObject
        {
            get
            {
                return _cbobject;
            }
            set
            {
                _cbobject = value;
            }
        }
        #endregion Properties

        #region Private Fields

        private string _name;
        private string _path;
        private string _value;
        private CBProject _project;
        private CBComparison _cbcomparison;
        private CBObject _cbobject;

        // Logging Module fields
        private string _logFileFolder;                // Can be set from the BaseOptions from the CatalogBase
        private string _logFileName;                  // Can be set from the GlobalOptions in the CatalogBase
        private KLog klog;
        private KLogMessage klm;
        private string sourceClass; private string method; private string msg;     // for the KLogMessage
        private KLogMessage.EventType eventtype;
        private KLogMessage.LevelType level;
        #endregion Private Fields 

        // Kept from the constructor only to read LogDepth. Nothing here checks it for null, so a
        // null opt throws on the first LogDepth check.
        private CBOptions _opt;
    }
}
