/*
 * Holds the application's logging and result-storage settings, saves them as indented JSON and
 * loads them back with Json.NET, and builds a timestamped results file path. Json.NET's default
 * settings only handle public members, so the internal logging fields are neither written nor read
 * and must be set by the caller after loading. saveOptions writes a log entry before saving when
 * LogDepth is Normal or deeper, and it creates klog on first use from the log settings.
 * ReturnResultsPath joins ResultsFolderPath with a name built from ResultsBaseFileName, the
 * current local time and parseExtension.
 */
using ALog;
using Newtonsoft.Json;
using System;
using System.IO;

namespace DILMDeploymentUtility
{
    [System.Security.Permissions.StrongNameIdentityPermission(
        System.Security.Permissions.SecurityAction.Demand, 
        PublicKey="0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa", 
        Name = "CatalogCompare", 
        Version = "1.5.2.0"
    )]
    [System.Security.Permissions.StrongNameIdentityPermission(
        System.Security.Permissions.SecurityAction.Demand, 
        PublicKey="002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2",
        Name = "CatCompare",
        Version = "0.5.2.1"
    )]
    [System.Security.Permissions.StrongNameIdentityPermission(
        System.Security.Permissions.SecurityAction.Demand, 
        PublicKey="002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3",
        Name = "CatalogBrowser",
        Version = "0.5.1.0"
    )]
    [System.Security.Permissions.StrongNameIdentityPermission(
        System.Security.Permissions.SecurityAction.Demand, 
        PublicKey="00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda",
        Name = "CatBrowser",
        Version = "0.1.1.0"
    )]
    public class SPOptions
    {
        // Compared against KLogMessage.LogDepth.Normal in saveOptions to decide whether a log
        // entry is written.
        public KLogMessage.LogDepth LogDepth { get; set; }
        public int LogFileRetentionDays { get; set; }
        public bool LogToTheCloud { get; set; }
        public bool StoreQueryResults { get; set; }
        public string AdminFolder { get; set; }
        public string ResultsFolderPath { get; set; }
        public string ResultsBaseFileName { get; set; }
        public string ResultsPath { get; set; }
        // LogFileFolder, LogFileName, LogTarget, AppName and AppVersion feed the KLog and
        // KLogMessage constructors; being internal, they are absent from saved JSON and stay null
        // after loadOptions.
        internal string LogFileFolder { get; set; }
        internal string LogFileName { get; set; }
        // Created in saveOptions only when null and then reused, so later changes to the log
        // settings do not reach an existing instance.
        internal KLog klog { get; set; }
        internal KLogMessage klm { get; set; }
        // Method, Msg, EventType and Level are overwritten by each logging step and serve as
        // scratch values for building a message.
        internal string Method { get; set; }
        internal string Msg { get; set; }
        internal KLogMessage.EventType EventType { get; set; }
        internal KLogMessage.LevelType Level { get; set; }
        // Passed as the source class argument of every KLogMessage built here.
        internal string SourceClass = "SBOptions";
        internal string AppName { get; set; }
        internal string AppVersion { get; set; }
        internal string LogTarget { get; set; }
        // Starts as empty instead of null; loadOptions keeps this value when the JSON has no
        // SkipFileMask entry.
        public string SkipFileMask { get; set; } = "";

        /// <summary>
        /// Overide ToString to show our options
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            try
            {
                // The value shown under the ResultsPath label is ResultsFolderPath; AdminFolder
                // and the ResultsPath property are not printed.
                return string.Format("\r\n -- Options Settings Start --\r\n LogDepth:{0}\r\n LogFileRetentionDays:{1}\r\n LogToTheCloud:{2}\r\n StoreQueryResults: {3}\r\n ResultsPath: {4}\r\n ResultsBaseFileName: {5}\r\n SkipFileMask: {6}\r\n -- Options Settings End --"
                    , KLogMessage.DeclaredName(LogDepth), LogFileRetentionDays.ToString(), LogToTheCloud.ToString(), StoreQueryResults.ToString(), ResultsFolderPath, ResultsBaseFileName, SkipFileMask);
 
            }
            catch (Exception ex)
            {
                // Any formatting exception becomes an "Error: " string, so ToString itself does
                // not throw.
                string msg = ex.Message;
                return "Error: " + msg;
            }
        }

        /// <summary>
        /// Default Construcctor
        /// </summary>
        public SPOptions()
        {
        }

        /// <summary>
        /// Constructor if properties are known
        /// </summary>
        /// <param name="logFileRetentionDays"></param>
        /// <param name="logDepth"></param>
        public SPOptions(int logFileRetentionDays, KLogMessage.LogDepth logDepth)
        {
            LogFileRetentionDays = logFileRetentionDays;
            LogDepth = logDepth;
        }

        /// <summary>
        /// Constructor if properties are known
        /// </summary>
        /// <param name="logFileRetentionDays"></param>
        /// <param name="logDepth"></param>
        /// <param name="logToTheCloud"></param>
        public SPOptions(int logFileRetentionDays, KLogMessage.LogDepth logDepth, bool logToTheCloud, bool storeQueryResults, string resultsFolderPath, string resultsBaseFileName)
        {
            // Properties not passed here keep their defaults, so AdminFolder and the log settings
            // are null and SkipFileMask is empty; ReturnResultsPath needs resultsFolderPath to be
            // non-null.
            LogFileRetentionDays = logFileRetentionDays;
            LogDepth = logDepth;
            LogToTheCloud = logToTheCloud;
            StoreQueryResults = storeQueryResults;
            ResultsFolderPath = resultsFolderPath;
            ResultsBaseFileName = resultsBaseFileName;
        }

