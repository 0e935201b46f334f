/*
 * Loads catalog snapshots from SQL Server connections into two server slots, summarizes each
 * snapshot as a text report of artifact counts, and can rebuild a slot from a fresh connection.
 * returnCBServer constructs a CBServer from a SqlConnection, times the load from a caller-supplied
 * start time, attaches a report built by returnCatStats, and stores the server in Server0 or
 * Server1 by index. refreshCBServer builds a replacement CBServer, picks its slot by comparing
 * names, then runs it through returnCBIS, which calls returnCatalog. Every method uses the
 * instance fields method, msg, level, eventtype and klm as scratch state for log messages,
 * overwriting them before each write. Start and completion messages are written only at LogDepth
 * Info or above and detail messages only at Verbose, while error messages and load-time telemetry
 * are written regardless of LogDepth.
 */
namespace CatalogBase
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Drawing;
    using Microsoft.Data.SqlClient;
    using System.Linq;
    using ALog;
    using static CatalogBase.CBCatalogBase;
    using static CatalogBase.CBParameter;
    using static ALog.KLogMessage;

    internal partial class CBCatalogCompare
    {
        /// <summary>
        /// Destination argument handed to writeOneLog on every log write in this class, so all
        /// messages from these methods go to the same target.
        /// </summary>
        const string CatalogCompareTelemetry = "http://telemetry.example/tables/CatalogCompareTelemetry";

        /// <summary>
        /// Options read by every method for LogDepth gating and passed into each CBServer built
        /// here.
        /// </summary>
        CBOptions opt;
        string _productName;
        string _productVersion;
        /// <summary>
        /// Slot 0: set by returnCBServer when index is 0, and replaced by refreshCBServer when the
        /// rebuilt server's Name matches the Name already stored here.
        /// </summary>
        CBServer _cbserver0;
        /// <summary>
        /// Slot 1: receives every returnCBServer result whose index is not 0, and every refreshed
        /// server whose Name differs from slot 0's.
        /// </summary>
        CBServer _cbserver1;
        /// <summary>
        /// Class label stamped on every log message; set once in the constructor.
        /// </summary>
        string sourceClass;
        string _logFileFolder;
        string _logFileName;
        /// <summary>
        /// Logger shared with each CBServer constructed here; adopted in the constructor and
        /// reachable through Klog.
        /// </summary>
        ALog.KLog klog;
        List<CBComparison> match0 = new List<CBComparison>();
        List<CBComparison> match1 = new List<CBComparison>();
        bool _compared;
        string applicationName;
        string applicationVersion;
        /// <summary>
        /// level, eventtype, klm, method and msg are scratch state: each log step assigns them and
        /// then builds klm from them. Any method that logs therefore overwrites the values left by
        /// an earlier call.
        /// </summary>
        KLogMessage.LevelType level;
        KLogMessage.EventType eventtype = KLogMessage.EventType.DILM_Informational;
        KLogMessage klm;
        string method = string.Empty;
        string msg = string.Empty;
        /// <summary>
        /// Start time of the load being measured. It is set from the caller's startTime and read
        /// again in the catch blocks, so elapsed seconds are still computed when a load fails.
        /// </summary>
        DateTime clock;
        /// <summary>
        /// Set only from the constructor argument here and also exposed through TargetCloudTable;
        /// both read and write the same value.
        /// </summary>
        public string _targetCloudTable { get; set; }
        /// <summary>
        /// Report buffer reused by returnCatStats. Each call clears and refills it and returns this
        /// same instance, so a caller holding an earlier result sees it overwritten.
        /// </summary>
        public StringBuilder CatStats = new StringBuilder();
        /// <summary>
        /// Resolves the product name and version, falling back to CBUtil lookups when an argument
        /// is null or empty, stores the log location and target table, and writes two trace
        /// messages. For example, productName null and productVersion "2.1" give applicationName
        /// from CBUtil.returnProductName(), applicationVersion "2.1", and the log text
        /// "Initializing &lt;name&gt; v2.1".
        /// </summary>
        public CBCatalogCompare(CBOptions opt, string productName, string productVersion, string logFileFolder, string logFileName, ALog.KLog klog, Font BaseFont, SqlConnection connection, string targetCloudTable)
        {
            _targetCloudTable = targetCloudTable;

            this.opt = opt;

            // The klog field is still null at this point in construction, so this branch runs on
            // every construction and adopts the caller's logger.
            if (this.klog == null)
            {
                this.klog = klog;
                klm = new KLogMessage();
            }

            string prodVersion = string.Empty;
            if (productName == null || productName == "")
            {
                this.applicationName = CBUtil.returnProductName();
            }
            else
            {
                this.applicationName = productName;
            }
            if (productVersion == null || productVersion == "")
            {
                this.applicationVersion = CBUtil.returnProductVersion();
            }
            else
            {
                this.applicationVersion = productVersion;
            }

            _productName = this.applicationName;
            _productVersion = this.applicationVersion;

            prodVersion = this.applicationName + " v" + this.applicationVersion;

            _logFileFolder = logFileFolder;
            _logFileName = logFileName;

            // Replaces the buffer created by the field initializer with a fresh one;
            // returnCatStats later clears and refills it.
            this.CatStats = new StringBuilder();

            this.sourceClass = "CBCatalogCompare";
            msg = "Initializing " + prodVersion;
            this.method = "Constructor";
            this.eventtype = KLogMessage.EventType.DILM_Informational;
            this.level = LevelType.Trace;

            // LogDepth is compared as an ordered value: this message is written only when the
            // configured depth is Info or above.
            if (this.opt.LogDepth >= KLogMessage.LogDepth.Info)
            {
                this.klm = new KLogMessage(this.sourceClass, this.method, msg, this.level, this.eventtype, this.applicationName, this.applicationVersion, this.opt.LogDepth);
                this.Klog.writeOneLog(klm, CatalogCompareTelemetry);
            }


            msg = "Initialized";
            this.method = "Constructor";
            this.eventtype = KLogMessage.EventType.DILM_Informational;
            this.level = LevelType.Trace;

            if (this.opt.LogDepth >= KLogMessage.LogDepth.Info)
            {
                this.klm = new KLogMessage(this.sourceClass, this.method, msg, this.level, this.eventtype, this.applicationName, this.applicationVersion, this.opt.LogDepth);
                this.Klog.writeOneLog(klm, CatalogCompareTelemetry);
            }
        }

        /// <summary>
        /// Replacing Opt changes LogDepth gating for later calls and the options handed to servers
        /// built afterwards.
        /// </summary>
        public CBOptions Opt
        {
            get { return this.opt; }
            set { this.opt = value; }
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

        public CBServer Server0
        {
            get { return _cbserver0; }
            set { _cbserver0 = value; }
        }

        public CBServer Server1
        {
            get { return _cbserver1; }
            set { _cbserver1 = value; }
        }

        public bool Compared
        {
            get { return _compared; }
            set { _compared = value; }
        }

        public string TargetCloudTable
        {
            get { return _targetCloudTable; }
            set { _targetCloudTable = value; }
        }

        /// <summary>
        /// The constructor writes through this property. Setting it changes the logger used by
        /// every later message and by servers built afterwards.
        /// </summary>
        internal ALog.KLog Klog
        {
            get { return this.klog; }
            set { this.klog = value; }
        }

        /// <summary>
        /// Builds a CBServer for connection, records its load time and statistics, stores it in a
        /// slot and returns it. Elapsed time is measured from the caller's startTime, not from
        /// entry, so time spent before the call counts. For example, a startTime 4.7 seconds before
        /// completion gives totalSeconds 4, because the cast truncates.
        /// </summary>
        public CBServer returnCBServer(SqlConnection connection, int index, bool populateProjects, Font BaseFont, DateTime startTime, CBCatalog.CATALOGBASE_APPLICATION application = CBCatalog.CATALOGBASE_APPLICATION.Other)
        {
            method = "returnCBServer [Index]";

            // connection.DataSource is read before the try, so a null connection throws here
            // without the error and telemetry messages below.
            msg = "Starting - connection.DataSource: " + connection.DataSource + " index: " + index + " populateProjects == " + populateProjects;
            this.level = LevelType.Trace;
            this.eventtype = KLogMessage.EventType.DILM_Informational;
            if (this.opt.LogDepth >= KLogMessage.LogDepth.Info)
            {
                klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                klog.writeOneLog(klm, CatalogCompareTelemetry);
            }

            CBServer cbserver = null;
            int totalSeconds = 0;
            int rounded = 0;
            string strValue = string.Empty;

            try
            {
                // The shared clock field takes startTime, so the catch block measures elapsed time
                // from the same origin.
                clock = startTime;

                string instanceName = connection.DataSource;
                // Wraps a path-safe form of the instance name in backslashes on both sides; the
                // result is passed to the CBServer constructor.
                string path = "\\" + CBUtil.returnPathSafeName(instanceName, "path") + "\\";


                msg = "Added instance name: " + instanceName;
                if (this.opt.LogDepth >= KLogMessage.LogDepth.Verbose)
                {
                    klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                    klog.writeOneLog(klm, CatalogCompareTelemetry);
                }


                // The CBServer constructor does the loading. populateProjects, index and
                // application pass through unchanged, and any failure it raises lands in the catch
                // below.
                cbserver = new CBServer(this.opt, instanceName, connection, path, this.klog, populateProjects, index, BaseFont, application);

                msg = "Instance: " + instanceName + " added.";
                if (this.opt.LogDepth >= KLogMessage.LogDepth.Verbose)
                {
                    klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                    klog.writeOneLog(klm, CatalogCompareTelemetry);
                }


                // Whole seconds since startTime, truncated toward zero; 0.9 seconds gives 0.
                totalSeconds = (int)(DateTime.Now - clock).TotalSeconds;

                // returnCatStats writes into this instance's shared CatStats buffer. ToString
                // copies the text, so the server keeps its own report after a later call clears
                // the buffer.
                cbserver.CatStats.AppendLine(returnCatStats(cbserver, totalSeconds).ToString());

                // Any index other than 0 goes to slot 1, so index 2 or -1 also overwrites Server1.
                if (index == 0)
                {
                    Server0 = cbserver;
                }
                else
                {
                    Server1 = cbserver;
                }

                msg = "Completed - connection.DataSource: " + connection.DataSource + " index: " + index + " populateProjects == " + populateProjects;
                method = "returnCBServer [Index]";
                this.level = LevelType.Trace;
                this.eventtype = KLogMessage.EventType.DILM_Informational;
                if (this.opt.LogDepth >= KLogMessage.LogDepth.Info)
                {
                    klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                    klog.writeOneLog(klm, CatalogCompareTelemetry);
                }

                // rounded equals totalSeconds, so the wording is singular only for exactly 1: 1
                // gives "1 second", 0 gives "0 seconds".
                this.level = LevelType.Telemetry;
                rounded = totalSeconds;
                strValue = "Load Time: " + rounded + ((rounded == 1) ? " second" : " seconds");
                msg = strValue + " for connection.DataSource: " + connection.DataSource + " index: " + index + " populateProjects == " + populateProjects;
                klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                klog.writeOneLog(klm, CatalogCompareTelemetry);
            }
            catch (Exception ex)
            {
                // Elapsed time is recomputed here because the failure may occur before
                // totalSeconds is assigned in the try.
                totalSeconds = (int)(DateTime.Now - clock).TotalSeconds;
                method = "returnCBServer [Index]";
                // Uses this.method, which holds the value set at entry, so the text reads
                // CBCatalogCompare.returnCBServer [Index].Error Message: followed by the original
                // message.
                msg = String.Format("{0}.{1}.Error Message: {2}\n ", this.sourceClass, this.method, ex.Message);
                eventtype = KLogMessage.EventType.DILM_Informational;
                level = LevelType.Error;
                klm = new KLogMessage(this.sourceClass, this.method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                klog.writeOneLog(klm, CatalogCompareTelemetry);
                // Callers receive a plain Exception whose Message is this formatted text; the
                // original exception object is not attached to it.
                Exception ex0 = new Exception(msg);

                // A failed load still leaves a timing record before the exception is thrown.
                level = LevelType.Telemetry;
                rounded = totalSeconds;
                strValue = "Load Time: " + rounded + ((rounded == 1) ? " second" : " seconds");
                msg = strValue + " for connection.DataSource: " + connection.DataSource + " index: " + index + " populateProjects == " + populateProjects;
                klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                klog.writeOneLog(klm, CatalogCompareTelemetry);

                throw ex0;
            }

            return cbserver;
        }
        /// <summary>
        /// Walks the folder tree of the server's catalog, counting artifacts at each level and
        /// listing names into outputStatistics. It then writes a summary into CatStats, followed by
        /// that listing. diffSeconds is only printed. The result is the CatStats field itself,
        /// cleared and refilled on each call.
        /// </summary>
        public StringBuilder returnCatStats(CBServer server, int diffSeconds)
        {
            StringBuilder outputStatistics = new StringBuilder();
            int int_Total = 0;
            int int_Folders = 0;
            int int_Environments = 0;
            int int_EnvironmentVariables = 0;
            int int_Projects = 0;
            int int_ProjParameters = 0;
            int int_ProjParameterValueIsLiterals = 0;
            int int_ProjReferences = 0;
            int int_ProjCons = 0;
            int int_ProjConParameters = 0;
            int int_ProjConParamValueIsLiterals = 0;
            int int_ProjConReferences = 0;
            int int_ProjConReferenceMappings = 0;
            int int_ProjReferenceMappings = 0;
            int int_Packages = 0;
            int int_PackParametes = 0;
            int int_PackParameterValueIsLiterals = 0;
            int int_PackConnections = 0;
            int int_PackConParameters = 0;
            int int_PackConParameterValuesIsLiterals = 0;
            int int_PackConReferences = 0;
            int int_PackConReferenceMappings = 0;
            int int_PackReferences = 0;
            int int_PackReferenceMappings = 0;
            // Set equal to the folder count later; nothing else changes it.
            int int_SCCPAC = 0;

            // The guards below skip the tree walk when server, CBIS or Folders is null. The
            // statistics below still read server and server.Name without checks, so a null server
            // still throws there.
            if (server != null)
            {
                if (server.CBIS != null)
                {
                    CBCatalog catalog = server.CBIS.Catalog;
                        // Catalog is not null-checked, so a CBIS whose Catalog is null throws
                        // NullReferenceException at this access.
                        if (catalog.Folders != null)
                        {

                            if (catalog.Folders.Count > 0)
                            {
                                foreach (CBFolder folder in catalog.Folders)
                                {
                                    // Each folder opens with a blank line and a FOLDER heading;
                                    // the indentation of the entries that follow mirrors the
                                    // nesting of environment, project, package and connection.
                                    outputStatistics.AppendLine("");
                                    outputStatistics.AppendLine("FOLDER: " + folder.Name);
                                    if (folder.Environments != null)
                                    {
                                        if (folder.Environments.Count > 0)
                                        {
                                            // Environments are counted only when the list has
                                            // entries. Each environment's variable count is added
                                            // whenever its list is non-null.
                                            int_Environments = int_Environments + folder.Environments.Count;
                                            foreach (CBEnvironment environment in folder.Environments)
                                            {
                                                outputStatistics.AppendLine(" - Environment: " + environment.Name);
                                                if (environment.EnvironmentVariables != null)
                                                {
                                                    int_EnvironmentVariables = int_EnvironmentVariables + environment.EnvironmentVariables.Count;
                                                }
                                            }
                                        }
                                    }
                                    if (folder.Projects != null)
                                    {
                                        // Projects, packages and package connections are counted
                                        // from the full collection size even when it is empty,
                                        // which adds 0.
                                        int_Projects = int_Projects + folder.Projects.Count;
                                        foreach (CBProject project in folder.Projects)
                                        {
                                            outputStatistics.AppendLine(" - Project: " + project.Name);
                                            if (project.Packages != null)
                                            {
                                                int_Packages = int_Packages + project.Packages.Count;
                                                foreach (CBPackage package in project.Packages)
                                                {
                                                    outputStatistics.AppendLine("   - Package: " + package.Name);
                                                    if (package.Connections != null)
                                                    {
                                                        // Count() is the LINQ extension; for an in-memory
                                                        // list it gives the same value as Count.
                                                        int_PackConnections = int_PackConnections + package.Connections.Count();
                                                        foreach (CBConnection connection in package.Connections)
                                                        {
                                                            outputStatistics.AppendLine("     - Package Connection: " + connection.Name);
                                                            if (connection.Parameters != null)
                                                            {
                                                                int_PackConParameters = int_PackConParameters + connection.Parameters.Count();
                                                                // This loop stops after its first pass. Each
                                                                // connection with at least one parameter adds
                                                                // exactly 1 to the literal counter and lists only
                                                                // its first parameter's name, and ValueState is not
                                                                // checked. A connection with 3 parameters adds 3 to
                                                                // int_PackConParameters but 1 to
                                                                // int_PackConParameterValuesIsLiterals.
                                                                foreach (CBParameter parm in connection.Parameters)
                                                                {
                                                                    outputStatistics.AppendLine("       - Package Connection Literal: " + parm.Name);
                                                                    int_PackConParameterValuesIsLiterals++;
                                                                    break; // Should break here.
                                                                }
                                                            }
                                                            if (connection.References != null)
                                                            {

                                                                // Connection references are counted in full and
                                                                // every reference name is listed. Mappings are
                                                                // summed only for references whose mapping list is
                                                                // non-null.
                                                                int_PackConReferences = int_PackConReferences + connection.References.Count();
                                                                foreach (CBReference reference in connection.References)
                                                                {
                                                                    outputStatistics.AppendLine("       - Package Connection Reference: " + reference.Name);
                                                                    if (reference.ReferenceMappings != null)
                                                                    {

                                                                        int_PackConReferenceMappings = int_PackConReferenceMappings + reference.ReferenceMappings.Count();
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }

                                                    if (package.Parameters != null)
                                                    {

                                                        int_PackParametes = int_PackParametes + package.Parameters.Count();
                                                        // Only Literal parameters are enumerated, and the
                                                        // loop breaks after the first. The counter therefore
                                                        // grows by 1 per package with at least one literal
                                                        // parameter, not by the number of literals. Example:
                                                        // parameters Literal, Literal and one of another
                                                        // state add 3 to int_PackParametes and 1 to the
                                                        // literal counter.
                                                        foreach (CBParameter parm in (from x in package.Parameters
                                                                                      where x.ValueState == ParameterValueState.Literal
                                                                                      select x))
                                                        {
                                                            outputStatistics.AppendLine("   - Package Parameter Literal: " + parm.Name);

                                                            int_PackParameterValueIsLiterals++;
                                                            break;
                                                        }
                                                    }
                                                    if (package.References != null)
                                                    {

                                                        // Every package reference is counted and listed; its
                                                        // mapping count is added only when ReferenceMappings
                                                        // is non-null.
                                                        int_PackReferences = int_PackReferences + package.References.Count();
                                                    
                                                    
                                                        foreach (CBReference reference in package.References)
                                                        {

                                                            outputStatistics.AppendLine("   - Package Reference: " + reference.Name);

                                                            if (reference.ReferenceMappings != null)
                                                            {
                                                                int_PackReferenceMappings = int_PackReferenceMappings + reference.ReferenceMappings.Count();
                                                            }
                                                        }
                                                    
                                                    }
                                                }
                                            }
                                            // The project branches require a non-empty collection
                                            // before counting, unlike the package branches above.
                                            // The totals are the same because an empty collection
                                            // would add 0.
                                            if (project.Connections != null)
                                                if (project.Connections.Count > 0)
                                                {

                                                    int_ProjCons = int_ProjCons + project.Connections.Count;
                                                    foreach (CBConnection connection in project.Connections)
                                                    {
                                                        outputStatistics.AppendLine("   - Project Connection: " + connection.Name);
                                                        if (connection.Parameters != null)
                                                            if (connection.Parameters.Count > 0)
                                                            {
                                                                if (connection.Parameters.Count > 0)
                                                                {

                                                                    int_ProjConParameters = int_ProjConParameters + connection.Parameters.Count();
                                                                    // As with package connections, the loop breaks after
                                                                    // one parameter. Each project connection with
                                                                    // parameters adds 1 to the literal counter
                                                                    // regardless of ValueState.
                                                                    foreach (CBParameter parm in connection.Parameters)
                                                                    {
                                                                        outputStatistics.AppendLine("     - Project Connection Parameter Literal: " + parm.Name);

                                                                        int_ProjConParamValueIsLiterals++;
                                                                        break; // Should break here!!
                                                                    }
                                                                }
                                                            }
                                                        if (connection.References != null)
                                                            if (connection.References.Count > 0)
                                                            {

                                                                int_ProjConReferences = int_ProjConReferences + connection.References.Count;
                                                                foreach (CBReference reference in connection.References)
                                                                {

                                                                    outputStatistics.AppendLine("     - Project Connection Reference: " + reference.Name);

                                                                    if (reference.ReferenceMappings != null)
                                                                    {

                                                                        int_ProjConReferenceMappings = int_ProjConReferenceMappings + reference.ReferenceMappings.Count();
                                                                    }
                                                                }
                                                            }
                                                    }
                                                }
                                            if (project.Parameters != null)
                                                if (project.Parameters.Count > 0)
                                                {

                                                    int_ProjParameters = int_ProjParameters + project.Parameters.Count;
                                                    // One Literal is enough: each project with at least
                                                    // one literal parameter adds 1, and only that first
                                                    // literal's name is listed.
                                                    foreach (CBParameter parm in (from p in project.Parameters
                                                                                  where p.ValueState == ParameterValueState.Literal
                                                                                  select p))
                                                    {
                                                        outputStatistics.AppendLine("   - Project Parameter Literal: " + parm.Name);

                                                        int_ProjParameterValueIsLiterals++;
                                                        break;
                                                    }
                                                }
                                            // Project references count every entry; mappings are
                                            // summed only for references whose mapping list is
                                            // non-null.
                                            if (project.References != null)
                                                if (project.References.Count > 0)
                                                {

                                                    int_ProjReferences = int_ProjReferences + project.References.Count;
                                                    foreach (CBReference reference in project.References)
                                                    {

                                                        outputStatistics.AppendLine("   - Project Reference: " + reference.Name);

                                                        if (reference.ReferenceMappings != null)
                                                        {
                                                            int_ProjReferenceMappings = int_ProjReferenceMappings + reference.ReferenceMappings.Count();
                                                        }
                                                    }
                                                }
                                        }
                                    }
                                }
                            }



                        }
                }
            }
            // Folders are counted after the walk; the null-conditional chain gives 0 when CBIS,
            // Catalog or Folders is null.
            int_Folders = server.CBIS?.Catalog?.Folders?.Count() ?? 0;
            int_SCCPAC = int_Folders;
            // Scriptable artifacts add folders, environments, projects, the four literal counters
            // and the four reference counters. Parameter totals, mappings, packages, connections
            // and environment variables are left out. Example: 1 folder, 1 environment, 2
            // projects, 1 project literal and 3 project references, with everything else 0, give
            // 1+1+2+1+3 = 8.
            int_Total = int_Folders + int_Environments + int_Projects + int_ProjParameterValueIsLiterals + int_ProjConParamValueIsLiterals + int_PackParameterValueIsLiterals + int_PackConParameterValuesIsLiterals + int_ProjReferences + int_ProjConReferences + int_PackReferences + int_PackConReferences;
            // Clearing the shared buffer discards the previous report. A caller still holding the
            // StringBuilder from an earlier call sees the new text.
            CatStats.Clear();
            CatStats.AppendLine("1" + " Server Instance: " + server.Name);
            // The integration server and catalog lines are fixed text with a count of 1; only the
            // server instance line varies, by name.
            CatStats.AppendLine("1" + " Integration Server: IS");
            CatStats.AppendLine("1" + " SSIS Catalog: SSISDB");
            CatStats.AppendLine("");
            CatStats.AppendLine("Scriptable artifacts: " + int_Total.ToString());
            CatStats.AppendLine("");
            CatStats.AppendLine("[Load time: " + diffSeconds.ToString() + " seconds]");
            CatStats.AppendLine("");
            // The SCCPAC line repeats the folder count.
            CatStats.AppendLine(int_SCCPAC.ToString() + " SCCPAC Files");
            CatStats.AppendLine("");
            CatStats.AppendLine(int_Folders.ToString() + " Folders");
            CatStats.AppendLine("");
            CatStats.AppendLine(" - " + int_Projects.ToString() + " Projects");
            CatStats.AppendLine("");
            CatStats.AppendLine("   - " + int_ProjParameters.ToString() + " Project Parameters");
            CatStats.AppendLine("     - " + int_ProjParameterValueIsLiterals.ToString() + " Project Parameter Literals");
            CatStats.AppendLine("");
            CatStats.AppendLine("   - " + int_ProjReferences.ToString() + " Project References");
            CatStats.AppendLine("     - " + int_ProjReferenceMappings.ToString() + " Project Reference Mappings");
            CatStats.AppendLine("");
            CatStats.AppendLine("   - " + int_ProjCons.ToString() + " Project Connections");
            CatStats.AppendLine("     - " + int_ProjConParameters.ToString() + " Project Connection Parameters");
            CatStats.AppendLine("       - " + int_ProjConParamValueIsLiterals.ToString() + " Project Connection Parameter Literals");
            CatStats.AppendLine("");
            CatStats.AppendLine("     - " + int_ProjConReferences.ToString() + " Project Connection References");
            CatStats.AppendLine("       - " + int_ProjConReferenceMappings.ToString() + " Project Connection Reference Mappings");
            CatStats.AppendLine("");
            CatStats.AppendLine("   - " + int_Packages.ToString() + " Packages");
            CatStats.AppendLine("");
            CatStats.AppendLine("     - " + int_PackParametes.ToString() + " Package Parameters");
            CatStats.AppendLine("       - " + int_PackParameterValueIsLiterals.ToString() + " Package Parameter Literals");
            CatStats.AppendLine("");
            CatStats.AppendLine("     - " + int_PackReferences.ToString() + " Package References");
            CatStats.AppendLine("       - " + int_PackReferenceMappings.ToString() + " Package Reference Mappings");
            CatStats.AppendLine("");
            CatStats.AppendLine("     - " + int_PackConnections.ToString() + " Package Connections");
            CatStats.AppendLine("       - " + int_PackConParameters.ToString() + " Package Connection Parameters");
            CatStats.AppendLine("         - " + int_PackConParameterValuesIsLiterals.ToString() + " Package Connection Parameter Literals");
            CatStats.AppendLine("");
            CatStats.AppendLine("       - " + int_PackConReferences.ToString() + " Package Connection References");
            CatStats.AppendLine("         - " + int_PackConReferenceMappings.ToString() + " Package Connection Reference Mappings");
            CatStats.AppendLine("");
            CatStats.AppendLine(" - " + int_Environments.ToString() + " Environments");
            CatStats.AppendLine("   - " + int_EnvironmentVariables.ToString() + " Environment Variables");
            CatStats.AppendLine("");
            // The per-item listing gathered during the walk is appended last, after all totals.
            CatStats.AppendLine(outputStatistics.ToString());
            return CatStats;
        }
        /// <summary>
        /// Rebuilds a CBServer from connection and stores it in slot 0 if its Name matches slot 0's
        /// server, otherwise in slot 1. It then passes the server through returnCBIS and logs the
        /// load time. The server parameter is a local reference, so the caller's variable still
        /// points to the old object. Unlike returnCBServer, it builds no statistics and rethrows
        /// the original exception.
        /// </summary>
        public void refreshCBServer(SqlConnection connection, CBServer server, bool populateProjects, Font BaseFont, DateTime startTime, CBCatalog.CATALOGBASE_APPLICATION application = CBCatalog.CATALOGBASE_APPLICATION.Other)
        {
            method = "returnCBServer [CBServer]";
            // server.Name is read before the try, so a null server throws here without logging.
            msg = "Starting - connection.DataSource: " + connection.DataSource + " server: " + server.Name + " populateProjects == " + populateProjects;
            this.level = LevelType.Trace;
            this.eventtype = KLogMessage.EventType.DILM_Informational;
            if (this.opt.LogDepth >= KLogMessage.LogDepth.Info)
            {
                klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                klog.writeOneLog(klm, CatalogCompareTelemetry);
            }


            // Reference comparison: the index is 0 only when server is the very object in Server0,
            // and 1 for anything else, including an unrelated object.
            int serverIndex = (server == Server0) ? 0 : 1;

            int totalSeconds = 0;
            int rounded = 0;
            string strValue = string.Empty;

            try
            {
                clock = startTime;

                string instanceName = connection.DataSource;
                string path = "\\" + CBUtil.returnPathSafeName(instanceName, "path") + "\\";

                msg = "Added instance name: " + instanceName;
                if (this.opt.LogDepth >= KLogMessage.LogDepth.Verbose)
                {
                    klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                    klog.writeOneLog(klm, CatalogCompareTelemetry);
                }


                // Builds a new CBServer rather than reloading the old one. populateProjects and
                // application pass through, with serverIndex from the comparison above.
                server = new CBServer(this.opt, instanceName, connection, path, this.klog, populateProjects, serverIndex, BaseFont, application);

                msg = "Instance: " + instanceName + " added.";
                if (this.opt.LogDepth >= KLogMessage.LogDepth.Verbose)
                {
                    klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                    klog.writeOneLog(klm, CatalogCompareTelemetry);
                }


                // The slot is chosen by Name, not by serverIndex. If both slots were loaded from
                // instances with the same name, a refresh of Server1 lands in slot 0. _cbserver0
                // must be set, or this throws and goes to the catch.
                if (_cbserver0.Name == server.Name)
                {
                    _cbserver0 = server;
                }
                else
                {
                    _cbserver1 = server;
                }

                // returnCBIS hands back server.CBIS after logging, so this assignment keeps the
                // same object. A failure inside it goes to the catch below.
                server.CBIS = returnCBIS(server);
            }
            catch (Exception ex)
            {
                // In this catch, server may already refer to the rebuilt instance, so the
                // telemetry reports that instance's name.
                totalSeconds = (int)(DateTime.Now - clock).TotalSeconds;

                msg = "Error Message: " + ex.Message;
                method = "returnCBServer";
                this.eventtype = KLogMessage.EventType.DILM_Informational;
                this.level = LevelType.Error;
                klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                klog.writeOneLog(klm, CatalogCompareTelemetry);

                this.level = LevelType.Telemetry;
                rounded = totalSeconds;
                strValue = "Load Time: " + rounded + ((rounded == 1) ? " second" : " seconds");
                msg = strValue + " for connection.DataSource: " + connection.DataSource + " server: " + server.Name + " populateProjects == " + populateProjects;
                klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                klog.writeOneLog(klm, CatalogCompareTelemetry);

                // Rethrows with throw, keeping the original exception and its stack trace.
                throw;
            }

            // Load time covers the slot assignment and returnCBIS, truncated to whole seconds from
            // the caller's startTime.
            totalSeconds = (int)(DateTime.Now - clock).TotalSeconds;

            msg = "Completed - connection.DataSource: " + connection.DataSource + " server: " + server.Name + " populateProjects == " + populateProjects;
            method = "returnCBServer";
            this.level = LevelType.Trace;
            this.eventtype = KLogMessage.EventType.DILM_Informational;
            if (this.opt.LogDepth >= KLogMessage.LogDepth.Info)
            {
                klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                klog.writeOneLog(klm, CatalogCompareTelemetry);
            }

            this.level = LevelType.Telemetry;
            rounded = totalSeconds;
            strValue = "Load Time: " + rounded + ((rounded == 1) ? " second" : " seconds");
            msg = strValue + " for connection.DataSource: " + connection.DataSource + " server: " + server.Name + " populateProjects == " + populateProjects;
            klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
            klog.writeOneLog(klm, CatalogCompareTelemetry);
        }
        /// <summary>
        /// Logs around a call to returnCatalog for the server's CBIS and returns that same CBIS
        /// object. server.Name is read before the try, so a null server throws without logging. An
        /// exception from returnCatalog is logged at Error and rethrown.
        /// </summary>
        private CBIS returnCBIS(CBServer server)
        {
            method = "returnCBIS for server: " + server.Name;
            msg = "Starting";
            this.level = LevelType.Trace;
            this.eventtype = KLogMessage.EventType.DILM_Informational;
            if (this.opt.LogDepth >= KLogMessage.LogDepth.Info)
            {
                klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                klog.writeOneLog(klm, CatalogCompareTelemetry);
            }


            CBIS cbis = server.CBIS;

            try
            {
                // If server.CBIS is null, returnCatalog throws on cbis.Server before its own try,
                // and that exception is logged by this catch.
                returnCatalog(cbis);
            }
            catch (Exception ex)
            {
                method = "returnCBIS";
                msg = "Error Message: " + ex.Message;
                this.eventtype = KLogMessage.EventType.DILM_Informational;
                this.level = LevelType.Error;
                klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                klog.writeOneLog(klm, CatalogCompareTelemetry);

                throw;
            }

            method = "returnCBIS for server: " + server.Name;
            msg = "Completed.";
            this.level = LevelType.Trace;
            this.eventtype = KLogMessage.EventType.DILM_Informational;
            if (this.opt.LogDepth >= KLogMessage.LogDepth.Info)
            {
                klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                klog.writeOneLog(klm, CatalogCompareTelemetry);
            }


            return cbis;
        }
        /// <summary>
        /// Returns cbis.Catalog, writing trace messages before and after, and changes nothing in
        /// cbis. cbis and cbis.Server must be non-null, because cbis.Server.Name is read at entry
        /// outside the try.
        /// </summary>
        private CBCatalog returnCatalog(CBIS cbis)
        {
            method = "returnCatalog for server: " + cbis.Server.Name;
            msg = "Starting";
            this.level = LevelType.Trace;
            this.eventtype = KLogMessage.EventType.DILM_Informational;
            if (this.opt.LogDepth >= KLogMessage.LogDepth.Info)
            {
                klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                klog.writeOneLog(klm, CatalogCompareTelemetry);
            }


            // The catalog is read before the try; a null cbis.Catalog is returned as null rather
            // than raising an error.
            CBCatalog cat = cbis.Catalog;

            try
            {

                method = "returnCatalog";
                msg = "Added CBIS for server: " + cbis.Server.Name;
                this.level = LevelType.Trace;
                this.eventtype = KLogMessage.EventType.DILM_Informational;
                if (this.opt.LogDepth >= KLogMessage.LogDepth.Verbose)
                {
                    klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                    klog.writeOneLog(klm, CatalogCompareTelemetry);
                }
            }
            catch (Exception ex)
            {
                method = "returnCatalog for server: " + cbis.Server.Name;
                msg = "Error Message: " + ex.Message;
                this.eventtype = KLogMessage.EventType.DILM_Informational;
                this.level = LevelType.Error;
                klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                klog.writeOneLog(klm, CatalogCompareTelemetry);

                throw;
            }

            method = "returnCatalog for server: " + cbis.Server.Name;
            msg = "Starting";
            this.level = LevelType.Trace;
            this.eventtype = KLogMessage.EventType.DILM_Informational;
            if (this.opt.LogDepth >= KLogMessage.LogDepth.Info)
            {
                klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                klog.writeOneLog(klm, CatalogCompareTelemetry);
            }

            return cat;
        }
        /// <summary>
        /// Walks the catalog's folders, replacing each folder's Projects with the result of
        /// returnProjects and its Environments with the result of returnEnvironments. It returns a
        /// new list holding the same folder objects in catalog order, or an empty list when Folders
        /// is null or empty. catalog.IS.Server must be reachable, since its Name is read at entry
        /// and after the walk.
        /// </summary>
        private List<CBFolder> returnFolders(CBCatalog catalog)
        {
            msg = "Starting";
            method = "returnFolders for server: " + catalog.IS.Server.Name;
            this.level = LevelType.Trace;
            this.eventtype = KLogMessage.EventType.DILM_Informational;
            if (this.opt.LogDepth >= KLogMessage.LogDepth.Info)
            {
                klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                klog.writeOneLog(klm, CatalogCompareTelemetry);
            }

            List<CBFolder> xfolders = new List<CBFolder>();

            try
            {

                string catalogPath = catalog.IS.Server.Name + "\\" + catalog.Name;

                if (catalog.Folders != null && catalog.Folders.Count > 0)
                {
                    msg = "Folders.Count: " + catalog.Folders.Count;
                    if (this.opt.LogDepth >= KLogMessage.LogDepth.Verbose)
                    {
                        klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                        klog.writeOneLog(klm, CatalogCompareTelemetry);
                    }

                    // Folders are visited in collection order; at Verbose depth, each folder's
                    // project count is logged before replacement.
                    foreach (CBFolder folder in catalog.Folders)
                    {
                        string folderPath = catalogPath + "\\" + folder.Name;

                        if (folder.Projects != null)
                        {
                            msg = folder.Name + ".Projects.Count: " + folder.Projects.Count;
                            if (this.opt.LogDepth >= KLogMessage.LogDepth.Verbose)
                            {
                                klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                                klog.writeOneLog(klm, CatalogCompareTelemetry);
                            }

                            // Projects are replaced only when the list is non-empty; an empty list
                            // is kept as it is.
                            if (folder.Projects.Count > 0)
                            {
                                string projectPath = folderPath + "\\Projects";

                                folder.Projects = returnProjects(folder);
                            }
                        }

                        // Environments are replaced whenever the list is non-null, even when it is
                        // empty.
                        if (folder.Environments != null)
                        {
                            folder.Environments = returnEnvironments(folder);
                        }

                        // Folders are changed in place, so the catalog's own folder objects carry
                        // the replaced collections whether or not the caller uses the returned
                        // list.
                        xfolders.Add(folder);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from returnProjects or returnEnvironments, is logged
                // at Error and rethrown. Folders already processed keep their replaced
                // collections.
                method = "returnFolders";
                msg = "Error Message: " + ex.Message;
                this.eventtype = KLogMessage.EventType.DILM_Informational;
                this.level = LevelType.Error;
                klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                klog.writeOneLog(klm, CatalogCompareTelemetry);

                throw;
            }

            // The count equals the number of catalog folders visited, since every visited folder
            // is added.
            msg = "Completed. Added " + xfolders.Count + " folders to catalog";
            method = "returnFolders for server: " + catalog.IS.Server.Name;
            this.eventtype = KLogMessage.EventType.DILM_Informational;
            this.level = LevelType.Trace;
            if (this.opt.LogDepth >= KLogMessage.LogDepth.Info)
            {
                klm = new KLogMessage(this.sourceClass, method, msg, this.level, this.eventtype, KLogMessage.LogDepth.Trace);
                klog.writeOneLog(klm, CatalogCompareTelemetry);
            }

            return xfolders;
        }
    }
}
