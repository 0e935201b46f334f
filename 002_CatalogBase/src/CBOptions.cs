/*
 * Holds the user's compare, deploy-dialog, export-folder and logging settings and turns them into
 * a readable block for logs. It also saves them to, or loads them from, an indented JSON file
 * through Newtonsoft.Json. Each setting is a public property, most over a private backing field.
 * Only public members reach the JSON, so after a load the caller has to set the internal logging
 * context (folder, file name, KLog, app name and version, target) again before saveOptions logs.
 * LogDepth decides whether saveOptions writes a log entry, and CBEnvironmentProperty reads it to
 * decide its own.
 */
using ALog; using DILMLicense; using Newtonsoft.Json;  using System; using System.Collections; using System.Collections.Generic; using System.Data; using System.Data.SqlClient; using System.IO; using System.Threading; using System.Windows.Forms; using System.Drawing; using System.Security.Permissions; using System.ComponentModel; using System.Globalization;

namespace CatalogBase
{
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa", Name = "CatalogCompare", Version = "1.5.2.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2", Name = "CatCompare", Version = "0.5.2.1")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3", Name = "CatalogBrowser", Version = "0.5.1.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda", Name = "CatBrowser", Version = "0.1.1.0")]
    public class CBOptions
    {
        // Defaults for a fresh instance: every switch in this group starts off except
        // IgnoreCatalogProperties and IgnorePackageProperties, which start on.
        bool _ignoreCaseSensitivityForValues = false;
        bool _ignoreCatalogEnvironmentVariableValues = false;
        bool _ignoreCatalogBrokenEnvironments = false;
        bool _ignoreOverrideValues = false;
        bool _automaticallyExpandDiffsAfterCompare = false;
        bool _assumeSensitiveValuesDoNotMatch = false;
        bool _ignoreProjectParameters = false;
        bool _ignorePackageParameters = false;
        bool _ignorePackageVersion = false;
        bool _ignoreCatalogProperties = true;
        bool _ignorePackageProperties = true;
        bool _IgnoreConnections = false;
        // Defaults to No, so saveOptions writes nothing and CBEnvironmentProperty skips its
        // entries until a depth is set.
        KLogMessage.LogDepth _logdepth = KLogMessage.LogDepth.No;

        /// <summary>How much of a package's content is read for compare.</summary>
        public enum PackageContentDepthLevel { None, TopProperties, AllProperties, IncludeScriptBodies }

        // Depth names some files compare LogDepth against, with the values they mean.
        public static class OutputLogDepth { public const KLogMessage.LogDepth Minimal = KLogMessage.LogDepth.Minimal, Verbose = KLogMessage.LogDepth.Verbose; }
        // These static classes only hold constants that alias KLogMessage.LogDepth members under
        // other names; LogLevelDepth.High maps to Heavy, not to a member called High.
        public static class logDepth { public const KLogMessage.LogDepth Medium = KLogMessage.LogDepth.Medium; }
        public static class LogLevelDepth { public const KLogMessage.LogDepth Medium = KLogMessage.LogDepth.Medium, High = KLogMessage.LogDepth.Heavy; }
        public static class ELogDepth { public const KLogMessage.LogDepth Minimal = KLogMessage.LogDepth.Minimal; }
        public static class LOG_DEPTH { public const KLogMessage.LogDepth Simple = KLogMessage.LogDepth.SIMPLE; }
        public static class LogLevel { public const KLogMessage.LogDepth Basic = KLogMessage.LogDepth.Basic; }
        // Each folder defaults to the user's Personal folder, resolved when the instance is built.
        // loadOptions builds through the parameterless constructor, so a folder absent from the
        // JSON keeps this default.
        public string SccPacFileFolder { get; set; } = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        public string CatPacFileFolder { get; set; } = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        public string ExportJsonFolder { get; set; } = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        public string GitExportFolder { get; set; } = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        public string MarkdownExportFolder { get; set; } = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        public string PackageVersionDiffFilesPath { get; set; } = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        // AdminFolder starts empty, unlike the export folders, while ClearScriptTargetDirectory
        // and IgnoreSensitiveValuesDoNotMatch start on.
        public string AdminFolder { get; set; } = string.Empty;
        public bool ClearScriptTargetDirectory { get; set; } = true;
        public bool IgnoreSensitiveValuesDoNotMatch { get; set; } = true;
        // Zero until set through the two-argument constructor or the property; no range is
        // enforced.
        int _logFileRetentionDays;
        bool _dontShowProjectOverridesDeployConfirmationDialog = false;
        bool _dontShowProjectDeployConfirmationDialog = false;
        bool _dontShowFolderDeployConfirmationDialog = false;
        bool _dontShowEnvironmentDeployConfirmationDialog = false;
        bool _dontShowReferenceDeployConfirmationDialog = false;
        bool _dontShowConnectionOverridesDeployConfirmationDialog = false;
        bool _useSSMSTemplates = false;
        bool _logToTheCloud = false;

        bool _hideDataType = false;
        bool _dontZipScripts = false;
        // Internal logging context that saveOptions reads when it must create a KLog. Being
        // non-public, none of it is written to or read from the options JSON.
        internal string LogFileFolder { get; set; }
        internal string LogFileName { get; set; }
        internal KLog klog { get; set; }
        internal KLogMessage klm { get; set; }
        internal string Method { get; set; }
        internal string Msg { get; set; }
        internal KLogMessage.EventType EventType { get; set; }
        internal KLogMessage.LevelType Level { get; set; }
        internal string SourceClass = "CBOptions";
        internal string AppName { get; set; }
        internal string AppVersion { get; set; }
        internal string LogTarget { get; set; }
 

        // The placeholders are out of numeric order, and each argument's trailing comment gives
        // the index it fills. For example, "IgnoreConnections:{14}" is filled by the argument
        // marked 14. A new setting needs a fresh index and an argument at that position. Of the
        // folder settings, only SccPacFileFolder is printed.
        public override string ToString()
        {
            try
            {
                return string.Format("\n -- Options Settings Start --\n " +
                    "LogDepth:{0}\n " +
                    "LogFileRetentionDays:{16}\n " +
                    "LogToTheCloud:{17}\n " +
                    "DontShowConnectionOverridesDeployConfirmationDialog:{3}\n " +
                    "DontShowEnvironmentDeployConfirmationDialog:{4}\n " +
                    "DontShowFolderDeployConfirmationDialog:{5}\n " +
                    "DontShowProjectDeployConfirmationDialog:{6}\n " +
                    "DontShowProjectOverridesDeployConfirmationDialog:{7}\n " +
                    "DontShowReferenceDeployConfirmationDialog:{8}\n " +
                    "IgnoreCaseSensitivityForValues:{11}\n " +
                    "IgnoreCatalogEnvironmentVariableValues:{12}\n " +
                    "IgnoreCatalogBrokenEnvironments:{20}\n " +
                    "IgnoreCatalogProperties:{13}\n " +
                    "IgnorePackageProperties:{19}\n " +
                    "IgnoreProjectParameters:{25}\n " +
                    "IgnorePackageParameters:{26}\n " +
                    "IgnorePackageVersion:{24}\n " +
                    "IgnoreConnections:{14}\n " +
                    "IgnoreOverrideValues:{15}\n " +
                    "IgnoreSensitiveValuesDoNotMatch:{21}\n " +
                    "DontZipScripts:{9}\n " +
                    "HideDataType:{10}\n " +
                    "UseSSMSTemplates:{18}\n " +
                    "AssumeSensitiveValuesDoNotMatch:{1}\n " +
                    "AutomaticallyExpandDifferencesAfterCompare:{2}\n " +
                    "SCCPACFileFolder:{22}\n " +
                    "ClearScriptTargetDirectory:{23}\n " +
                    " -- Options Settings End --",
                    KLogMessage.DeclaredName(this.LogDepth), //0
                    this.AssumeSensitiveValuesDoNotMatch.ToString(), //1
                    this.AutomaticallyExpandDifferencesAfterCompare.ToString(), //2
                    this.DontShowConnectionOverridesDeployConfirmationDialog.ToString(), //3
                    this.DontShowEnvironmentDeployConfirmationDialog.ToString(), //4
                    this.DontShowFolderDeployConfirmationDialog.ToString(), //5
                    this.DontShowProjectDeployConfirmationDialog.ToString(), //6
                    this.DontShowProjectOverridesDeployConfirmationDialog.ToString(), //7
                    this.DontShowReferenceDeployConfirmationDialog.ToString(), //8
                    this.DontZipScripts.ToString(), //9
                    this.HideDataType.ToString(), //10
                    this.IgnoreCaseSensitivityForValues.ToString(), //11
                    this.IgnoreCatalogEnvironmentVariableValues.ToString(), //12
                    this.IgnoreCatalogProperties.ToString(), //13
                    this.IgnoreConnections.ToString(), //14
                    this.IgnoreOverrideValues.ToString(), //15
                    this.LogFileRetentionDays.ToString(), //16
                    this.LogToTheCloud.ToString(), //17
                    this.UseSSMSTemplates.ToString(), //18
                    this.IgnorePackageProperties.ToString(), //19
                    this.IgnoreCatalogBrokenEnvironments.ToString(), //20
                    this.IgnoreSensitiveValuesDoNotMatch.ToString(), //21
                    this.SccPacFileFolder, //22
                    this.ClearScriptTargetDirectory, //23
                    this.IgnorePackageVersion.ToString(), //24
                    this.IgnoreProjectParameters.ToString(), //25
                    this.IgnorePackageParameters.ToString() //26
                    );
            }
            catch (Exception ex)
            {
                // Any formatting failure, such as a placeholder index past the 27 arguments, comes
                // back as text starting with "Error: " instead of being thrown to whoever logs the
                // options.
                string exmessage = ex.Message;
                return "Error: " + exmessage;
            }
        }

        // Used by the deserializer in loadOptions; it leaves retention at 0 and LogDepth at No
        // until the JSON values are applied.
        public CBOptions() { }

        // Sets only the retention days and log depth; every other setting keeps its field default.
        public CBOptions(int logFileRetentionDays, KLogMessage.LogDepth logDepth)
        {
            this._logFileRetentionDays = logFileRetentionDays;
            this._logdepth = logDepth;
        }
        #region Properties

        public bool IgnoreCaseSensitivityForValues
        {
            get
            {
                return this._ignoreCaseSensitivityForValues;
            }
            set
            {
                this._ignoreCaseSensitivityForValues = value;
            }
        }

        public bool IgnoreCatalogEnvironmentVariableValues
        {
            get
            {
                return this._ignoreCatalogEnvironmentVariableValues;
            }
            set
            {
                this._ignoreCatalogEnvironmentVariableValues = value;
            }
        }

        public bool IgnoreCatalogBrokenEnvironments
        {
            get
            {
                return this._ignoreCatalogBrokenEnvironments;
            }
            set
            {
                this._ignoreCatalogBrokenEnvironments = value;
            }
        }
        

        public bool IgnoreOverrideValues
        {
            get
            {
                return this._ignoreOverrideValues;
            }
            set
            {
                this._ignoreOverrideValues = value;
            }
        }



        // One of the two switches that default to true, so a new instance, or a loaded file that
        // lacks this value, ignores catalog properties until it is set false.
        public bool IgnoreCatalogProperties
        {
            get
            {
                return this._ignoreCatalogProperties;
            }
            set
            {
                this._ignoreCatalogProperties = value;
            }
        }

        public bool IgnorePackageProperties
        {
            get
            {
                return this._ignorePackageProperties;
            }
            set
            {
                this._ignorePackageProperties = value;
            }
        }

        public bool IgnoreProjectParameters
        {
            get
            {
                return this._ignoreProjectParameters;
            }
            set
            {
                this._ignoreProjectParameters = value;
            }
        }

        public bool IgnorePackageParameters
        {
            get
            {
                return this._ignorePackageParameters;
            }
            set
            {
                this._ignorePackageParameters = value;
            }
        }

        // In ToString this is printed after the project and package parameter switches, although
        // its argument comes before theirs.
        public bool IgnorePackageVersion
        {
            get
            {
                return this._ignorePackageVersion;
            }
            set
            {
                this._ignorePackageVersion = value;
            }
        }


        public bool IgnoreConnections
        {
            get
            {
                return this._IgnoreConnections;
            }
            set
            {
                this._IgnoreConnections = value;
            }
        }


        public bool AutomaticallyExpandDifferencesAfterCompare
        {
            get
            {
                return this._automaticallyExpandDiffsAfterCompare;
            }
            set
            {
                this._automaticallyExpandDiffsAfterCompare = value;
            }
        }

        // This is separate from IgnoreSensitiveValuesDoNotMatch, an auto-property that defaults to
        // true. This one is field-backed, defaults to false, and ToString prints both.
        public bool AssumeSensitiveValuesDoNotMatch
        {
            get
            {
                return this._assumeSensitiveValuesDoNotMatch;
            }
            set
            {
                this._assumeSensitiveValuesDoNotMatch = value;
            }
        }




        // saveOptions logs at any depth above No, while CBEnvironmentProperty logs only at FULL or
        // deeper, and ToString shows the depth through KLogMessage.DeclaredName. Newtonsoft writes
        // it as the enum's number, so changing the enum's values changes what saved files mean.
        public KLogMessage.LogDepth LogDepth
        {
            get
            {
                return this._logdepth;
            }
            set
            {
                this._logdepth = value;
            }
        }



        // Any integer is accepted, including a negative one.
        public int LogFileRetentionDays
        {
            get
            {
                return _logFileRetentionDays;
            }
            set
            {
                _logFileRetentionDays = value;
            }
        }



        public bool DontShowProjectOverridesDeployConfirmationDialog
        {
            get
            {
                return this._dontShowProjectOverridesDeployConfirmationDialog;
            }
            set
            {
                this._dontShowProjectOverridesDeployConfirmationDialog = value;
            }
        }

        public bool DontShowProjectDeployConfirmationDialog
        {
            get
            {
                return this._dontShowProjectDeployConfirmationDialog;
            }
            set
            {
                this._dontShowProjectDeployConfirmationDialog = value;
            }
        }



        public bool DontShowFolderDeployConfirmationDialog
        {
            get
            {
                return this._dontShowFolderDeployConfirmationDialog;
            }
            set
            {
                this._dontShowFolderDeployConfirmationDialog = value;
            }
        }

        public bool DontShowEnvironmentDeployConfirmationDialog
        {
            get
            {
                return this._dontShowEnvironmentDeployConfirmationDialog;
            }
            set
            {
                this._dontShowEnvironmentDeployConfirmationDialog = value;
            }
        }

        public bool DontShowReferenceDeployConfirmationDialog
        {
            get
            {
                return this._dontShowReferenceDeployConfirmationDialog;
            }
            set
            {
                this._dontShowReferenceDeployConfirmationDialog = value;
            }
        }

        public bool DontShowConnectionOverridesDeployConfirmationDialog
        {
            get
            {
                return this._dontShowConnectionOverridesDeployConfirmationDialog;
            }
            set
            {
                this._dontShowConnectionOverridesDeployConfirmationDialog = value;
            }
        }


        public bool UseSSMSTemplates
        {
            get
            {
                return this._useSSMSTemplates;
            }
            set
            {
                this._useSSMSTemplates = value;
            }
        }

        // Passed to the KLog that saveOptions creates when none is set yet.
        public bool LogToTheCloud
        {
            get
            {
                return this._logToTheCloud;
            }
            set
            {
                this._logToTheCloud = value;
            }
        }

        public bool HideDataType
        {
            get
            {
                return this._hideDataType;
            }
            set
            {
                this._hideDataType = value;
            }
        }



        public bool DontZipScripts
        {
            get
            {
                return this._dontZipScripts;
            }
            set
            {
                this._dontZipScripts = value;
            }
        }



        #endregion
        // Writes this instance as indented JSON to filepath and returns true once the text is
        // written. Any exception from deleting, creating or writing is rethrown to the caller, so
        // false is never returned.
        internal bool saveOptions(string filepath)
        {
            Method = "saveOptions"; Msg = "Starting for FilePath: " + filepath; EventType = KLogMessage.EventType.ApplicationSettingsSave; Level = KLogMessage.LevelType.INFO;
            // Logging here needs LogDepth above No. The first logged save builds a KLog from the
            // internal context properties and keeps it for later saves.
            if (this.LogDepth > KLogMessage.LogDepth.No)
            {
                this.klm = new KLogMessage(SourceClass, Method, Msg, Level, EventType, AppName, AppVersion, this.LogDepth);
                if (this.klog == null) { klog = new KLog(LogFileFolder, LogFileName, LogToTheCloud, LogTarget, AppName, AppVersion); }
                this.klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            bool bResult = false;
            try
            {
                // Once the old file is deleted, a throw from serialization leaves behind the empty
                // file that CreateText made.
                if (File.Exists(filepath))
                { File.Delete(filepath); }

                using (StreamWriter file = File.CreateText(filepath))
                {
                    // PreserveReferencesHandling.Objects adds a "$id" property to each object
                    // written, and Indented puts each member on its own line.
                    string json = JsonConvert.SerializeObject(this, new JsonSerializerSettings { PreserveReferencesHandling = PreserveReferencesHandling.Objects, Formatting = Formatting.Indented });
                    file.Write(json);
                    bResult = true;
                }
            }
            catch (Exception)
            {
                // A bare rethrow passes the exception on with its original stack trace.
                throw;
            }

            return bResult;
        }
         

        // Reads filepath with default serializer settings into a new CBOptions built by the
        // parameterless constructor. A missing or unreadable file, or malformed JSON, throws to
        // the caller, and a file holding JSON null returns null. The internal logging context
        // comes back unset.
        internal static CBOptions loadOptions(string filepath)
        {
            CBOptions options = null;
            try
            {
                using (StreamReader file = System.IO.File.OpenText(filepath))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    // Deserialize is given typeof(CBOptions), so the result is either a CBOptions
                    // or null, and the cast does not throw.
                    options = (CBOptions)serializer.Deserialize(file, typeof(CBOptions));
                }

                return options;
            }
            catch
            {
                throw;
            }


        }
    }
}
