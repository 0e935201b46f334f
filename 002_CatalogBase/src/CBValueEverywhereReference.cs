/*
 * Ties one parameter to the environment variable it takes its value from and builds display names
 * for both directions of that link. It also creates a CBValueEverywhereReferenceValue child at a
 * "Value\" path below its own. One constructor takes a parameter mapping and uses the mapping's
 * variable. The other searches the static CBCatalog.EnvironmentVariables list for a variable in
 * the reference's environment with the referenced name. When that search finds nothing, the
 * display names, child value, Comparison and CatalogBaseObject stay null.
 */
using System.ComponentModel;
using ALog;
using System;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.IO;
using System.Security.Permissions;

namespace CatalogBase
{
    // Makes Name the property that a property grid selects first when it shows this object.
    [DefaultProperty("Name")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa", Name = "CatalogCompare", Version = "1.5.2.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2", Name = "CatCompare", Version = "0.5.2.1")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3", Name = "CatalogBrowser", Version = "0.5.1.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda", Name = "CatBrowser", Version = "0.1.1.0")]
    public class CBValueEverywhereReference
    {
        private KLog klog;
        private KLogMessage klm;
        private string sourceClass;
        private string method;
        private string msg;
        private KLogMessage.EventType eventtype;
        private KLogMessage.LevelType level;
        private CBOptions _opt;
        public string Name { get; set; }
        public string QuerySafeName { get; set; }
        public CBReferenceMapping ReferenceMapping { get; set; }
        public CBReference Reference { get; set; }
        public string NodeToolTip { get; set; }
        public CBEnvironmentVariable EnvironmentVariable { get; set; }
        public CBParameter Parameter { get; set; }
        public CBParameterMapping ParameterMapping { get; set; }
        public string Path { get; set; }
        public string ValuesEverywhereNameEnvironmentVariableToParameter { get; set; }
        public string ValuesEverywhereNameParameterToEnvironmentVariable { get; set; }
        public CBValueEverywhereReferenceValue ValuesEverywhereReferenceValue { get; set; }
        public CBReference.EnumReferenceScope ReferenceScope { get; set; }

        public CBComparison Comparison { get; set; }
        public CBObject CatalogBaseObject { get; set; }

        public string LogFileFolder { get; set; }
        public string LogFileName { get; set; }

        //Constructors
        public CBValueEverywhereReference(CBOptions opt, CBParameter parameter, CBParameterMapping parameterMapping, string path)
        {
            // The parameter, its Reference, the mapping and the mapping's EnvironmentVariable must
            // all be non-null, since each is dereferenced below.
            Parameter = parameter; ParameterMapping = parameterMapping;
            Name = parameter.Reference.Name;
            QuerySafeName = parameter.Reference.QuerySafeName;
            Reference = parameter.Reference;
            NodeToolTip = "Reference ID: " + this.Reference.ReferenceId.ToString();
            EnvironmentVariable = parameterMapping.EnvironmentVariable;
            // Scope comes from the parameter itself here, whereas the other constructor takes it
            // from the parameter's Reference.
            ReferenceScope = parameter.ParameterScope;
            Path = path;
            // With variable "DbServer" and parameter display name "Pkg.Server", these become
            // "DbServer-->Pkg.Server" and "Pkg.Server-->DbServer".
            ValuesEverywhereNameEnvironmentVariableToParameter = this.EnvironmentVariable.Name + "-->" + this.Parameter.DisplayName;
            ValuesEverywhereNameParameterToEnvironmentVariable = this.Parameter.DisplayName + "-->" + this.EnvironmentVariable.Name;

            // No separator is added after Path, so Path needs a trailing backslash for Value to
            // form its own segment. For example, "Cat\Proj\" with value string "42" gives
            // "Cat\Proj\Value\42\".
            string valuepath = string.Format("{0}Value\\{1}\\", this.Path, parameterMapping.ValueString);
            // The property is always null at this point in a constructor, so the child is always
            // created. It receives this instance before Comparison and CatalogBaseObject are set.
            if (ValuesEverywhereReferenceValue == null)
            {
                ValuesEverywhereReferenceValue = new CBValueEverywhereReferenceValue(opt, this, valuepath);
            }

            Comparison = new CBComparison();
            CatalogBaseObject = new CBObject(this);

        }

        public CBValueEverywhereReference(CBOptions opt, CBParameter parameter, string path)
        {
            Name = parameter.Reference.Name;
            QuerySafeName = parameter.Reference.QuerySafeName;
            Reference = parameter.Reference;
            Parameter = parameter;
            ReferenceScope = parameter.Reference.ReferenceScope;
            Path = path;
            // The list is static and shared, so it must already be filled when this runs. Find
            // returns the first variable whose Environment equals the reference's and whose Name
            // equals ReferencedVariableName, or null.
            if (CBCatalog.EnvironmentVariables != null)
            {
                if (CBCatalog.EnvironmentVariables.Count > 0)
                {
                    EnvironmentVariable = CBCatalog.EnvironmentVariables.Find(v => v.Environment.Equals(parameter.Reference.Environment) && v.Name == parameter.ReferencedVariableName);
                }
            }

            if (EnvironmentVariable != null)
            {

                ValuesEverywhereNameEnvironmentVariableToParameter = this.EnvironmentVariable.Name + "-->" + this.Parameter.DisplayName;
                ValuesEverywhereNameParameterToEnvironmentVariable = this.Parameter.DisplayName + "-->" + this.EnvironmentVariable.Name;

                // Unlike the mapping constructor, this path carries no value segment, so
                // "Cat\Proj\" becomes "Cat\Proj\Value\".
                string valuepath = this.Path + "Value\\";
                if (this.ValuesEverywhereReferenceValue == null)
                {
                    ValuesEverywhereReferenceValue = new CBValueEverywhereReferenceValue(opt, this, valuepath);
                }

                Comparison = new CBComparison();
                CatalogBaseObject = new CBObject(this);

            }

        }

        //Methods
        ///<summary>Returns a string representation for this object.</summary>    
        public override string ToString()
        {
            // Shows the parameter's value string rather than Name.
            return this.Parameter.ParameterValueString;
        }

    }
}
