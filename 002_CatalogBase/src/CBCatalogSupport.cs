/*
 * Loads one or more DtsConfig files, merges their elements into a single configuration XML text,
 * and can turn those elements into an environment with one variable per element. The constructor
 * creates the empty DtsConfigFiles list. Each OpenDtsConfigFile overload appends one CBDtsConfig
 * per path and then calls convertToDtsConfig, which rebuilds DtsConfigElements and CombinedFile
 * from every file loaded so far. The overload that takes a catalog also sets Catalog and calls
 * convertToEnvironment, which finds or builds the folder and names each variable from its
 * element's path through parseEnvironmentVariableName.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using KLog = ALog.KLog;
using KLogMessage = ALog.KLogMessage;

namespace CatalogBase
{
    public class CBCatalogSupport
    {
        #region Variables
            string logFilePath;
            KLog klog;
            string sourceClass;
            string logFileFolder;
            string logFileName;
            string method;
            string msg;
            KLogMessage.EventType eventtype;
            KLogMessage.LevelType level;
            KLogMessage klm;
            CBOptions opt;
            string applicationName;
            string applicationVersion;

        #endregion
        #region Properties
        public List<CBDtsConfig> DtsConfigFiles { get; set; }
        public CBEnvironment Environment { get; set; }
        public List<CBEnvironmentVariable> EnvironmentVariables { get; set; }
        public string AppVersion { get; set; }
        public string CombinedFile { get; set; }
        public CBCatalog Catalog { get; set; }
        public List<CBDtsConfigElement> DtsConfigElements { get; set; }
        #endregion
        #region Methods
        /// <summary>
        /// DtsConfigFiles is created here because both OpenDtsConfigFile overloads add to it
        /// without a null check. The start message is written unless LogDepth has a negative
        /// numeric value.
        /// </summary>
        internal CBCatalogSupport(KLog kLog, CBOptions _opt)
        {
            this.klog = kLog;
            this.opt = _opt;
            this.sourceClass = "CBCatalogSupport";
            this.method = "Constructor [kLog, opt only]";
            klm = new KLogMessage();
            msg = "Starting";
            eventtype = KLogMessage.EventType.Milestone;
            level = KLogMessage.LevelType.Debug;
            klm.Method = this.method;
            klm.Message = msg;
            klm.Event = eventtype;
            klm.Level = level;
            this.applicationName = this.klog.ApplicationName;
            this.applicationVersion = this.klog.ApplicationVersion;
            // For example, an application named Tool at version 1.2 gives "Tool v1.2".
            // convertToDtsConfig later writes this text into the XML header.
            this.AppVersion = this.applicationName + " v" + this.applicationVersion;
            if ((int)this.opt.LogDepth >= 0)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, applicationName, applicationVersion);
                this.klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            this.DtsConfigFiles = new List<CBDtsConfig>();
        }
        /// <summary>
        /// Files are appended to DtsConfigFiles, so a second call adds to the earlier files instead
        /// of replacing them. A null path list adds nothing, but both conversions still run over
        /// the files loaded before.
        /// </summary>
        internal void OpenDtsConfigFile(KLog kLog, CBOptions _opt, List<String> dtsConfigFilePaths, CBCatalog catalog, string folderName="", string environmentName="")
        {
            this.klog = kLog;
            this.opt = _opt;
            this.sourceClass = "CBCatalogSupport";
            this.method = "OpenDtsConfigFile [Environment]";
            klm = new KLogMessage();
            msg = "Starting";
            eventtype = KLogMessage.EventType.Milestone;
            level = KLogMessage.LevelType.Debug;
            klm.Method = this.method;
            klm.Message = msg;
            klm.Event = eventtype;
            klm.Level = level;
            this.applicationName = this.klog.ApplicationName;
            this.applicationVersion = this.klog.ApplicationVersion;
            this.AppVersion = this.applicationName + " v" + this.applicationVersion;
            if ((int)this.opt.LogDepth >= 0)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, applicationName, applicationVersion);
                this.klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            if (dtsConfigFilePaths != null)
            {
                CBDtsConfig config = new CBDtsConfig();
                foreach (string dtsConfigFilePath in dtsConfigFilePaths)
                {
                    config = new CBDtsConfig(dtsConfigFilePath);
                    this.DtsConfigFiles.Add(config);
                }
            }

            // Catalog is set before the conversions because convertToEnvironment reads
            // Catalog.Path and Catalog.Folders.
            this.Catalog = catalog;
            // This call must come first: it refills DtsConfigElements, which convertToEnvironment
            // then turns into variables.
            convertToDtsConfig();
            convertToEnvironment(folderName, environmentName);
        }
        /// <summary>
        /// Builds only the combined XML; Environment and EnvironmentVariables keep whatever they
        /// held before.
        /// </summary>
        internal void OpenDtsConfigFile(KLog kLog, CBOptions _opt, List<String> dtsConfigFilePaths)
        {
            this.klog = kLog;
            this.opt = _opt;
            this.sourceClass = "CBCatalogSupport";
            this.method = "OpenDtsConfigFile [DtsConfigs]";
            klm = new KLogMessage();
            msg = "Starting";
            eventtype = KLogMessage.EventType.Milestone;
            level = KLogMessage.LevelType.Debug;
            klm.Method = this.method;
            klm.Message = msg;
            klm.Event = eventtype;
            klm.Level = level;
            this.applicationName = this.klog.ApplicationName;
            this.applicationVersion = this.klog.ApplicationVersion;
            this.AppVersion = this.applicationName + " v" + this.applicationVersion;
            if ((int)this.opt.LogDepth >= 0)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, applicationName, applicationVersion);
                this.klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            if (dtsConfigFilePaths != null)
            {
                CBDtsConfig config = new CBDtsConfig();
                foreach (string dtsConfigFilePath in dtsConfigFilePaths)
                {
                    config = new CBDtsConfig(dtsConfigFilePath);
                    this.DtsConfigFiles.Add(config);
                }
            }
            convertToDtsConfig();
        }
        /// <summary>
        /// CombinedFile is the header, followed by every element's ToString() in file and element
        /// order, followed by the closing tag. The header attributes carry the current user name,
        /// AppVersion, a fixed package id and the local time, each wrapped in double quotes.
        /// </summary>
        internal void convertToDtsConfig()
        {
            // DateTime.ToString() uses the current culture, so the GeneratedDate text depends on
            // the machine's settings.
            String dateTimeNow = System.DateTime.Now.ToString();
            String packageId = "{00000000-0000-0000-0000-000000000000}";
            String dtsConfigHeader = @"<?xml version=""1.0""?>" + String.Format(@"
<DTSConfiguration>
    <DTSConfigurationHeading>
        <DTSConfigurationFileInfo 
            GeneratedBy={0} 
            GeneratedFromPackageName={1} 
            GeneratedFromPackageID={2} 
            GeneratedDate = {3} />
    </DTSConfigurationHeading>", @"""" + System.Environment.UserName + @"""", @"""" + this.AppVersion + @"""", @"""" + packageId + @"""", @"""" + dateTimeNow + @"""");
            String dtsConfigFooter = @"
</DTSConfiguration>";

            this.CombinedFile = dtsConfigHeader + this.iterateAndConcatenateDtsConfigFiles() + dtsConfigFooter;
        }
        /// <summary>
        /// DtsConfigElements is replaced on each call and refilled from all loaded files, so files
        /// loaded earlier are read again each time. Files whose DtsConfigElements is null are
        /// skipped. The elements' text is joined by repeated string concatenation.
        /// </summary>
        internal string iterateAndConcatenateDtsConfigFiles()
        {
            string combinedScript = String.Empty;
            this.DtsConfigElements = new List<CBDtsConfigElement>();
            if (this.DtsConfigFiles != null)
            {
                foreach (CBDtsConfig dtsConfig in this.DtsConfigFiles)
                {
                    if (dtsConfig.DtsConfigElements != null)
                    {
                        foreach (CBDtsConfigElement configElement in dtsConfig.DtsConfigElements)
                        {
                            this.DtsConfigElements.Add(configElement);
                            combinedScript += configElement.ToString();
                        }
                    }
                }
            }
            return combinedScript;
        }
        /// <summary>
        /// Does nothing unless at least one file is loaded and the first entry is not null. When no
        /// folder name is given, the folder "_folder" is used.
        /// </summary>
        internal void convertToEnvironment(string folderName = "", string environmentName = "")
        {
            if ((this.DtsConfigFiles != null) && (this.DtsConfigFiles.Count > 0) && (this.DtsConfigFiles[0] != null))
            {
                string environmentFolderName = folderName == "" ? "_folder" : folderName;
                // For example, a catalog Path of "Cat\" and the default folder give
                // "Cat\Folders\_folder\".
                string folderPath = Catalog.Path + @"Folders\" + environmentFolderName + @"\";
                // Find compares names with ==, which is exact and case-sensitive. Catalog.Folders
                // must not be null here.
                CBFolder folder = Catalog.Folders.Find(f => f.Name == environmentFolderName);
                if (folder == null)
                {
                    folder = new CBFolder(opt, environmentFolderName, this.Catalog, folderPath, logFileFolder, logFileName, this.klog);
                    // The environment script quotes the folder's description, so it is set empty,
                    // as a folder loaded from a catalog has it.
                    folder.Description = String.Empty;
                }
                else
                {
                    long folderId = folder.FolderId;
                }
                // This is built from folder.Path, so an existing folder's own path is used rather
                // than folderPath. For example, "Cat\Folders\F\" and environment E give
                // "Cat\Folders\F\Environments\E\".
                string environmentPath = folder.Path + @"Environments\" + environmentName + @"\";
                this.Environment = new CBEnvironment(opt, this.klog, folder, environmentName, environmentFolderName, environmentPath);
                if (this.DtsConfigElements != null)
                {
                    this.EnvironmentVariables = new List<CBEnvironmentVariable>();
                    foreach (CBDtsConfigElement configElement in this.DtsConfigElements)
                    {
                        string name = parseEnvironmentVariableName(configElement);
                        CBEnvironmentVariable variable = new CBEnvironmentVariable(this.opt, this.klog, name);
                        // The type and the value are copied from the element as they stand, with
                        // no conversion.
                        variable.DataType = configElement.ValueType;
                        variable.Value = configElement.ConfiguredValue;
                        // The environment script quotes every variable's description too.
                        variable.Description = String.Empty;
                        // The environment's list is created on the first element if the
                        // CBEnvironment does not already have one.
                        if (this.Environment.EnvironmentVariables == null)
                        {
                            this.Environment.EnvironmentVariables= new List<CBEnvironmentVariable>();
                        }
                        this.Environment.EnvironmentVariables.Add(variable);
                    }
                }
            }
        }
        /// <summary>
        /// Builds a variable name from the element's ValueType and four parts of its path: the
        /// segment after "\Package." up to the first '[', the first bracketed name, the segment
        /// after "]." up to the next '[', and the bracketed name after that. For example,
        /// "\Package.Connections[Src].Properties[ConnectionString]" with type String gives
        /// "String_Connections_Src_Properties_ConnectionString". Parts that are not found stay
        /// empty, so a path with no '[' gives "String____".
        /// </summary>
        internal string parseEnvironmentVariableName(CBDtsConfigElement configElement)
        {
            string temp = String.Empty;
            string configuredType = configElement.ConfiguredType;
            string valueType = configElement.ValueType;
            string path = configElement.Path;
            string projectDelimiter = @"\Package.";
            string startDelimiter = "[";

            // If "\Package." is absent, IndexOf returns -1 and the scan starts at character 8 (-1
            // + 9).
            int startIndex = path.IndexOf(projectDelimiter) + projectDelimiter.Length;
            int endIndex = path.IndexOf(startDelimiter);
            string packageName = String.Empty;
            string objectName = String.Empty;
            string propertyName = String.Empty;
            string subPropertyName = String.Empty;
            //Name of Package
            if (endIndex > startIndex)
            {
                // In the example, this is the text between index 9 and the '[' at index 20, which
                // is "Connections".
                int length = endIndex - startIndex;
                packageName = path.Substring(startIndex, length);
                string startDelimiter1 = "[";
                string endDelimiter2 = "]";

                //Name of Object
                int startIndex1 = path.IndexOf(startDelimiter1, startIndex) + startDelimiter1.Length;
                int endIndex2 = path.IndexOf(endDelimiter2, startIndex1);
                if (endIndex2 > startIndex1)
                {
                    int length1 = endIndex2 - startIndex1;
                    objectName = path.Substring(startIndex1, length1);
                }
                //identify object type or fix the net object name
                if (objectName.Contains("::"))
                {
                    // Keeps only the part after the first "::", so "User::MyVar" becomes "MyVar".
                    int startIndex2 = objectName.IndexOf("::") + 2;
                    objectName = objectName.Substring(startIndex2);
                }

                string endDelimiter3 = "].";
                string endDelimiter4 = "[";
                //Name of Property
                int startIndex3 = path.IndexOf(endDelimiter3, startIndex1) + endDelimiter3.Length;
                int endIndex4 = path.IndexOf(endDelimiter4, startIndex3);
                // The second IndexOf covers a path with no "].": startIndex3 would then be 1 (-1 +
                // 2), and the property is left empty.
                if (endIndex4 > startIndex3 && path.IndexOf(endDelimiter3, startIndex1) >= 0)
                {
                    int length3 = endIndex4 - startIndex3;
                    propertyName = path.Substring(startIndex3, length3);
                }

                string endDelimiter5 = "[";
                string endDelimiter6 = "]";
                //Property Nested
                int startIndex5 = path.IndexOf(endDelimiter5, startIndex3) + endDelimiter5.Length;
                int endIndex6 = path.IndexOf(endDelimiter6, startIndex5);
                if (endIndex6 > startIndex5)
                {
                    int length5 = endIndex6 - startIndex5;
                    subPropertyName = path.Substring(startIndex5, length5);
                }
            }
            return configElement.ValueType + "_" + packageName + "_" + objectName + "_" + propertyName + "_" + subPropertyName;
        }
    }
        #endregion
}
