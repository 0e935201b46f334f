/*
 * Models one package of an SSISDB catalog project and generates T-SQL scripts that clear and then
 * re-set the literal values of its package parameters and of its package connection parameters,
 * optionally running them against a server. Constructors capture the package's identity, version
 * and catalog paths and, in two of the three forms, build a fixed list of package properties. The
 * generate methods call private builders in a set order and join their strings into the shared
 * CBScript exposed as Script, which the deploy methods execute through a SqlCommand. Every builder
 * writes start, completion and error entries through KLog, reusing one set of mutable method,
 * message, level and event-type fields, so each call resets them before it logs.
 */
using ALog;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Security.Permissions;
using System.Text;

namespace CatalogBase
{
  /// <summary>
  /// The complex type name.
  /// </summary>
  [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa", Name = "CatalogCompare", Version = "1.5.2.0")]
  [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2", Name = "CatCompare", Version = "0.5.2.1")]
  [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3", Name = "CatalogBrowser", Version = "0.5.1.0")]
  [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda", Name = "CatBrowser", Version = "0.1.1.0")]
  [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100652fccf73ba7df0c7d19d3421fac46ec738adb28b8ed468c12f3dfabc1bed729375272b04416a7a290068de0ebcac10970acf1aaf2be2411055579a92ede8c4fe6525a82336eae0024d68fa78f62d0b1ff5e5579789d5568fa9b47521f5c50f8e59dd066c9512e53d6ed904a1d4865014aafee56a415ddd11bbcd0e7e13145c8", Name = "SSISFrameworkManager", Version = "0.1.0.0")]
  public class CBPackage
  {
    /// <summary>
    /// The name.
    /// </summary>
    private string _name;
    /// <summary>
    /// The query safe name.
    /// </summary>
    private string _querySafeName;
    /// <summary>
    /// The file safe name.
    /// </summary>
    private string _fileSafeName;
    /// <summary>
    /// The version major.
    /// </summary>
    private int _versionMajor;
    /// <summary>
    /// The version minor.
    /// </summary>
    private int _versionMinor;
    /// <summary>
    /// The version build.
    /// </summary>
    private int _versionBuild;
    /// <summary>
    /// The version comments.
    /// </summary>
    private string _versionComments;
    /// <summary>
    /// The version guid.
    /// </summary>
    private string _versionGuid;
    /// <summary>
    /// The cbparameters.
    /// </summary>
    private List<CBParameter> _cbparameters;
    /// <summary>
    /// The path.
    /// </summary>
    private string _path;
    /// <summary>
    /// The cbparameteroverrides.
    /// </summary>
    private List<CBParameterOverride> _cbparameteroverrides;
    /// <summary>
    /// The cbscript.
    /// </summary>
    private CBScript _cbscript;
    /// <summary>
    /// The cbcomparison.
    /// </summary>
    private CBComparison _cbcomparison;
    /// <summary>
    /// The cbpackageversion.
    /// </summary>
    private CBPackageVersion _cbpackageversion;
    /// <summary>
    /// The cbobject.
    /// </summary>
    private CBObject _cbobject;
    /// <summary>
    /// The connection.
    /// </summary>
    private SqlConnection _connection;
    /// <summary>
    /// The catalog dt exec path.
    /// </summary>
    private string _catalogDtExecPath;
    /// <summary>
    /// The adf catalog path.
    /// </summary>
    private string _adfCatalogPath;
    /// <summary>
    /// The cbpackageproperties.
    /// </summary>
    private List<CBPackageProperty> _cbpackageproperties;
    /// <summary>
    /// The log file folder.
    /// </summary>
    private string _logFileFolder;
    /// <summary>
    /// The log file name.
    /// </summary>
    private string _logFileName;
    /// <summary>
    /// The klog.
    /// </summary>
    private KLog klog;
    /// <summary>
    /// The klm.
    /// </summary>
    private KLogMessage klm;
    /// <summary>
    /// The source class.
    /// </summary>
    private string sourceClass;
    /// <summary>
    /// The method.
    /// </summary>
    private string method;
    /// <summary>
    /// The msg.
    /// </summary>
    private string msg;
    /// <summary>
    /// The eventtype.
    /// </summary>
    private KLogMessage.EventType eventtype;
    /// <summary>
    /// The level.
    /// </summary>
    private KLogMessage.LevelType level;
    /// <summary>
    /// The opt.
    /// </summary>
    private CBOptions _opt;
    /// <summary>
    /// Gets or sets the description.
    /// </summary>
    public string Description { get; set; }
    /// <summary>
    /// Gets or sets the set package id.
    /// </summary>
    public long PackageId { get; set; }
    /// <summary>
    /// Gets or sets the set entry point.
    /// </summary>
    public int EntryPoint { get; set; }
    /// <summary>
    /// Gets or sets the set validation status.
    /// </summary>
    public string ValidationStatus { get; set; }
    /// <summary>
    /// Gets or sets the set last validation time.
    /// </summary>
    public string LastValidationTime { get; set; }
    /// <summary>
    /// Gets or sets the set package guid.
    /// </summary>
    public string PackageGuid { get; set; }
    /// <summary>
    /// Gets or sets the set custom schema exists.
    /// </summary>
    public bool CustomSchemaExists { get; set; }
    /// <summary>
    /// Gets or sets the set package exists in framework.
    /// </summary>
    public bool PackageExistsInFramework { get; set; }
    /// <summary>
    /// Gets or sets the set framework package id.
    /// </summary>
    public string FrameworkPackageId { get; set; } = "";
    /// <summary>
    /// Gets or sets the set is parent package.
    /// </summary>
    public bool IsParentPackage { get; set; }
    /// <summary>
    /// Gets or sets the package content read from the .dtsx (CBPackageContentLoader).
    /// </summary>
    public CBPackageContent PackageContent { get; set; }
    /// <summary>
    /// Gets or sets the references.
    /// </summary>
    public List<CBReference> References { get; set; }
    /// <summary>
    /// Gets or sets the connections.
    /// </summary>
    public List<CBConnection> Connections { get; set; }
    /// <summary>
    /// Gets or sets the project.
    /// </summary>
    public CBProject Project { get; set; }
    
    /// <summary>
    /// Initializes a new instance of the <see cref="CBPackage"/> class.
    /// </summary>
    /// <param name="opt">The opt.</param>
    /// <param name="project">The project.</param>
    /// <param name="name">The name.</param>
    /// <param name="path">The path.</param>
    /// <param name="packageId">The packageId.</param>
    /// <param name="versionMajor">The versionMajor.</param>
    /// <param name="versionMinor">The versionMinor.</param>
    /// <param name="versionBuild">The versionBuild.</param>
    /// <param name="versionComments">The versionComments.</param>
    /// <param name="versionGuid">The versionGuid.</param>
    /// <param name="packageGuid">The packageGuid.</param>
    /// <param name="entryPoint">The entryPoint.</param>
    /// <param name="validationStatus">The validationStatus.</param>
    /// <param name="lastValidationTime">The lastValidationTime.</param>
    /// <param name="connection">The connection.</param>
    /// <param name="logFileFolder">The logFileFolder.</param>
    /// <param name="logFileName">The logFileName.</param>
    /// <param name="klog">The klog.</param>
    /// <param name="BaseFont">The BaseFont.</param>
    /// <param name="description">The description.</param>
    /// <param name="IsParentPackage">The IsParentPackage.</param>
    /// <param name="customSchemaExists">The customSchemaExists.</param>
    /// <param name="packageExistsInFramework">The packageExistsInFramework.</param>
    /// <param name="frameworkPackageId">The frameworkPackageId.</param>
    public CBPackage(CBOptions opt, CBProject project, string name, string path, long packageId, int versionMajor, int versionMinor, int versionBuild, string versionComments, string versionGuid, string packageGuid, int entryPoint, string validationStatus, string lastValidationTime, SqlConnection connection, string logFileFolder, string logFileName, KLog klog, Font BaseFont, string description, bool IsParentPackage, bool customSchemaExists = false, bool packageExistsInFramework = false, int frameworkPackageId = -99)
    {
      // Full constructor: stores the catalog metadata for the package, derives its name forms and
      // catalog paths, and builds the eight package properties last. Most values must be assigned
      // before that final step, because addPackageProperties reads PackageId, EntryPoint,
      // ValidationStatus, LastValidationTime, PackageGuid, the version fields and Description at
      // the moment it runs.
      _logFileFolder = logFileFolder;
      _logFileName = logFileName;
      _opt = opt;
      PackageId = packageId;
      EntryPoint = entryPoint;
      ValidationStatus = validationStatus;
      LastValidationTime = lastValidationTime;
      PackageGuid = packageGuid;
      // A field is still null when a constructor starts, so this test always passes and the
      // supplied logger is taken; a null klog argument would make the logging calls below throw as
      // soon as LogDepth reaches Verbose.
      if (this.klog == null)
      {
        this.klog = klog;
      }

      sourceClass = "CBPackage";
      method = "Constructor";
      msg = "Initializing CBPackage: " + name;
      eventtype = KLogMessage.EventType.CONFIG;
      level = KLogMessage.LevelType.INFO;
      // Construction messages are written only at Verbose depth or deeper, while the generate
      // methods log from Minimal upward, so building many packages stays quiet at lower settings.
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Verbose)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        this.klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }

      Project = project;
      _name = name;
      // Both derived names are computed once from the raw name by CBUtil with the object kind
      // "package"; the query-safe form is what much of the generated T-SQL embeds, and the
      // file-safe form goes into script file names.
      _querySafeName = CBUtil.returnQuerySafeName(name, "package");
      _fileSafeName = CBUtil.returnFileSafeName(name, "package");
      _versionMajor = versionMajor;
      _versionMinor = versionMinor;
      _versionBuild = versionBuild;
      _versionComments = versionComments;
      _versionGuid = versionGuid;
      // The version object is built from the same numbers that go into the separate version
      // fields; later changes through VersionMajor and its siblings do not update it.
      _cbpackageversion = new CBPackageVersion(versionMajor, versionMinor, versionBuild, versionComments, versionGuid);
      // Name reads _name, which is assigned just above, and Project is set before both paths, so
      // these assignments depend on their order. Example: folder Sales, project Load and package
      // Main.dtsx give \SSISDB\Sales\Load\Main.dtsx.
      _catalogDtExecPath = $"\\SSISDB\\{Project.Folder.Name}\\{Project.Name}\\{Name}";
      // The same three parts joined with forward slashes, e.g. Sales/Load/Main.dtsx.
      _adfCatalogPath = $"{Project.Folder.Name}/{Project.Name}/{Name}";
      _cbcomparison = new CBComparison();
      // CBObject receives this instance while construction is still under way, before Path,
      // Connection, Description and the property list are set.
      _cbobject = new CBObject(this);
      // The package path is the parent path, the name and a trailing backslash, e.g. a path of X\
      // and the name Main.dtsx give X\Main.dtsx\. getPackage later compares against this exact
      // string, and property and connection paths extend it.
      string packagePath = path + name + "\\";
      _path = packagePath;
      string server = project.Folder.Catalog.IS.Server.Name;
      string catalog = project.Folder.Catalog.Name;
      string folder = project.Folder.Name;
      string project1 = project.Name;
      _connection = connection;
      Description = description;
      CustomSchemaExists = customSchemaExists;
      PackageExistsInFramework = packageExistsInFramework;
      // -99 is the default of the optional parameter and stands for no framework id; it maps to an
      // empty string, while any other number becomes its decimal text, e.g. 42 becomes "42".
      if (frameworkPackageId == -99)
      {
        FrameworkPackageId = "";
      }
      else
      {
        FrameworkPackageId = frameworkPackageId.ToString();
      }

      // Runs after Description and the other metadata are assigned, because each property copies
      // its value as a string at this moment; changing the public properties afterwards leaves the
      // property list as it was.
      addPackageProperties(packagePath);

      msg = "Initialized CBPackage: " + name;
      method = "Constructor";
      eventtype = KLogMessage.EventType.CONFIG;
      level = KLogMessage.LevelType.INFO;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Verbose)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        this.klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }

    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CBPackage"/> class.
    /// </summary>
    /// <param name="opt">The opt.</param>
    /// <param name="project">The project.</param>
    /// <param name="name">The name.</param>
    /// <param name="path">The path.</param>
    /// <param name="connection">The connection.</param>
    /// <param name="logFileFolder">The logFileFolder.</param>
    /// <param name="logFileName">The logFileName.</param>
    /// <param name="versionMajor">The versionMajor.</param>
    /// <param name="versionMinor">The versionMinor.</param>
    /// <param name="versionBuild">The versionBuild.</param>
    /// <param name="versionComments">The versionComments.</param>
    /// <param name="versionGuid">The versionGuid.</param>
    /// <param name="packageGuid">The packageGuid.</param>
    /// <param name="klog">The klog.</param>
    /// <param name="BaseFont">The BaseFont.</param>
    /// <param name="IsParentPackage">The IsParentPackage.</param>
    /// <param name="populatePackageCollateral">The populatePackageCollateral.</param>
    internal CBPackage(CBOptions opt, CBProject project, string name, string path, SqlConnection connection, string logFileFolder, string logFileName, int versionMajor, int versionMinor, int versionBuild, string versionComments, string versionGuid, string packageGuid, KLog klog, Font BaseFont, bool IsParentPackage, bool populatePackageCollateral)
    {
      // Reduced constructor: sets the same name forms, version object and catalog paths as the
      // full constructor but takes no package id, entry point, validation data or description, so
      // it builds only three properties, Package Version, Package Version Comments and Package
      // GUID, inline instead of through addPackageProperties. PackageId and EntryPoint stay 0, and
      // the metadata strings other than FrameworkPackageId stay null.
      _logFileFolder = logFileFolder;
      _logFileName = logFileName;
      _opt = opt;

      if (this.klog == null)
      {
        this.klog = klog;
      }

      sourceClass = "CBPackage";
      method = "Constructor";
      msg = "Initializing CBPackage: " + name;
      eventtype = KLogMessage.EventType.CONFIG;
      level = KLogMessage.LevelType.INFO;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Verbose)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        this.klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }

      Project = project;
      _name = name;
      _querySafeName = CBUtil.returnQuerySafeName(name, "package");
      _fileSafeName = CBUtil.returnFileSafeName(name, "package");
      _versionMajor = versionMajor;
      _versionMinor = versionMinor;
      _versionBuild = versionBuild;
      _versionComments = versionComments;
      _versionGuid = versionGuid;
      _cbpackageversion = new CBPackageVersion(versionMajor, versionMinor, versionBuild, versionComments, versionGuid);
      // Built exactly as in the full constructor, so Project and _name must already be assigned
      // here.
      _catalogDtExecPath = $"\\SSISDB\\{Project.Folder.Name}\\{Project.Name}\\{Name}";
      _adfCatalogPath = $"{Project.Folder.Name}/{Project.Name}/{Name}";
      _cbcomparison = new CBComparison();
      _cbobject = new CBObject(this);
      string packagePath = path + name + "\\"; _path = packagePath;
      string serverName = project.Folder.Catalog.IS.Server.Name;
      string catalogName = project.Folder.Catalog.Name;
      string folderName = project.Folder.Name;
      string projectName = project.Name;
      _connection = connection;

      // Property paths nest under the package path, e.g. X\Main.dtsx\Package Properties\Package
      // Version\, the same layout addPackageProperties produces.
      string packagePropertyPath = packagePath + "Package Properties\\";
      _cbpackageproperties = new List<CBPackageProperty>();

      // Add package properties
      string packageVersion = versionMajor.ToString() + "." + versionMinor.ToString() + "." + versionBuild.ToString();
      // The version text joins the three numbers with dots, e.g. 2, 0 and 15 give "2.0.15"; unlike
      // addPackageProperties, this constructor passes versionComments through even when it is
      // null.
      string pvPath = packagePropertyPath + @"Package Version\";
      // Each property receives the constructor's opt and klog arguments directly; the fields hold
      // the same references at this point, so the result is the same as using them.
      CBPackageProperty cbpkgversion = new CBPackageProperty(opt, this, "Package Version", packageVersion, pvPath, logFileFolder, logFileName, klog);
      _cbpackageproperties.Add(cbpkgversion);

      string pvcPath = packagePropertyPath + @"Package Version Comments\";
      CBPackageProperty cbpkgvcomments = new CBPackageProperty(opt, this, "Package Version Comments", versionComments, pvcPath, logFileFolder, logFileName, klog);
      _cbpackageproperties.Add(cbpkgvcomments);

      string pgPath = packagePropertyPath + @"Package GUID\";
      CBPackageProperty cbpkgguid = new CBPackageProperty(opt, this, "Package GUID", packageGuid, pgPath, logFileFolder, logFileName, klog);
      _cbpackageproperties.Add(cbpkgguid);

      msg = "Initialized CBPackage: " + name;
      method = "Constructor";
      eventtype = KLogMessage.EventType.CONFIG;
      level = KLogMessage.LevelType.INFO;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Verbose)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        this.klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CBPackage"/> class.
    /// </summary>
    /// <param name="opt">The opt.</param>
    /// <param name="path">The path.</param>
    /// <param name="name">The name.</param>
    /// <param name="catalog">The catalog.</param>
    /// <param name="connection">The connection.</param>
    /// <param name="klog">The klog.</param>
    internal CBPackage(CBOptions opt, string path, string name, CBCatalog catalog, SqlConnection connection, KLog klog)
    {
      // Path-based constructor: resolves the owning project from the package path instead of
      // receiving it. Only the name forms, path, connection, project, comparison, version and
      // CBObject are set; the version is all zeros with empty comments and GUID, and the catalog
      // paths, property list and metadata properties keep their defaults. The path is stored as
      // given, with no name or trailing backslash appended.
      _opt = opt;

      if (this.klog == null)
      {
        this.klog = klog;
      }

      _connection = connection;
      _name = name;
      _querySafeName = CBUtil.returnQuerySafeName(name, "package");
      _fileSafeName = CBUtil.returnFileSafeName(name, "package");
      _path = path;

      // CBUtil.returnPathPart extracts each named segment of the path; the server, catalog, folder
      // and project segments are then reassembled into the folder and project paths used for the
      // lookups below.
      string server = CBUtil.returnPathPart(path, "server");
      string catalog1 = CBUtil.returnPathPart(path, "catalog");
      string folder = CBUtil.returnPathPart(path, "folder");

      // Folder path layout: server S, catalog C and folder F give \S\IS\C\Folders\F\; the project
      // path then appends Projects\P\ to it.
      var folderPath = $@"\{server}\IS\{catalog1}\Folders\{folder}\";
      string project = CBUtil.returnPathPart(path, "project");
      var projectPath = $@"{folderPath}Projects\{project}\";

      CBFolder CBFolder = CBFolder.getFolder(folderPath, catalog.CBIS.Server);
      // The project object comes from CBProject.getProject, keyed by the rebuilt project path and
      // the catalog's server, rather than from the caller.
      Project = CBProject.getProject(projectPath, catalog.CBIS.Server, opt, klog);

      _cbcomparison = new CBComparison();
      // The separate version fields stay at 0 and null here, while the version object holds zeros
      // and empty strings.
      _cbpackageversion = new CBPackageVersion(0, 0, 0, string.Empty, string.Empty);
      _cbobject = new CBObject(this);

      msg = "Initialized CBPackage: " + name;
      method = "Constructor";
      eventtype = KLogMessage.EventType.CONFIG;
      level = KLogMessage.LevelType.INFO;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Verbose)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        this.klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
    }

