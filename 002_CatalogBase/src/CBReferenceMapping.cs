/*
 * Binds a project or package reference to an environment variable and a parameter. The constructor
 * walks reference → project/package/connection and variable → environment → folder, copying each
 * object and its id, and builds display strings. When the options' LogDepth is at least Verbose,
 * it logs the start and the end of construction through the supplied KLog. Any exception inside
 * the main block is logged at Error level and rethrown, so no instance is produced. The sensitive
 * flag chooses between the variable's real value and a mask in ParameterValueString, and ToString
 * renders the whole chain as a bracketed path.
 */
using ALog;

using System;
using System.Drawing;

using System.ComponentModel;
using System.Linq.Expressions;
using System.Security.Permissions;


namespace CatalogBase
{
    // Class-level identity demands, each naming one strong-named assembly by public key, name and
    // version.
    [StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa", Name = "CatalogCompare", Version = "1.5.2.0")]
    [StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2", Name = "CatCompare", Version = "0.5.2.1")]
    [StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3", Name = "CatalogBrowser", Version = "0.5.1.0")]
	[StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda", Name = "CatBrowser", Version = "0.1.1.0")]
	
    [DefaultProperty("Name")]
    public class CBReferenceMapping
    {




        // Assigned from the constructor argument; every log write in the constructor goes through
        // it.
        private ALog.KLog klog;

        // Scratch state for building log messages, kept in fields so the catch block reuses the
        // same source, method and event type.
        private ALog.KLogMessage klm;

        private string sourceClass;

        private string method;

        private string msg;

        private KLogMessage.EventType eventtype;

        private KLogMessage.LevelType level;

        // Only LogDepth is read here, to decide whether the verbose start and end messages are
        // written.
        private CBOptions _opt;


        public string Name { get; set; }


        // Derived from Name by CBUtil.returnQuerySafeName.
        public string QuerySafeName { get; set; }


        public string PrintSafeName { get; set; }


        public string Path { get; set; }


        public CBComparison Comparison { get; set; }


        public CBObject CatalogBaseObject { get; set; }


        public string ParameterToEnvironmentVariableName { get; set; }


        public string EnvironmentVariableToParameterName { get; set; }


        public string ParameterValueString { get; set; }


        public string LogFileFolder { get; set; }


        public string LogFileName { get; set; }

        // Ids copied from the linked objects. EnvironmentId is -1 when the environment is Broken,
        // and PackageId is -1 when the reference has no package.
        public long ReferenceId { get; set; }

        public long ProjectFolderId { get; set; }

        public long ProjectId { get; set; }

        public long PackageId { get; set; }

        public long EnvironmentFolderId { get; set; }

        public long EnvironmentId { get; set; }

        public long EnvironmentVariableId { get; set; }

        public long ParameterId { get; set; }

        public CBProject Project { get; set; }

        public CBPackage Package { get; set; }

        public CBFolder EnvironmentFolder { get; set; }

        public CBEnvironment Environment { get; set; }

        public CBReference Reference { get; set; }

        public CBEnvironmentVariable EnvironmentVariable { get; set; }

        public CBParameter Parameter { get; set; }

        public string ConnectionName { get; set; }
        public CBConnection Connection { get; set; }

        // Not assigned by the constructor, so it keeps its default enum value unless a caller sets
        // it.
        public CBReference.ReferenceType ReferenceMappingType { get; set; }

        public CBReference.EnumReferenceScope ReferenceMappingScope { get; set; }



        // This flag is set only by the constructor. It decides whether ParameterValueString shows
        // the variable's value or a mask.
        internal bool Sensitive { get; set; }

        public CBReferenceMapping(CBOptions opt, CBReference reference, CBEnvironmentVariable environmentvariable, CBParameter parameter, string name, string path, string logFileFolder, string logFileName, ALog.KLog klog, Font BaseFont, bool sensitive, CBReference.EnumReferenceScope referenceMappingScope)
        {


            this.LogFileFolder = logFileFolder;

            this.LogFileName = logFileName;

            this._opt = opt;

            if (this.klog == null)
            {
                this.klog = klog;
            }
            sourceClass = "CBReferenceMapping";

            method = "Constructor";

            eventtype = KLogMessage.EventType.Diagnostic;

            level = KLogMessage.LevelType.Debug;

            if (this._opt.LogDepth >= KLogMessage.LogDepth.Verbose)
            {
                msg = string.Format("Initializing CBReferenceMapping: {0} for CBReference: {1}  with CBEnvironmentVariable: {2}", name, reference.Name, environmentvariable == null ? "null" : environmentvariable.Name);

                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, default(KLogMessage.LogDepth));

                this.klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }


            // Each step dereferences the object reached by the previous one. A null variable,
            // environment, folder or parameter therefore raises an exception that the catch below
            // logs and rethrows.
            try
            {


                this.Reference = reference;

                this.ReferenceId = this.Reference.ReferenceId;

                this.EnvironmentVariable = environmentvariable;

                this.EnvironmentVariableId = this.EnvironmentVariable.EnvironmentVariableId;

                this.Environment = this.EnvironmentVariable.Environment;

                // For a broken environment the id is recorded as -1 instead of being read from it.
                if (this.Environment.Broken)
                {
                    this.EnvironmentId = -1;
                }
                else
                {
                    this.EnvironmentId = this.Environment.EnvironmentId;
                }

                this.EnvironmentFolder = this.Environment.Folder;

                this.EnvironmentFolderId = this.EnvironmentFolder.FolderId;

                this.Parameter = parameter;

                ParameterId = Parameter.ParameterId;

                Sensitive = sensitive;


                this.Name = name;


                this.ReferenceMappingScope = referenceMappingScope;
                this.Path = path;

                if (reference != null)
                {
                    this.ReferenceId = reference.ReferenceId;
                }

                // Must run after Name is assigned, since it is computed from Name.
                QuerySafeName = CBUtil.returnQuerySafeName(Name, "reference mapping");
                this.Comparison = new CBComparison();
                // Created after the identifying fields are set; it is handed this mapping.
                this.CatalogBaseObject = new CBObject(this);

                if (reference != null)
                {

                    this.Project = reference.Project;

                    this.ProjectId = this.Project.ProjectId;

                    this.ProjectFolderId = this.Project.FolderId;

                    // Without a package, Package stays null and PackageId is -1; ToString then
                    // prints an empty segment for it.
                    if (reference.Package != null)
                    {
                        this.Package = reference.Package;

                        this.PackageId = this.Package.PackageId;
                    }
                    else
                    {
                        this.PackageId = -1;
                    }

                    // Without a connection, ConnectionName is an empty string, so ToString prints
                    // "[]" in that position.
                    if (reference.Connection != null)
                    {
                        this.Connection = reference.Connection;
                        this.ConnectionName = this.Connection.Name;
                    }
                    else
                    {
                        this.ConnectionName = "";
                    }
                }




                // Example: variable "ServerName" and parameter display name "Server" give
                // "ServerName-->Server" here and "Server-->ServerName" below.
                this.EnvironmentVariableToParameterName =
                    environmentvariable.Name
                    + "-->"
                    + parameter.DisplayName;


                this.ParameterToEnvironmentVariableName =
                    parameter.DisplayName
                    + "-->"
                    + environmentvariable.Name;

                if (EnvironmentVariable != null)
                {
                    // Example: variable Timeout whose DataType prints as Int32 and whose Value is
                    // 30 gives "Timeout [Int32]: 30". When sensitive, the value is replaced with
                    // "*****", and a null Value leaves the text after the colon empty.
                    if (Sensitive == true)
                    {
                        ParameterValueString = EnvironmentVariable.Name + " [" + EnvironmentVariable.DataType + "]: " + "*****";
                    }
                    else
                    {
                        ParameterValueString = EnvironmentVariable.Name + " [" + EnvironmentVariable.DataType + "]: " + EnvironmentVariable.Value?.ToString();
                    }
                }

            }
            catch (Exception ex)
            {
                // Name may still be null here if the failure came before it was assigned.
                msg = string.Format("Error Initializing CBReferenceMapping: {0} for CBReference: {1}  with CBEnvironmentVariable: {2}\nError: {3}",
                   this.Name,
                   reference.Name,
                   environmentvariable == null ? "null" : environmentvariable.Name,
                   ex.Message);

                level = KLogMessage.LevelType.Error;

                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, default(KLogMessage.LogDepth));

                this.klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // A bare throw rethrows the original exception with its stack trace, so the caller
                // sees the real cause after it is logged.
                throw;
            }

            // Written only when the try block completed without an exception.
            if (this._opt.LogDepth >= KLogMessage.LogDepth.Verbose)
            {
                msg = string.Format("Initialized CBReferenceMapping: {0} for CBReference: {1}  with CBEnvironmentVariable: {2}",
                   Name,
                   reference.Name,
                   environmentvariable == null ? "null" : environmentvariable.Name);

                level = KLogMessage.LevelType.Debug;

                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, default(KLogMessage.LogDepth));

                this.klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }


        }

        public override string ToString()
        {

            // Example: "[Ref1].[Timeout].[TimeoutVar].[Pkg.dtsx].[Scope].[Conn1]". A null Package
            // gives an empty fourth segment, and the fifth comes from the reference's own
            // ReferenceScope, not from ReferenceMappingScope.
            return string.Format("[{0}].[{1}].[{2}].[{3}].[{4}].[{5}]",
                this.Reference.Name,
                this.Parameter.Name,
                this.EnvironmentVariable.Name,
                this.Package?.Name,
                this.Reference.ReferenceScope.ToString(),
                this.ConnectionName);

        }


    }


}
