/*
 * Wraps one CBParameter together with a value that can replace its default, and derives a display
 * name and a tree path from the pair. The constructor does all the derivation. It seeds the
 * override with the parameter's DefaultValue. It builds Name as "ParameterName-->value", or masks
 * the value when the parameter is Sensitive. It appends Name and a backslash to the incoming path,
 * then creates a fresh CBComparison and a CBObject that receives this instance. After construction
 * every property is a plain field accessor, so later changes to the value or the parameter are not
 * reflected in Name or Path.
 */
using System;

using System.ComponentModel;
 
    using System.Reflection;
using System.Security.Permissions;

[assembly: AssemblyVersion("4.6.0.0")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("DILM.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("CatalogBaseExample")]


namespace CatalogBase
{
    // Class-level identity demands: each attribute names one strong-named assembly by public key,
    // name and version.
    [StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa", Name = "CatalogCompare", Version = "1.5.2.0")]
    [StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2", Name = "CatCompare", Version = "0.5.2.1")]
    [StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3", Name = "CatalogBrowser", Version = "0.5.1.0")]

	[StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda", Name = "CatBrowser", Version = "0.1.1.0")]
    
    [DefaultProperty("Name")]
    public class CBParameterOverride
    {

        // Starts as the parameter's DefaultValue; assigning OverridenValue later changes only this
        // field, not Name or Path.
        private object _overriddenvalue;

        private CBParameter _cbparameter;

        private CBComparison _cbcomparison;

        private CBObject _cbobject;

        private string _path;

        // Fixed at construction and exposed read-only; it embeds the value as it was then.
        private string _name;

        public CBParameterOverride(CBParameter cbparameter, string path)
        {
            this._cbparameter = cbparameter;
            // Worked example: a parameter named Timeout with default 30 gives Name "Timeout-->30".
            // A null default makes ?.ToString() null, which concatenates as empty, giving
            // "Timeout-->".
            _overriddenvalue = cbparameter.DefaultValue;
            if (cbparameter.Sensitive == false)
            {
                this._name = cbparameter.Name + "-->" + _overriddenvalue?.ToString();
            }
            else
            {
                // A sensitive parameter's value is replaced by asterisks, so neither Name nor Path
                // carries it.
                this._name = cbparameter.Name + "-->" + "*****\\";
            }
            // Example: path "Proj\" with Name "Timeout-->30" gives Path "Proj\Timeout-->30\".
            string newpath = path + _name + "\\";
            this._path = newpath;
            _cbcomparison = new CBComparison();
            // Created last, after the name and path fields are set; it is handed this override.
            _cbobject = new CBObject(this);
        }


        // Returns Name, so lists and property grids show the parameter name together with its
        // value.
        public override string ToString()
        {
            return this.Name;
        }

        public string Name
        {

            get
            {
                return this._name;
            }
        }

        // Reads through the current _cbparameter, so it follows a replacement made with the
        // Parameter setter, unlike Name.
        public string ParameterName
        {

            get
            {
                return this._cbparameter.Name;
            }
        }

        public object OverridenValue
        {
            get
            {
                return this._overriddenvalue;
            }
            set
            {
                this._overriddenvalue = value;
            }
        }

        // The setter replaces the whole path; nothing re-derives it from Name.
        public string Path
        {
            set
            {
                this._path = value;
            }

            get
            {
                return this._path;
            }
        }

        public CBParameter Parameter
        {
            set
            {
                this._cbparameter = value;
            }

            get
            {
                return this._cbparameter;
            }
        }

        public CBComparison Comparison
        {
            set
            {
                this._cbcomparison = value;
            }

            get
            {
                return this._cbcomparison;
            }
        }

        public CBObject CatalogBaseObject
        {
            set
            {
                this._cbobject = value;
            }

            get
            {
                return this._cbobject;
            }
        }

    }


}