    /// <summary>
    /// Returns a string that represents the current object.
    /// </summary>
    /// <returns>
    /// A string that represents the current object.
    /// </returns>
    public override string ToString()
    {
      // Returns the raw package name, so lists and string interpolation show the package name
      // instead of the type name.
      return Name;
    }

    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    public string Name
    {
      // Setting Name does not recompute QuerySafeName, FileSafeName, Path or the catalog paths,
      // which the constructors derived from the name they were given.
      get { return _name; }
      set { _name = value; }
    }

    /// <summary>
    /// Gets or sets the query safe name.
    /// </summary>
    public string QuerySafeName
    {
      get { return _querySafeName; }
      set { _querySafeName = value; }
    }

    /// <summary>
    /// Gets or sets the file safe name.
    /// </summary>
    public string FileSafeName
    {
      get { return _fileSafeName; }
      set { _fileSafeName = value; }
    }

    /// <summary>
    /// Gets or sets the catalog dt exec path.
    /// </summary>
    public string CatalogDtExecPath
    {
      // Assigned only by the full and reduced constructors; a package built from a path alone
      // leaves it null.
      get { return _catalogDtExecPath; }
      set { _catalogDtExecPath = value; }
    }

    /// <summary>
    /// Gets or sets the adf catalog path.
    /// </summary>
    public string ADFCatalogPath
    {
      // Assigned alongside CatalogDtExecPath and null in the same case.
      get { return _adfCatalogPath; }
      set { _adfCatalogPath = value; }
    }

    /// <summary>
    /// Gets or sets the version major.
    /// </summary>
    public int VersionMajor
    {
      get { return _versionMajor; }
      set { _versionMajor = value; }
    }

    /// <summary>
    /// Gets or sets the version minor.
    /// </summary>
    public int VersionMinor
    {
      get { return _versionMinor; }
      set { _versionMinor = value; }
    }

    /// <summary>
    /// Gets or sets the version build.
    /// </summary>
    public int VersionBuild
    {
      get { return _versionBuild; }
      set { _versionBuild = value; }
    }

    /// <summary>
    /// Gets or sets the version comments.
    /// </summary>
    public string VersionComments
    {
      get { return _versionComments; }
      set { _versionComments = value; }
    }

    /// <summary>
    /// Gets or sets the version guid.
    /// </summary>
    public string VersionGUID
    {
      get { return _versionGuid; }
      set { _versionGuid = value; }
    }

    /// <summary>
    /// Gets or sets the path.
    /// </summary>
    public string Path
    {
      // In the full and reduced constructors this ends with a backslash; getPackage compares it as
      // an exact string, and getConnectionByName and the property paths append to it.
      get { return _path; }
      set { _path = value; }
    }

