using System;
using System.Linq;
using System.Reflection;
using System.Security.Permissions;


namespace ALog
{
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa", Name = "CatalogCompare", Version = "1.5.2.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2", Name = "CatCompare", Version = "0.5.2.1")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3", Name = "CatalogBrowser", Version = "0.5.1.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda", Name = "CatBrowser", Version = "0.1.1.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010001459716814685c53ef67fa757876600523169a705f17bfcdc23d8c8565c9135a0cb8f26a453d4a317797c6bf311a15a420148c25f7dd1673ee782ebb960c13ce207499686ac2932954edb353160900b29081a4de09e8c065f81e8932565946dc2a542cba2d2d6dc8ac17796ee9edbea25571c1a0f2c6b1640f5365cd3525de2", Name = "CatalogBase", Version = "4.6.4.0")]
    public class KLogMessage
    {
        private string _source;
        private string _method;
        private string _message;
        private LevelType _level;
        private EventType _event;
        private LogDepth _depth;
        public string ApplicationName { get; set; }
        public string ApplicationVersion { get; set; }
        public string TargetCloudTable { get; set; }
        public override string ToString()
        {
            // Machine and user names are sanitized the same way as in writeToCloud, and fall back
            // to "UNKNOWN" if they cannot be read.
            string machine = string.Empty;
            string UserName = string.Empty;

            try
            {
                machine = Environment.MachineName.Replace('"', '\'').Replace("\\", "//");
            }
            catch
            {
                machine = "UNKNOWN";
            }

            try
            {
                UserName = Environment.UserName.Replace('"', '\'').Replace("\\", "//");
            }
            catch
            {
                UserName = "UNKNOWN";
            }

            try
            {
               

                // This hand-builds JSON. Double quotes become single quotes and backslashes become
                // "//", so no value can break the string quoting. Machine, Message and UserName
                // additionally double single quotes, so "it's" becomes "it''s". Null Class,
                // Method, Message or app fields produce an empty string rather than throwing.
                // Control characters such as line breaks in Message are written as \u escapes. Depth and
                // TargetCloudTable are not included.
                return $"{{\"Class\":\"{this.Class?.Replace('"', '\'').Replace("\\", "//")}\",\"Event\":\"{this.Event}\",\"Level\":\"{this.Level}\",\"Machine\":\"{machine.Replace("'", "''")}\",\"Message\":\"{EscapeControlChars(this.Message?.Replace('"', '\'').Replace("\\", "//").Replace("'", "''"))}\",\"Method\":\"{this.Method?.Replace('"', '\'').Replace("\\", "//")}\",\"UserName\":\"{UserName?.Replace('"', '\'').Replace("\\", "//").Replace("'", "''")}\",\"AppVersion\":\"{this.ApplicationVersion?.Replace('"', '\'').Replace("\\", "//")}\",\"AppName\":\"{this.ApplicationName?.Replace('"', '\'').Replace("\\", "//")}\"}}";
            }
            catch (Exception e)
            {
                string message = e.Message;

                // Formatting errors are returned as plain text rather than thrown, so a caller
                // posting this string would send text that is not JSON.
                return "Error: " + message;
            }
        }

        private static string EscapeControlChars(string value)
        {
            if (value == null) return null;
            var sb = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Defines the Log Event Categories
        /// </summary>
        public enum EventType
        {
            AppStart,
            AppStop,
            Connect,
            Query,
            CompareCatalogs,
            PopulateCB,
            LoadGUI,
            GenerateScript,
            AppConfig,
            Utility,
            ModifyCatalog,
            DeployOp,
            FindObject,
            CatalogSupport,

            // The names the calling files use for these categories
            START = AppStart, Start = AppStart, Begin = AppStart, StartStop = AppStart, ComponentInitialization = AppStart,
            Database = Query, DatabaseInteraction = Query, Schema = Query,
            Compare = CompareCatalogs,
            Visual = LoadGUI, ActionTree = LoadGUI,
            GENERATE = GenerateScript, CCFOLDER = GenerateScript, CCSCRIPT = GenerateScript, CCPROJECT = GenerateScript, REFERENCE = GenerateScript, FileProcessing = GenerateScript,
            CONFIG = AppConfig, ApplicationSettingsSave = AppConfig,
            Enter = Utility, Entrance = Utility, FunctionStart = Utility, FunctionDetail = Utility, Leave = Utility, Complete = Utility, Milestone = Utility,
            Other = Utility, None = Utility, Details = Utility, Information = Utility, INFORMATION = Utility, Informational = Utility, DILM_Informational = Utility,
            Debug = Utility, Debugging = Utility, Trace = Utility, Diagnostic = Utility, Input = Utility, Output = Utility, Console = Utility, ALG_CONSOLE_MSG = Utility,
            Runtime = Utility, PROGRAM_FLOW = Utility, THREADRUN = Utility, FCSFCE = Utility, Telemetry = Utility, TelemetryCrash = Utility, Infrastructure = Utility,
            LogAlways = Utility, SysEvent = Utility, Error = Utility, Exception = Utility, ExceptionRaised = Utility, CBEXCEPTION = Utility, ALG_ERROR = Utility, FailureAudit = Utility,
            RENAMEFOLDER = ModifyCatalog, Update = ModifyCatalog,
            Deployment = DeployOp, Deploy = DeployOp, ActionDeploy = DeployOp, Publish = DeployOp
        }

        /// <summary>
        /// Defines Log Event Levels
        /// </summary>
        public enum LevelType
        {
            Information,
            Warning,
            Error,
            Critical,
            Metrics,

            // The names the calling files use for these levels
            INFO = Information, Info = Information, INFORMATION = Information, LOG_INFO = Information, Normal = Information, Message = Information,
            Detail = Information, Debug = Information, DEBUG = Information, Trace = Information, LOGMESSAGE = Information, LOGALWAYS = Information,
            LOG_WARN = Warning,
            ERROR = Error, LOG_ERROR = Error, Exception = Error, Severe = Error,
            CRITICAL = Critical,
            Telemetry = Metrics, Audit = Metrics
        }

        // Stored on each message but not written by either output format shown.
        public enum LogDepth
        {
            Light,
            Medium,
            Heavy,
            Extreme,

            // The names the calling files use for these depths; a depth kept as text is written by its
            // four names above (DeclaredName), which these share their values with.
            None = Light, No = Light, No_Db = Light, NoValues = Light, Minimal = Light, Minimum = Light, Low = Light, low = Light, Basic = Light, BASIC = Light,
            SIMPLE = Light, Essential = Light, Important = Light, One = Light, Level1 = Light, LOG_DEPTH_1 = Light, NAME_ONLY = Light, A = Light, Info = Light, LogLight = Light,
            Normal = Medium, NORMAL = Medium, MEDIUM = Medium, MidLevel = Medium, semi = Medium, Two = Medium, CLASS_NAME_AND_METHOD = Medium, Method = Medium,
            Object = Medium, Project = Medium, Package = Medium, Execution = Medium, Transaction = Medium, LogMedium = Medium,
            Verbose = Heavy, DETAILED = Heavy, Debug = Heavy, MethodEntryAndExit = Heavy, LogHeavy = Heavy,
            ALL = Extreme, FULL = Extreme, Trace = Extreme, Level4 = Extreme, LogExtreme = Extreme
        }


        /// <summary>
        /// The name a value of these enums is declared under first. The enums give the callers'
        /// other names the same values, and Enum.ToString may pick any of them.
        /// </summary>
        public static string DeclaredName(Enum value)
        {
            return value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static)
                .OrderBy(f => f.MetadataToken).First(f => value.Equals(f.GetValue(null))).Name;
        }

        /// <summary>
        /// Instantiate an empty Log Message
        /// </summary>
        public KLogMessage() { }

        /// <summary>
        /// Instantiate the Log Class with all parameters
        /// </summary>
        /// <param name="sourceClass"></param>
        /// <param name="method"></param>
        /// <param name="message"></param>
        /// <param name="level"></param>
        /// <param name="eventType"></param>
        public KLogMessage(string sourceClass, string method, string message, LevelType level, EventType eventType, LogDepth logDepth = LogDepth.Light)
        {
            this._source = sourceClass;
            this._method = method;
            this._message = message;
            this._level = level;
            this._event = eventType;
            this._depth = logDepth;
        }


        /// <summary>
        /// Instantiate the Log Class with all parameters
        /// </summary>
        /// <param name="sourceClass"></param>
        /// <param name="method"></param>
        /// <param name="message"></param>
        /// <param name="level"></param>
        /// <param name="eventType"></param>
        /// <param name="applicationName"></param>
        /// <param name="applicationVersion"></param>
        /// <param name="logDepth"></param>
        public KLogMessage(string sourceClass, string method, string message, LevelType level, EventType eventType, string applicationName, string applicationVersion, LogDepth logDepth = LogDepth.Light)
        {
            this._source = sourceClass;
            this._method = method;
            this._message = message;
            this._level = level;
            this._event = eventType;
            this._depth = logDepth;
            this.ApplicationVersion = applicationVersion;
            this.ApplicationName = applicationName;
        }


        /// <summary>
        /// Class for logging events
        /// </summary>
        public string Class
        {
            get { return this._source; }
            set { this._source = value; }
        }

        /// <summary>
        /// Method generating the event
        /// </summary>
        public string Method
        {
            get { return this._method; }
            set { this._method = value; }
        }

        /// <summary>
        /// message content
        /// </summary>
        public string Message
        {
            get { return this._message; }
            set { this._message = value; }
        }

        /// <summary>
        /// Level of message
        /// </summary>
        public LevelType Level
        {
            get { return this._level; }
            set { this._level = value; }
        }

        /// <summary>
        /// Event Type
        /// </summary>
        public EventType Event
        {
            get { return this._event; }
            set { this._event = value; }
        }


        /// <summary>
        /// Logging depth
        /// </summary>
        public LogDepth Depth
        {
            get { return this._depth; }
            set { this._depth = value; }
        }

    }
}
