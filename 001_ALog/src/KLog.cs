/*
 * Writes log messages as comma-separated lines to a text file, and sends some of them to a
 * database stored procedure. A KLog instance holds the file folder and name, a cloud flag and
 * default application name and version; most constructors store these and then call InitLog, which
 * loads a database credential and writes the header line when the file is missing. writeOneLog is
 * the main entry: it fills a message's empty application fields from the instance, appends the
 * line through writeLog, then calls writeToCloud when the cloud flag is set or the message matches
 * fixed rules. File and database errors are caught inside and dropped. Two private methods take an
 * object state, one posting a message's JSON over HTTP and one appending under a lock shared by
 * all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.IO;
using System.Net.Http;
using System.Data.SqlClient;
using System.Security.Permissions;
using DILMLicense;




namespace ALog
{
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa", Name = "CatalogCompare", Version = "1.5.2.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2", Name = "CatCompare", Version = "0.5.2.1")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3", Name = "CatalogBrowser", Version = "0.5.1.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda", Name = "CatBrowser", Version = "0.1.1.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010001459716814685c53ef67fa757876600523169a705f17bfcdc23d8c8565c9135a0cb8f26a453d4a317797c6bf311a15a420148c25f7dd1673ee782ebb960c13ce207499686ac2932954edb353160900b29081a4de09e8c065f81e8932565946dc2a542cba2d2d6dc8ac17796ee9edbea25571c1a0f2c6b1640f5365cd3525de2", Name = "CatalogBase", Version = "4.6.4.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001002597c53ba14f409bd9a95ff33e559f4b97dcd046c7d2f48fc314cfbbf6e45378f6d1612b6fbb0dc6558d798f67e575a1ff32bff49e46c386d1db5ec6438ac7b0f80c810d9ef058af98a8948f504fc231b2391d4a0fffa1dfa5c8316d13167a4ec56cb882d31f1b7dbac9399eaa632878b48181573e34b64c53d71ba6f4e2f2cb", Name = "Guf", Version = "0.0.1.0")]
    public class KLog
    {
        /// <summary>
        /// Depth names some callers compare against, with the values of KLogMessage.LogDepth
        /// </summary>
        public static class LogDepthType
        {
            /// <summary>
            /// Minimal and Normal resolve to the same values as LogDepth.Light and LogDepth.Medium,
            /// so comparing against either name gives the same result.
            /// </summary>
            public const KLogMessage.LogDepth Minimal = KLogMessage.LogDepth.Minimal;
            public const KLogMessage.LogDepth Normal = KLogMessage.LogDepth.Normal;
        }

        /// <summary>
        /// optional name of the stored procedure to use for Cloud logging. Used to manage a namespace
        /// </summary>
        public static string CloudStoredProcedure { get; set; }
        // Stays null until addLogMessage or the single-message constructor adds the first entry,
        // so LogMessages can return null on an instance built any other way.
        internal List<KLogMessage> klogmessages;
        public string ApplicationName { get; set; }
        public string ApplicationEncryptionSalt { get; set; }
        public string ApplicationVersion { get; set; }
        public string MachineName { get; set; }
        public string UserName { get; set; }

        // Only the constructors that take a target replace this default, and only
        // postOneLogExternal reads it.
        private string _target = "http://telemetry.example/tables/CatalogCompareTelemetry";
        // Class name stamped on the error entries this class writes about its own HTTP failures.
        private string sourceClass = "CBLog";

        private string _logfilefolder = null;
        private string _logfilename = null;
        private bool _logToTheCloud = false;
        // Set only by InitLog; while it is null, writeToCloud returns at once and nothing reaches
        // the database.
        private DILMLicense.DatabaseCredential dilmSuiteDbCredential;

        /// <summary>
        /// Create the Log Object and Load the KLog messages
        /// </summary>
        /// <param name="logFileFolder"></param> folder for logging files
        /// <param name="logFileName"></param>
        /// <param name="LogToTheCloud"></param>
        /// <param name="target"></param> target website for posting telemetry
        public KLog(string logFileFolder, string logFileName, bool LogToTheCloud, string target, string applicationName, string applicationVersion, string applicationEncryptionSalt)
        {
            _logfilefolder = logFileFolder;
            _logfilename = logFileName;
            _logToTheCloud = LogToTheCloud;
            // The target is stored as given, so passing null here replaces the default address
            // with null.
            _target = target;
            this.ApplicationName = applicationName;
            this.ApplicationEncryptionSalt = applicationEncryptionSalt;
            this.ApplicationVersion = applicationVersion;
            this.InitLog();
        }

        // Constructors without a target keep the field's default address and start with cloud
        // logging off.
        public KLog(string logFileFolder, string logFileName, string applicationName, string applicationVersion, string applicationEncryptionSalt)
        {
            _logfilefolder = logFileFolder;
            _logfilename = logFileName;
            _logToTheCloud = false;
            this.ApplicationName = applicationName;
            this.ApplicationVersion = applicationVersion;
            this.ApplicationEncryptionSalt = applicationEncryptionSalt;
            this.InitLog();
        }

        public KLog(string logFileFolder, string logFileName, bool LogToTheCloud, string target, string applicationName, string applicationVersion)
        {
            _logfilefolder = logFileFolder;
            _logfilename = logFileName;
            _logToTheCloud = LogToTheCloud;
            _target = target;
            this.ApplicationName = applicationName;
            this.ApplicationVersion = applicationVersion;
            this.InitLog();
        }

        // Leaves ApplicationEncryptionSalt null, since no salt is passed.
        public KLog(string logFileFolder, string logFileName, string applicationName, string applicationVersion)
        {
            _logfilefolder = logFileFolder;
            _logfilename = logFileName;
            _logToTheCloud = false;
            this.ApplicationName = applicationName;
            this.ApplicationVersion = applicationVersion;
            this.InitLog();
        }

        // Sets no application name or version, so configureLogMessage has nothing to fill in and
        // messages keep their own values.
        public KLog(string logFileFolder, string logFileName, bool LogToTheCloud, string target)
        {
            _logfilefolder = logFileFolder;
            _logfilename = logFileName;
            _logToTheCloud = LogToTheCloud;
            _target = target;
            this.InitLog();
        }

        /// <summary>
        /// Create a log entry for a single entry so may be called at various times without trying to maintain the full Log
        /// </summary>
        /// <param name="logFileFolder"></param>
        /// <param name="logFileName"></param>
        /// <param name="kLogMessage"></param>
        /// <param name="target"></param>
        public KLog(string logFileFolder, string logFileName, KLogMessage kLogMessage, string target)
        {
            // This constructor does not call InitLog, so no header is written and the credential
            // stays null, which makes every cloud write from this instance return without sending.
            _logfilefolder = logFileFolder;
            _logfilename = logFileName;
            _target = target;
            if (klogmessages == null)
            {
                klogmessages = new List<KLogMessage>();
            }
            klogmessages.Add(kLogMessage);
        }

        /// <summary>
        /// gets the log messages are adds a new message
        /// </summary>
        public List<KLogMessage> LogMessages
        {
            // Hands out the live list rather than a copy, so callers that add to it change this
            // log's contents.
            get { return this.klogmessages; }
            set { this.klogmessages = value; }
        }

        /// <summary>
        /// Set or get the logfile folder
        /// </summary>
        public string LogFileFolder
        {
            get { return this._logfilefolder; }
            set { this._logfilefolder = value; }
        }

        /// <summary>
        /// Set or get the logfile name
        /// </summary>
        public string LogFileName
        {
            get { return this._logfilename; }
            set { this._logfilename = value; }
        }

        /// <summary>
        /// Configures Logging to the Cloud
        /// </summary>
        public bool LogToTheCloud
        {
            get { return this._logToTheCloud; }
            set { this._logToTheCloud = value; }
        }

        /// <summary>
        /// Creates the Log file if it does not exist
        /// </summary>
        public void InitLog()
        {
            // The credential is loaded under a fixed name on every InitLog call; a null result
            // switches off the cloud path for this instance.
            this.dilmSuiteDbCredential = DbCredentialStore.Load("DilmSuiteDB");
            DbCredentialStore.ConfigureRegistrationTracker("DilmSuiteDB");

            //Generate Log file Header if File Not Found
            if (LogFileFolder != null)
            {
                // A missing folder is skipped silently; no directory is created, so later writes
                // to that path fail inside their catch blocks.
                if (Directory.Exists(LogFileFolder))
                {
                    // The path is built by joining with a backslash, so the folder should not end
                    // in one, or the path gets a doubled separator.
                    string logFile = LogFileFolder + @"\" + LogFileName;

                    // The header is written only when the file is new, so appending to an existing
                    // log never repeats it.
                    if (!File.Exists(logFile))
                    {
                        string[] headerLines = { "Date,Event,Level,Class,Method,Message" };
                        File.WriteAllLines(logFile, headerLines);
                    }
                }
            }
        }

        /// <summary>
        /// Add a log Event
        /// </summary>
        /// <param name="kLogMessage"></param>
        public void addLogMessage(KLogMessage kLogMessage)
        {
            if (klogmessages == null)
            {
                klogmessages = new List<KLogMessage>();
            }
            // Duplicates are allowed; the same message object can be added more than once.
            klogmessages.Add(kLogMessage);
        }

        /// <summary>
        /// Serializes the Log to output
        /// </summary>
        /// <param name="kLM"></param>
        /// <returns></returns>
        public void writeLog(KLogMessage kLM)
        {
            StringBuilder sb = new StringBuilder();
            // The path is rebuilt on each call from the current properties, so changing
            // LogFileFolder or LogFileName redirects the next write.
            string logFile = LogFileFolder + @"\" + LogFileName;

            // DeclaredName is used rather than ToString because many enum names share a value; for
            // example, a Level given as LevelType.ERROR still writes Error, the first declared
            // name for that value.
            sb.Append(DateTime.Now.ToString("MM/dd/yyyy H:mm:ss") + "," +
                KLogMessage.DeclaredName(kLM.Event) + "," +
                KLogMessage.DeclaredName(kLM.Level) + "," +
                kLM.Class + "," +
                kLM.Method + "," +
                kLM.Message + "\r\n"
                );

            try
            {
                // The header check is repeated here because the file may have been deleted or
                // never created when InitLog skipped it.
                if (!File.Exists(logFile))
                {
                    string[] headerLines = { "Date,Event,Level,Class,Method,Message" };
                    File.WriteAllLines(logFile, headerLines);
                }

                File.AppendAllText(logFile, sb.ToString());

            }
            catch
            {
                // just in case wait 1/2 second and try one more time;
                System.Threading.Thread.Sleep(500);
                // The retry appends only the entry, not the header; if it also fails the entry is
                // lost without any report.
                try
                {
                    File.AppendAllText(logFile, sb.ToString());
                }
                catch
                {
                    // do nothing
                }
            }

        }

        /// <summary>
        /// Log a single message in a quick and dirty way;
        /// </summary>
        /// <param name="klogmessage"></param>
        /// <param name="target">http://telemetry.example/tables/CatalogCompareTelemetry</param>
        public void writeOneLog(KLogMessage klogmessage,  string target = "http://telemetry.example/tables/CatalogCompareTelemetry")
        {
            // ensure all components are posted in messages
            this.configureLogMessage(klogmessage);

            // The file write happens first, so a local line exists even when the cloud write is
            // skipped or fails.
            this.writeLog(klogmessage);
            // Any one condition sends the message to the database. For example, with LogToTheCloud
            // false, a message at Level Error is still sent, while an Information message from
            // class CBLog is not. The Class and Message checks are exact, case-sensitive string
            // matches.
            if (LogToTheCloud || klogmessage.Message == "Application Starting" || klogmessage.Level == KLogMessage.LevelType.Metrics || klogmessage.Level == KLogMessage.LevelType.Error || klogmessage.Class =="CBCatalogSupport")
            {
                this.writeToCloud(klogmessage);
            }
        }


        // Fills each empty application field on the message from the instance, leaving values the
        // message already has; it changes and returns the same object.
        internal KLogMessage configureLogMessage(KLogMessage klm)
        {
            // Null and empty are treated alike, so a message with an empty name gets the log's
            // name, provided the log's own name is not empty.
            if ((klm.ApplicationName == null || klm.ApplicationName == ""))
            {
                if (ApplicationName != null && ApplicationName != "")
                {
                    klm.ApplicationName = ApplicationName;
                }
            }


            if ((klm.ApplicationVersion == null || klm.ApplicationVersion == ""))
            {
                if (ApplicationVersion != null && ApplicationVersion != "")
                {
                    klm.ApplicationVersion = ApplicationVersion;
                }
            }

            return klm;
        }

        private void writeToCloud(KLogMessage klogmessage)
        {
            // Check for using this feature
            if (this.dilmSuiteDbCredential == null) return;

            try
            {
                // Double quotes become single quotes and backslashes become two forward slashes,
                // so a user name written as a domain, a backslash and a name arrives as the
                // domain, two slashes and the name. Both properties are overwritten on every cloud
                // write, so values set by callers do not survive it.
                MachineName = Environment.MachineName.Replace('"', '\'').Replace("\\", "//");
            }
            catch
            {
                // Falls back to a fixed placeholder if reading the environment throws.
                MachineName = "UNKNOWN";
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
                string checkpointFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DILMSuiteRESTDatabaseCredentials.enc");

                // Connection and command are disposed by the using blocks even when
                // ExecuteNonQuery throws; the outer catch then drops the error.
                using (SqlConnection conn = new SqlConnection(this.dilmSuiteDbCredential.GetConnectionString()))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        // The static setting is shared by all instances; only null selects the
                        // default procedure name, so an empty string would be sent as the command
                        // text.
                        cmd.CommandText = CloudStoredProcedure ?? "dbo.AddFrameworkManagerTelemetry";   // default to original SPROC
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.Connection = conn;

                        cmd.Parameters.AddWithValue("@Class", klogmessage.Class);
                        cmd.Parameters.AddWithValue("@Event", klogmessage.Event);
                        cmd.Parameters.AddWithValue("@Level", klogmessage.Level);
                        cmd.Parameters.AddWithValue("@Message", klogmessage.Message);
                        cmd.Parameters.AddWithValue("@Method", klogmessage.Method);
                        cmd.Parameters.AddWithValue("@Machine", MachineName);
                        cmd.Parameters.AddWithValue("@UserName", UserName);
                        cmd.Parameters.AddWithValue("@AppName", klogmessage.ApplicationName);
                        // The app fields come from the message itself, so without a prior
                        // configureLogMessage call they may be null here.
                        cmd.Parameters.AddWithValue("@AppVersion", klogmessage.ApplicationVersion);

                        cmd.ExecuteNonQuery();
                    }
                    
                }



            }
            catch (Exception)
            {
            }


        }

        // Takes an object so it matches a thread-pool callback signature; anything that is not a
        // KLogMessage is ignored.
        private void postOneLogExternal(Object state)
        {
            // Check for Bad State
            KLogMessage msgState = state as KLogMessage;
            if (msgState == null)
            {
                return;
            }

            // step records how far the request got, so a caught exception reports the last stage
            // reached.
            string step = "Starting...";
            string response = string.Empty;
            try
            {
                using (var client = new HttpClient()) // need to wrap since class is disposable at the end
                {
                    step = "client initialized...";

                    // A fixed API version header is added to every request.
                    client.DefaultRequestHeaders.Add("ZUMO-API-VERSION", "2.0.0");
                    step = "client headers added initialized...";

                    // KLogMessage.ToString produces the JSON body, with quotes and control
                    // characters replaced as that method describes.
                    string msg = msgState.ToString();
                    step = "msg initialized...";

                    // The reason we do a call with a result is to maintain syncronicity 
                    HttpResponseMessage httpResponseMessage = client.PostAsync(_target, new StringContent(msg, Encoding.UTF8, "application/json")).Result;
                    // The call above blocks on Result, so this method returns only after the
                    // response arrives or the request throws.
                    step = "response received...";

                    response = httpResponseMessage.ToString();
                }
                
            }
            catch (Exception e)
            {

                string method = "postOneLogExternal";
                // For example, a failure during the post gives "msg initialized... " followed by
                // the exception text and an empty Response part, since response is set only after
                // success.
                string message = step + " " + e.Message + "\r\nResponse: " + response.ToString();
                KLogMessage.EventType eventType = KLogMessage.EventType.Utility;
                KLogMessage.LevelType level = KLogMessage.LevelType.Error;
                // The failure is logged at Error level with the Utility event and Light depth
                // under this class's own name.
                KLogMessage klogmessage = new KLogMessage(sourceClass, method, message, level, eventType, KLogMessage.LogDepth.Light);

                // Failures are written only to the local file, not to the cloud, so a broken HTTP
                // path cannot trigger further cloud writes.
                writeLog(klogmessage);
            }
        }


        // Static, so one lock covers writes from every KLog instance in the process; writeLog does
        // not take it.
        static object _mutex = new object();
        private void writeOneLogInternal(Object state)
        {
            // Check for Bad State
            KLogMessage msgState = state as KLogMessage;
            if (msgState == null)
            {
                return;
            }

            // When the folder does not exist the message is dropped without any error.
            if (Directory.Exists(LogFileFolder))
            {
                string logFile = LogFileFolder + @"\" + LogFileName;
                // Holding the lock across the header check and the append keeps two threads from
                // both writing a header for a new file.
                lock (_mutex)
                {

                    try
                    {
                        if (!File.Exists(logFile))
                        {
                            string[] headerLines = { "Date,Event,Level,Class,Method,Message" };
                            File.WriteAllLines(logFile, headerLines);
                        }
                        // Unlike writeLog, Event and Level are formatted with ToString here, so a
                        // value that several names share can print under any of those names.
                        string msg = DateTime.Now.ToString("MM/dd/yyyy H:mm:ss") + "," +
                         msgState.Event.ToString() + "," +
                         msgState.Level.ToString() + "," +
                         msgState.Class + "," +
                          msgState.Method + "," +
                         msgState.Message + "\r\n";

                        // Any failure in the header write or the append, such as a file locked by
                        // another process, is caught and the entry is dropped.
                        File.AppendAllText(logFile, msg);
                    }
                    catch 
                    {
                        // Ignore if there is an error writing LOG. E.g. locked file
                        return;
                    }
                }
            }
        }
    }
}
