/*
 * Represents one connection found under a project or a package. It holds the connection's name in
 * several escaped forms, its folder path, its parent objects and the ids that link it to other
 * catalog objects. The internal constructor fills these from the parent project, the optional
 * package and the raw name. The static getConnection turns a path string back into a connection
 * already held by its parent, matching on Path. The two private helpers copy each entry of
 * Parameters into a new CBParameter. Every step reports progress through klog, with the parts of
 * each message built in scratch fields that the instance methods share.
 */
using ALog;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;

namespace CatalogBase
{
    /// <summary>
    /// DefaultProperty tells a designer such as a property grid to select Name first, and ToString
    /// also returns Name, so a connection is shown by its true name.
    /// </summary>
    [DefaultProperty(name: ("Name"))]
    public class CBConnection
    {
        /// <summary>
        /// The CBConnection object represents an SSIS project or package connection.
        /// </summary>

        private const string TelemetryTable = "http://telemetry.example/tables/CatalogCompareTelemetry";

        ALog.KLog klog;
        /// <summary>
        /// klm, sourceClass, method, msg, eventtype and level are scratch state shared by all
        /// instance methods. Each log step overwrites them before building a KLogMessage, so any
        /// new log step must set every part it uses and not rely on values left behind by an
        /// earlier call.
        /// </summary>
        ALog.KLogMessage klm;
        string sourceClass;
        string method;
        string msg;
        ALog.KLogMessage.EventType eventtype;
        ALog.KLogMessage.LevelType level;


        /// <summary>
        /// Its LogDepth decides which log entries are written, so the constructor assigns it before
        /// its first log check reads it.
        /// </summary>
        public CBOptions Opt { get; set; }
        //True name, as per metadata database
        public string Name { get; set; }
        //name to be used for any file reference
        public string FileSafeName { get; set; }
        //name to be used in a directory path
        public string PathSafeName { get; set; }
        //name to be used as a parameter in a query
        public string QuerySafeName { get; set; }
        //name to be used in a "name like <x>" portion of a query
        public string QuerySearchName { get; set; }
        //Project or Package scoped object?
        public ConnectionManagerScope Scope { get; set; }

        /// <summary>
        /// Set from PackageId in the constructor: -1 gives Project and any other id gives Package.
        /// The members carry explicit numbers, so casting to int gives 30 or 20, not their
        /// declaration positions.
        /// </summary>
        public enum ConnectionManagerScope
        {
            Package = 30,
            Project = 20
        }

        //File path for this connection
        public string Path { get; set; }
        //Project parent
        public CBProject Project { get; set; }
        //Package parent, where appropriate
        public CBPackage Package { get; set; }

        /// <summary>
        /// Not created by the constructor, so it stays null until a caller assigns a list; both
        /// parameter helpers enumerate it.
        /// </summary>
        public List<CBParameter> Parameters { get; set; }
        public List <CBParameterOverride> ParameterOverrides{ get; set; }

        /// <summary>
        /// Both are created new in the constructor. CatalogBaseObject is created last, after every
        /// other field is set, and receives this connection.
        /// </summary>
        public CBComparison Comparison { get; set; }
        public CBObject CatalogBaseObject { get; set; }

        //Ids used for linking objects throughoout this project type
        public long FolderId { get; set; }
        /// <summary>
        /// Copied from the parent project and package. PackageId is -1 when there is no package,
        /// and Scope is derived from it.
        /// </summary>
        public long ProjectId { get; set; }
        public long PackageId { get; set; }

        /// <summary>
        /// Not set by the constructor; it stays null until assigned.
        /// </summary>
        public List<CBReference> References { get; set; }

        /// <summary>
        /// Both values are handed on to every CBParameter that the helpers create.
        /// </summary>
        public string LogFileFolder { get; set; }
        public string LogFileName { get; set; }

        //Constructor
        internal CBConnection(CBOptions opt,
                                CBProject project, 
                                CBPackage package, 
                                string name,
                                SqlConnection connection,
                                string path,
                                string logFileFolder,
                                string logFileName,
                                ALog.KLog klog,
                                Font BaseFont)
        {
            //Set options, no logging because they include debug flag
            this.Opt = opt;
            this.klog = klog;
            sourceClass = "CBConnection";
            method = "Constructor (fastload project)";
            msg = "Initializing CBConnection: " + name;
            eventtype = KLogMessage.EventType.Trace;
            level = KLogMessage.LevelType.Info;
            // This entry and the completion entry are written only when Opt.LogDepth reaches
            // Method. The error entry in the catch below is written at any depth.
            if (Opt.LogDepth >= KLogMessage.LogDepth.Method)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, TelemetryTable);
            }

