/*
 * Holds one catalog property as a name, a value and a path, together with its owning catalog, and
 * turns it into a T-SQL deployment script. The constructor writes log messages at Heavy depth,
 * gives the property its own new CBComparison, and creates a CBObject that is handed this
 * property. generateScript builds the file names and header text from the catalog name and the two
 * server names, fills a CBScript kept in a field, and calls createScript. createScript returns SQL
 * that changes the property through configure_catalog only when the property already exists in the
 * catalog.
 */
using System;
using System.Security.Permissions;



namespace CatalogBase
{
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa", Name = "CatalogCompare", Version = "1.5.2.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2", Name = "CatCompare", Version = "0.5.2.1")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3", Name = "CatalogBrowser", Version = "0.5.1.0")]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda", Name = "CatBrowser", Version = "0.1.1.0")]
    public class CBCatalogProperty
    {
        #region Variables
        string _name;
        string _path;
        string _value;
        CBCatalog _catalog;
        CBComparison _cbcomparison;
        CBObject _cbobject;
        string _logFileFolder;
        string _logFileName;
        ALog.KLog klog;
        ALog.KLogMessage klm;
        string sourceClass;
        string method;
        string msg;
        ALog.KLogMessage.EventType eventtype;
        ALog.KLogMessage.LevelType level;
        CBOptions _opt;
        string _valuesColors;
        // This field is replaced on every generateScript call, so it holds only the latest script.
        CBScript _cbscript;
        #endregion

        #region Constructors
        // valuesColors is optional, and the default is stored when it is not supplied. Name, value
        // and path are assigned before the CBObject is created, so they are already set when this
        // is handed to it.
        public CBCatalogProperty(CBOptions opt, CBCatalog catalog, String name, String value, String path, string logFileFolder, string logFileName, ALog.KLog klog, String valuesColors = "")
        {
            _logFileFolder = logFileFolder;
            _logFileName = logFileName;
            _opt = opt;
            _catalog = catalog;
            this.klog = klog;
            sourceClass = @"CBCatalogProperty";
            method = "Constructor";
            msg = "Initializing CBCatalogProperty: " + name;
            eventtype = ALog.KLogMessage.EventType.Begin;
            level = ALog.KLogMessage.LevelType.Debug;
            // Construction messages are written only at depth Heavy or above, because one object is
            // created for each catalog property.
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                this.klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // Each property gets its own comparison object rather than sharing one.
            _cbcomparison = new CBComparison();
            _name = name;
            _value = value;
            _path = path;

            _cbobject = new CBObject(this);
            _valuesColors = valuesColors;

            msg = "Initialized CBCatalogProperty: " + _name;
            if (_opt.LogDepth >= ALog.KLogMessage.LogDepth.Heavy)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                this.klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }
        #endregion

        #region Methods
        // String conversion and formatting of this object yield the property name.
        public override string ToString()
        {
            return this.Name;
        }
        #endregion

        #region Properties
        public string Name { get { return _name; } set { _name = value; } }
        public string Value { get { return _value; } set { _value = value; } }
        public string Path { get { return _path; } set { _path = value; } }
        public CBCatalog Catalog { get { return _catalog; } set { _catalog = value; } }
        public CBComparison Comparison { get { return _cbcomparison; } set { _cbcomparison = value; } }
        public CBObject CatalogBaseObject { get { return _cbobject; } set { _cbobject = value; } }
        public string ValuesColors { get { return _valuesColors; } set { _valuesColors = value; } }
        #endregion


        #region Methods
        // Requires Catalog and Catalog.IS.Server to be set. The generated SQL is returned and also
        // kept in _cbscript.Script.
        public string generateScript(string folderPath)
        {
            _cbscript = new CBScript();
            string catalogName = Catalog.Name;
            string catalogInstanceName = Catalog.IS.Server.Name;
            string catalogInstanceNameQuerySafe = Catalog.IS.Server.QuerySafeName;
            string name = Name;

            // {0} is the server name, {1} the catalog name and {2} the property name. The header
            // is formatted twice, once with the plain server name and once with QuerySafeName.
            string headerList = "\r\nGenerated From Catalog Instance: {0}\r\nCatalog Name: {1}\r\nCatalog Property Name: {2}";
            string headerListInstance = String.Format(headerList, catalogInstanceName, catalogName, name);
            string headerListInstanceQuerySafe = String.Format(headerList, catalogInstanceNameQuerySafe, catalogName, name);

            _cbscript.FileNameExtension = "sql";
            _cbscript.FileNameSubExtension = "catalogproperties";
            _cbscript.FileNamePrefix = "0";
            _cbscript.FileNameShortSubExtension = "catprop";

            // With the values set above, these become ".catalogproperties.sql" and ".catprop.sql".
            string fileNameSubExtSqlExt = "." + _cbscript.FileNameSubExtension + "." + _cbscript.FileNameExtension;
            string fileNameShortSubExtSqlExt = "." + _cbscript.FileNameShortSubExtension + "." + _cbscript.FileNameExtension;

            // Backslashes are replaced by '-' only in the plain server name. For example, folder
            // C:\out, server SRV\INST, catalog SSISDB and property RETENTION give
            // C:\out\0_SRV-INST_SSISDB_RETENTION.catalogproperties.sql. The query-safe variants
            // use QuerySafeName unchanged.
            string fileName = folderPath + @"\" + _cbscript.FileNamePrefix + "_" + catalogInstanceName.Replace(@"\", @"-") + "_" + catalogName + "_" + name + fileNameSubExtSqlExt;
            string fileNameInstanceQuerySafe = folderPath + @"\" + _cbscript.FileNamePrefix + "_" + catalogInstanceNameQuerySafe + "_" + catalogName + "_" + name + fileNameSubExtSqlExt;
            string shortFileName = folderPath + @"\" + _cbscript.FileNamePrefix + "_" + catalogInstanceName.Replace(@"\", @"-") + "_" + catalogName + "_" + name + fileNameShortSubExtSqlExt;
            string shortFileNameInstanceQuerySafe = folderPath + @"\" + _cbscript.FileNamePrefix + "_" + catalogInstanceNameQuerySafe + "_" + catalogName + "_" + name + fileNameShortSubExtSqlExt;

            _cbscript.FileShortName = "";
            // The script's FilePath is the long file name built from the plain server name.
            _cbscript.FilePath = fileName;
            _cbscript.FolderPath = folderPath;
            _cbscript.HeaderList = headerListInstance;
            _cbscript.Parent = Catalog;
            _cbscript.ParentPath = Catalog.Path;
            _cbscript.Path = Path;
            _cbscript.TypeName = "catalogproperties";

            // The plain file name and header feed the comment block of the SQL, and the query-safe
            // ones feed the printed header.
            _cbscript.Script = createScript(catalogName, fileName, headerListInstance, fileNameInstanceQuerySafe, headerListInstanceQuerySafe, shortFileName, shortFileNameInstanceQuerySafe, true);
            return _cbscript.Script;
        }
        // Fills the SQL template with String.Format: {0} is the comment header built from the
        // plain names, {1} the header built from the print names, {2} the catalog\property path,
        // {3} the property name, and {4} and {5} the upper-cased name and value. The path, the
        // name and the value have their single quotes doubled so they stay inside the N'...'
        // literals.
        public string createScript(string catalogName, string fileName, string headerList, string fileNamePrint, string headerListPrint, string shortFileName, string shortFileNamePrint, bool scriptGo = true, string otherFolderName = "")
        {
            string propertyName = Name;

            try
            {
                string objectPath = catalogName + @"\" + propertyName;
                string headerCommentSection = CBUtil.returnCreateScriptHeader(fileName, headerList);
                string headerCommentSectionPrint = CBUtil.returnCreateScriptHeader(fileNamePrint, headerListPrint);
                // The script changes the property only when catalog.catalog_properties already has
                // a row with that property_name; otherwise it prints that the property was not
                // found and creates nothing. Convert styles 101 and 108 print the date as
                // mm/dd/yyyy and the time as hh:mi:ss.
                string sql = @"/*
{0}
*/
print '{1}
print ''
print '------------------------------------------------------------'
print 'Deployed to Instance: ' + @@servername
print 'Deploy Date: ' + Convert(varchar,GetDate(), 101) + ' ' + Convert(varchar,GetDate(), 108)
print 'Deployed By: ' + original_login()
print '------------------------------------------------------------'
print ''
 -- {2} 

print 'Catalog Property {2}'
If Exists(Select * 
          From SSISDB.[catalog].catalog_properties 
          Where property_name = N'{3}') 
 begin 
  print ' - Updating {3} catalog property' 
  Exec SSISDB.[catalog].configure_catalog 
       @property_name = N'{4}' 
     , @property_value = N'{5}' 
  print ' - {3} catalog property updated' 
 end 
else 
 begin 
  print ' - {3} catalog property not found.' 
 end 
";
                // The existence check uses the name as given, while configure_catalog receives the
                // name and the value in upper case. For example, Name O'X and Value true become
                // N'O''X' in the check and N'O''X' and N'TRUE' in the call.
                return String.Format(sql, headerCommentSection, headerCommentSectionPrint, objectPath.Replace("'", "''"), propertyName.Replace("'", "''"), propertyName.ToUpper().Replace("'", "''"), Value.ToUpper().Replace("'", "''"));
            }
            catch
            {
                // The exception is rethrown unchanged with its original stack, and this block adds
                // no handling of its own.
                throw;
            }
        }
        #endregion
    }
}