        /// <summary>
        /// Saves this SPOptions Object to File
        /// </summary>
        /// <param name="filepath">Full path to file including filename</param>
        /// <returns>True if saved false if not</returns>
        internal bool saveOptions(string filepath)
        {

        // These are set before the depth check, so they hold these values even when nothing is
        // logged.
        Method = "saveOptions";
        Msg = "Starting for FilePath: " + filepath;
        EventType = KLogMessage.EventType.SysEvent;
        Level = KLogMessage.LevelType.Information;
        // The check uses the enum's numeric order, so Normal and any deeper level log.
        if (LogDepth >= KLogMessage.LogDepth.Normal)
        {
            klm = new KLogMessage(SourceClass, Method, Msg, Level, EventType, AppName, AppVersion, LogDepth);
            // klog is built from LogFileFolder, LogFileName, LogToTheCloud, LogTarget, AppName and
            // AppVersion, so these must be set before the first save.
            if (klog == null)
            {
                klog = new KLog(LogFileFolder, LogFileName, LogToTheCloud, LogTarget, AppName, AppVersion);
            }
            klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
        }


            bool saved = false;

            try
            {
                // Any existing file is removed first, so the file afterwards holds only this
                // serialization.
                if (File.Exists(filepath))
                {
                    File.Delete(filepath);
                }

                using (StreamWriter sw = File.CreateText(filepath))
                {
                    // PreserveReferencesHandling.Objects adds an $id entry to the written object;
                    // internal properties and the SourceClass field are left out.
                    string jsonString = JsonConvert.SerializeObject(this,
                                                    new JsonSerializerSettings()
                                                    {
                                                        PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                                                        Formatting = Formatting.Indented
                                                    }
                                        );
                    sw.Write(jsonString);
                    // The method either returns true or throws, since the catch below rethrows
                    // every exception.
                    saved = true;
                }
            }
            catch (Exception)
            {
                throw;
            }

            return saved;
        }

        /// <summary>
        /// Loads an SPOptions object from file
        /// </summary>
        /// <param name="filepath">Full path to file including filename</param>
        /// <returns>The SPOptions object loaded from file</returns>
        internal static SPOptions loadOptions(string filepath)
        {
            SPOptions cbo = null;

            try
            {
                // A missing file or malformed JSON throws out of OpenText or Deserialize, and the
                // catch passes it on unchanged.
                using (StreamReader sr = File.OpenText(filepath))
                {
                    // Only public properties found in the file are set; every other member keeps
                    // the value the default constructor gives it.
                    cbo =
                        (SPOptions)new JsonSerializer().Deserialize(sr, typeof(SPOptions));
                }
                return cbo;

            }
            catch
            {
                throw;
            }

        }

        // For example, folder "C:\Res" with base name "Report.csv" gives "C:\Res\Report" plus a
        // yyyyMMdd_HHmmss stamp plus ".csv". An empty base name gives only the folder with a
        // trailing backslash, and a null ResultsFolderPath throws at EndsWith.
        public string ReturnResultsPath()
        {
            string compareResultsFilePath = ResultsFolderPath;


            // The backslash is added only when missing, so "C:\Res" and "C:\Res\" give the same
            // prefix.
            if (!compareResultsFilePath.EndsWith("\\"))
            {
                compareResultsFilePath = compareResultsFilePath + "\\";
            }

            string resultsName = ResultsBaseFileName;

            if (resultsName != "")
            {
                // GetFileNameWithoutExtension also drops any directory part, so "sub\Report.csv"
                // becomes "Report", while the extension is still taken from the full string.
                resultsName = Path.GetFileNameWithoutExtension(ResultsBaseFileName);
                DateTime dt_n = DateTime.Now;
                // Local time to the second, so two calls within the same second produce the same
                // path.
                string datestringa = dt_n.ToString("yyyyMMdd_HHmmss");
                // When parseExtension returns "", the name ends in a bare dot. For example,
                // "Out" has no dot, so it gives "Out" plus the stamp plus ".".
                resultsName = resultsName + datestringa + "." + parseExtension(ResultsBaseFileName);
            }
            compareResultsFilePath = compareResultsFilePath + resultsName;

            return compareResultsFilePath;
        }

        /// <summary>
        /// Determines the extension on the file.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private string parseExtension(string filePath)
        {
            string retVal = "";
            try
            {
                // The path needs a dot after the first character,
                // otherwise "" comes back. The result is everything after the last dot, e.g.
                // "a.b.report" gives "report".
                if (filePath != null && filePath.IndexOf(".") > 0)
                {
                    // LastIndexOf keeps only the final segment, so a trailing dot as in "Report."
                    // gives an empty extension.
                    int pos = filePath.LastIndexOf(@".");
                    retVal = filePath.Substring((pos + 1));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return retVal;
        }
    }
}
