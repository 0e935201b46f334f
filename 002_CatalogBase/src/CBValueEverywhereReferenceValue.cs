/*
 * Builds a flat view of one CBValueEverywhereReference at a given path. The constructor copies the
 * parameter's name and path-safe name, the environment variable, the parameter, the mapped value
 * string and the reference scope from that reference. It then adds a fresh CBComparison and a
 * CBObject made from this instance. The strings and scope are read once, while Parameter and
 * EnvironmentVariable remain shared references to the source's objects. ToString reports
 * ParameterValueString, which the constructor leaves unset, so the text form is null until a
 * caller assigns it.
 */
using System;
using ALog;

namespace CatalogBase
{
    // Property grids select Name first by default.
    [System.ComponentModel.DefaultProperty("Name")]
    [System.Security.Permissions.StrongNameIdentityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa", Name = "CatalogCompare", Version = "1.5.2.0")]
    [System.Security.Permissions.StrongNameIdentityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2", Name = "CatCompare", Version = "0.5.2.1")]
    [System.Security.Permissions.StrongNameIdentityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3", Name = "CatalogBrowser", Version = "0.5.1.0")]
    [System.Security.Permissions.StrongNameIdentityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda", Name = "CatBrowser", Version = "0.1.1.0")]
    public class CBValueEverywhereReferenceValue
    {
        #region Other Properties...
        private ALog.KLog klog;
        private ALog.KLogMessage klm;
        private string sourceClass;
        private string method;
        private string msg;
        private KLogMessage.EventType eventtype;
        private KLogMessage.LevelType level;
        private CBOptions _opt;

        #endregion

        #region Public Properties...

        public string Name { get; set; }

        // Filled from the parameter's PathSafeName; no separate query-specific value is computed.
        public string QuerySafeName { get; set; }

        public CBValueEverywhereReference ValueEverywhereReference { get; set; }

        public CBEnvironmentVariable EnvironmentVariable { get; set; }

        public CBParameter Parameter { get; set; }

        // Not set by the constructor; this is the value ToString returns.
        public string ParameterValueString { get; set; }

        // The path passed to the constructor, stored as given.
        public string Path { get; set; }

        public CBReference.EnumReferenceScope ReferenceScope { get; set; }

        public CBComparison Comparison { get; set; }

        public CBObject CatalogBaseObject { get; set; }

        public string LogFileFolder { get; set; }

        public string LogFileName { get; set; }

        // Copied from the parameter mapping once at construction; null when the reference had no
        // mapping.
        public string ValueString { get; set; }

        #endregion

        #region Constructors...

        // Both valueEverywhereReference and its Parameter must be non-null, or this throws
        // NullReferenceException. ParameterMapping may be null, leaving ValueString null.
        // The opt argument is not stored.
        public CBValueEverywhereReferenceValue(CBOptions opt, CBValueEverywhereReference valueEverywhereReference, string path)
        {
            this.ValueEverywhereReference = valueEverywhereReference;
            this.Name = this.ValueEverywhereReference.Parameter.Name;
            this.QuerySafeName = this.ValueEverywhereReference.Parameter.PathSafeName;
            this.EnvironmentVariable = this.ValueEverywhereReference.EnvironmentVariable;
            this.Parameter = this.ValueEverywhereReference.Parameter;
            this.ValueString = this.ValueEverywhereReference.ParameterMapping != null ? this.ValueEverywhereReference.ParameterMapping.ValueString : null;
            this.ReferenceScope = this.ValueEverywhereReference.ReferenceScope;
            this.Path = path;

            this.Comparison = new CBComparison();
            // Built last, after every property above is assigned, so whatever the CBObject reads
            // from this instance is already filled; moving this line higher would hand it unset
            // values.
            this.CatalogBaseObject = new CBObject(this);
        }

        #endregion

        #region Internal Methods...
        // Returns ParameterValueString rather than Name, so an instance whose ParameterValueString
        // was never set shows no text wherever it is displayed through ToString.
        public override string ToString()
        {
            return ParameterValueString;
        }

        #endregion
    }
}