    /// <summary>
    /// Adds the package properties.
    /// </summary>
    /// <param name="mypath">The mypath.</param>
    private void addPackageProperties(string mypath)
    {
      // Rebuilds the package property list from current values, always in the same order of eight
      // entries: Package ID, Entry Point, Validation Status, Last Validation Time, Package GUID,
      // Package Version, Package Version Comments and Package Description. Each property's path is
      // the given package path plus Package Properties\ plus the property name and a trailing
      // backslash.
      method = "addPackageProperties for " + Name;
      msg = "Starting";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.CONFIG;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Verbose)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }

      try
      {
        // A new list replaces any earlier one, so calling this again does not duplicate entries;
        // if creating a property throws, the error is logged and rethrown, which aborts the
        // constructor that called this method.
        _cbpackageproperties = new List<CBPackageProperty>();

        // Example: VersionMajor 1, VersionMinor 4 and VersionBuild 7 give "1.4.7".
        string packageVersion = VersionMajor.ToString() + "." + VersionMinor.ToString() + "." + VersionBuild.ToString();

        string mypath1 = mypath + @"Package Properties\";

        string ppidPath = mypath1 + @"Package ID\";
        // PackageId and EntryPoint are stored as their decimal text, e.g. 1024 becomes "1024".
        CBPackageProperty cbpRepositionPackage = new CBPackageProperty(_opt, this, "Package ID", PackageId.ToString(), ppidPath, _logFileFolder, _logFileName, klog);
        _cbpackageproperties.Add(cbpRepositionPackage);

        string epPath = mypath1 + @"Entry Point\";
        CBPackageProperty cbpEntryPoint = new CBPackageProperty(_opt, this, "Entry Point", EntryPoint.ToString(), epPath, _logFileFolder, _logFileName, klog);
        _cbpackageproperties.Add(cbpEntryPoint);

        string vsPath = mypath1 + @"Validation Status\";
        // Only the exact code "N" reads as Not validated; any other value, including null or an
        // empty string, is shown as Validated.
        CBPackageProperty cbpValidationStatus = new CBPackageProperty(_opt, this, "Validation Status", ValidationStatus == "N" ? "Not validated" : "Validated", vsPath, _logFileFolder, _logFileName, klog);
        _cbpackageproperties.Add(cbpValidationStatus);

        string lvtPath = mypath1 + @"Last Validation Time\";
        // Null becomes an empty string here and for the comments and description below, so those
        // properties always carry text; PackageGuid is passed through even when null.
        CBPackageProperty cbpValidationTime = new CBPackageProperty(_opt, this, "Last Validation Time", LastValidationTime == null ? "" : LastValidationTime, lvtPath, _logFileFolder, _logFileName, klog);
        _cbpackageproperties.Add(cbpValidationTime);

        string pgPath = mypath1 + @"Package GUID\";
        CBPackageProperty cbpPackageGuid = new CBPackageProperty(_opt, this, "Package GUID", PackageGuid, pgPath, _logFileFolder, _logFileName, klog);
        _cbpackageproperties.Add(cbpPackageGuid);

        string pvPath = mypath1 + @"Package Version\";
        CBPackageProperty cbpkgversion = new CBPackageProperty(_opt, this, "Package Version", packageVersion, pvPath, _logFileFolder, _logFileName, klog);
        _cbpackageproperties.Add(cbpkgversion);

        string pvcPath = mypath1 + @"Package Version Comments\";
        CBPackageProperty cbpkgvcomments = new CBPackageProperty(_opt, this, "Package Version Comments", VersionComments == null ? "" : VersionComments, pvcPath, _logFileFolder, _logFileName, klog);
        _cbpackageproperties.Add(cbpkgvcomments);

        string pdPath = mypath1 + @"Package Description\";
        // In the full constructor Description is assigned before this method runs, so the
        // description given to the constructor is what gets captured.
        CBPackageProperty cbpPackageDescription = new CBPackageProperty(_opt, this, "Package Description", Description == null ? "" : Description, pdPath, _logFileFolder, _logFileName, klog);
        _cbpackageproperties.Add(cbpPackageDescription);
      }
      catch (Exception ex)
      {
        // The failure is logged at ERROR regardless of LogDepth and rethrown unchanged, keeping
        // its type and stack.
        method = "addPackageProperties for " + Name;
        msg = "Error Message: " + ex.Message;
        level = KLogMessage.LevelType.ERROR;
        eventtype = KLogMessage.EventType.CONFIG;
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
        throw;
      }
      // PackageProperties returns the list just filled, so a successful run reports 8.
      msg = "Completed. Added " + PackageProperties.Count.ToString() + " package properties";
      method = "addPackageProperties for " + Name;
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.CONFIG;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Verbose)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
    }

    /// <summary>
    /// Gets or sets the parameters.
    /// </summary>
    public List<CBParameter> Parameters
    {
      // None of the constructors here fills this list, so it stays null until a caller assigns it,
      // and most script builders treat null as having no parameters.
      get { return _cbparameters; }
      set { _cbparameters = value; }
    }

    /// <summary>
    /// Gets or sets the package properties.
    /// </summary>
    public List<CBPackageProperty> PackageProperties
    {
      // Null for a package built from a path alone; otherwise it holds the three or eight
      // properties built by the constructor that ran.
      get { return _cbpackageproperties; }
      set { _cbpackageproperties = value; }
    }

    /// <summary>
    /// Gets or sets the version.
    /// </summary>
    public CBPackageVersion Version
    {
      // Holds the version object built in the constructor, independent of the separate version
      // fields.
      get { return _cbpackageversion; }
      set { _cbpackageversion = value; }
    }

    /// <summary>
    /// Gets or sets the comparison.
    /// </summary>
    public CBComparison Comparison
    {
      get { return _cbcomparison; }
      set { _cbcomparison = value; }
    }

    /// <summary>
    /// Gets or sets the script.
    /// </summary>
    public CBScript Script
    {
      // The shared output of the generate methods: each generation replaces or clears the Script
      // text, and several create a new CBScript, so a caller must read or write the result before
      // starting the next generation on this package.
      get { return _cbscript; }
      set { _cbscript = value; }
    }

    /// <summary>
    /// Gets or sets the cbobject.
    /// </summary>
    public CBObject CatalogBaseObject
    {
      get { return _cbobject; }
      set { _cbobject = value; }
    }

    /// <summary>
    /// Gets or sets the connection.
    /// </summary>
    public SqlConnection Connection
    {
      get { return _connection; }
      set { _connection = value; }
    }


    /// <summary>
    /// The getConnectionByName.
    /// </summary>
    /// <param name="connectionName">The connectionName.</param>
    /// <param name="BaseFont">The BaseFont.</param>
    /// <returns>The <see cref="CBConnection"/>.</returns>
    public CBConnection getConnectionByName(string connectionName, Font BaseFont)
    {
      // Creates a new CBConnection on each call instead of searching Connections, with a path of
      // the form package path, Package Connections\, name and backslash, e.g. X\Main.dtsx\Package
      // Connections\Source\.
      string path = $"{Path}Package Connections\\{connectionName}\\";
      return new CBConnection(_opt, Project, this, connectionName, Connection, path, _logFileFolder, _logFileName, klog, BaseFont);

    }

    /// <summary>
    /// The getPackage.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="cbserver">The cbserver.</param>
    /// <param name="opt">The opt.</param>
    /// <param name="klog">The klog.</param>
    /// <returns>The <see cref="CBPackage"/>.</returns>
    public static CBPackage getPackage(string path, CBServer cbserver, CBOptions opt, KLog klog)
    {
      // Resolves a package from a full path: CBUtil.parsePath yields the project and package
      // portions, the project is loaded through CBProject.getProject, and its Packages list is
      // searched for an entry whose Path equals the package portion plus a trailing backslash.
      // List.Find returns null when nothing matches, so unknown packages come back as null.
      string projectPath = CBUtil.parsePath(path, "project") + "\\";
      CBProject CBProject = CBProject.getProject(projectPath, cbserver, opt, klog);
      string packagePath = CBUtil.parsePath(path, "package") + "\\";
      CBPackage package = CBProject.Packages.Find(p => p.Path == packagePath);
      return package;
    }

    /// <summary>
    /// The generatePackageParameterLiteralsScript.
    /// </summary>
    /// <param name="folderPath">The folderPath.</param>
    /// <param name="deploy">The deploy.</param>
    /// <param name="otherFolderName">The otherFolderName.</param>
    /// <returns>The <see cref="int"/>.</returns>
    public int generatePackageParameterLiteralsScript(string folderPath, bool deploy, string otherFolderName = "")
    {
      // A label used only in log text, e.g. [Sales].Load/Main.dtsx.
      string packageName = "[" + Project.Folder.Name + "]." + Project.Name + "/" + Name;
      method = "generatePackageParameterLiteralsScript";
      msg = "Starting for " + packageName;
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      int pCount = 0;

      try
      {
        // The script object must exist before the builders run, because
        // returnPackageParametersLiteralsScriptHeader writes to it without creating one.
        if (_cbscript == null)
        {
          _cbscript = new CBScript();
        }
        // Clearing the text first means that a package with no parameters, or one whose script is
        // not assembled below, leaves an empty Script rather than the text of an earlier
        // generation.
        _cbscript.Script = string.Empty;

        if (Parameters != null)
        {
          // State 1 selects every parameter whose value is not a reference, which are cleared, and
          // state 6 only the literals, which are set; both lists come back sorted by name, which
          // fixes the numeric suffixes every builder assigns.
          List<CBParameter> notReferencedList = returnPackageParamsList(1);
          List<CBParameter> literalsList = returnPackageParamsList(6);
          // The literal count is the method's result, e.g. five parameters of which two are
          // referenced and three literal give 3.
          pCount = literalsList.Count;
          // The name declarations are built from the literal list and handed to the header
          // builders, so they end up inside the variable header rather than being appended on
          // their own.
          string scriptSqlParamNames = returnPackageParametersNameDeclarationsScript(literalsList);
          // Produces the commented banner with the deploy prints and, as a side effect, records
          // the documentation, banner and file path on the script object.
          string scriptHeaderDocumentation = returnPackageParametersLiteralsScriptHeaderDocumentation(folderPath, scriptSqlParamNames);
          // Declares @folder_name, @project_name, @package_name and the other shared variables
          // followed by the name declarations, and records folder path, parent and type name on
          // the script object.
          string scriptHeader = returnPackageParametersLiteralsScriptHeader(folderPath, scriptSqlParamNames);
          // One typed value declaration per literal, each named from the parameter's safe name and
          // its index in literalsList.
          string scriptParamLiterals = returnPackageParametersLiteralsDeclarationsScript(literalsList, deploy);
          // Existence checks that read the variables declared by the header, so they have to
          // follow it in the joined script.
          string scriptProjParPkgErrChk = returnFolderProjectPackageErrorChecks();
          // Clear blocks for every non-referenced parameter, not only for the literals.
          string scriptLiteralsClear = returnPackageParametersClearScript(notReferencedList);
          string scriptLiteralsManageParams = returnPackageParametersManagementScript(literalsList);

          // The script is joined only when the clear part has text, which happens whenever at
          // least one parameter is not referenced; literals are never in the Referenced state, so
          // any literal makes the clear part non-empty and a positive count always comes with a
          // script.
          if (Parameters != null && scriptLiteralsClear != "")
          {
            // Part order: value declarations, banner and prints, variable header with name
            // declarations, folder, project and package checks, clears, then set statements. The
            // checks need the header variables and the sets need both declaration blocks, so
            // moving a part earlier breaks the batch.
            _cbscript.Script = scriptParamLiterals + scriptHeaderDocumentation + scriptHeader + scriptProjParPkgErrChk + scriptLiteralsClear + scriptLiteralsManageParams;
          }
        }
      }
      catch (Exception ex)
      {
        // The original exception is replaced by a plain Exception whose message carries class,
        // method and the original message, so callers see neither the original exception type nor
        // its stack.
        method = "generatePackageParameterLiteralsScript for " + Name;
        sourceClass = "CBPackage";
        msg = $"{sourceClass}.{method}\nError Message: {ex.Message}";
        level = KLogMessage.LevelType.ERROR;
        eventtype = KLogMessage.EventType.CONFIG;
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

        throw new Exception(msg);
      }
      method = "generatePackageParameterLiteralsScript for " + Name;
      msg = "Completed. Literal count: " + pCount.ToString();
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      // deployPackageParameterLiterals uses this count to decide whether to execute the generated
      // script.
      return pCount;
    }

    /// <summary>
    /// The returnPackageParametersClearScript.
    /// </summary>
    /// <param name="pars">The pars.</param>
    /// <returns>The <see cref="string"/>.</returns>
    private string returnPackageParametersClearScript(List<CBParameter> pars)
    {
      // Builds one clear block per given parameter: when SSISDB's internal object_parameters holds
      // the parameter for this package in the project's current version, the block calls
      // catalog.clear_object_parameter_value, and otherwise it prints that the value does not
      // exist. Object type 30 selects package parameters. A null or empty list returns an empty
      // string.
      method = "returnPackageParametersClearScript for " + Name;
      msg = "Starting";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      StringBuilder sb = new StringBuilder();
      try
      {
        if (pars != null && pars.Count > 0)
        {
          foreach (CBParameter p in pars)
          {
            // Placeholders: {0} path-safe parameter name, {1} query-safe package, {2} query-safe
            // project, {3} query-safe folder, {4} quote-doubled parameter name, {5} package name,
            // {6} project name; the comment line uses the raw names and the prints and statements
            // use the query-safe forms.
            var scriptClear = @"
-- {6}\{5}\{4} Package Parameter Literal
print '{3}\{2}\{1} Package Parameter Literal'
print ' - Clear {0} Package Parameter Literal'
If Exists(Select * 
          From SSISDB.[internal].[object_parameters] op 
          Join SSISDB.[catalog].projects p 
            On p.project_id = op.project_id
           And p.object_version_lsn = op.project_version_lsn
          Where op.[object_type] = 30
            And op.[object_name] = N'{1}'
            And op.[parameter_name] = N'{4}')
 begin
  Exec [SSISDB].[catalog].[clear_object_parameter_value] 
      @object_type = 30 -- package 
    , @parameter_name = N'{4}' 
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
            // The parameter name goes through sqlLiteral, so a name such as It's appears as It''s
            // inside N'...'; the package, project and folder names arrive already in their
            // query-safe form.
            scriptClear = string.Format(scriptClear, p.PathSafeName, QuerySafeName, Project.QuerySafeName, Project.Folder.QuerySafeName, sqlLiteral(p.Name), Name, Project.Name);

            sb.AppendLine(scriptClear);
          }
        }
      }
      catch (Exception ex)
      {
        method = "returnPackageParametersClearScript for " + Name;
        msg = "Error Message: " + ex.Message;
        level = KLogMessage.LevelType.ERROR;
        eventtype = KLogMessage.EventType.GENERATE;
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
        throw;
      }
      method = "returnPackageParametersClearScript for " + Name;
      msg = "Completed.";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      return sb.ToString();
    }


    /// <summary>
    /// The returnPackageParametersNameDeclarationsScript.
    /// </summary>
    /// <param name="pars">The pars.</param>
    /// <returns>The <see cref="string"/>.</returns>
    public string returnPackageParametersNameDeclarationsScript(List<CBParameter> pars)
    {
      // Declares, for each parameter sorted by name, a family of T-SQL variables with its catalog
      // metadata: name, data type, required, sensitive, description, base type, default, design
      // default, sensitive default, value-set flag and referenced variable name. The management
      // script reads the name variable and the sensitive variable of each family. A null or empty
      // list yields only the trailing separator line.
      method = "returnPackageParametersNameDeclarationsScript for " + Name;
      msg = "Starting";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      StringBuilder sb = new StringBuilder();
      try
      {
        int i = 0;
        if (pars != null && pars.Count > 0)
        {
          // LINQ's OrderBy is a stable sort, so sorting an already name-sorted list again keeps
          // its order, and the index i here matches the index the value declarations and the
          // management script give the same parameter.
          var parsOrdered = from p in pars
                            orderby p.Name
                            select p;
          foreach (CBParameter p in parsOrdered)
          {
            StringBuilder sbs = new StringBuilder();
            // Example: ParameterSafeName Batch at position 2 gives the suffix Batch_2 and
            // variables such as @PackageParameterName_Batch_2_required.
            string paramSafeName = p.ParameterSafeName + "_" + i.ToString();
            string pdt = sqlLiteral(p.DataType);
            int required = p.Required == true ? 1 : 0;
            int sensitive = p.Sensitive == true ? 1 : 0;
            string description = ""; // Descriptions are CatMan specific and will not be created by CatComp 
            string baseDataType = sqlLiteral(p.BaseDataType);
            object dDefaultValue = p.DesignDefaultValue;
            object defaultValue = p.DefaultValue;

            // The base data type decides how the two defaults are rendered as T-SQL literals;
            // types not listed here, such as the numeric ones, keep their raw values and are
            // inlined with their ToString text.
            switch (baseDataType.ToLower())
            {
              case "char":
              case "nchar":
              case "varchar":
              case "nvarchar":
                // Character types become Unicode literals with quotes doubled, e.g. a default of
                // O'Neil becomes N'O''Neil'.
                dDefaultValue = "N'" + sqlLiteral(Convert.ToString(dDefaultValue)) + "'";
                defaultValue = "N'" + sqlLiteral(Convert.ToString(defaultValue)) + "'";
                break;

              case "date":
              case "datetime":
              case "datetime2":
              case "datetimeoffset":
                // Date and time types become non-Unicode quoted strings of the value's text, with
                // quotes doubled, leaving the conversion to SQL Server when the string is stored
                // in the sql_variant.
                dDefaultValue = "'" + sqlLiteral(Convert.ToString(dDefaultValue)) + "'";
                defaultValue = "'" + sqlLiteral(Convert.ToString(defaultValue)) + "'";
                break;

              case "bit":
                // Bit defaults become 1 when their text is true in any letter case and 0
                // otherwise, e.g. "True" gives 1 while "False" or "0" give 0.
                dDefaultValue = dDefaultValue.ToString().ToLower() == "true" ? 1 : 0;
                defaultValue = defaultValue.ToString().ToLower() == "true" ? 1 : 0;
                break;
            }
            string sensitveDefaultValue = "NULL"; // Sensitive default values are not kept by CatMan
            int valueSet = p.ValueSet == true ? 1 : 0;
            string referencedVariableName = sqlLiteral(p.ReferencedVariableName);

            sbs.AppendLine($"declare @PackageParameterName_{paramSafeName} nvarchar(128) = N'{sqlLiteral(p.Name)}'");
            sbs.AppendLine($"declare @PackageParameterName_{paramSafeName}_parameter_data_type nvarchar(128) = N'{pdt}'");
            sbs.AppendLine($"declare @PackageParameterName_{paramSafeName}_required bit = {required}");
            sbs.AppendLine($"declare @PackageParameterName_{paramSafeName}_sensitive bit = {sensitive}");
            sbs.AppendLine($"declare @PackageParameterName_{paramSafeName}_description nvarchar(1024) = N'{description}'"); // Descriptions are CatMan specific and will not be created by CatComp
            sbs.AppendLine($"declare @PackageParameterName_{paramSafeName}_base_data_type nvarchar(128) = N'{baseDataType}'");
            // A DBNull default leaves the sql_variant declared without an initializer, so it
            // starts as NULL; any other value is inlined after an equals sign in the form chosen
            // above.
            sbs.AppendLine($"declare @PackageParameterName_{paramSafeName}_default_value sql_variant{(!defaultValue.GetType().Equals(typeof(DBNull)) ? $" = {defaultValue}" : "")}");
            sbs.AppendLine($"declare @PackageParameterName_{paramSafeName}_design_default_value sql_variant{(!dDefaultValue.GetType().Equals(typeof(DBNull)) ? $" = {dDefaultValue}" : "")}");
            sbs.AppendLine($"declare @PackageParameterName_{paramSafeName}_sensitive_default_value varbinary(max) = {sensitveDefaultValue}"); // Sensitive default values are not kept by CatMan
            sbs.AppendLine($"declare @PackageParameterName_{paramSafeName}_value_set bit = {valueSet}");
            sbs.AppendLine($"declare @PackageParameterName_{paramSafeName}_referenced_variable_name nvarchar(128) = N'{referencedVariableName}'");

            sb.Append(sbs);
            i++;
          }
        }
        // The separator closes the block even when no parameter was declared.
        sb.AppendLine("---------------------------- ");
        msg = "Completed.";
        if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
        {
          klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
          klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
        }

      }
      catch (Exception ex)
      {
        // The log entry carries the bare exception message, and the exception is rethrown
        // unchanged.
        method = "returnPackageParametersNameDeclarationsScript for " + Name;
        msg = "Error Message: " + ex.Message;
        level = KLogMessage.LevelType.ERROR;
        eventtype = KLogMessage.EventType.GENERATE;
        klm = new KLogMessage(sourceClass, method, ex.Message, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
        throw;
      }
      method = "returnPackageParametersNameDeclarationsScript for " + Name;
      msg = "Completed.";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      return sb.ToString();
    }

    /// <summary>
    /// The returnPackageParametersLiteralsScriptHeaderDocumentation.
    /// </summary>
    /// <param name="folderPath">The folderPath.</param>
    /// <param name="scriptSqlParamNames">The scriptSqlParamNames.</param>
    /// <returns>The <see cref="string"/>.</returns>
    private string returnPackageParametersLiteralsScriptHeaderDocumentation(string folderPath, string scriptSqlParamNames)
    {
      // Builds the commented banner at the top of a package literals script and records it on the
      // script object. Two documentation texts are produced: one with display names, stored as
      // HeaderList and placed in the block comment, and one with query-safe names, which ends up
      // inside a quoted T-SQL print.
      method = "returnPackageParametersLiteralsScriptHeaderDocumentation for " + Name;
      msg = "Starting";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      string scriptHeader = string.Empty;

      try
      {
        CBProject cbproject = Project;
        CBFolder cbfolder = cbproject.Folder;
        string pFolderName = cbfolder.FileSafeName;
        string fFolderName = cbfolder.QuerySafeName;
        string pProjectName = cbproject.Name;
        CBCatalog cbcatalog = cbfolder.Catalog;
        string pCatalogName = cbcatalog.Name;
        CBServer cbserver = cbcatalog.IS.Server;
        string pServerName = cbserver.Name;
        string fServerName = cbserver.QuerySafeName;

        // documentation uses the folder's file-safe name and the raw project and package names;
        // documentation1 uses query-safe names throughout and is the text that goes into the print
        // statement.
        string documentation = $"Generated From Catalog Instance: {pServerName}\nCatalog Name: {pCatalogName}\nFolder Name: {pFolderName}\nProject Name: {pProjectName}\nPackage Name: {Name}";
        string documentation1 = $"Generated From Catalog Instance: {pServerName}\nCatalog Name: {pCatalogName}\nFolder Name: {fFolderName}\nProject Name: {cbproject.QuerySafeName}\nPackage Name: {QuerySafeName}";
        string newFolderPath = folderPath;
        // The second copy of the folder path has its single quotes doubled because the header
        // built from it is placed inside print '...', e.g. C:\A'B\out becomes C:\A''B\out.
        string folderPath1 = newFolderPath.Replace("'", "''");
        // A backslash is appended only when missing, so a folder path given with or without the
        // separator yields the same file name.
        if (!newFolderPath.EndsWith("\\"))
        {
          newFolderPath += "\\";
        }
        if (!folderPath1.EndsWith("\\"))
        {
          folderPath1 += "\\";
        }

        // File name pattern 3_server_catalog_folder_project_package_packageparameter.literals.sql,
        // e.g. server S, catalog SSISDB, folder F, project P and package Main.dtsx give
        // 3_S_SSISDB_F_P_Main.dtsx_packageparameter.literals.sql.
        newFolderPath += @"3_{0}_{1}_{2}_{3}_{4}_packageparameter.literals.sql";
        folderPath1 += @"3_{0}_{1}_{2}_{3}_{4}_packageparameter.literals.sql";
        var filePath = string.Format(newFolderPath, fServerName, pCatalogName, pFolderName, pProjectName, Name);
        var filePath1 = string.Format(folderPath1, fServerName, pCatalogName, fFolderName, cbproject.QuerySafeName, QuerySafeName);
        // CBUtil.returnCreateScriptHeader combines each file path with its documentation; the
        // plain result fills the block comment and the quote-safe result the print.
        string rule = CBUtil.returnCreateScriptHeader(filePath, documentation);
        string rule1 = CBUtil.returnCreateScriptHeader(filePath1, documentation1);

        // The deploy prints use @@servername, GETDATE() in styles 101 and 108 and
        // original_login(), so they report the instance, time and login of whoever runs the
        // script, not of whoever generated it.
        scriptHeader = @"
/*
{0}
*/

print '{1}'
print ''
print '------------------------------------------------------------'
print 'Deployed to Instance: ' + @@servername
print 'Deploy Date: ' + Convert(varchar,GetDate(), 101) + ' ' + Convert(varchar,GetDate(), 108)
print 'Deployed By: ' + original_login()
print '------------------------------------------------------------'
print ''
";
        // {0} receives the plain header inside the block comment and {1} the quote-safe header
        // inside print.
        scriptHeader = string.Format(scriptHeader, rule, rule1);
        if (_cbscript == null)
        {
          _cbscript = new CBScript();
        }

        // FilePath records the computed file name with display names, and HeaderList the display
        // documentation, for whatever later writes or lists the script.
        _cbscript.HeaderList = documentation;
        _cbscript.ScriptHeader = scriptHeader;
        _cbscript.FilePath = filePath;
      }
      catch (Exception es)
      {
        method = "returnPackageParametersLiteralsScriptHeaderDocumentation for " + Name;
        msg = "Error Message: " + es.Message;
        level = KLogMessage.LevelType.ERROR;
        eventtype = KLogMessage.EventType.GENERATE;
        klm = new KLogMessage(sourceClass, method, es.Message, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
        throw;
      }
      method = "returnPackageParametersLiteralsScriptHeaderDocumentation for " + Name;
      msg = "Completed.";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      return scriptHeader;
    }

    /// <summary>
    /// The returnPackageParametersLiteralsScriptHeader.
    /// </summary>
    /// <param name="folderPath">The folderPath.</param>
    /// <param name="scriptSqlParamNames">The scriptSqlParamNames.</param>
    /// <returns>The <see cref="string"/>.</returns>
    private string returnPackageParametersLiteralsScriptHeader(string folderPath, string scriptSqlParamNames)
    {
      // Builds the variable header of a package literals script: object type, folder, project and
      // package names, value type and validation status, followed by the given parameter name
      // declarations. It also sets FolderPath, Parent, ParentTypeName, ParentPath and TypeName on
      // the existing script object, so _cbscript must have been created before this runs.
      method = "returnPackageParametersLiteralsScriptHeader for " + Name;
      msg = "Starting";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      string scriptHeader = string.Empty;
      try
      {
        CBProject cbproject = Project;
        CBFolder cbfolder = cbproject.Folder;
        string pFolderName = cbfolder.QuerySafeName;
        string pProjectName = cbproject.Name;
        CBCatalog cbcatalog = cbfolder.Catalog;
        string pCatalogName = cbcatalog.Name;
        CBServer cbserver = cbcatalog.IS.Server;

        // @object_type 30 marks package parameters, @value_type 'V' tells
        // set_object_parameter_value to store a literal value, and @package_name and @object_name
        // carry the same query-safe package name because a package parameter's object is the
        // package itself.
        scriptHeader = @"
declare @object_type smallint = 30 -- package
declare @folder_name nvarchar(128) = N'{0}'
declare @project_name nvarchar(128) = N'{1}'
declare @package_name nvarchar(260) = N'{2}'
declare @object_name nvarchar(260) = N'{2}' 
declare @value_type char(1) = 'V'
declare @validation_status char(1) = 'N'
{3}
";
        // Placeholders: {0} query-safe folder, {1} query-safe project, {2} query-safe package, {3}
        // the declaration block built by returnPackageParametersNameDeclarationsScript.
        scriptHeader = string.Format(scriptHeader, pFolderName, cbproject.QuerySafeName, QuerySafeName, scriptSqlParamNames);
        // Parent is set to the folder, while ParentPath is the package's own path.
        _cbscript.FolderPath = folderPath;
        _cbscript.Parent = cbfolder;
        _cbscript.ParentTypeName = "package";
        _cbscript.ParentPath = Path;
        _cbscript.TypeName = "literals";
      }
      catch (Exception es)
      {
        method = "returnPackageParametersLiteralsScriptHeader for " + Name;
        msg = "Error Message: " + es.Message;
        level = KLogMessage.LevelType.ERROR;
        eventtype = KLogMessage.EventType.GENERATE;
        klm = new KLogMessage(sourceClass, method, es.Message, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
        throw;
      }
      method = "returnPackageParametersLiteralsScriptHeader for " + Name;
      msg = "Completed.";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      return scriptHeader;
    }

    /// <summary>
    /// The returnPackageParametersLiteralsDeclarationsScript.
    /// </summary>
    /// <param name="pars">The pars.</param>
    /// <param name="deploy">The deploy.</param>
    /// <param name="diffsOnly">The diffsOnly.</param>
    /// <param name="objectText">The objectText.</param>
    /// <returns>The <see cref="string"/>.</returns>
    private string returnPackageParametersLiteralsDeclarationsScript(List<CBParameter> pars, bool deploy, bool diffsOnly = false, string objectText = "")
    {
      // Builds the typed value declarations for the given parameters, one per parameter in list
      // order, each preceded by a comment naming package, indexed safe name and project.
      method = "returnPackageParametersLiteralsDeclarationsScript for " + Name;
      msg = "Starting";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      StringBuilder sb = new StringBuilder();
      try
      {
        int i = 0;

        string text = "";
        // objectText is padded with spaces so it slots between words: empty gives "Package
        // Parameter Literal", while "Connection" gives "Package Connection Parameter Literal" and
        // a heading of " -- PACKAGE CONNECTION PARAMETER LITERAL VALUES --".
        if (objectText != "")
        {
          text = $" {objectText.ToUpper()} ";
          objectText = $" {objectText} ";
        }
        else
        {
          text = " ";
          objectText = " ";
        }

        // The heading line always opens the block, so the result is never empty even for an empty
        // list.
        sb.AppendLine(" -- PACKAGE" + text + "PARAMETER LITERAL VALUES --\r\n");

        if (pars != null && pars.Count > 0)
        {
          foreach (CBParameter p in pars)
          {
            StringBuilder sbs = new StringBuilder();
            // The declaration text comes from CBUtil.returnCBTypedDeclaration with the prefix
            // PackageParameter_ and index i; when deploying, the template flag is forced off,
            // otherwise the UseSSMSTemplates option is passed through.
            if (!deploy)
            {
              sbs.AppendLine(CBUtil.returnCBTypedDeclaration(p, p.ParameterValue, i, "PackageParameter_", _opt.UseSSMSTemplates));
            }
            else
            {
              sbs.AppendLine(CBUtil.returnCBTypedDeclaration(p, p.ParameterValue, i, "PackageParameter_", false));
            }
            // Comment line layout package\indexed safe name\project, e.g. --
            // Main.dtsx\Batch_0\Load Package Parameter Literal, followed by the declaration text.
            string scriptLiteral = @"-- {1}\{4}\{3} Package{6}Parameter Literal
{5}";
            // The suffix uses the position in the given list, so the management script must
            // receive the same list for its variable names to line up with these declarations.
            string paramSafeName = p.ParameterSafeName + "_" + i.ToString();
            scriptLiteral = string.Format(scriptLiteral, p.Name, Name, Project.Folder.Name, Project.Name, paramSafeName, sbs.ToString(), objectText);
            sb.Append(scriptLiteral);
            i++;
          }
        }
        // A separator and a blank line close the block, so the next part starts on a fresh line.
        sb.AppendLine(" ---------------------------- ");
        sb.AppendLine("");
      }
      catch (Exception ex)
      {
        method = "returnPackageParametersLiteralsDeclarationsScript for " + Name;
        msg = "Error Message: " + ex.Message;
        level = KLogMessage.LevelType.ERROR;
        eventtype = KLogMessage.EventType.GENERATE;
        klm = new KLogMessage(sourceClass, method, ex.Message, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
        throw;
      }
      method = "returnPackageParametersLiteralsDeclarationsScript for " + Name;
      msg = "Completed.";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      return sb.ToString();
    }

    /// <summary>
    /// The returnFolderProjectPackageErrorChecks.
    /// </summary>
    /// <returns>The <see cref="string"/>.</returns>
    private string returnFolderProjectPackageErrorChecks()
    {
      // Builds the guard section of a package literals script: it looks up folder, project and
      // package ids from @folder_name, @project_name and @package_name and, when one is missing,
      // raises a severity 16 error and returns, which ends the batch before any clear or set runs.
      // Because it reads those variables, it must follow the variable header in the joined script.
      method = "returnFolderProjectPackageErrorChecks for " + Name;
      msg = "Starting";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      string scriptProjParPkgErrChk = string.Empty;
      try
      {
        if (Parameters != null)
        {
          // Besides the checks it declares @folderID, @projectID, @objectVersionLSN, @packageID
          // and @packageVersionGUID; T-SQL rejects a second declaration of the same variable in
          // one batch, so this block can appear only once per script.
          scriptProjParPkgErrChk = @"declare @PkgErrMsg varchar(1000) 
declare @folderID bigint = (Select folder_id 
                            From SSISDB.[catalog].folders 
                            Where name = @folder_name)
print 'Check for folder: ' + @folder_name 
If (@folderID Is NULL) 
  begin 
    set @PkgErrMsg = ' - Folder ' + @folder_name + ' does not exist.' 
    raisError(@PkgErrMsg, 16, 1) 
    return 
  end 
Else 
  begin 
    print ' - Folder ' + @folder_name + ' exists.' 
  end 
print '' 

print 'Check for project: ' + @folder_name + '\' + @project_name + '' 
declare @projectID bigint = (Select project_id 
                             From SSISDB.[catalog].projects 
                             Where name = N'' + @project_name + ''
                               And folder_id = @folderID)
declare @objectVersionLSN bigint = (Select object_version_lsn 
                                    From SSISDB.[catalog].projects 
                                    Where project_id = @projectID)
If (@projectID Is NULL) 
  begin 
    set @PkgErrMsg = ' - Project ' + @folder_name + '\' + @project_name + ' does not exist.' 
    raisError(@PkgErrMsg, 16, 1) 
    return 
  end 
Else 
  begin 
    print ' - Project ' + @folder_name + '\' + @project_name + ' exists.' 
  end 
print ''


print 'Check for package: ' + @folder_name + '\' + @project_name + '\' + @package_name + '' 
declare @packageID bigint = (Select package_id 
                             From SSISDB.[catalog].packages 
                             Where name = N'' + @package_name + ''
                               And project_id = @projectID)
declare @packageVersionGUID uniqueidentifier = (Select version_guid 
                                                From SSISDB.[catalog].packages 
                                                Where package_id = @packageID)
If (@packageID Is NULL) 
  begin 
    set @PkgErrMsg = ' - Package ' + @folder_name + '\' + @project_name + '\' + @package_name + ' does not exist.' 
    raisError(@PkgErrMsg, 16, 1) 
    return 
  end 
Else 
  begin 
    print ' - Package ' + @folder_name + '\' + @project_name + '\' + @package_name + ' exists.' 
  end 
print ''
";
        }
        else
        {
          // Without a parameter list only @PkgErrMsg is declared and no existence checks are
          // emitted.
          scriptProjParPkgErrChk = "\r\ndeclare @PkgErrMsg varchar(100)";
        }
      }
      catch (Exception ex)
      {
        method = "returnFolderProjectPackageErrorChecks for " + Name;
        msg = "Error Message: " + ex.Message;
        level = KLogMessage.LevelType.ERROR;
        eventtype = KLogMessage.EventType.GENERATE;
        klm = new KLogMessage(sourceClass, method, ex.Message, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
        throw;
      }
      method = "returnFolderProjectPackageErrorChecks for " + Name;
      msg = "Completed.";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      return scriptProjParPkgErrChk;
    }

    /// <summary>
    /// The returnPackageParametersManagementScript.
    /// </summary>
    /// <param name="pars">The pars.</param>
    /// <param name="objectText">The objectText.</param>
    /// <returns>The <see cref="string"/>.</returns>
    private string returnPackageParametersManagementScript(List<CBParameter> pars, string objectText = "")
    {
      // Emits the add-or-update block for each parameter in list order by handing indexed variable
      // names to returnPackageParameterLiteralsScript. For safe name Batch at index 0 it passes
      // @PackageParameterName_Batch_0 and @PackageParameter_Batch_0, which must match the names
      // declared for the same list by the name and value declaration builders. A null or empty
      // list yields only the separator.
      method = "returnPackageParametersManagementScript for " + Name;
      msg = "Starting";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      StringBuilder sb = new StringBuilder();
      try
      {
        int i = 0;
        if (pars != null && pars.Count > 0)
        {
          foreach (CBParameter p in pars)
          {
            StringBuilder sbs = new StringBuilder();
            string paramSafeName = p.ParameterSafeName + "_" + i.ToString();
            string paramNameName = "@PackageParameterName_" + paramSafeName;
            string paramName = "@PackageParameter_" + paramSafeName;
            sbs.Append(returnPackageParameterLiteralsScript(paramNameName, paramName, p, objectText));

            sb.Append(sbs);
            i++;
          }

        }
        // The separator and blank line are appended whether or not any parameter block was
        // emitted.
        sb.AppendLine("---------------------------- ");
        sb.AppendLine("");
      }
      catch (Exception ex)
      {
        method = "returnPackageParametersManagementScript for " + Name;
        sourceClass = "CBPackage";
        msg = $"{sourceClass}.{method}\nError Message: {ex.Message}";
        level = KLogMessage.LevelType.ERROR;
        eventtype = KLogMessage.EventType.CONFIG;
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

        // Wrapped in a plain Exception carrying class, method and original message, the same way
        // the top-level package generator reports failures.
        throw new Exception(msg);
      }
      method = "returnPackageParametersManagementScript for " + Name;
      msg = "Completed.";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      return sb.ToString();
    }

    /// <summary>
    /// The returnPackageParameterLiteralsScript.
    /// </summary>
    /// <param name="paramNameName">The paramNameName.</param>
    /// <param name="paramName">The paramName.</param>
    /// <param name="param">The param.</param>
    /// <param name="objectText">The objectText.</param>
    /// <returns>The <see cref="string"/>.</returns>
    private string returnPackageParameterLiteralsScript(string paramNameName, string paramName, CBParameter param, string objectText = "")
    {
      // Builds the add-or-update block for one package parameter: it checks
      // catalog.object_parameters for the parameter on this package, project and folder, and if
      // present calls catalog.set_object_parameter_value with the value variable and prints the
      // new value; otherwise it prints that the parameter does not exist. It reads @object_type,
      // @object_name, @folder_name, @project_name, @package_name and @value_type from the variable
      // header.
      method = "returnPackageParameterLiteralsScript for " + Name;
      msg = "Starting";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      StringBuilder sb = new StringBuilder();
      try
      {
        int i = 0;

        // Variable names are formed by appending fixed suffixes to the name variable, e.g.
        // @PackageParameterName_Batch_0_sensitive; of these, the template reads the name variable
        // and the sensitive variable.
        string paramNameParamDataType = paramNameName + "_parameter_data_type";
        string paramNameRequired = paramNameName + "_required";
        string paramNameSensitive = paramNameName + "_sensitive";
        string paramNameDescription = paramNameName + "_description";
        string paramNameBaseDataType = paramNameName + "_base_data_type";

        string paramNameDesignDefault = paramNameName + "_design_default_value";
        string paramNameDefault = paramNameName + "_default_value";
        string paramNameSensitiveDefault = paramNameName + "_sensitive_default_value";
        string paramNameValueSet = paramNameName + "_value_set";
        string paramNameReferencedVariableName = paramNameName + "_referenced_variable_name";

        // Pads objectText as the value declaration builder does, so an empty value gives "Package
        // Parameter" in the printed text.
        if (objectText != "")
        {
          objectText = $" {objectText} ";
        }
        else
        {
          objectText = " ";
        }

        // Placeholders used: {0} quote-doubled parameter name, {1} value variable, {2} folder, {3}
        // sensitive-flag variable, {13} name variable, {15} package, {16} padded object text, {17}
        // project. When the sensitive flag is 0 the new value is printed through Convert to
        // varchar(1024), otherwise as five asterisks, so sensitive values stay out of the output.
        string scriptLiteral = @"
-- {2}\{15}\{0}\{17} Package{16}Parameter Literal
print ' - Add or Update ' + @folder_name + '\' + @project_name + '\' + @package_name + '\{0} Package{16}Parameter Literal'
If Exists(Select *
          From SSISDB.[catalog].[object_parameters] op 
          Join SSISDB.[catalog].projects p 
            On p.project_id = op.project_id
          Join SSISDB.[catalog].folders f 
            On f.folder_id = p.folder_id
          Where f.[name] = @folder_name
            And p.[name] = @project_name
            And op.[object_name] = @object_name
            And op.[parameter_name] = N'{0}')
 begin
  -- If (({1} Is Not NULL) And ({1} <> N''))
  --  begin
    print ' - Updating ' + @folder_name + '\' + @project_name + '\' + @package_name + '\{0} Package{16}Parameter Literal'
    Exec [SSISDB].[catalog].[set_object_parameter_value] 
        @object_type = @object_type 
      , @parameter_name = {13}
      , @object_name = @object_name
      , @folder_name = @folder_name
      , @project_name = @project_name 
      , @parameter_value = {1}
      , @value_type = @value_type
    print ' - ' + @folder_name + '\' + @project_name + '\' + @package_name + '\{0} Package{16}Parameter Literal updated'
    if ({3} = 0)
     begin
      print ' - ' + @folder_name + '\' + @project_name + '\' + @package_name + '\{0} Package{16}Parameter Value set to: ' + Convert(varchar(1024), {1})
     end
    else
     begin
      print ' - ' + @folder_name + '\' + @project_name + '\' + @package_name + '\{0} Package{16}Parameter Value set to: *****'
      end
  --  end
  -- Else
  --  begin
  --   Set @ErrMsg = ' - NOT UPDATED! ' + @folder_name + '\' + @project_name + '\' + @package_name + '\{0} Package{16}Parameter Value IS NULL or empty.'
  --   RaisError(@ErrMsg, 16, 1)
  --  end
 end
Else
 begin
    print ' - ' + @folder_name + '\' + @project_name + '\' + @package_name + '\{0} Package{16}Parameter does not exist.'
 end
print ''

";
        string paramRefOrLit = param.ReferencedVariableName == "" ? "literal" : "referenced";
        string paramSafeName = param.ParameterSafeName + "_" + i.ToString();

        // The parameter name handed to set_object_parameter_value is the name variable ({13}), so
        // the name declarations must define it earlier in the same batch.
        scriptLiteral = string.Format(scriptLiteral, sqlLiteral(param.Name), paramName, Project.Folder.Name, paramNameSensitive, paramNameParamDataType, paramNameRequired, paramNameSensitive, paramNameDescription, paramNameDesignDefault, paramNameSensitiveDefault, paramNameBaseDataType, paramNameValueSet, paramNameReferencedVariableName, paramNameName, paramNameDefault, Name, objectText, Project.Name);
        sb.Append(scriptLiteral);
        i++;
      }
      catch (Exception ex)
      {
        method = "returnPackageParameterLiteralsScript for " + Name;
        sourceClass = "CBPackage";
        msg = $"{sourceClass}.{method}\nError Message: {ex.Message}";
        level = KLogMessage.LevelType.ERROR;
        eventtype = KLogMessage.EventType.CONFIG;
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

        throw new Exception(msg);
      }
      method = "returnPackageParameterLiteralsScript for " + Name;
      msg = "Completed.";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      return sb.ToString();
    }


    /// <summary>
    /// The returnPackageParams.
    /// </summary>
    /// <param name="state">The state.</param>
    /// <returns>The <see cref="List{CBParameter}"/>.</returns>
    private List<CBParameter> returnPackageParamsList(int state)
    {
      // Returns a new list of this package's parameters filtered by a state code and sorted by
      // name. Codes: 1 not referenced, 2 referenced, 3 not referenced and unmatched, 4 referenced
      // and unmatched, 5 not literal, 6 literal, 7 not literal and unmatched, 8 literal and
      // unmatched; any other code returns all parameters.
      sourceClass = "CBPackage";
      method = "returnPackageParamsList for " + Name;
      msg = "Starting";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.CONFIG;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Verbose)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      List<CBParameter> parameters = new List<CBParameter>();
      try
      {
        // Unmatched means p.Comparison.Matched is false; the literals generator uses codes 1 and 6
        // and the diff generator codes 3 and 8.
        switch (state)
        {
          default: // All
            if (Parameters != null && Parameters.Count > 0)
            {
              var paramsLiteralsOrdered = from p in Parameters
                                          orderby p.Name
                                          select p;
              foreach (CBParameter p in paramsLiteralsOrdered)
              {
                parameters.Add(p);
              }
            }
            break;

          // Not referenced keeps every state other than Referenced, so literals are always part of
          // this list.
          case 1: // Not referenced
            if (Parameters != null && Parameters.Count > 0)
            {
              var notReferenced = from p in Parameters
                                  where p.ValueState != CBParameter.ParameterValueState.Referenced
                                  orderby p.Name
                                  select p;
              foreach (CBParameter p in notReferenced)
              {
                parameters.Add(p);
              }
            }
            break;

          case 2: // Referenced
            if (Parameters != null && Parameters.Count > 0)
            {
              var referenced = from p in Parameters
                               where p.ValueState == CBParameter.ParameterValueState.Referenced
                               orderby p.Name
                               select p;
              foreach (CBParameter p in referenced)
              {
                parameters.Add(p);
              }
            }
            break;

          // The same filter as code 1, further limited to parameters whose comparison is not
          // matched.
          case 3: // Not Referenced NOT in Diff
            if (Parameters != null && Parameters.Count > 0)
            {
              var notReferencedAndMatched = from p in Parameters
                                            where p.ValueState != CBParameter.ParameterValueState.Referenced
                                            && p.Comparison.Matched == false
                                            orderby p.Name
                                            select p;
              foreach (CBParameter p in notReferencedAndMatched)
              {
                parameters.Add(p);
              }
            }
            break;

          case 4: // Referenced NOT in Diff
            if (Parameters != null && Parameters.Count > 0)
            {
              var referencedAndMatched = from p in Parameters
                                         where p.ValueState == CBParameter.ParameterValueState.Referenced
                                 && p.Comparison.Matched == false
                                         orderby p.Name
                                         select p;
              foreach (CBParameter p in referencedAndMatched)
              {
                parameters.Add(p);
              }
            }
            break;

          // Not literal is the complement of code 6 and includes referenced parameters.
          case 5: // Not Literal
            var paramsReferenceOrdered = from p in Parameters
                                         where p.ValueState != CBParameter.ParameterValueState.Literal
                                         orderby p.Name
                                         select p;
            foreach (CBParameter p in paramsReferenceOrdered)
            {
              parameters.Add(p);
            }
            break;

          // Literal parameters only; the count of this list is what the literals generator
          // returns.
          case 6: // Literal
            if (Parameters != null && Parameters.Count > 0)
            {
              var paramsLiteralsOrdered = from p in Parameters
                                          where p.ValueState == CBParameter.ParameterValueState.Literal
                                          orderby p.Name
                                          select p;
              foreach (CBParameter p in paramsLiteralsOrdered)
              {
                parameters.Add(p);
              }
            }
            break;

          case 7: // Not Literal NOT in Diff
            if (Parameters != null && Parameters.Count > 0)
            {
              var paramsNonLiteralNotMatchedOrdered = from p in Parameters
                                                      where p.ValueState != CBParameter.ParameterValueState.Literal
                                                      && p.Comparison.Matched == false
                                                      orderby p.Name
                                                      select p;
              foreach (CBParameter p in paramsNonLiteralNotMatchedOrdered)
              {
                parameters.Add(p);
              }
            }
            break;

          case 8: // Literal NOT in Diff
            if (Parameters != null && Parameters.Count > 0)
            {
              var paramsLiteralNotMatchedOrdered = from p in Parameters
                                                   where p.ValueState == CBParameter.ParameterValueState.Literal
                                                   && p.Comparison.Matched == false
                                                   orderby p.Name
                                                   select p;
              foreach (CBParameter p in paramsLiteralNotMatchedOrdered)
              {
                parameters.Add(p);
              }
            }
            break;
        }
      }
      catch (Exception ex)
      {
        // Failures are logged and rethrown as a plain Exception carrying the class and method text
        // and the original message.
        method = "returnPackageParams";
        sourceClass = "CBPackage";
        msg = $"{sourceClass}.{method}\nError Message: {ex.Message}\n";
        level = KLogMessage.LevelType.ERROR;
        eventtype = KLogMessage.EventType.CONFIG;
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

        throw new Exception(msg);
      }
      return parameters;
    }

    /// <summary>
    /// The returnPackageConnectionParamsList.
    /// </summary>
    /// <param name="connection">The connection.</param>
    /// <param name="state">The state.</param>
    /// <returns>The <see cref="List{CBParameter}"/>.</returns>
    public static List<CBParameter> returnPackageConnectionParamsList(CBConnection connection, int state)
    {
      // Static counterpart of returnPackageParamsList that applies the same state codes and name
      // ordering to a given connection's parameters, without logging or exception wrapping. A null
      // connection throws when its Parameters is read, and a connection without parameters yields
      // an empty list.
      List<CBParameter> parameters = new List<CBParameter>();
      switch (state)
      {
        default: // All
          if (connection.Parameters != null && connection.Parameters.Count > 0)
          {
            var paramsLiteralsOrdered = from p in connection.Parameters
                                        orderby p.Name
                                        select p;
            foreach (CBParameter p in paramsLiteralsOrdered)
            {
              parameters.Add(p);
            }
          }
          break;

        case 1: // Not referenced
          if (connection.Parameters != null && connection.Parameters.Count > 0)
          {
            var notReferenced = from p in connection.Parameters
                                where p.ValueState != CBParameter.ParameterValueState.Referenced
                                orderby p.Name
                                select p;
            foreach (CBParameter p in notReferenced)
            {
              parameters.Add(p);
            }
          }
          break;

        case 2: // Referenced
          if (connection.Parameters != null && connection.Parameters.Count > 0)
          {
            var referenced = from p in connection.Parameters
                             where p.ValueState == CBParameter.ParameterValueState.Referenced
                             orderby p.Name
                             select p;
            foreach (CBParameter p in referenced)
            {
              parameters.Add(p);
            }
          }
          break;

        case 3: // Not Referenced NOT in Diff
          if (connection.Parameters != null && connection.Parameters.Count > 0)
          {
            var notReferencedAndMatched = from p in connection.Parameters
                                          where p.ValueState != CBParameter.ParameterValueState.Referenced
                                          && p.Comparison.Matched == false
                                          orderby p.Name
                                          select p;
            foreach (CBParameter p in notReferencedAndMatched)
            {
              parameters.Add(p);
            }
          }
          break;

        case 4: // Referenced NOT in Diff
          if (connection.Parameters != null && connection.Parameters.Count > 0)
          {
            var referencedAndMatched = from p in connection.Parameters
                                       where p.ValueState == CBParameter.ParameterValueState.Referenced
                               && p.Comparison.Matched == false
                                       orderby p.Name
                                       select p;
            foreach (CBParameter p in referencedAndMatched)
            {
              parameters.Add(p);
            }
          }
          break;


        case 5: // Not Literal
          if (connection.Parameters != null && connection.Parameters.Count > 0)
          {
            var paramsReferenceOrdered = from p in connection.Parameters
                                         where p.ValueState != CBParameter.ParameterValueState.Literal
                                         orderby p.Name
                                         select p;
            foreach (CBParameter p in paramsReferenceOrdered)
            {
              parameters.Add(p);
            }
          }
          break;

        case 6: // Literal
          if (connection.Parameters != null && connection.Parameters.Count > 0)
          {
            var paramsLiteralsOrdered = from p in connection.Parameters
                                        where p.ValueState == CBParameter.ParameterValueState.Literal
                                        orderby p.Name
                                        select p;
            foreach (CBParameter p in paramsLiteralsOrdered)
            {
              parameters.Add(p);
            }
          }
          break;

        case 7: // Not Literal NOT in Diff
          if (connection.Parameters != null && connection.Parameters.Count > 0)
          {
            var paramsNonLiteralNotMatchedOrdered = from p in connection.Parameters
                                                    where p.ValueState != CBParameter.ParameterValueState.Literal
                                                    && p.Comparison.Matched == false
                                                    orderby p.Name
                                                    select p;
            foreach (CBParameter p in paramsNonLiteralNotMatchedOrdered)
            {
              parameters.Add(p);
            }
          }
          break;

        case 8: // Literal NOT in Diff
          if (connection.Parameters != null && connection.Parameters.Count > 0)
          {
            var paramsLiteralNotMatchedOrdered = from p in connection.Parameters
                                                 where p.ValueState == CBParameter.ParameterValueState.Literal
                                                 && p.Comparison.Matched == false
                                                 orderby p.Name
                                                 select p;
            foreach (CBParameter p in paramsLiteralNotMatchedOrdered)
            {
              parameters.Add(p);
            }
          }
          break;
      }
      return parameters;
    }

    /// <summary>
    /// The returnPackageParametersErrorChecks.
    /// </summary>
    /// <returns>The <see cref="string"/>.</returns>
    private string returnPackageParametersErrorChecks()
    {
      // Builds a guard section that embeds the raw folder, project and package names directly in
      // the T-SQL instead of reading header variables, so it does not depend on the variable
      // header; it declares only @PkgParErrMsg.
      method = "returnPackageParametersErrorChecks for " + Name;
      msg = "Starting";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      string scriptProjParPkgErrChk = string.Empty;
      try
      {
        if (Parameters != null)
        {
          // Each check raises a severity 16 error and returns when its object is missing; the
          // package check looks for the name within the project found through the folder.
          scriptProjParPkgErrChk = $@"
declare @PkgParErrMsg varchar(1000) 
print 'Check for folder: {Project.Folder.Name} ' 
If Not Exists(Select name 
                From SSISDB.[catalog].folders 
                Where name = N'{Project.Folder.Name}') 
    begin 
    set @PkgParErrMsg = ' - Folder {Project.Folder.Name} does not exist.' 
    raisError(@PkgParErrMsg, 16, 1) 
    return 
    end 
Else 
    begin 
    print ' - Folder {Project.Folder.Name} exists.' 
    end 
print '' 
                           
print 'Check for project: {Project.Folder.Name}\{Project.Name} ' 
If Not Exists(Select name 
              From SSISDB.[catalog].projects 
              Where name = N'{Project.Name}'
                And folder_id = (Select folder_id
                                 From SSISDB.[catalog].folders 
                                 Where name = '{Project.Folder.Name}')) 
    begin 
    set @PkgParErrMsg = ' - Project {Project.Folder.Name}\{Project.Name} does not exist.' 
    raisError(@PkgParErrMsg, 16, 1) 
    return 
    end 
Else 
    begin 
    print ' - Project {Project.Folder.Name}\{Project.Name} exists.' 
    end 
print '' 
                           
print 'Check for package: {Project.Folder.Name}\{Project.Name} ' 
If Not Exists(Select name 
              From SSISDB.[catalog].packages 
              Where [name] = '{Name}'
                And project_id = (Select project_id
                                  From SSISDB.[catalog].projects 
                                  Where name = N'{Project.Name}'
                                    And folder_id = (Select folder_id
                                                     From SSISDB.[catalog].folders 
                                                     Where name = '{Project.Folder.Name}')))
    begin 
    set @PkgParErrMsg = ' - Package {Project.Folder.Name}\{Project.Name}\{Name} does not exist.' 
    raisError(@PkgParErrMsg, 16, 1) 
    return 
    end 
Else 
    begin 
    print ' - Package {Project.Folder.Name}\{Project.Name}\{Name} exists.' 
    end 
print '' 
";
        }
        else
        {
          scriptProjParPkgErrChk = "\r\ndeclare @PkgParErrMsg varchar(100)";
        }
      }
      catch (Exception ex)
      {
        method = "returnPackageParametersErrorChecks for " + Name;
        msg = "Error Message: " + ex.Message;
        level = KLogMessage.LevelType.ERROR;
        eventtype = KLogMessage.EventType.GENERATE;
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
        throw;
      }
      method = "returnPackageParametersErrorChecks for " + Name;
      msg = "Completed.";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      return scriptProjParPkgErrChk;
    }

    /// <summary>
    /// The generatePackageConnectionsParameterLiteralsScript.
    /// </summary>
    /// <param name="folderPath">The folderPath.</param>
    /// <param name="deploy">The deploy.</param>
    /// <param name="otherFolderName">The otherFolderName.</param>
    /// <returns>The <see cref="int"/>.</returns>
    public int generatePackageConnectionsParameterLiteralsScript(string folderPath, bool deploy, string otherFolderName = "")
    {
      // Generates one connection literal script per package connection that has parameters and,
      // when not deploying, writes each one out before moving on. The result is the sum of literal
      // parameters across those connections, e.g. two connections with 3 and 1 literals give 4. A
      // null Connections list produces no scripts and returns 0.
      method = "generatePackageConnectionsParameterLiteralsScript for " + Name;
      msg = "Starting";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      var paramCount = 0;
      try
      {
        if (Connections != null)
        {
          // Connections whose parameter list is empty are skipped entirely.
          foreach (CBConnection connection in Connections.Where(c => c.Parameters.Count > 0))
          {
            if (_cbscript == null)
            {
              _cbscript = new CBScript();
            }
            var literalCount = connection.Parameters.Count(p => p.ValueState == CBParameter.ParameterValueState.Literal);
            var notReferencedList = returnPackageConnectionParamsList(connection, 1);
            var literalsList = returnPackageConnectionParamsList(connection, 6);
            // generatePackageConnectionParameterLiteralsScript replaces _cbscript for each
            // connection with parameters, so each script is written inside the loop; writing after
            // the loop would keep only the last connection's script.
            paramCount += generatePackageConnectionParameterLiteralsScript(connection, folderPath, deploy, otherFolderName);
            if (!deploy)
            {
              CBUtil.writeScript(Script);
            }
          }
        }
      }
      catch (Exception ex)
      {
        method = "generatePackageConnectionsParameterLiteralsScript for " + Name;
        msg = "Error Message: " + ex.Message;
        level = KLogMessage.LevelType.ERROR;
        eventtype = KLogMessage.EventType.GENERATE;
        klm = new KLogMessage(sourceClass, method, ex.Message, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
        throw;
      }

      method = "generatePackageConnectionsParameterLiteralsScript for " + Name;
      msg = "Completed.";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      return paramCount;
    }

    /// <summary>
    /// The generatePackageConnectionParameterLiteralsScript.
    /// </summary>
    /// <param name="connection">The connection.</param>
    /// <param name="folderPath">The folderPath.</param>
    /// <param name="deploy">The deploy.</param>
    /// <param name="otherFolderName">The otherFolderName.</param>
    /// <returns>The <see cref="int"/>.</returns>
    public int generatePackageConnectionParameterLiteralsScript(CBConnection connection, string folderPath, bool deploy, string otherFolderName = "")
    {
      // Builds the literals script for one package connection into _cbscript and returns how many
      // of its parameters are literals. When the connection has parameters or a target folder name
      // is given, a new script object receives a file path, banner, existence checks, clears for
      // non-referenced parameters and set statements for literals; otherwise the script text ends
      // up empty.
      method = "generatePackageConnectionParameterLiteralsScript for " + Name;
      msg = "Starting";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      int pCount = 0;

      try
      {
        string scriptHeader = string.Empty;
        // The clear part is built first, from every non-referenced parameter, and is placed before
        // the set statements in the joined script.
        var scriptParamLiteralsClear = returnPackageConnectionParametersClearScript(connection);

        if (connection.Parameters != null)
        {
          // The result counts literal parameters only, e.g. parameters in the states literal,
          // literal and referenced give 2.
          pCount = connection.Parameters.Count(p => p.ValueState == CBParameter.ParameterValueState.Literal);

          string scriptProjParPkgErrChk = "";
          string scriptParamLiterals = "";
          string scriptVars = "";
          // A script with a header, its own file path and existence checks is built when the
          // connection has any parameters or a target folder name is given.
          if (connection.Parameters.Count > 0 || otherFolderName != "")
          {
            // Guard checks, set statements and value declarations are built here; the value
            // declarations are also stored on the script object as Declarations.
            scriptProjParPkgErrChk = returnPackageConnectionParametersErrorChecks();
            scriptParamLiterals = returnPackageConnectionParametersLiteralsScript(connection);
            scriptVars = returnPackageConnectionParametersLiteralsDeclarationsScript(connection, deploy);

            // A new script object drops whatever an earlier package or connection generation left
            // in _cbscript.
            _cbscript = new CBScript();
            var folder = Project.Folder;
            var fName = string.Empty;
            var qFolderName = folder.QuerySafeName;
            var fFolderName = string.Empty;

            // A non-empty otherFolderName replaces the folder in the file name and documentation
            // with its own file-safe and query-safe forms; the guard, clear and set statements
            // built above still use the package's own folder.
            if (otherFolderName != "")
            {
              fName = otherFolderName;
              fFolderName = CBUtil.returnFileSafeName(fName, "folder");
              qFolderName = CBUtil.returnQuerySafeName(fName, "folder");
            }
            else
            {
              fName = folder.Name;
              fFolderName = folder.FileSafeName;
              qFolderName = folder.QuerySafeName;
            }

            var catalog = folder.Catalog;
            var pCatalogName = catalog.Name;
            var server = catalog.IS.Server;
            var pServerName = server.Name;
            var fServerName = server.QuerySafeName;

            string newFolderPath = folderPath;
            // As in the package banner, the quote-doubled copy of the folder path is the one
            // embedded in the print statement.
            string folderPath1 = newFolderPath.Replace("'", "''");
            if (!newFolderPath.EndsWith("\\"))
            {
              newFolderPath += "\\";
            }
            if (!folderPath1.EndsWith("\\"))
            {
              folderPath1 += "\\";
            }

            // File name pattern
            // 3_server_catalog_folder_project_package_connection_packageconnection.literals.sql,
            // with the server in its query-safe form and the other parts file-safe; the quote-safe
            // copy uses query-safe folder, project and package names.
            newFolderPath += @"3_{0}_{1}_{2}_{3}_{4}_{5}_packageconnection.literals.sql";
            folderPath1 += @"3_{0}_{1}_{2}_{3}_{4}_{5}_packageconnection.literals.sql";
            var filePath = string.Format(newFolderPath, fServerName, pCatalogName, fFolderName, Project.FileSafeName, FileSafeName, connection.FileSafeName);
            var filePath1 = string.Format(folderPath1, fServerName, pCatalogName, qFolderName, Project.QuerySafeName, QuerySafeName, connection.FileSafeName);

            _cbscript.FolderPath = folderPath;
            _cbscript.FilePath = filePath;

            // documentation lists display names including the connection name; documentation1 uses
            // query-safe and path-safe names and is the text placed in the banner's print.
            var documentation = $"Generated From Catalog Instance: {pServerName}\nCatalog Name: {pCatalogName}\nFolder Name: {fName}\nProject Name: {Project.Name}\nPackage Name: {Name}\nPackage Connection Name: {connection.Name}";
            var documentation1 = $"Generated From Catalog Instance: {pServerName}\nCatalog Name: {pCatalogName}\nFolder Name: {qFolderName}\nProject Name: {Project.QuerySafeName}\nPackage Name: {QuerySafeName}\nPackage Connection Name: {connection.PathSafeName}";

            string rule = CBUtil.returnCreateScriptHeader(filePath, documentation);
            string rule1 = CBUtil.returnCreateScriptHeader(filePath1, documentation1);

            // The same banner as the package literals header, starting without a blank line.
            scriptHeader = @"/*
{0}
*/

print '{1}'
print ''
print '------------------------------------------------------------'
print 'Deployed to Instance: ' + @@servername
print 'Deploy Date: ' + Convert(varchar,GetDate(), 101) + ' ' + Convert(varchar,GetDate(), 108)
print 'Deployed By: ' + original_login()
print '------------------------------------------------------------'
print ''
";
            scriptHeader = string.Format(scriptHeader, rule, rule1);
            _cbscript.HeaderList = documentation;
            _cbscript.Parent = connection;
            _cbscript.ParentTypeName = "connection";
            _cbscript.ParentPath = connection.Path;
            _cbscript.ScriptHeader = scriptHeader;
            _cbscript.TypeName = "literals";
            _cbscript.Declarations = scriptVars;
          }
          // Reached without a new script object when the branch above is skipped; creating one
          // here lets the assignment below run on a package that has never generated a script.
          if (_cbscript == null)
          {
            _cbscript = new CBScript();
          }
          if (_cbscript.Script == null)
          {
            _cbscript.Script = string.Empty;
          }
          // The script is overwritten, not appended: when there are no parameters and no other
          // folder name, the header, checks, clear and literal parts are all empty.
          _cbscript.Script = scriptVars + scriptHeader + scriptProjParPkgErrChk + scriptParamLiteralsClear + scriptParamLiterals;
        }
      }
      catch (Exception ex)
      {
        method = "generatePackageConnectionParameterLiteralsScript for " + Name;
        msg = "Error Message: " + ex.Message;
        level = KLogMessage.LevelType.ERROR;
        eventtype = KLogMessage.EventType.GENERATE;
        klm = new KLogMessage(sourceClass, method, ex.Message, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
        throw;
      }
      method = "generatePackageConnectionParameterLiteralsScript for " + Name;
      msg = "Completed.";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      return pCount;
    }

    /// <summary>
    /// The returnPackageConnectionParametersErrorChecks.
    /// </summary>
    /// <returns>The <see cref="string"/>.</returns>
    private string returnPackageConnectionParametersErrorChecks()
    {
      // Builds the guard section for package connection scripts with query-safe names embedded
      // directly in the T-SQL, because connection scripts have no variable header. Whether the
      // checks are emitted depends on the package's Parameters list, not the connection's; without
      // it only @PkgConParErrMsg is declared.
      method = "returnPackageConnectionParametersErrorChecks for " + Name;
      msg = "Starting";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      string scriptProjParPkgErrChk = string.Empty;
      try
      {
        if (Parameters != null)
        {
          // Each missing folder, project or package raises a severity 16 error and returns, ending
          // the batch before the clears and sets that follow.
          scriptProjParPkgErrChk = $@"
declare @PkgConParErrMsg varchar(100) 
print 'Check for folder: {Project.Folder.QuerySafeName} ' 
If Not Exists(Select name 
                From SSISDB.[catalog].folders 
                Where name = N'{Project.Folder.QuerySafeName}') 
    begin 
    set @PkgConParErrMsg = ' - Folder {Project.Folder.QuerySafeName} does not exist.' 
    raisError(@PkgConParErrMsg, 16, 1) 
    return 
    end 
Else 
    begin 
    print ' - Folder {Project.Folder.QuerySafeName} exists.' 
    end 
print '' 
                           
print 'Check for project: {Project.Folder.QuerySafeName}\{Project.QuerySafeName} ' 
If Not Exists(Select name 
              From SSISDB.[catalog].projects 
              Where name = N'{Project.QuerySafeName}'
                And folder_id = (Select folder_id
                                 From SSISDB.[catalog].folders 
                                 Where name = '{Project.Folder.QuerySafeName}')) 
    begin 
    set @PkgConParErrMsg = ' - Project {Project.Folder.QuerySafeName}\{Project.QuerySafeName} does not exist.' 
    raisError(@PkgConParErrMsg, 16, 1) 
    return 
    end 
Else 
    begin 
    print ' - Project {Project.Folder.QuerySafeName}\{Project.QuerySafeName} exists.' 
    end 
print '' 
                           
print 'Check for package: {Project.Folder.QuerySafeName}\{Project.QuerySafeName} ' 
If Not Exists(Select name 
              From SSISDB.[catalog].packages 
              Where [name] = '{QuerySafeName}'
                And project_id = (Select project_id
                                  From SSISDB.[catalog].projects 
                                  Where name = N'{Project.QuerySafeName}'
                                    And folder_id = (Select folder_id
                                                     From SSISDB.[catalog].folders 
                                                     Where name = '{Project.Folder.QuerySafeName}')))
    begin 
    set @PkgConParErrMsg = ' - Package {Project.Folder.QuerySafeName}\{Project.QuerySafeName}\{QuerySafeName} does not exist.' 
    raisError(@PkgConParErrMsg, 16, 1) 
    return 
    end 
Else 
    begin 
    print ' - Package {Project.Folder.QuerySafeName}\{Project.QuerySafeName}\{QuerySafeName} exists.' 
    end 
print '' 
";
        }
        else
        {
          scriptProjParPkgErrChk = "\r\ndeclare @PkgConParErrMsg varchar(100)";
        }
      }
      catch (Exception ex)
      {
        method = "returnPackageConnectionParametersErrorChecks for " + Name;
        msg = "Error Message: " + ex.Message;
        level = KLogMessage.LevelType.ERROR;
        eventtype = KLogMessage.EventType.GENERATE;
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
        throw;
      }
      method = "returnPackageConnectionParametersErrorChecks for " + Name;
      msg = "Completed.";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      return scriptProjParPkgErrChk;
    }

    /// <summary>
    /// The returnPackageConnectionParametersLiteralsDeclarationsScript.
    /// </summary>
    /// <param name="connection">The connection.</param>
    /// <param name="deploy">The deploy.</param>
    /// <returns>The <see cref="string"/>.</returns>
    private string returnPackageConnectionParametersLiteralsDeclarationsScript(CBConnection connection, bool deploy)
    {
      // Declares typed value variables for the connection's literal parameters, sorted by name and
      // indexed from 0, under a fixed heading; non-literal parameters are skipped.
      method = "returnPackageConnectionParametersLiteralsDeclarationsScript for " + Name;
      msg = "Starting";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      StringBuilder sb = new StringBuilder();
      try
      {
        int i = 0;
        sb.AppendLine(" -- PACKAGE CONNECTION PARAMETER LITERAL VALUES --");

        if (connection.Parameters != null && connection.Parameters.Count > 0)
        {
          // Same filter and ordering as returnPackageConnectionParametersLiteralsScript; changing
          // only one of them would shift the indices that link each declaration to its set
          // statement.
          var paramsLiteralOrdered = from p in connection.Parameters
                                     where p.ValueState == CBParameter.ParameterValueState.Literal
                                     orderby p.Name
                                     select p;
          foreach (CBParameter p in paramsLiteralOrdered)
          {
            StringBuilder sbs = new StringBuilder();

            if (!deploy)
            {
              sbs.AppendLine(CBUtil.returnCBTypedDeclaration(p, p.ParameterValue, i, "PackageParameter_", _opt.UseSSMSTemplates));
            }
            else
            {
              sbs.AppendLine(CBUtil.returnCBTypedDeclaration(p, p.ParameterValue, i, "PackageParameter_", false));
            }

            // Comment line layout folder\project\package, e.g. -- Sales\Load\Main.dtsx Package
            // Connection Parameter Literal, followed by the declaration text.
            string scriptLiteral = @"
-- {2}\{1}\{0} Package Connection Parameter Literal
{3}";
            scriptLiteral = string.Format(scriptLiteral, Name, Project.Name, Project.Folder.Name, sbs.ToString());

            sb.Append(scriptLiteral);
            i++;
          }
        }
        sb.AppendLine(" ---------------------------- ");
        sb.AppendLine("");
      }
      catch (Exception ex)
      {
        method = "returnPackageConnectionParametersLiteralsDeclarationsScript for " + Name;
        msg = "Error Message: " + ex.Message;
        level = KLogMessage.LevelType.ERROR;
        eventtype = KLogMessage.EventType.GENERATE;
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
        throw;
      }
      method = "returnPackageConnectionParametersLiteralsDeclarationsScript for " + Name;
      msg = "Completed.";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      return sb.ToString();
    }

    /// <summary>
    /// The returnPackageConnectionParametersClearScript.
    /// </summary>
    /// <param name="connection">The connection.</param>
    /// <returns>The <see cref="string"/>.</returns>
    private string returnPackageConnectionParametersClearScript(CBConnection connection)
    {
      // Builds one clear block per non-referenced parameter of the connection, sorted by name.
      // Each block calls catalog.clear_object_parameter_value when internal.object_parameters
      // holds the parameter for the current project version in the named folder and project, and
      // prints that it does not exist otherwise. A connection with no parameters returns an empty
      // string.
      method = "returnPackageConnectionParametersClearScript for " + Name;
      msg = "Starting";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      StringBuilder sb = new StringBuilder();

      try
      {
        if (connection.Parameters != null && connection.Parameters.Count > 0)
        {
          var parsNotReferencedOrdered = from p in connection.Parameters
                                         where p.ValueState != CBParameter.ParameterValueState.Referenced
                                         orderby p.Name
                                         select p;
          foreach (CBParameter p in parsNotReferencedOrdered)
          {
            // Unlike the package-level clear, this existence test also joins folders and filters
            // on project and folder names, so a package with the same name in another project or
            // folder does not match.
            string scriptClear = @"
-- {3}\{2}\{1}\{4}\{0} Package Connection Parameter Literal
print '{6}\{8}\{7}\{9}\{5} Package Connection Parameter Literal'
print ' - Clear {5} Package Connection Parameter Literal or Reference'
If Exists(Select * 
          From SSISDB.[internal].[object_parameters] op 
          Join SSISDB.[catalog].projects p 
            On p.project_id = op.project_id
           And p.object_version_lsn = op.project_version_lsn
          Join SSISDB.[catalog].folders f 
            On f.folder_id = p.folder_id
          Where op.[object_type] = 30
            And op.[object_name] = N'{7}'
            And op.parameter_name = N'{0}'
            And p.name = N'{8}'
            And f.name = N'{6}')
 begin
  Exec [SSISDB].[catalog].[clear_object_parameter_value] 
      @object_type = 30 -- package 
    , @parameter_name = N'{0}' 
    , @object_name = N'{7}' 
    , @project_name = N'{8}' 
    , @folder_name = N'{6}' 
  print ' - {6}\{8}\{7}\{9}\{5} Package Connection Parameter Literal cleared'
 end
Else
 begin
  print ' - {6}\{8}\{7}\{9}\{5} Package Connection Parameter Literal does not exist.'
 end
print ''
";
            // Placeholders: {0} quote-doubled parameter name, {1} to {4} raw package, project,
            // folder and connection names for the comment, {5} path-safe parameter name, {6} to
            // {8} query-safe folder, package and project, {9} path-safe connection name.
            scriptClear = string.Format(scriptClear, sqlLiteral(p.Name), Name, Project.Name, Project.Folder.Name, connection.Name, p.PathSafeName, Project.Folder.QuerySafeName, QuerySafeName, Project.QuerySafeName, connection.PathSafeName);

            sb.AppendLine(scriptClear);
          }
        }
      }
      catch (Exception ex)
      {
        method = "returnPackageConnectionParametersClearScript for " + Name;
        msg = "Error Message: " + ex.Message;
        level = KLogMessage.LevelType.ERROR;
        eventtype = KLogMessage.EventType.GENERATE;
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
        throw;
      }
      method = "returnPackageConnectionParametersClearScript for " + Name;
      msg = "Completed.";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      return sb.ToString();
    }

    /// <summary>
    /// The returnPackageConnectionParametersLiteralsScript.
    /// </summary>
    /// <param name="connection">The connection.</param>
    /// <returns>The <see cref="string"/>.</returns>
    private string returnPackageConnectionParametersLiteralsScript(CBConnection connection)
    {
      // Builds one set statement per literal parameter of the connection, sorted by name, each
      // calling catalog.set_object_parameter_value with value type 'V' and the value variable
      // @PackageParameter_<safe name>_<index>. Unlike the package parameter blocks, these calls
      // have no existence check around them.
      method = "returnPackageConnectionParametersLiteralsScript for " + Name;
      msg = "Starting";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      StringBuilder sb = new StringBuilder();

      try
      {
        int i = 0;
        if (connection.Parameters != null && connection.Parameters.Count > 0)
        {
          // Filtered and ordered like the declaration builder, so index i names the variable that
          // builder declared for the same parameter.
          var paramsLiteralsOrdered = from p in connection.Parameters
                                      where p.ValueState == CBParameter.ParameterValueState.Literal
                                      orderby p.Name
                                      select p;
          foreach (CBParameter p in paramsLiteralsOrdered)
          {
            string scriptLiteral = @"
-- {3}\{2}\{1}\{5}\{0} Package Connection Parameter Literal
print '{6}\{10}\{8}\{11}\{9} Package Connection Parameter Literal'
print ' - Add or Update {9} Package Connection Parameter Literal'
Exec [SSISDB].[catalog].[set_object_parameter_value] 
      @object_type = 30 -- package
    , @parameter_name = N'{0}' 
    , @object_name = N'{8}' 
    , @project_name = N'{10}' 
    , @folder_name = N'{6}'
    , @parameter_value = @PackageParameter_{4}_{7}
    , @value_type = 'V' 
print ' - {6}\{10}\{8}\{11}\{9} Package Connection Parameter Literal added / updated'
print ''
";
            // Example: safe name ServerName at index 1 reads its value from
            // @PackageParameter_ServerName_1, built from {4} and {7}.
            scriptLiteral = string.Format(scriptLiteral, sqlLiteral(p.Name), Name, Project.Name, Project.Folder.Name, p.ParameterSafeName, connection.Name, Project.Folder.QuerySafeName, i.ToString(), QuerySafeName, p.PathSafeName, Project.QuerySafeName, connection.PathSafeName);

            sb.Append(scriptLiteral);
            i++;
          }
        }
      }
      catch (Exception ex)
      {
        method = "returnPackageConnectionParametersLiteralsScript for " + Name;
        msg = "Error Message: " + ex.Message;
        level = KLogMessage.LevelType.ERROR;
        eventtype = KLogMessage.EventType.GENERATE;
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
        throw;
      }
      method = "returnPackageConnectionParametersLiteralsScript for " + Name;
      msg = "Completed.";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      return sb.ToString();
    }

    /// <summary>
    /// The generatePackageParameterLiteralsDiffScript.
    /// </summary>
    /// <param name="folderPath">The folderPath.</param>
    /// <param name="deploy">The deploy.</param>
    /// <param name="otherFolderName">The otherFolderName.</param>
    /// <returns>The <see cref="int"/>.</returns>
    public int generatePackageParameterLiteralsDiffScript(string folderPath, bool deploy, string otherFolderName = "")
    {
      // Builds a script for differing package parameters only: clears for parameters that are not
      // referenced and unmatched (code 3), and declarations and sets for literals that are
      // unmatched (code 8). The result is the number of unmatched literals. The script text is
      // joined only when Parameters is set and there is at least one such literal or a target
      // folder name.
      method = "generatePackageParameterLiteralsDiffScript for " + Name;
      msg = "Starting";
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      int pCount = 0;

      try
      {
        // Each call starts from a new script object, so text from earlier generations is dropped
        // even when nothing is joined below.
        _cbscript = new CBScript();
        string scriptProjParPkgErrChk = string.Empty;
        List<CBParameter> diffsList = returnPackageParamsList(3);
        List<CBParameter> diffsListLiterals = returnPackageParamsList(8);
        // Example: four literals of which one is unmatched give a count of 1.
        pCount = diffsListLiterals.Count;
        string scriptSqlParamNames = returnPackageParametersNameDeclarationsScript(diffsListLiterals);
        string scriptHeaderDocumentation = returnPackageParametersLiteralsScriptHeaderDocumentation(folderPath, scriptSqlParamNames);
        string scriptHeader1 = returnPackageParametersLiteralsScriptHeader(folderPath, scriptSqlParamNames);
        // Value declarations and set statements both take diffsListLiterals, so their indices line
        // up.
        string scriptParamLiterals = returnPackageParametersLiteralsDeclarationsScript(diffsListLiterals, deploy, true);
        string scriptProjParPkgErrChk1 = returnFolderProjectPackageErrorChecks();
        string scriptLiteralsClear = returnPackageParametersClearScript(diffsList);
        string scriptLiteralsManageParams = returnPackageParametersManagementScript(diffsListLiterals);
        // All parts above are generated before this test, so their log entries and their side
        // effects on the script object, such as file path and banner, occur on every call.
        if (Parameters != null)
        {
          if (pCount > 0 || otherFolderName != "")
          {
            method = "generatePackageParameterLiteralsDiffScript [Assemble CBScript.Script] for " + Name;
            msg = "Starting";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.GENERATE;
            if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
            {
              klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
              klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            try
            {
              // Same part order as the full literals script: value declarations, banner, variable
              // header, guards, clears, sets.
              _cbscript.Script = scriptParamLiterals + scriptHeaderDocumentation + scriptHeader1 + scriptProjParPkgErrChk1 + scriptLiteralsClear + scriptLiteralsManageParams;
            }
            catch (Exception ex)
            {
              method = "generatePackageParameterLiteralsDiffScript [Assemble CBScript.Script] for " + Name;
              msg = "Error Message: " + ex.Message;
              level = KLogMessage.LevelType.ERROR;
              eventtype = KLogMessage.EventType.GENERATE;
              klm = new KLogMessage(sourceClass, method, ex.Message, level, eventtype, KLogMessage.LogDepth.Normal);
              klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
              throw;
            }
            method = "generatePackageParameterLiteralsDiffScript [Assemble CBScript.Script] for " + Name;
            msg = "Completed.";
            level = KLogMessage.LevelType.INFO;
            eventtype = KLogMessage.EventType.GENERATE;
            if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
            {
              klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
              klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
          }
        }
      }
      catch (Exception ex)
      {
        method = "generatePackageParameterLiteralsDiffScript for " + Name;
        msg = "Error Message: " + ex.Message;
        level = KLogMessage.LevelType.ERROR;
        eventtype = KLogMessage.EventType.GENERATE;
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
        throw;
      }
      method = "generatePackageParameterLiteralsDiffScript for " + Name;
      msg = "Completed. Literal Count: " + pCount.ToString();
      level = KLogMessage.LevelType.INFO;
      eventtype = KLogMessage.EventType.GENERATE;
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      return pCount;
    }

    /// <summary>
    /// The returnPackageParametersLiteralsDeclarationsDiffsScript.
    /// </summary>
    /// <param name="deploy">The deploy.</param>
    /// <returns>The <see cref="string"/>.</returns>
    private string returnPackageParametersLiteralsDeclarationsDiffsScript(bool deploy)
    {
      // Builds value declarations for every unmatched parameter, whatever its value state, sorted
      // by name and indexed from 0, with the template flag taken from options unless deploying.
      int i = 0;
      StringBuilder sb = new StringBuilder();
      sb.AppendLine(" -- PACKAGE PARAMETER LITERAL VALUES --");

      if (Parameters != null && Parameters.Count > 0)
      {
        // Only Comparison.Matched is tested here; value state plays no part.
        var paramsLiteralNotMatchedOrdered = from p in Parameters
                                             where p.Comparison.Matched == false
                                             orderby p.Name
                                             select p;
        foreach (CBParameter p in paramsLiteralNotMatchedOrdered)
        {
          StringBuilder sbs = new StringBuilder();

          if (!deploy)
          {
            sbs.AppendLine(CBUtil.returnCBTypedDeclaration(p, p.ParameterValue, i, "PackageParameter_", _opt.UseSSMSTemplates));
          }
          else
          {
            sbs.AppendLine(CBUtil.returnCBTypedDeclaration(p, p.ParameterValue, i, "PackageParameter_", false));
          }

          string scriptLiteral = @"
-- {3}\{2}\{1} Package Parameter Literal
{5}";

          string paramSafeName = p.ParameterSafeName + "_" + i.ToString();
          scriptLiteral = string.Format(scriptLiteral, p.Name, Name, Project.Name, Project.Folder.Name, paramSafeName, sbs.ToString());
          sb.Append(scriptLiteral);
          i++;
        }
      }
      sb.AppendLine(" ---------------------------- ");
      sb.AppendLine("");
      return sb.ToString();
    }

    /// <summary>
    /// The returnPackageParametersClearDiffsScript.
    /// </summary>
    /// <returns>The <see cref="string"/>.</returns>
    private string returnPackageParametersClearDiffsScript()
    {
      // Builds clear blocks for every unmatched parameter regardless of value state; all names
      // pass through sqlLiteral instead of using the query-safe forms.
      StringBuilder sb = new StringBuilder();
      if (Parameters != null && Parameters.Count > 0)
      {
        var paramsLiteralNotMatchedOrdered = from p in Parameters
                                             where p.Comparison.Matched == false
                                             orderby p.Name
                                             select p;
        foreach (CBParameter p in paramsLiteralNotMatchedOrdered)
        {
          string scriptClear = @"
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
            And op.parameter_name = N'{0}')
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
          // Placeholders {0} parameter, {1} package, {2} project, {3} folder, all quote-doubled,
          // e.g. a package named A'B appears as N'A''B'.
          scriptClear = string.Format(scriptClear, sqlLiteral(p.Name), sqlLiteral(Name), sqlLiteral(Project.Name), sqlLiteral(Project.Folder.Name));

          sb.AppendLine(scriptClear);
        }
      }
      return sb.ToString();
    }

    /// <summary>
    /// The returnPackageParametersLiteralsDiffsScript.
    /// </summary>
    /// <returns>The <see cref="string"/>.</returns>
    private string returnPackageParametersLiteralsDiffsScript()
    {
      // Builds set statements for every unmatched parameter sorted by name, each reading
      // @PackageParameter_<safe name>_<index>; the index sequence matches
      // returnPackageParametersLiteralsDeclarationsDiffsScript because both filter and sort the
      // same way.
      int i = 0;
      StringBuilder sb = new StringBuilder();

      if (Parameters != null && Parameters.Count > 0)
      {
        var paramsLiteralsDiffOrdered = from p in Parameters
                                        where p.Comparison.Matched == false
                                        orderby p.Name
                                        select p;
        foreach (CBParameter p in paramsLiteralsDiffOrdered)
        {
          string scriptLiteral = @"
-- {3}\{2}\{1} Package Parameter Literal
print ' - Add or Update {0} Package Parameter Literal'
Exec [SSISDB].[catalog].[set_object_parameter_value] 
      @object_type = 30 -- package
    , @parameter_name = N'{0}' 
    , @object_name = N'{1}' 
    , @project_name = N'{2}' 
    , @folder_name = N'{3}'
    , @parameter_value = @PackageParameter_{4}
    , @value_type = 'V' 
print ' - {3}\{2}\{1}\{0} Project Parameter Literal added / updated'
print ''
";
          string paramSafeName = p.ParameterSafeName + "_" + i.ToString();
          scriptLiteral = string.Format(scriptLiteral, sqlLiteral(p.Name), sqlLiteral(Name), sqlLiteral(Project.Name), sqlLiteral(Project.Folder.Name), paramSafeName);

          sb.Append(scriptLiteral);
          i++;
        }
      }
      return sb.ToString();
    }

    /// <summary>
    /// Doubles single quotes so the value can be placed inside a T-SQL string literal.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <returns>The <see cref="string"/>.</returns>
    private static string sqlLiteral(string value)
    {
      // Null passes through unchanged; otherwise every single quote is doubled, e.g. It's becomes
      // It''s, so the value can sit between the quotes of N'...' without ending the literal.
      return value == null ? value : value.Replace("'", "''");
    }

    /// <summary>
    /// The generateConnectionReferenceScripts.
    /// </summary>
    /// <param name="connection">The connection.</param>
    /// <param name="targetPath">The targetPath.</param>
    /// <param name="deploy">The deploy.</param>
    public void generateConnectionReferenceScripts(CBConnection connection, string targetPath, bool deploy = false)
    {
      // Generates a script for each unbroken reference of the given connection through
      // CBReference.generateConnectionScript, using the connection's own project folder, and
      // writes each one out when not deploying.
      method = "generateConnectionReferenceScripts";
      msg = "Starting";
      if (_opt.LogDepth >= CBOptions.OutputLogDepth.Minimal)
      {
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
      }
      try
      {
        // A null or empty References list does nothing.
        if (connection.References != null && connection.References.Count > 0)
        {
          foreach (CBReference reference in connection.References)
          {
            // Broken references are skipped without any log entry.
            if (!reference.Broken)
            {

              reference.generateConnectionScript(connection, targetPath, connection.Project.Folder, deploy);
              // When deploying, the generated script stays on the reference for the caller instead
              // of being written out.
              if (!deploy)
              {
                CBUtil.writeScript(reference.Script);
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        // The log entry uses ex.Message directly, and the exception is rethrown unchanged.
        level = KLogMessage.LevelType.ERROR;
        klm = new KLogMessage(sourceClass, method, ex.Message, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
        msg = "Error Message: " + ex.Message;
        throw;
      }
    }

    /// <summary>
    /// The deployPackageConnectionParameterLiterals.
    /// </summary>
    /// <param name="cbconnection">The cbconnection.</param>
    /// <param name="connection">The connection.</param>
    /// <param name="deploy">The deploy.</param>
    /// <param name="otherFolderName">The otherFolderName.</param>
    /// <returns>The <see cref="bool"/>.</returns>
    public bool deployPackageConnectionParameterLiterals(CBConnection cbconnection, SqlConnection connection, bool deploy, string otherFolderName = "")
    {
      // Generates the connection literal script with "_" as folder path, which affects only the
      // recorded folder and file path, then executes it on the given SQL connection. It returns
      // true after the script runs or when the script text is empty; any failure is logged and
      // rethrown, so false is never returned.
      bool deployed = false;
      int paramCount = generatePackageConnectionParameterLiteralsScript(cbconnection, "_", deploy, otherFolderName);

      try
      {
        // The connection is opened only when it is not already open and is not closed here, so it
        // stays open for the caller.
        if (connection.State != ConnectionState.Open)
        {
          connection.Open();
        }
        // An empty script, e.g. a connection without parameters and no target folder name, is not
        // executed but still counts as deployed.
        if (Script.Script != "")
        {
          SqlCommand cmd = new SqlCommand();
          cmd.Connection = connection;
          cmd.CommandText = Script.Script;
          cmd.CommandType = CommandType.Text;
          // For connection strings containing that host name the command timeout is raised from
          // the SqlCommand default of 30 seconds to 90; other servers keep the default.
          if (connection.ConnectionString.Contains("database.windows.net"))
          {
            cmd.CommandTimeout = 90;
          }
          // The script runs as one batch, so a guard that raises severity 16 and returns stops it
          // before any clear or set, and the error surfaces here as a SqlException that the catch
          // logs and rethrows.
          cmd.ExecuteNonQuery();
        }

        deployed = true;
      }
      catch (Exception ex)
      {
        method = "deployPackageConnectionParameterLiterals for " + Name;
        msg = "Error Message: " + ex.Message;
        level = KLogMessage.LevelType.ERROR;
        eventtype = KLogMessage.EventType.GENERATE;
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
        throw;
      }
      return deployed;
    }

    /// <summary>
    /// The deployPackageParameterLiterals.
    /// </summary>
    /// <param name="connection">The connection.</param>
    /// <param name="deploy">The deploy.</param>
    /// <param name="otherFolderName">The otherFolderName.</param>
    /// <returns>The <see cref="bool"/>.</returns>
    public bool deployPackageParameterLiterals(SqlConnection connection, bool deploy, string otherFolderName = "")
    {
      // Generates the package literals script with "_" as folder path and executes it only when
      // there is at least one literal; it returns false when there are none, true after a
      // successful run, and rethrows any execution error after logging it.
      bool deployed = false;
      int pCount = generatePackageParameterLiteralsScript("_", deploy, otherFolderName);

      try
      {
        // A count of zero means nothing to set, so the clears for non-referenced parameters in the
        // generated script are not run either.
        if (pCount > 0)
        {
          if (connection.State != ConnectionState.Open)
          {
            connection.Open();
          }
          SqlCommand cmd = new SqlCommand();
          cmd.Connection = connection;
          cmd.CommandText = Script.Script;
          cmd.CommandType = CommandType.Text;
          if (connection.ConnectionString.Contains("database.windows.net"))
          {
            cmd.CommandTimeout = 90;
          }
          // As with the connection script, the whole text runs as one batch and a failed guard
          // surfaces as a SqlException.
          cmd.ExecuteNonQuery();
          deployed = true;
        }
      }
      catch (Exception ex)
      {
        method = "deployPackageParameterLiterals for " + Name;
        msg = "Error Message: " + ex.Message;
        level = KLogMessage.LevelType.ERROR;
        eventtype = KLogMessage.EventType.GENERATE;
        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Normal);
        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
        throw;
      }
      return deployed;
    }
  }
}
