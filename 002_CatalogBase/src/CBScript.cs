/*
 * Holds one script and its context as plain settable state. That state covers the SQL text and
 * connection, a tree of sub-scripts, a dependency list, the parent object with its type names and
 * paths, and the header, declaration and body text. No method here reads, builds or runs anything:
 * each member stores or returns a value, and HasDependencies is the one derived member. String
 * fields start as empty strings and both lists start empty, but the five file-name auto-properties
 * start as null, so an unset test differs between the two groups.
 */
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace CatalogBase
{
    // These identity demands name assemblies by name, version and public key as security demands
    // on callers, where the runtime enforces code access security; changing any of these values
    // changes which callers pass.
    [System.Security.Permissions.StrongNameIdentityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa", Name = "CatalogCompare", Version = "1.5.2.0")]
    [System.Security.Permissions.StrongNameIdentityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2", Name = "CatCompare", Version = "0.5.2.1")]
    [System.Security.Permissions.StrongNameIdentityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3", Name = "CatalogBrowser", Version = "0.5.1.0")]
    [System.Security.Permissions.StrongNameIdentityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda", Name = "CatBrowser", Version = "0.1.1.0")]
    public class CBScript
    {
        #region Private Fields...

        private string _sql = "";
        private SqlConnection _connection = null;
        // Created empty, so HasDependencies starts false; items are typed object, so nothing here
        // limits what a dependency may be.
        private List<object> _dependencies = new List<object>();
        // Typed object with no check; ParentTypeName and ParentPath are separate values and are
        // not kept in step with it here.
        private object _parent = null;
        private string _typeName = "";
        private string _parentTypeName = "";
        private string _path = "";
        private string _parentPath = "";
        private string _scriptId = "";
        private string _scriptHeader = "";
        private string _filePath = "";
        private string _folderPath = "";
        private string _headerList = "";
        private string _script = "";
        private string _declarations = "";
        // Zero until set; nothing in this class sorts by it or keeps values unique among
        // sub-scripts.
        private int _order = 0;
        // Child scripts of the same type, so scripts can nest into a tree; adding a child here
        // does not set that child's Parent.
        private List<CBScript> _subScripts = new List<CBScript>();

        #endregion

        #region Public Properties...

        // This and the four file-name parts below are auto-properties that start as null, not as
        // the empty string the backing fields above use.
        public string FileNameExtension { get; set; }

        public string FileNameSubExtension { get; set; }

        public string FileNameShortSubExtension { get; set; }

        public string FileNamePrefix { get; set; }

        public string FileShortName { get; set; }


        #endregion

        #region Constructors...

        // Does nothing; every starting value comes from the field initializers.
        public CBScript()
		{
		}
		#endregion

		#region Public Properies...

		public string Sql
		{
			get{return _sql;}
			set{_sql = value;}
		}

		// Only a stored reference: this class never opens, closes or disposes the connection.
		public SqlConnection Connection
		{
			get{return _connection;}
			set{_connection = value;}
		}

        // True exactly when the dependency list holds one or more items, so a list of 2 gives true
        // and an empty list gives false; it reads Count, so the list assigned through Dependencies
        // must not be null.
        public bool HasDependencies
        {
            get
            {
                if (this._dependencies.Count > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        // The getter hands out the live list, so items a caller adds show at once in
        // HasDependencies; the setter swaps the whole list reference.
        public List<object> Dependencies
		{
			get{return _dependencies;}
			set{_dependencies = value;}
		}

        public int Order
        {
            get { return _order; }
            set { _order = value; }
        }
		public object Parent
		{
			get{return _parent;}
			set{_parent = value;}
		}
		
		public string TypeName
		{
			get{return _typeName;}
			set{_typeName = value;}
		}

		public string ParentTypeName
		{
			get{return _parentTypeName;}
			set{_parentTypeName = value;}
		}

		public string FilePath
		{
			get{return _filePath;}
			set{_filePath = value;}
		}

		public string FolderPath
		{
			get{return _folderPath;}
			set{_folderPath = value;}
		}

        public string HeaderList
        {
            get { return _headerList; }
            set { _headerList = value; }
        }
		public string ScriptHeader
		{
			get{return _scriptHeader;}
			set{_scriptHeader = value;}
		}

		// Also the live list, so callers add children by calling Add on what this returns.
		public List<CBScript> SubScripts
		{
			get{return _subScripts;}
			set{_subScripts = value;}
		}

		// Header, declarations and body are kept as separate strings; nothing here joins them into
		// one text.
		public string Script
		{
			get{return _script;}
			set{_script = value;}
		}

        public string Declarations
        {
            get { return _declarations; }
            set { _declarations = value; }
        }
		public string Path
		{
			get{return _path;}
			set{_path = value;}
		}

		public string ParentPath
		{
			get{return _parentPath;}
			set{_parentPath = value;}
		}

		public string ScriptId
		{
			get{return _scriptId;}
			set{_scriptId = value;}
		}
		#endregion
	}
}