            //Now do everything else
            try
            {
                // All setup runs inside one try. If a step throws, for example on a null project
                // or project.Folder, the exception is logged and not rethrown, and every field
                // after the failing step keeps its default.
                this.LogFileFolder = logFileFolder;
                this.LogFileName = logFileName;
                this.Opt = opt;
                this.FolderId = project.Folder.FolderId;
                this.ProjectId = project.ProjectId;
                // A null package gives -1, which Scope below turns into Project.
                this.PackageId = package != null ? package.PackageId : -1;
                this.Name = name;
                // Each escaped form comes from CBUtil with a kind tag. Only the path form is used
                // again here, to build Path; the other three are just stored.
                this.PathSafeName = CBUtil.returnPathSafeName(name, "path");
                this.QuerySafeName = CBUtil.returnQuerySafeName(name, "connection");
                this.QuerySearchName = CBUtil.returnQuerySearchName(name, "connection");
                this.FileSafeName = CBUtil.returnFileSafeName(name, "connection");
                // Example: a null package gives PackageId -1 and scope Project; a package with
                // PackageId 7 gives scope Package.
                this.Scope = (PackageId == -1) ? ConnectionManagerScope.Project : ConnectionManagerScope.Package;
                this.Project = project;
                this.Package = package;
                // The path argument is joined directly to the safe name, so it must already end in
                // a backslash. For example, ...\Connections\ plus safe name Src gives
                // ...\Connections\Src\. getConnection later matches on this exact string.
                this.Path = path + PathSafeName + @"\";
                this.Comparison = new CBComparison();
                this.CatalogBaseObject = new CBObject(this);
            }
            catch (Exception e)
            {
                sourceClass = "CBConnection";
                method = "Constructor (fastload project)";
                msg = "Error: " + e.Message;
                eventtype = KLogMessage.EventType.Trace;
                level = KLogMessage.LevelType.Info;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, TelemetryTable);
            }

            // The completion entry is written even when the catch above has run.
            sourceClass = "CBConnection";
            method = "Constructor (fastload project)";
            msg = "Initialization completed for CBConnection: " + name;
            eventtype = KLogMessage.EventType.Trace;
            level = KLogMessage.LevelType.Info;
            if (Opt.LogDepth >= KLogMessage.LogDepth.Method)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, TelemetryTable);
            }
        }

        public override string ToString()
        {
            return this.Name;
        }



        /// <summary>
        /// Appends one new CBParameter, built from each existing entry's values, to Parameters, so
        /// a list of n entries ends with 2n. A null Parameters throws; the catch logs this and the
        /// method does not rethrow.
        /// </summary>
        private void addProjectConnectionParameters(string folderName, string projectName, SqlConnection connection, string path, Font BaseFont)
        {
            sourceClass = "CBConnection";
            method = "addProjectConnectionParameters";
            msg = "Starting";
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Trace;
            if (Opt.LogDepth >= KLogMessage.LogDepth.Method)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, TelemetryTable);
            }

            try
            {
                path = path + "Project Connection Parameters\\";
                string folderNameQuery = CBUtil.returnQuerySafeName(folderName, "folder");
                string projectNameQuery = CBUtil.returnQuerySafeName(projectName, "project");

                // ToList takes a snapshot first, so Add can run inside the loop without breaking
                // the enumeration, and new entries are not visited again.
                foreach (CBParameter parameter in this.Parameters.ToList())
                {
                    CBParameter param = new CBParameter(Opt, parameter.Project, parameter.Name, parameter.ReferencedVariableName, parameter.DesignDefaultValue, parameter.DefaultValue, parameter.SensitiveDefaultValue, parameter.ValueState, parameter.ValueSet, parameter.Sensitive, parameter.DataType, parameter.Path, LogFileFolder, LogFileName, klog, BaseFont, parameter.ParameterId, parameter.ParameterScope, parameter.Connection, parameter.PackageId, parameter.Package);
                    this.Parameters.Add(param);
                }
            }
            catch (Exception ex)
            {
                // The failure is logged at Error level, but only when LogDepth reaches Method, and
                // is then swallowed.
                sourceClass = "CBConnection";
                method = "addProjectConnectionParameters";
                msg = "Error Message: " + ex.Message;
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Trace;
                if (Opt.LogDepth >= KLogMessage.LogDepth.Method)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                    klog.writeOneLog(klm, TelemetryTable);
                }
            }
            sourceClass = "CBConnection";
            method = "addProjectConnectionParameters";
            msg = "Completed.";
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Trace;
            if (Opt.LogDepth >= KLogMessage.LogDepth.Method)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, TelemetryTable);
            }
        }

        /// <summary>
        /// Performs the same copying as the project helper, for a package connection. this.Package
        /// must be non-null, because its Name is read before the try. The klog parameter hides the
        /// field, so logging here goes to the logger passed in.
        /// </summary>
        private void addPackageConnectionParameters(string folderName, string projectName, string packageName, SqlConnection connection, string path, Font BaseFont, KLog klog)
        {
            method = "addPackageConnectionParameters for " + this.Package.Name + "." + this.Name;
            sourceClass = "CBConnection";
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Schema;
            if (Opt.LogDepth >= KLogMessage.LogDepth.Method)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, TelemetryTable);
            }


            try
            {
                path = path + "Package Connection Parameters\\";
                string folderNameQuery = CBUtil.returnQuerySafeName(folderName, "folder");
                string projectNameQuery = CBUtil.returnQuerySafeName(projectName, "project");
                string packageNameQuery = CBUtil.returnQuerySafeName(packageName, "package");
                foreach (CBParameter parameter in this.Parameters.ToList())
                {
                    CBParameter param = new CBParameter(Opt, parameter.Project, parameter.Name, parameter.ReferencedVariableName, parameter.DesignDefaultValue, parameter.DefaultValue, parameter.SensitiveDefaultValue, parameter.ValueState, parameter.ValueSet, parameter.Sensitive, parameter.DataType, parameter.Path, LogFileFolder, LogFileName, klog, BaseFont, parameter.ParameterId, parameter.ParameterScope, parameter.Connection, parameter.PackageId, parameter.Package);
                    this.Parameters.Add(param);
                }
                // The count is taken after copying, so a connection that starts with 3 parameters
                // reports 6.
                msg = "Completed. Added " + this.Parameters.Count + " project parameters";
                if (Opt.LogDepth >= KLogMessage.LogDepth.Method)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                    klog.writeOneLog(klm, TelemetryTable);
                }

            }
            catch (Exception ex)
            {
                // Unlike the project helper, a failure here is always logged. It is then rethrown
                // as a new Exception whose message holds the class, method, error text and
                // connection name.
                method = "addPackageConnectionParameters for " + this.Package.Name + "." + this.Name;
                sourceClass = "CBConnection";
                msg = string.Format("{0}.{1}.Error Message: {2} for package connection {3}\n ", sourceClass, method, ex.Message, Name);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Schema;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, TelemetryTable);
                throw new Exception(msg);
            }
            msg = "Completed. Added " + this.Parameters.Count + " package parameters";
            method = "addPackageConnectionParameters for package connection" + this.Package.Name + "." + this.Name;
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Schema;
            // The closing entry needs only Object depth, not Method.
            if (Opt.LogDepth >= KLogMessage.LogDepth.Object)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, TelemetryTable);
            }

        }

        /// <summary>
        /// CBUtil.parsePath cuts the path down to its project and package prefixes, and the parents
        /// are fetched through CBProject.getProject and CBPackage.getPackage. The method returns
        /// the connection whose Path equals the given path exactly, or null when List.Find matches
        /// nothing. It logs through locals because a static method cannot use the instance scratch
        /// fields.
        /// </summary>
        public static CBConnection getConnection(string path, CBServer cbserver, CBOptions opt, KLog klog)
        {
            string method;
            string sourceClass = "CBConnection";
            string msg;
            KLogMessage.LevelType level;
            KLogMessage.EventType eventtype;


            method = "gettConnection for " + path;
            sourceClass = "CBConnection";
            msg = "Starting";
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Trace;
            if (opt.LogDepth >= KLogMessage.LogDepth.Object)
            {
                var klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, TelemetryTable);
            }

            try
            {
                string projectPath = CBUtil.parsePath(path, "project") + @"\";
                CBProject p = CBProject.getProject(path, cbserver, opt, klog);
                CBPackage package = CBPackage.getPackage(CBUtil.parsePath(path, "package") + @"\", cbserver, opt, klog);

                // A path that contains the text Package Connections is looked up in the package's
                // list; any other path is looked up in the project's list.
                string connType = path.Contains("Package Connections") ? "package connection" : "project connection";
                if (connType == "package connection")
                {
                    return package.Connections.Find(c => c.Path == path);
                }
                else
                {
                    return p.Connections.Find(c => c.Path == path);
                }

            }
            catch (Exception e)
            {
                // Any failure, including one from the parent lookups, is always logged at Error
                // level and then rethrown as a new Exception with the formatted message.
                method = "gettConnection for " + path;
                sourceClass = "CBConnection";
                msg = string.Format("{0}.{1}\nError Message: {2}", sourceClass, method, e.Message);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Trace;
                var klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, TelemetryTable);
                throw new Exception(msg);
            }
        }
    }

}
