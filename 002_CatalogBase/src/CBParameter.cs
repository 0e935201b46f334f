/*
 * Holds one catalog parameter of project, package or connection scope. It derives the parameter's
 * safe names, tree-node font, display string and tree path, and emits T-SQL that clears a
 * parameter value in SSISDB. The constructor fills the properties and then calls
 * setParameterNodeProperties, which reads ValueState, Sensitive and the stored values to pick the
 * font and extend Path. For referenced values, the constructor next matches entries in the shared
 * CBCatalog.ParameterMappings list and adds one CBValueEverywhereReference per distinct mapping
 * under the updated Path. The static script methods use no instance state and pass every name
 * through sqlLiteral before formatting it into a SQL template.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Text;
using Microsoft.Win32;
using ALog;
using Microsoft.Data.SqlClient;

using Microsoft.Identity.Client;

namespace CatalogBase
{
    // Mostly a data holder whose auto-properties are filled once by the constructor.
    // DefaultProperty makes Name the property a property grid selects first.
    [DefaultProperty("Name")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa", Name = "CatalogCompare", Version = "1.5.2.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2", Name = "CatCompare", Version = "0.5.2.1")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3", Name = "CatalogBrowser", Version = "0.5.1.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda", Name = "CatBrowser", Version = "0.1.1.0")]
    public class CBParameter
    {
        // Says where the effective value comes from. Design takes DesignDefaultValue, Literal
        // takes DefaultValue and Referenced takes ReferencedVariableName, and
        // setParameterNodeProperties also picks the node font from it.
        public enum ParameterValueState { Design = 0, Literal = 1, Referenced = 2 }
        public string Name { get; set; }
        public string ParameterName { get; set; }
        public Int16 ParameterObjectType { get; set; }              // 20 Project, 30 Package
        // Starts at 20 and is not changed by the constructor, unlike ParameterObjectType, which
        // the constructor computes from the scope.
        public Int16 ObjectType { get; set; } = 20;
        public string DisplayName { get; set; }
        // These safe-name variants are all derived from Name by CBUtil helpers in the constructor;
        // DisplayName is just Name.
        public string FileSafeName { get; set; }
        public string PathSafeName { get; set; }
        public string QuerySafeName { get; set; }
        public string PrintSafeName { get; set; }
        public string ParameterSafeName { get; set; }
        // The environment variable name used when ValueState is Referenced. It is shown in place
        // of a value and is one of the keys used to match parameter mappings.
        public string ReferencedVariableName { get; set; }
        public bool ValueSet { get; set; }
        public bool Required { get; set; }
        public bool Sensitive { get; set; }
        public object DesignDefaultValue { get; set; }
        public object DefaultValue { get; set; }
        public object SensitiveDefaultValue { get; set; }
        public bool IsCM { get; set; }          // IS Custom Method Parameter
        public string Path { get; set; }
        public object Tag { get; set; }

        // Looked up in CBCatalog.Packages by PackageId rather than taken from the package
        // constructor argument. It stays null when PackageId is -1 or no package matches.
        public CBPackage Package { get; set; }
        public CBProject Project { get; set; }
        public CBConnection Connection { get; set; }

        public string DataType { get; set; }
        public string BaseDataType { get; set; }
        public bool IsNumericDataType { get; set; }

        public CBComparison Comparison { get; set; }
        public CBObject CatalogBaseObject { get; set; }
        // Ends up as the catalog reference of the last distinct mapping added by the constructor.
        public CBReference Reference { get; set; }

        public ParameterValueState ValueState { get; set; }
        // Built by setParameterNodeProperties as PathSafeName, then an optional " [DataType]",
        // then a value suffix that depends on Sensitive and ValueState.
        public string ParameterValueString { get; set; }
        public string ParameterValueDisplayString { get; set; }
        // Copied from the source chosen by ValueState, so for Referenced it holds the variable
        // name, not a value.
        public object ParameterValue { get; set; }

        public CBOptions Options { get; set; }

        public Font BaseFont { get; set; }
        // The initializers give usable fonts from the system default. The constructor replaces all
        // four with variants of the supplied base font.
        private Font nrm = SystemFonts.DefaultFont;
        private Font it = new Font(SystemFonts.DefaultFont, FontStyle.Italic);
        private Font und = new Font(SystemFonts.DefaultFont, FontStyle.Underline);
        private Font bld = new Font(SystemFonts.DefaultFont, FontStyle.Bold);

        public Int64 ProjectId { get; set; }
        public Int64 PackageId { get; set; }
        public Int64 ParameterId { get; set; }
        public CBReference.EnumReferenceScope ParameterScope { get; set; }
        // The numeric value of ParameterScope, stored by the constructor through Convert.ToInt32.
        public Int32 ParameterScopeEnum { get; set; }
        public string targetLogTable { get; set; }
        public string FolderValueString { get; set; }
        // Created lazily, so it stays null for parameters that are not Referenced or that have no
        // matching mapping.
        public List<CBValueEverywhereReference> ValuesEverywhereReferences { get; set; }

        // Builds the parameter in a fixed order: fonts, logging, ids and links, names and values,
        // node properties, then mapping references. packageId defaults to -1, which means no
        // package lookup is done.
        public CBParameter
            (
            CBOptions opt
            , CBProject project
            , string name
            , string referencedVariableName
            , object designDefaultValue
            , object defaultValue
            , object sensitiveValue
            , ParameterValueState state
            , bool valueSet
            , bool sensitive
            , string dataType
            , string path
            , string logFileFolder
            , string logFileName
            , KLog klog
            , Font baseFont
            , Int64 parameterId
            , CBReference.EnumReferenceScope parameterType
            , CBConnection connection
            , Int64 packageId = -1
            , CBPackage package = null
            )
        {
            // The fonts come first because setParameterNodeProperties assigns one of them to the
            // tree node.
            BaseFont = baseFont;
            nrm = BaseFont;
            it = new Font(BaseFont, FontStyle.Italic);
            und = new Font(BaseFont, FontStyle.Underline);
            bld = new Font(BaseFont, FontStyle.Bold);
            _logFileFolder = logFileFolder;
            _logFileName = logFileName;

            Options = opt;

            sourceClass = "CBParameter";
            method = "Constructor (FastLoad for " + parameterType.ToString() + ")";
            msg = "Initializing CBParameter: " + name;
            eventtype = KLogMessage.EventType.Telemetry;
            level = KLogMessage.LevelType.Debug;
            // A log is created here only when the depth reaches Execution. Otherwise a null klog
            // stays null until the catch block needs one.
            if (Options.LogDepth >= KLogMessage.LogDepth.Execution)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Minimum);
                if (klog == null)
                {
                    klog = new KLog(logFileFolder, logFileName, klm, targetLogTable);
                }
            }
            this.klog = klog;

            try
            {
                this.ProjectId = project.ProjectId;
                this.PackageId = packageId;
                this.ParameterId = parameterId;
                this.Project = project;
                // -1 is the "no package" marker. Any other id is resolved from the shared catalog
                // list, and a miss leaves Package null.
                if (PackageId>-1)
                {
                    this.Package = CBCatalog.Packages.Find(p => p.PackageId == this.PackageId);
                }
                this.Connection = connection;
                this.ParameterScope = parameterType;
                // Any scope whose enum name contains "Project" maps to 20 and every other scope
                // maps to 30. For example, ProjectConnection gives 20 and PackageConnection gives
                // 30.
                ParameterObjectType = (Int16)(ParameterScope.ToString().Contains("Project") ? 20 : 30);

                this.Name = name;
                this.Path = path;
                // The CBUtil helpers receive the same name with different context tags, so each
                // safe form can be rendered differently.
                this.PathSafeName = CBUtil.returnFileSafeName(name, "path");
                this.FileSafeName = CBUtil.returnFileSafeName(name, "parameter");
                this.QuerySafeName = CBUtil.returnQuerySafeName(name, "parameter");
                this.PrintSafeName = CBUtil.returnPrintSafeName(name, "parameter");
                this.ParameterSafeName = CBUtil.returnSqlParameterSafeName(name, "parameter");
                this.DisplayName = name;
                this.DesignDefaultValue = designDefaultValue;
                this.DefaultValue = defaultValue;
                this.SensitiveDefaultValue = sensitiveValue;
                this.ValueSet = valueSet;
                this.Sensitive = sensitive;
                this.DataType = dataType;
                this.BaseDataType = CBUtil.returnParameterDataType(this.DataType);
                this.IsNumericDataType = CBUtil.returnIsNumeric(this.DataType);
                // CatalogBaseObject must exist before setParameterNodeProperties runs, because
                // that method sets its Node font.
                this.Comparison = new CBComparison();
                this.CatalogBaseObject = new CBObject(this);

                // ValueState and ReferencedVariableName must be set before the next call, which
                // reads both to choose the font and build Path.
                this.ValueState = state;
                this.ReferencedVariableName = referencedVariableName;

                // This also rewrites Path to include this parameter's segment, and the reference
                // paths built below are appended to that new Path.
                setParameterNodeProperties(Path);

                this.ParameterScopeEnum = Convert.ToInt32(parameterType);
                // Mapping references are built only for Referenced values and only when the shared
                // mapping list has entries. Otherwise ValuesEverywhereReferences keeps its null
                // default.
                if (this.ValueState == ParameterValueState.Referenced  && CBCatalog.ParameterMappings != null && CBCatalog.ParameterMappings.Count > 0)
                {
                    List<CBParameterMapping> queryThis = null;
                    // Each case filters on scope, parameter id, project id, package id and
                    // variable name, and the Project and Package cases also require an empty
                    // ConnectionName. A scope outside these four cases leaves queryThis null, so
                    // nothing is added.
                    switch (ParameterScope)
                    {
                        case CBReference.EnumReferenceScope.Project:
                            queryThis = CBCatalog.ParameterMappings.FindAll(p =>
                                                                p.Scope == parameterType
                                                                && p.ParameterId == this.ParameterId
                                                                && p.ProjectId == this.ProjectId
                                                                && p.EnvironmentVariableName == this.ReferencedVariableName
                                                                && p.ConnectionName == ""
                                                                && p.PackageId == PackageId);
                            break;
                        case CBReference.EnumReferenceScope.ProjectConnection:
                            queryThis = CBCatalog.ParameterMappings.FindAll(p =>
                                                                p.Scope == parameterType
                                                                && p.ParameterId == this.ParameterId
                                                                && p.ProjectId == this.ProjectId
                                                                && p.EnvironmentVariableName == this.ReferencedVariableName
                                                                && p.ConnectionName == p.ConnectionName
                                                                && p.PackageId == PackageId);
                            break;
                        case CBReference.EnumReferenceScope.Package:
                            queryThis = CBCatalog.ParameterMappings.FindAll(p =>
                                                                p.Scope == parameterType
                                                                && p.ParameterId == this.ParameterId
                                                                && p.ProjectId == this.ProjectId
                                                                && p.EnvironmentVariableName == this.ReferencedVariableName
                                                                && p.ConnectionName == ""
                                                                && p.PackageId == PackageId);
                            break;
                        case CBReference.EnumReferenceScope.PackageConnection:
                            queryThis = CBCatalog.ParameterMappings.FindAll(p =>
                                                                p.Scope == parameterType
                                                                && p.ParameterId == this.ParameterId
                                                                && p.ProjectId == this.ProjectId
                                                                && p.EnvironmentVariableName == this.ReferencedVariableName
                                                                && p.ConnectionName == p.ConnectionName
                                                                && p.PackageId == PackageId);
                            break;
                    }
                    List<CBParameterMapping> foundTheseMappings = null;
                    if (queryThis != null && queryThis.Count > 0)
                    {
                        foundTheseMappings = new List<CBParameterMapping>();
                        foreach (CBParameterMapping pm in queryThis)
                        {
                            // Duplicates are detected by comparing ToString output, so two
                            // mappings with equal strings produce only one reference; the first
                            // one found is kept.
                            if (!foundTheseMappings.Any(m => m.ToString() == pm.ToString()))
                            {
                                foundTheseMappings.Add(pm);
                                if(ValuesEverywhereReferences==null)
                                {
                                    ValuesEverywhereReferences = new List<CBValueEverywhereReference>();
                                }
                                // The mapping's ReferenceId is resolved against
                                // CBCatalog.References, and each new match overwrites Reference.
                                CBReference cbr = CBCatalog.References.Find(r => r.ReferenceId == pm.ReferenceId);
                                Reference = cbr;
                                // The reference path nests under the parameter's updated Path. For
                                // example, a Path of F\P\BatchSize-->EnvVar\ and a reference named
                                // Prod give F\P\BatchSize-->EnvVar\Reference\Prod\.
                                string newpath = string.Format("{0}Reference\\{1}\\", Path, cbr.Name);
                                ValuesEverywhereReferences.Add(new CBValueEverywhereReference(Options, this, pm, newpath));
                            }
                        }
                    }
                }

                // The length check keeps Substring(0, 3) from throwing on short names.
                // "CM.Conn.Server" sets IsCM to true, while "CM" or "Cm.X" set it to false.
                if (this.Name.Length > 2)
                {
                    if (this.Name.Substring(0, 3) == "CM.")
                    {
                        this.IsCM = true;
                    }
                    else
                    {
                        this.IsCM = false;
                    }
                }
                else
                {
                    this.IsCM = false;
                }
            }
            catch (Exception e)
            {
                // The failure is logged but not rethrown, so the caller still gets an object;
                // properties after the failing step keep their defaults. The message is built as
                // folder.project.connection.name.
                msg = string.Format("{0}.{1}.Error Initializing CBParameter: {4}.{5}.{6}.{2} \r\nError message: {3}"
                    , sourceClass, method, name, e.Message, project.Folder.Name, project.Name, connection != null ? connection.Name : "<null>");
                eventtype = KLogMessage.EventType.Telemetry;
                level = KLogMessage.LevelType.Error;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Minimum);
                // A log is created here when none was passed in and none was made above, so errors
                // are written whatever the log depth.
                if (klog == null)
                {
                    klog = new KLog(logFileFolder, logFileName, klm, targetLogTable);
                    this.klog = klog;
                }
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // The summary uses the package argument rather than the looked-up Package property. It
            // also reuses whatever level and eventtype were assigned last: Debug after a normal
            // run, Error after a caught failure.
            msg = string.Format("Initialized Project: [{0}] Package: [{1}] Connection: [{2}] Parameter: [{3}]"
                , project.Name
                , package != null ? package.Name : "<null>"
                , connection != null ? connection.Name : "<null>"
                , Name);
            // The depth check here matches the one that created klog, so klog is not null when
            // this branch writes.
            if (Options.LogDepth >= KLogMessage.LogDepth.Execution)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Minimum);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        // Returns Name, so lists and string concatenations show the parameter name.
        public override string ToString()
        {
            return Name;
        }

        // Reading returns the literal "*****" for sensitive parameters, and otherwise returns
        // DefaultValue. Setting always writes DefaultValue, so after setting a sensitive
        // parameter, reading it back still gives the mask.
        public object Value
        {
            get
            {
                if (Sensitive == true)
                {
                    return "*****";
                }
                return DefaultValue;
            }
            set
            {
                this.DefaultValue = value;
            }
        }

        // Sets ParameterValue and the node font from ValueState, builds ParameterValueString, and
        // replaces Path with path plus this parameter's segment. Sensitive literal values are
        // masked in both the string and the path. A failure is logged and rethrown to the
        // constructor.
        private void setParameterNodeProperties(string path)
        {
            sourceClass = "CBParameter";
            method = "setParameterNodeProperties for path: " + path;
            msg = "Starting";
            eventtype = KLogMessage.EventType.Telemetry;
            level = KLogMessage.LevelType.Debug;
            if (Options.LogDepth >= KLogMessage.LogDepth.Execution)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Minimum);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            try
            {
                // Set the ParameterValue for the row being processed. 
                switch (this.ValueState)
                {
                    // Design values keep the normal font, Literal values are bold and Referenced
                    // values are underlined, so the tree shows where each value comes from.
                    case ParameterValueState.Design:
                        this.ParameterValue = this.DesignDefaultValue;
                        CatalogBaseObject.Node.NodeFont = nrm;
                        break;
                    case ParameterValueState.Literal:
                        this.ParameterValue = this.DefaultValue;
                        CatalogBaseObject.Node.NodeFont = bld;
                        break;
                    case ParameterValueState.Referenced:
                        this.ParameterValue = this.ReferencedVariableName;
                        CatalogBaseObject.Node.NodeFont = und;
                        break;
                }
                // Start the Value string with the PathSafeName
                ParameterValueString = PathSafeName;
                // Add the data type if HideDataType is false bool.
                if (Options.HideDataType == false)
                {
                    // Example: a PathSafeName of BatchSize and a DataType of Int32 give "BatchSize
                    // [Int32]" before the value suffix is added.
                    ParameterValueString = ParameterValueString + @" [" + DataType + @"]";
                }
                // Set the Value to the readable string for the ParameterValue
                string newpath = path;
                // The suffix depends on both Sensitive and ValueState. Only a literal value is
                // hidden, because a referenced value shows only the variable name.
                if (Sensitive == true)
                {
                    if (ValueState == ParameterValueState.Literal)
                    {
                        // The path and ParameterValueString are both masked here.
                        newpath = newpath + PathSafeName + @"-->*****\";
                        // The real DefaultValue never appears here; both the string and the path
                        // get "-->*****".
                        ParameterValueString += @"-->*****";
                    }
                    if (ValueState == ParameterValueState.Referenced)
                    {
                        // Even for sensitive parameters, the variable name is shown, because it
                        // names the source rather than holding the value.
                        newpath = newpath + PathSafeName + @"-->" + ReferencedVariableName + @"\";
                        ParameterValueString = ParameterValueString + @"-->" + ReferencedVariableName;
                    }
                    if (ValueState != ParameterValueState.Literal && ValueState != ParameterValueState.Referenced)
                    {
                        // The Design state adds no value to the path, and the string shows ":
                        // *****" instead of the design default.
                        newpath = newpath + PathSafeName + @"\";
                        ParameterValueString += @": *****";
                    }
                }
                else        //! Sensitive == true
                {
                    if (ValueState == ParameterValueState.Literal)
                    {
                        // Example: a path of Proj\ with a DefaultValue of 500 gives the path
                        // Proj\BatchSize-->500\ and the string "BatchSize [Int32]-->500".
                        newpath = newpath + PathSafeName + @"-->" + DefaultValue.ToString() + @"\";
                        ParameterValueString = ParameterValueString + @"-->" + DefaultValue.ToString();
                    }
                    if (ValueState == ParameterValueState.Referenced)
                    {
                        newpath = newpath + PathSafeName + @"-->" + ReferencedVariableName + @"\";
                        ParameterValueString = ParameterValueString + @"-->" + ReferencedVariableName;
                    }
                    if (ValueState != ParameterValueState.Literal && ValueState != ParameterValueState.Referenced)
                    {
                        newpath = newpath + PathSafeName + @"\";
                        // In the Design state, ParameterValue holds DesignDefaultValue, so the
                        // string ends with ": " followed by that value.
                        ParameterValueString = ParameterValueString + @": " + ParameterValue.ToString();
                    }
                }
                // Path is overwritten with the extended value, so calling this method a second
                // time would append a second segment.
                Path = newpath;
            }
            catch (Exception e)
            {
                sourceClass = "CBParameter";
                method = "setParameterNodeProperties for path: " + path;
                msg = "Error Message: " + e.Message;
                eventtype = KLogMessage.EventType.Telemetry;
                level = KLogMessage.LevelType.Error;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Minimum);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // Rethrowing hands the error to the constructor's catch, which logs it a second
                // time and then continues.
                throw;
            }
            sourceClass = "CBParameter";
            method = "setParameterNodeProperties for path: " + path;
            msg = "Completed.";
            eventtype = KLogMessage.EventType.Telemetry;
            level = KLogMessage.LevelType.Debug;
            if (Options.LogDepth >= KLogMessage.LogDepth.Execution)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Minimum);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        #region Script Functions
        // Returns a T-SQL block that checks SSISDB for a package-level (object type 30) parameter
        // with this name on this package. If one exists, the block calls
        // catalog.clear_object_parameter_value; otherwise it prints that the parameter does not
        // exist.
        internal static string returnPackageConnectionParametersClearScript(CBConnection connection, CBPackage package, CBParameter parameter)
        {
            StringBuilder sb = new StringBuilder();
            string format = @"
-- {3}\{2}\{1}\{4} Package Connection Parameter Literal
print '{3}\{2}\{1}\{4} Package Connection Parameter Literal'
print ' - Clear {0} Package Connection Parameter Literal or Reference'
If Exists(Select * 
          From SSISDB.[internal].[object_parameters] op 
          Join SSISDB.[catalog].projects p 
            On p.project_id = op.project_id
           And p.object_version_lsn = op.project_version_lsn
          Where op.[object_type] = 30
            And op.[object_name] = N'{1}'
            And op.parameter_name = N'{0}')
 begin
  Exec [SSISDB].[catalog].[clear_object_parameter_value] 
      @object_type = 30 -- package 
    , @parameter_name = N'{0}' 
    , @object_name = N'{1}' 
    , @project_name = N'{2}' 
    , @folder_name = N'{3}' 
  print ' - {3}\{2}\{1}\{4}\{0} Package Connection Parameter Literal cleared'
 end
Else
 begin
  print ' - {3}\{2}\{1}\{4}\{0} Package Connection Parameter Literal does not exist.'
 end
print ''
";
            // The placeholders are {0} parameter, {1} package, {2} project, {3} folder and {4}
            // connection. Every name is quote-escaped so that it stays inside its N'...' literal.
            format = String.Format(format, sqlLiteral(parameter.Name), sqlLiteral(package.Name), sqlLiteral(package.Project.Name), sqlLiteral(package.Project.Folder.Name), sqlLiteral(connection.Name));
            sb.AppendLine(format);
            return sb.ToString();

        }

        // Has the same shape as the package connection script but without a connection
        // placeholder. It clears a package-level (object type 30) parameter value found for this
        // package.
        internal static string returnPackageParameterClearScript(CBPackage package, CBParameter packageparameter)
        {
            StringBuilder sb = new StringBuilder();
            string format = @"
-- {3}\{2}\{1} Package Parameter Literal
print '{3}\{2}\{1} Package Parameter Literal'
print ' - Clear {0} Package Parameter Literal'
If Exists(Select * 
          From SSISDB.[internal].[object_parameters] op 
          Join SSISDB.[catalog].projects p 
            On p.project_id = op.project_id
           And p.object_version_lsn = op.project_version_lsn
          Where op.[object_type] = 30
            And op.[object_name] = N'{1}'
            And op.[parameter_name] = N'{0}')
 begin
  Exec [SSISDB].[catalog].[clear_object_parameter_value] 
      @object_type = 30 -- package 
    , @parameter_name = N'{0}' 
    , @object_name = N'{1}' 
    , @project_name = N'{2}' 
    , @folder_name = N'{3}' 
  print ' - {3}\{2}\{1}\{0} Package Parameter Literal cleared'
 end
Else
 begin
  print ' - {3}\{2}\{1}\{0} Package Parameter Literal does not exist.'
 end
print ''
";
            // The placeholders are {0} parameter, {1} package, {2} project and {3} folder, taken
            // through package.Project and its Folder.
            format = String.Format(format, sqlLiteral(packageparameter.Name), sqlLiteral(package.Name), sqlLiteral(package.Project.Name), sqlLiteral(package.Project.Folder.Name));
            sb.AppendLine(format);
            return sb.ToString();

        }

        // Produces a fragment, not a standalone batch. The fragment refers to @object_type,
        // @projectID, @objectVersionLSN, @object_name, @folder_name and @project_name, so the
        // surrounding script must declare them first.
        internal static string returnProjectParameterClearScript(CBProject project, CBParameter parameter)
        {
            try
            {
                string projectparametername = parameter.Name;
                StringBuilder sb = new StringBuilder();
                // A per-parameter variable named @<identifier>_id holds the parameter_id found for
                // the current project version, and a NULL in it chooses the "does not exist"
                // branch.
                string format = @"
-- {2}\{0}\{3} Project Parameter Literal Check for existence
print '' + @folder_name + '\' + @project_name + '\{3}' + ' Project Parameter Literal'
print ' - Clear {3} Project Parameter Literal or Reference'
declare @{4}_id bigint = (Select parameter_id 
                               From SSISDB.[internal].[object_parameters] op 
                               Where op.[object_type] = @object_type
                                 And project_id = @projectID
                                 And op.parameter_name = N'{3}'
                                 And [project_version_lsn] = @objectVersionLSN)
If (@{4}_id Is Not NULL)
 begin
  print ' - Clearing ' + @folder_name + '\' + @project_name + '\{3} Package Parameter Literal'
  Exec [SSISDB].[catalog].[clear_object_parameter_value] 
      @object_type = @object_type
    , @object_name = @object_name
    , @parameter_name = N'{3}' 
    , @folder_name = @folder_name 
    , @project_name = @project_name
  print ' - ' + @folder_name + '\' + @project_name + '\{3} Package Parameter Literal cleared'
 end
Else
 begin
  print ' - ' + @folder_name + '\' + @project_name + '\{3} Package Parameter Literal does not exist.'
 end
print ''
";
                // {3} is the quote-escaped name used inside string literals. {4} is the same name
                // reduced to identifier characters for the T-SQL variable name; for example,
                // Batch.Size gives @Batch_Size_id.
                format = String.Format(format, sqlLiteral(project.Name), sqlLiteral(parameter.Name), sqlLiteral(project.Folder.Name), sqlLiteral(projectparametername), sqlIdentifierPart(projectparametername));
                sb.AppendLine(format);
                return sb.ToString();

            }
            catch (Exception)
            {
                throw;
            }
        }

        // Returns a T-SQL block for a project-level (object type 20) connection parameter. For
        // project objects, the project name is passed as both object_name and project_name.
        internal static string returnProjectConnectionParametersClearScript(CBConnection connection, CBProject project, CBParameter parameter)
        {
            StringBuilder sb = new StringBuilder();
            string format = @"
-- {2}\{1}\{3}\{0} Project Connection Parameter Literal
print '{2}\{1}\{3}\{0} Project Connection Parameter Literal'
-- Check for {2}\{1}\{3}\{0} Project Connection Parameter Literal
print ' - Check for {2}\{1}\{3}\{0} Project Connection Parameter Literal'
If Exists(Select * 
          From SSISDB.[internal].[object_parameters] op 
		  Where op.[object_type] = 20
		    And op.[object_name] = N'{1}'
			And op.parameter_name = N'{0}' )
 begin
  -- Clearing {2}\{1}\{3}\{0} Project Connection Parameter Literal
  print ' - Clearing {2}\{1}\{3}\{0} Project Connection Parameter Literal'
  Exec [SSISDB].[catalog].[clear_object_parameter_value] 
      @object_type = 20 -- project 
    , @parameter_name = N'{0}' 
    , @object_name = N'{1}' 
    , @project_name = N'{1}' 
    , @folder_name = N'{2}' 
  print ' - {2}\{1}\{3}\{0} Project Connection Parameter Literal cleared'
 end
Else
 begin
  print ' - {2}\{1}\{3}\{0} Project Connection Parameter Literal does not exist.'
 end
print ''
";
            // The placeholders are {0} parameter, {1} project, {2} folder and {3} connection. The
            // connection name is used only in the comment and print text.
            format = String.Format(format, sqlLiteral(parameter.Name), sqlLiteral(project.Name), sqlLiteral(project.Folder.Name), sqlLiteral(connection.Name));
            sb.AppendLine(format);
            return sb.ToString();

        }

        // Doubles each single quote so the value stays inside a T-SQL string literal; for example,
        // O'Brien becomes O''Brien. A null value stays null, and String.Format then renders it as
        // empty.
        private static string sqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        // Replaces every character that is not a letter, digit or underscore with '_' to build
        // part of a T-SQL variable name. Distinct names such as a.b and a-b therefore give the
        // same result.
        private static string sqlIdentifierPart(string value)
        {
            if (value == null)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                sb.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');
            }
            return sb.ToString();
        }
        #endregion Script Functions

        #region Private Fields
        private string _logFileFolder;                // Can be set from the BaseOptions from the CatalogBase
        private string _logFileName;                  // Can be set from the GlobalOptions in the CatalogBase
        // Logging fields
        private KLog klog;
        // Scratch message object that is rebuilt before each log write.
        private KLogMessage klm;
        // Shared scratch state: each logging step in the constructor and in
        // setParameterNodeProperties overwrites these fields, so a later write sees the values
        // assigned last.
        string sourceClass; string method; string msg;     // for the KLogMessage
        KLogMessage.EventType eventtype;
        KLogMessage.LevelType level;
        #endregion Private Fields

    }
}
