/*
 * Wraps server, IS, catalog, folder, environment, project, package, connection, reference and
 * parameter entities, and their properties, in one uniform CBObject. Each wrapper records a type
 * string, name, path and comparison, and links to a wrapper of the entity's parent. Apart from the
 * server constructor, the constructors build that parent wrapper by calling the parent entity's
 * constructor, so one call recurses into a fresh chain of wrappers ending at a server. The first
 * wrapper built for an entity registers itself as that entity's CatalogBaseObject and gets a typed
 * CBNode; later wrappers for the same entity reuse the first one's Objects collection. ToString
 * walks the Parent chain to render a bracketed path, and each constructor logs failures when a
 * logger exists and rethrows them with a composed message.
 */
using System;
using System.CodeDom;
using System.Linq;
using System.Text;
using System.Security.Permissions;
using Newtonsoft.Json;
namespace CatalogBase
{
    //strong names
    [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, Name = "CatalogCompare", Version = "1.5.2.0", PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa")]
    [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, Name = "CatCompare", Version = "0.5.2.1", PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2")]
    [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, Name = "CatalogBrowser", Version = "0.5.1.0", PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3")]
    [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, Name = "CatBrowser", Version = "0.1.1.0", PublicKey = "00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda")]
    public class CBObject
    {
        #region Properties Section
        // Wrapper of the entity one level up. The server constructor sets it to null, and that is
        // where ToString's walk stops. Every other constructor fills it with a wrapper newly built
        // for this call rather than one looked up.
        private CBObject _parent;
        // Copied from the wrapped entity's own Comparison in every constructor.
        private CBComparison _comparison;
        // Type string such as "CBFolder". TypeName strips its first two characters. Connection
        // wrappers store their parent's type string here ("CBProject" or "CBPackage"), not a
        // connection type.
        private string _type;
        private string _name;
        // Copied from the entity's Path. It is independent of the bracketed path that ToString
        // builds from the Parent chain.
        private string _path;
        // Only the constructor that first registers itself as the entity's CatalogBaseObject
        // assigns this. Wrappers built later for the same entity leave it null.
        private CBNode _node;
        // Child wrappers. For a second or later wrapper of the same entity, this holds the same
        // collection object as the first wrapper, so children added through any of them end up in
        // one list.
        private CBObjects _objects;

        // A slot on the wrapper itself. It is a separate member from the CatalogBaseObject
        // property on the wrapped entities, which is the one the constructors fill with this.
        public CBObject CatalogBaseObject { get; set; }

        #region Object Properties Section
        #region Server Variable
        // Typed slots for the wrapped entity. A constructor fills at most the slot matching its
        // parameter type and leaves the rest null, so the non-null slot, when there is one,
        // identifies the entity behind this wrapper.
        public CBServer Server{ get; set; }
        #endregion
        #region IS Variable
        public CBIS IS { get; set; }
        #endregion
        #region Catalog Variable
        public CBCatalog Catalog { get; set; }
        #endregion
        #region CatalogProperty Variable
        public CBCatalogProperty CatalogProperty { get; set; }
        #endregion
        #region Folder Variable
        public CBFolder Folder { get; set; }
        #endregion
        #region FolderProperty Variable
        public CBFolderProperty FolderProperty { get; set; }
        #endregion
        #region Environment Variable
        public CBEnvironment Environment { get; set; }
        #endregion
        #region EnvironmentProperty Variable
        public CBEnvironmentProperty EnvironmentProperty { get; set; }
        #endregion
        #region EnvironmentVariable Variable
        public CBEnvironmentVariable EnvironmentVariable { get; set; }
        #endregion
        #region Project Variable
        public CBProject Project { get; set; }
        #endregion
        #region ProjectProperty Variable
        public CBProjectProperty ProjectProperty { get; set; }
        #endregion
        #region Connection Variable
        public CBConnection Connection { get; set; }
        #endregion
        #region Reference Variable
        public CBReference Reference { get; set; }
        #endregion
        #region ReferenceMapping Variable
        public CBReferenceMapping ReferenceMapping { get; set; }
        #endregion
        #region ValueEverywhereReference Variable
        public CBValueEverywhereReference ValueEverywhereReference { get; set; }
        #endregion
        #region ValueEverywhereReferenceValue Variable
        public CBValueEverywhereReferenceValue ValueEverywhereReferenceValue { get; set; }
        #endregion
        #region ReferenceSuperset Variable
        public CBReferenceSuperset ReferenceSuperset { get; set; }
        #endregion
        #region Parameter Variable
        public CBParameter Parameter { get; set; }
        #endregion
        #region ParameterOverride Variable
        public CBParameterOverride ParameterOverride { get; set; }
        #endregion
        #region Package Variable
        public CBPackage Package { get; set; }
        #endregion
        #region PackageProperty Variable
        public CBPackageProperty PackageProperty { get; set; }

        #endregion
        #region QuerySafeName
        // Taken from the entity's QuerySafeName, its PathSafeName or its plain Name, depending on
        // the constructor. The catalog, folder, environment, project and package property
        // constructors leave it null.
        private string QuerySafeName { get; set; }
        #endregion
        #endregion
        #endregion
        #region Telemetry
        // Reached only through null-conditional calls in the catch blocks. While it is null, a
        // failure is rethrown without any log entry being written.
        private ALog.KLog klog;
        // Scratch fields for a failure's log entry. Each catch block overwrites all of them before
        // building the KLogMessage, so after a failure they describe only the most recent error on
        // this instance.
        private ALog.KLogMessage klm;
        private string sourceClass;
        private string method;
        private string msg;
        private ALog.KLogMessage.EventType eventtype;
        private ALog.KLogMessage.LevelType level;
        private CBOptions _opt;
        
        #endregion
        #region Constructors
        #region CBServer Constructor
        // Root case of the recursion. A server has no parent, so this constructor ends the chain
        // and adds the new wrapper to no parent collection.
        public CBObject(CBServer server)
        {
            try
            {
                Server = server;
                // Only this constructor sets a null parent. buildToString depends on that null to
                // stop climbing.
                _parent = null;
                _comparison = server.Comparison;
                _name = server.Name;
                // Servers supply their own QuerySafeName. The IS and catalog constructors below
                // fall back to the plain Name.
                QuerySafeName = server.QuerySafeName;
                _type = "CBServer";
                _path = server.Path;
                // Only the first wrapper for an entity claims it. Once the entity's
                // CatalogBaseObject is set, later wrappers skip both the registration and the node
                // creation, so an entity keeps the wrapper it was first given.
                if (server != null && server.CatalogBaseObject == null)
                {
                    server.CatalogBaseObject = this;
                    // Right after the assignment above, CatalogBaseObject is this wrapper, so the
                    // check reads this wrapper's own Node. In a new instance that is still null,
                    // so a node is created whenever registration happens.
                    if (server.CatalogBaseObject.Node == null)
                    {
                        Node = new CBNode();
                        Node.Type = CBNode.NodeType.Server;
                    }
                }
                // In a new instance _objects is null at this point. If the entity already had a
                // wrapper, this one adopts that wrapper's collection. Otherwise CatalogBaseObject
                // is now this wrapper, whose Objects is null, so a new collection is made.
                if (_objects == null)
                {
                    if(server.CatalogBaseObject.Objects != null)
                    {
                        _objects = server.CatalogBaseObject.Objects;
                    }
                    else
                    {
                        _objects = new CBObjects();
                    }
                }
            }
            catch (Exception e)
            {
                // Runs for any exception above. It composes a message naming the constructor,
                // writes it through klog when one exists, and throws a plain Exception whose text
                // is that message.
                method = "CBObject (CBServer)";
                sourceClass = "CBObject";
                msg = $"{sourceClass}.{method}.Error Message: {e.Message}" +
                        $"\r\nServer name: {Name}";
                level = ALog.KLogMessage.LevelType.Exception;
                eventtype = ALog.KLogMessage.EventType.FailureAudit;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.None);
                // The second argument is the telemetry destination passed to writeOneLog. Nothing
                // is written while klog is null.
                klog?.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // Parent wrappers are built inside these constructors, so a failure deep in the
                // chain is rethrown by each enclosing constructor. A folder failing at its catalog
                // gives "CBObject.CBObject (CBFolder).Error Message: CBObject.CBObject
                // (CBCatalog).Error Message: ..." with one prefix per level.
                throw new Exception(msg);
            }

        }
        #endregion

        #region IS Constructor
        // Wraps an IS entity one level below the server. A wrapper for its server is built first,
        // then this wrapper is added to that server wrapper's Objects.
        public CBObject(CBIS cbis)
        {
            try
            {
                IS = cbis;
                CBServer server = cbis.Server;
                // A new server wrapper is made on every call, not looked up. If the server already
                // has a registered wrapper, the new one shares that wrapper's Objects, so the Add
                // at the end still lands in the server's common child list.
                _parent = new CBObject(server);
                _comparison = cbis.Comparison;
                _name = cbis.Name;
                // The IS entity's Name is used here, not a QuerySafeName member.
                QuerySafeName = cbis.Name;
                _type = "CBIS";
                _path = cbis.Path;

                if (cbis != null && cbis.CatalogBaseObject == null)
                {
                    cbis.CatalogBaseObject = this;
                    if (cbis.CatalogBaseObject.Node == null)
                    {
                        Node = new CBNode();
                        Node.Type = CBNode.NodeType.IS;
                    }
                }
                if (_objects == null)
                {
                    if(cbis.CatalogBaseObject.Objects != null)
                    {
                        _objects = cbis.CatalogBaseObject.Objects;
                    }
                    else
                    {
                        _objects = new CBObjects();
                    }
                }
                                
                // Placed after every field is set, so a failure in any earlier step never reaches
                // the parent's collection. Each construction calls Add once with a new wrapper, so
                // wrapping the same IS twice calls Add twice.
                _parent.Objects.Add(this);

            }
            catch (Exception e)
            {
                method = "CBObject (CBIS)";
                sourceClass = "CBObject";
                msg = $"{sourceClass}.{method}.Error Message: {e.Message}" +
                    $"\r\nName: {Name}";
                level = ALog.KLogMessage.LevelType.Exception;
                eventtype = ALog.KLogMessage.EventType.FailureAudit;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.None);
                klog?.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

        }
        #endregion

        #region CBCatalog Constructor
        // Wraps a catalog under its IS. This constructor and all those below follow the same steps
        // as the IS constructor: build the parent wrapper, copy the entity's fields, register if
        // first, pick or share Objects, then join the parent's collection.
        public CBObject(CBCatalog catalog)
        {
            try
            {
                Catalog = catalog;
                CBIS _CBIS = catalog.IS;
                // Recursion: this builds the IS wrapper, which in turn builds the server wrapper.
                // Wrapping one catalog therefore creates three CBObject instances: catalog, IS and
                // server.
                _parent = new CBObject(_CBIS);
                _comparison = catalog.Comparison;
                _name = catalog.Name;
                // As with IS, the query-safe name is the catalog's plain Name.
                QuerySafeName = catalog.Name;
                _type = "CBCatalog";
                _path = catalog.Path;

                if (catalog != null && catalog.CatalogBaseObject == null)
                {
                    catalog.CatalogBaseObject = this;
                    if (catalog.CatalogBaseObject.Node == null)
                    {
                        Node = new CBNode();
                        Node.Type = CBNode.NodeType.Catalog;
                    }
                }
                if (_objects == null)
                {
                    if (catalog.CatalogBaseObject.Objects != null)
                    {
                        _objects = catalog.CatalogBaseObject.Objects;
                    }
                    else
                    {
                        _objects = new CBObjects();
                    }
                }
                                
                _parent.Objects.Add(this);
            }
            catch (Exception e)
            {
                method = "CBObject (CBCatalog)";
                sourceClass = "CBObject";
                msg = $"{sourceClass}.{method}.Error Message: {e.Message}" +
                    $"\r\nName: {Name}\r\n";
                level = ALog.KLogMessage.LevelType.Exception;
                eventtype = ALog.KLogMessage.EventType.FailureAudit;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.None);
                klog?.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

        }
        #endregion

        #region CBCatalogProperty Constructor
        // Wraps a catalog-level property under its catalog. It assigns no QuerySafeName, and its
        // failure message has no Name line.
        public CBObject(CBCatalogProperty catalogProperty)
        {
            try
            {
                CatalogProperty = catalogProperty;
                CBCatalog _CBCatalog = catalogProperty.Catalog;
                // Builds the catalog wrapper and through it the IS and server wrappers, so a
                // property sits four levels deep.
                _parent = new CBObject(_CBCatalog);
                _comparison = catalogProperty.Comparison;
                _name = catalogProperty.Name;
                _type = "CBCatalogProperty";
                _path = catalogProperty.Path;

                if (catalogProperty != null && catalogProperty.CatalogBaseObject == null)
                {
                    catalogProperty.CatalogBaseObject = this;
                    if (catalogProperty.CatalogBaseObject.Node == null)
                    {
                        Node = new CBNode();
                        Node.Type = CBNode.NodeType.CatalogProperty;
                    }
                }
                if (_objects == null)
                {
                    if (catalogProperty.CatalogBaseObject.Objects != null)
                    {
                        _objects = catalogProperty.CatalogBaseObject.Objects;
                    }
                    else
                    {
                        _objects = new CBObjects();
                    }
                }
                                
                _parent.Objects.Add(this);
            }
            catch (Exception e)
            {
                method = "CBObject (CBCatalogProperty)";
                sourceClass = "CBObject";
                // Unlike most constructors, the message here has no Name line. It carries only the
                // constructor label and the caught exception's text.
                msg = $"{sourceClass}.{method}.Error Message: {e.Message}\r\n";
                level = ALog.KLogMessage.LevelType.Exception;
                eventtype = ALog.KLogMessage.EventType.FailureAudit;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.None);
                klog?.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

        }
        #endregion

        #region CBFolder Constructor
        // Wraps a folder under its catalog. The folder wrapper is the parent used by the
        // folder-property, environment and project constructors.
        public CBObject(CBFolder folder)
        {
            try
            {
                Folder = folder;
                CBCatalog _CBCatalog = folder.Catalog;
                // Climbs catalog, IS and server. A folder wrapper therefore has a chain of four
                // wrappers, and ToString gives "[Server]..../[IS]..../[Catalog]..../[Folder]....".
                _parent = new CBObject(_CBCatalog);
                _comparison = folder.Comparison;
                _name = folder.Name;
                // Folders supply their own QuerySafeName, unlike catalogs.
                QuerySafeName = folder.QuerySafeName;
                _type = "CBFolder";
                _path = folder.Path;

                if (folder != null && folder.CatalogBaseObject == null)
                {
                    folder.CatalogBaseObject = this;
                    if (folder.CatalogBaseObject.Node == null)
                    {
                        Node = new CBNode();
                        Node.Type = CBNode.NodeType.Folder;
                    }
                }
                if (_objects == null)
                {
                    if (folder.CatalogBaseObject.Objects != null)
                    {
                        _objects = folder.CatalogBaseObject.Objects;
                    }
                    else
                    {
                        _objects = new CBObjects();
                    }
                }
                                
                _parent.Objects.Add(this);
            }
            catch (Exception e)
            {
                method = "CBObject (CBFolder)";
                sourceClass = "CBObject";
                msg = $"{sourceClass}.{method}.Error Message: {e.Message}" +
                    $"\r\nName: {Name}\r\n";
                level = ALog.KLogMessage.LevelType.Exception;
                eventtype = ALog.KLogMessage.EventType.FailureAudit;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.None);
                klog?.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

        }
        #endregion

        #region CBFolderProperty Constructor
        // Wraps a folder-level property under its folder. Like the other property constructors, it
        // leaves QuerySafeName null.
        public CBObject(CBFolderProperty folderProperty)
        {
            try
            {
                FolderProperty = folderProperty;
                CBFolder _CBFolder = folderProperty.Folder;
                // Wraps the folder first. That recurses through catalog, IS and server, so five
                // instances exist once this line returns and the property wrapper is finished.
                _parent = new CBObject(_CBFolder);
                _comparison = folderProperty.Comparison;
                _name = folderProperty.Name;
                _type = "CBFolderProperty";
                _path = folderProperty.Path;

                if (folderProperty != null && folderProperty.CatalogBaseObject == null)
                {
                    folderProperty.CatalogBaseObject = this;
                    if (folderProperty.CatalogBaseObject.Node == null)
                    {
                        Node = new CBNode();
                        Node.Type = CBNode.NodeType.FolderProperty;
                    }
                }
                if (_objects == null)
                {
                    if (folderProperty.CatalogBaseObject.Objects != null)
                    {
                        _objects = folderProperty.CatalogBaseObject.Objects;
                    }
                    else
                    {
                        _objects = new CBObjects();
                    }
                }
                                
                _parent.Objects.Add(this);
            }
            catch (Exception e)
            {
                method = "CBObject (CBFolderProperty)";
                sourceClass = "CBObject";
                msg = $"{sourceClass}.{method}.Error Message: {e.Message}\r\n";
                level = ALog.KLogMessage.LevelType.Exception;
                eventtype = ALog.KLogMessage.EventType.FailureAudit;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.None);
                klog?.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

        }
        #endregion

        #region CBEnvironment Constructor
        // Wraps an environment under its folder. The environment wrapper is the parent used by the
        // environment-property and environment-variable constructors.
        public CBObject(CBEnvironment environment)
        {
            try
            {
                Environment = environment;
                CBFolder _CBFolder = environment.Folder;
                // Environments hang directly under folders, in the same position as projects.
                _parent = new CBObject(_CBFolder);
                _comparison = environment.Comparison;
                _name = environment.Name;
                // Environments supply their own QuerySafeName.
                QuerySafeName = environment.QuerySafeName;
                _type = "CBEnvironment";
                _path = environment.Path;

                if (environment != null && environment.CatalogBaseObject == null)
                {
                    environment.CatalogBaseObject = this;
                    if (environment.CatalogBaseObject.Node == null)
                    {
                        Node = new CBNode();
                        Node.Type = CBNode.NodeType.Environment;
                    }
                }
                if (_objects == null)
                {
                    if (environment.CatalogBaseObject.Objects != null)
                    {
                        _objects = environment.CatalogBaseObject.Objects;
                    }
                    else
                    {
                        _objects = new CBObjects();
                    }
                }
                                
                _parent.Objects.Add(this);
            }
            catch (Exception e)
            {
                method = "CBObject (CBEnvironment)";
                sourceClass = "CBObject";
                msg = $"{sourceClass}.{method}.Error Message: {e.Message}" +
                    $"\r\nName: {Name}\r\n";
                level = ALog.KLogMessage.LevelType.Exception;
                eventtype = ALog.KLogMessage.EventType.FailureAudit;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.None);
                klog?.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

        }
        #endregion

        #region CBEnvironmentProperty Constructor
        // Wraps an environment property under its environment, leaving QuerySafeName null like the
        // other property constructors.
        public CBObject(CBEnvironmentProperty environmentProperty)
        {
            try
            {
                CBEnvironment _CBEnvironment = environmentProperty.Environment;
                // The parent chain runs environment, folder, catalog, IS, server, so ToString
                // renders six bracketed segments for this wrapper.
                _parent = new CBObject(_CBEnvironment);
                _comparison = environmentProperty.Comparison;
                _name = environmentProperty.Name;
                _type = "CBEnvironmentProperty";
                _path = environmentProperty.Path;

                if (environmentProperty != null && environmentProperty.CatalogBaseObject == null)
                {
                    environmentProperty.CatalogBaseObject = this;
                    if (environmentProperty.CatalogBaseObject.Node == null)
                    {
                        Node = new CBNode();
                        Node.Type = CBNode.NodeType.EnvironmentProperty;
                    }
                }
                if (_objects == null)
                {
                    if (environmentProperty.CatalogBaseObject.Objects != null)
                    {
                        _objects = environmentProperty.CatalogBaseObject.Objects;
                    }
                    else
                    {
                        _objects = new CBObjects();
                    }
                }
                                
                _parent.Objects.Add(this);
            }
            catch (Exception e)
            {
                method = "CBObject (CBEnvironmentProperty)";
                sourceClass = "CBObject";
                msg = $"{sourceClass}.{method}.Error Message: {e.Message}\r\n";
                level = ALog.KLogMessage.LevelType.Exception;
                eventtype = ALog.KLogMessage.EventType.FailureAudit;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.None);
                klog?.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

        }
        #endregion

        #region CBEnvironmentVariable Constructor
        // Wraps an environment variable under its environment. Unlike environment properties, it
        // copies a QuerySafeName from the entity.
        public CBObject(CBEnvironmentVariable environmentVariable)
        {
            try
            {
                EnvironmentVariable = environmentVariable;
                CBEnvironment _CBEnvironment = environmentVariable.Environment;
                // Builds the environment wrapper, which in turn builds folder, catalog, IS and
                // server wrappers, each joining its parent's Objects.
                _parent = new CBObject(_CBEnvironment);
                _comparison = environmentVariable.Comparison;
                _name = environmentVariable.Name;
                QuerySafeName = environmentVariable.QuerySafeName;
                _type = "CBEnvironmentVariable";
                _path = environmentVariable.Path;

                if (environmentVariable != null && environmentVariable.CatalogBaseObject == null)
                {
                    environmentVariable.CatalogBaseObject = this;
                    if (environmentVariable.CatalogBaseObject.Node == null)
                    {
                        Node = new CBNode();
                        Node.Type = CBNode.NodeType.EnvironmentVariable;
                    }
                }
                if (_objects == null)
                {
                    if (environmentVariable.CatalogBaseObject.Objects != null)
                    {
                        _objects = environmentVariable.CatalogBaseObject.Objects;
                    }
                    else
                    {
                        _objects = new CBObjects();
                    }
                }
                                
                _parent.Objects.Add(this);
            }
            catch (Exception e)
            {
                method = "CBObject (CBEnvironmentVariable)";
                sourceClass = "CBObject";
                msg = $"{sourceClass}.{method}.Error Message: {e.Message}" +
                    $"\r\nName: {Name}\r\n";
                level = ALog.KLogMessage.LevelType.Exception;
                eventtype = ALog.KLogMessage.EventType.FailureAudit;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.None);
                klog?.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

        }
        #endregion

        #region CBProject Constructor
        // Wraps a project under its folder. The project wrapper is the parent for project
        // properties, packages, project-scope connections and project-scope references and
        // parameters.
        public CBObject(CBProject project)
        {
            try
            {
                Project = project;
                CBFolder _CBFolder = project.Folder;
                // A project is two levels below the catalog: catalog, folder, project.
                _parent = new CBObject(_CBFolder);
                _comparison = project.Comparison;
                _name = project.Name;
                QuerySafeName = project.QuerySafeName;
                _type = "CBProject";
                _path = project.Path;

                if (project != null && project.CatalogBaseObject == null)
                {
                    project.CatalogBaseObject = this;
                    if (project.CatalogBaseObject.Node == null)
                    {
                        Node = new CBNode();
                        Node.Type = CBNode.NodeType.Project;
                    }
                }
                if (_objects == null)
                {
                    if (project.CatalogBaseObject.Objects != null)
                    {
                        _objects = project.CatalogBaseObject.Objects;
                    }
                    else
                    {
                        _objects = new CBObjects();
                    }
                }
                                
                _parent.Objects.Add(this);
            }
            catch (Exception e)
            {
                method = "CBObject (CBProject)";
                sourceClass = "CBObject";
                msg = $"{sourceClass}.{method}.Error Message: {e.Message}" +
                    $"\r\nName: {Name}\r\n";
                level = ALog.KLogMessage.LevelType.Exception;
                eventtype = ALog.KLogMessage.EventType.FailureAudit;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.None);
                klog?.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

        }
        #endregion

        #region CBProjectProperty Constructor
        // Wraps a project-level property under its project. It leaves QuerySafeName null and logs
        // no Name line on failure.
        public CBObject(CBProjectProperty projectProperty)
        {
            try
            {
                ProjectProperty = projectProperty;
                CBProject _CBProject = projectProperty.Project;
                // Climbs project, folder, catalog, IS and server before this wrapper is finished.
                _parent = new CBObject(_CBProject);
                _comparison = projectProperty.Comparison;
                _name = projectProperty.Name;
                _type = "CBProjectProperty";
                _path = projectProperty.Path;

                if (projectProperty != null && projectProperty.CatalogBaseObject == null)
                {
                    projectProperty.CatalogBaseObject = this;
                    if (projectProperty.CatalogBaseObject.Node == null)
                    {
                        Node = new CBNode();
                        Node.Type = CBNode.NodeType.ProjectProperty;
                    }
                }
                if (_objects == null)
                {
                    if (projectProperty.CatalogBaseObject.Objects != null)
                    {
                        _objects = projectProperty.CatalogBaseObject.Objects;
                    }
                    else
                    {
                        _objects = new CBObjects();
                    }
                }
                                
                _parent.Objects.Add(this);
            }
            catch (Exception e)
            {
                method = "CBObject (CBProjectProperty)";
                sourceClass = "CBObject";
                msg = $"{sourceClass}.{method}.Error Message: {e.Message}\r\n";
                level = ALog.KLogMessage.LevelType.Exception;
                eventtype = ALog.KLogMessage.EventType.FailureAudit;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.None);
                klog?.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

        }
        #endregion

        #region CBConnection Constructor
        // Wraps a connection manager. Its scope decides both the node type and whether the parent
        // is the project or the package.
        public CBObject(CBConnection connection)
        {
            try
            {
                Connection = connection;

                // Chosen before registration because the node is created later, and only when this
                // wrapper is the first one for the connection.
                CBNode.NodeType nodeType;
                // Project scope hangs the connection under its project. Every other scope value,
                // not just package, takes the else branch and uses connection.Package.
                if (connection.Scope == CBConnection.ConnectionManagerScope.Project)
                {
                    nodeType = CBNode.NodeType.ProjectConnection;
                    _parent = new CBObject(connection.Project);
                    // The type string records the parent's kind, not "CBConnection". A connection
                    // segment therefore prints as [Project]Name or [Package]Name in ToString.
                    _type = "CBProject";
                }
                else
                {
                    nodeType = CBNode.NodeType.PackageConnection;
                    _parent = new CBObject(connection.Package);
                    _type = "CBPackage";
                }

                _comparison = connection.Comparison;
                _name = connection.Name;
                // Connections supply PathSafeName as the query-safe name.
                QuerySafeName = connection.PathSafeName;
                _path = connection.Path;

                if (connection != null && connection.CatalogBaseObject == null)
                {
                    connection.CatalogBaseObject = this;
                    if (connection.CatalogBaseObject.Node == null)
                    {
                        Node = new CBNode();
                        Node.Type = nodeType;
                    }
                }
                if (_objects == null)
                {
                    if (connection.CatalogBaseObject.Objects != null)
                    {
                        _objects = connection.CatalogBaseObject.Objects;
                    }
                    else
                    {
                        _objects = new CBObjects();
                    }
                }
                                
                _parent.Objects.Add(this);
            }
            catch (Exception e)
            {
                // The label appends the connection scope's enum name, for example "CBObject
                // (CBConnection) Scope: Project". It gives the message which branch was taken.
                method = "CBObject (CBConnection) Scope: " + connection.Scope.ToString();
                sourceClass = "CBObject";
                msg = $"{sourceClass}.{method}.Error Message: {e.Message}" +
                        $"\r\nName: {Name}\r\n";
                level = ALog.KLogMessage.LevelType.Exception;
                eventtype = ALog.KLogMessage.EventType.FailureAudit;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.None);
                klog?.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

        }
        #endregion

        #region CBReference Constructor
        // Wraps a reference. Its scope picks the parent: project, package, or the connection that
        // the reference is attached to.
        public CBObject(CBReference reference)
        {
            try
            {
                Reference = reference;

                // setNodeType turns the scope's enum name into a node type. The switch below
                // replaces that value for the four scopes it lists, so the setNodeType result
                // survives only for a scope the switch does not list.
                CBNode node = new CBNode();
                CBNode.NodeType nodeType = CBNode.NodeType.None;
                nodeType = node.setNodeType(reference.ReferenceScope.ToString());

                // For project and package scopes, the parent is the project or package wrapper.
                // For connection scopes, the parent is reference.Connection, whose constructor
                // then chooses project or package by the connection's own scope, adding one more
                // level.
                switch (reference.ReferenceScope)
                {
                    case CBReference.EnumReferenceScope.Project:
                        nodeType = CBNode.NodeType.ProjectReference;
                        _parent = new CBObject(reference.Project);
                        break;
                    case CBReference.EnumReferenceScope.ProjectConnection:
                        nodeType = CBNode.NodeType.ProjectConnectionReference;
                        _parent = new CBObject(reference.Connection);
                        break;
                    case CBReference.EnumReferenceScope.Package:
                        nodeType = CBNode.NodeType.PackageReference;
                        _parent = new CBObject(reference.Package);
                        break;
                    case CBReference.EnumReferenceScope.PackageConnection:
                        nodeType = CBNode.NodeType.PackageConnectionReference;
                        _parent = new CBObject(reference.Connection);
                        break;
                    default:
                        break;
                }
                _comparison = reference.Comparison;
                _name = reference.Name;
                QuerySafeName = reference.QuerySafeName;
                _type = "CBReference";
                _path = reference.Path;

                if (reference != null && reference.CatalogBaseObject == null)
                {
                    reference.CatalogBaseObject = this;
                    if (reference.CatalogBaseObject.Node == null)
                    {
                        Node = new CBNode();
                        Node.Type = nodeType;
                    }
                }
                if (_objects == null)
                {
                    if (reference.CatalogBaseObject.Objects != null)
                    {
                        _objects = reference.CatalogBaseObject.Objects;
                    }
                    else
                    {
                        _objects = new CBObjects();
                    }
                }
                                
                _parent.Objects.Add(this);
            }
            catch (Exception e)
            {
                // The label appends the reference scope, so a nested error message shows which
                // branch the failing reference took.
                this.method = "CBObject (CBReference) Scope: " + reference.ReferenceScope;
                this.sourceClass = "CBObject";
                this.msg = $"{sourceClass}.{method}.Error Message: {e.Message}" +
                        $"\r\nname: {Name}\r\n";
                this.level = ALog.KLogMessage.LevelType.Exception;
                this.eventtype = ALog.KLogMessage.EventType.FailureAudit;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype, ALog.KLogMessage.LogDepth.None);
                klog?.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new System.Exception(msg);
            }

        }
        #endregion

        #region CBReferenceMapping Constructor
        // Wraps one mapping of a reference. Its parent is the reference's wrapper, and its node
        // type follows the mapped parameter's scope.
        public CBObject(CBReferenceMapping referenceMapping)
        {
            try
            {
                this.ReferenceMapping = referenceMapping;

                CBNode node = new CBNode();
                CBNode.NodeType nodeType = CBNode.NodeType.None;
                // The node type comes only from setNodeType on the parameter scope's name. No
                // switch overrides it here, unlike the reference and parameter constructors.
                nodeType = node.setNodeType(referenceMapping.Parameter.ParameterScope.ToString());

                // The reference wrapper itself recurses through a project, package or connection,
                // so a mapping sits at least one level below that reference.
                _parent = new CBObject(referenceMapping.Reference);
                _comparison = referenceMapping.Comparison;
                _name = referenceMapping.Name;
                QuerySafeName = referenceMapping.QuerySafeName;
                _type = "CBReferenceMapping";
                _path = referenceMapping.Path;

                if (referenceMapping != null && referenceMapping.CatalogBaseObject == null)
                {
                    referenceMapping.CatalogBaseObject = this;
                    if (referenceMapping.CatalogBaseObject.Node == null)
                    {
                        Node = new CBNode();
                        Node.Type = nodeType;
                    }
                }
                if (_objects == null)
                {
                    if (referenceMapping.CatalogBaseObject.Objects != null)
                    {
                        _objects = referenceMapping.CatalogBaseObject.Objects;
                    }
                    else
                    {
                        _objects = new CBObjects();
                    }
                }
                                
                _parent.Objects.Add(this);
            }
            catch (Exception e)
            {
                // The label reads the mapped parameter's scope again, so the message names the
                // scope that drove the node type.
                this.method = "CBObject (CBReferenceMapping) Scope: " + referenceMapping.Parameter.ParameterScope;
                this.sourceClass = "CBObject";
                this.msg = $"{sourceClass}.{method}.Error Message: {e.Message}" +
                        $"\r\nName: {Name}\r\n";
                this.level = ALog.KLogMessage.LevelType.Exception;
                this.eventtype = ALog.KLogMessage.EventType.FailureAudit;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype, ALog.KLogMessage.LogDepth.None);
                klog?.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new System.Exception(msg);
            }

        }
        #endregion

        #region CBValueEverywheReference Constructor
        // Wraps a value-everywhere reference. It is placed under the project, package or
        // connection of its parameter, not of a reference.
        public CBObject(CBValueEverywhereReference valueEverywhereReference)
        {
            try
            {
                this.ValueEverywhereReference = valueEverywhereReference;

                CBNode node = new CBNode();
                CBNode.NodeType nodeType = CBNode.NodeType.None;
                // As in the reference constructor, this value is a fallback that only unlisted
                // scopes keep.
                nodeType = node.setNodeType(valueEverywhereReference.ReferenceScope.ToString());

                // All four listed scopes map to a ReferenceMapped node type. The parent is taken
                // from valueEverywhereReference.Parameter, so that parameter must be present for
                // any listed scope.
                switch (valueEverywhereReference.ReferenceScope)
                {
                    case CBReference.EnumReferenceScope.Project:
                        nodeType = CBNode.NodeType.ProjectParameterReferenceMapped;
                        // Project scope uses the parameter's project wrapper. The two connection
                        // scopes both go through the parameter's connection, whose constructor
                        // picks project or package.
                        _parent = new CBObject(valueEverywhereReference.Parameter.Project);
                        break;
                    case CBReference.EnumReferenceScope.ProjectConnection:
                        nodeType = CBNode.NodeType.ProjectConnectionPropertyReferenceMapped;
                        _parent = new CBObject(valueEverywhereReference.Parameter.Connection);
                        break;
                    case CBReference.EnumReferenceScope.Package:
                        nodeType = CBNode.NodeType.PackageParameterReferenceMapped;
                        _parent = new CBObject(valueEverywhereReference.Parameter.Package);
                        break;
                    case CBReference.EnumReferenceScope.PackageConnection:
                        nodeType = CBNode.NodeType.PackageConnectionPropertyReferenceMapped;
                        _parent = new CBObject(valueEverywhereReference.Parameter.Connection);
                        break;
                    default:
                        break;
                }
                _comparison = valueEverywhereReference.Comparison;
                _name = valueEverywhereReference.Name;
                QuerySafeName = valueEverywhereReference.QuerySafeName;
                _type = "CBValueEverywhereReference";
                _path = valueEverywhereReference.Path;

                if (valueEverywhereReference != null && valueEverywhereReference.CatalogBaseObject == null)
                {
                    valueEverywhereReference.CatalogBaseObject = this;
                    if (valueEverywhereReference.CatalogBaseObject.Node == null)
                    {
                        Node = new CBNode();
                        Node.Type = nodeType;
                    }
                }
                if (_objects == null)
                {
                    if (valueEverywhereReference.CatalogBaseObject.Objects != null)
                    {
                        _objects = valueEverywhereReference.CatalogBaseObject.Objects;
                    }
                    else
                    {
                        _objects = new CBObjects();
                    }
                }
                                
                _parent.Objects.Add(this);
            }
            catch (Exception e)
            {
                this.method = "CBObject (CBValueEverywhereReference) Scope: " + valueEverywhereReference.ReferenceScope;
                this.sourceClass = "CBObject";
                this.msg = $"{sourceClass}.{method}.Error Message: {e.Message}" +
                        $"\r\nname: {Name}\r\n";
                this.level = ALog.KLogMessage.LevelType.Exception;
                this.eventtype = ALog.KLogMessage.EventType.FailureAudit;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype, ALog.KLogMessage.LogDepth.None);
                klog?.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new System.Exception(msg);
            }

        }
        #endregion

        #region CBValueEverywhereReferenceValue Constructor
        // Wraps one value of a value-everywhere reference, placed under the wrapper of that
        // reference.
        public CBObject(CBValueEverywhereReferenceValue valueEverywhereReferenceValue)
        {
            try
            {
                this.ValueEverywhereReferenceValue = valueEverywhereReferenceValue;

                CBNode node = new CBNode();
                CBNode.NodeType nodeType = CBNode.NodeType.None;
                // No switch follows, so the node type is exactly what setNodeType returns for the
                // scope's name.
                nodeType = node.setNodeType(valueEverywhereReferenceValue.ReferenceScope.ToString());

                // Each value wrapper builds a new wrapper of its reference. When the reference
                // already has a registered wrapper, the Add at the end lands in that wrapper's
                // shared child list, so sibling values collect together.
                _parent = new CBObject(valueEverywhereReferenceValue.ValueEverywhereReference);
                _comparison = valueEverywhereReferenceValue.Comparison;
                _name = valueEverywhereReferenceValue.Name;
                QuerySafeName = valueEverywhereReferenceValue.QuerySafeName;
                _type = "CBValueEverywhereReferenceValue";
                _path = valueEverywhereReferenceValue.Path;

                if (valueEverywhereReferenceValue != null && valueEverywhereReferenceValue.CatalogBaseObject == null)
                {
                    valueEverywhereReferenceValue.CatalogBaseObject = this;
                    if (valueEverywhereReferenceValue.CatalogBaseObject.Node == null)
                    {
                        Node = new CBNode();
                        Node.Type = nodeType;
                    }
                }
                if (_objects == null)
                {
                    if (valueEverywhereReferenceValue.CatalogBaseObject.Objects != null)
                    {
                        _objects = valueEverywhereReferenceValue.CatalogBaseObject.Objects;
                    }
                    else
                    {
                        _objects = new CBObjects();
                    }
                }
                                
                _parent.Objects.Add(this);
            }
            catch (Exception e)
            {
                this.method = "CBObject (CBValueEverywhereReferenceValue) Scope: " + valueEverywhereReferenceValue.ReferenceScope;
                this.sourceClass = "CBObject";
                this.msg = $"{sourceClass}.{method}.Error Message: {e.Message}" +
                        $"\r\nName: {Name}\r\n";
                this.level = ALog.KLogMessage.LevelType.Exception;
                this.eventtype = ALog.KLogMessage.EventType.FailureAudit;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype, ALog.KLogMessage.LogDepth.None);
                klog?.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new System.Exception(msg);
            }

        }
        #endregion

        #region CBReferenceSuperset Constructor
        // Wraps a reference superset. Unlike the other constructors, it finds its project or
        // package by id instead of through a member of the entity.
        public CBObject(CBReferenceSuperset referenceSuperset)
        {
            try
            {
                ReferenceSuperset = referenceSuperset;

                new CBNode();
                CBNode.NodeType nodeType = CBNode.NodeType.None;
                // Both lookups run whatever the scope. They search the Projects and Packages
                // collections on the CBCatalog type by ProjectId and PackageId, and only one of
                // the two results is used below.
                CBProject _thisProject = CBCatalog.Projects.Find(pr => pr.ProjectId == referenceSuperset.ProjectId);
                CBPackage _thisPackage = CBCatalog.Packages.Find(pk => pk.PackageId == referenceSuperset.PackageId);

                // Project and ProjectConnection scopes both give ProjectConnectionReference under
                // the project. Package and PackageConnection both give PackageConnectionReference
                // under the package. Unlike CBReference, connection-scoped supersets sit directly
                // under the project or package, with no connection level.
                switch (referenceSuperset.Scope)
                {
                    case CBReference.EnumReferenceScope.Project:
                    case CBReference.EnumReferenceScope.ProjectConnection:
                        nodeType = CBNode.NodeType.ProjectConnectionReference;
                        _parent = new CBObject(_thisProject);
                        break;
                    case CBReference.EnumReferenceScope.Package:
                    case CBReference.EnumReferenceScope.PackageConnection:
                        nodeType = CBNode.NodeType.PackageConnectionReference;
                        _parent = new CBObject(_thisPackage);
                        break;
                    default:
                        break;
                }
                _comparison = referenceSuperset.Comparison;
                _name = referenceSuperset.Name;
                // Supersets supply PathSafeName as the query-safe name.
                QuerySafeName = referenceSuperset.PathSafeName;
                _type = "CBReferenceSuperset";
                _path = referenceSuperset.Path;

                if (referenceSuperset != null && referenceSuperset.CatalogBaseObject == null)
                {
                    referenceSuperset.CatalogBaseObject = this;
                    if (referenceSuperset.CatalogBaseObject.Node == null)
                    {
                        Node = new CBNode();
                        Node.Type = nodeType;
                    }
                }
                if (_objects == null)
                {
                    if (referenceSuperset.CatalogBaseObject.Objects != null)
                    {
                        _objects = referenceSuperset.CatalogBaseObject.Objects;
                    }
                    else
                    {
                        _objects = new CBObjects();
                    }
                }
                                
                _parent.Objects.Add(this);
            }
            catch (Exception e)
            {
                // The label appends the superset's Scope. Scope is also what selected the project
                // or package lookup.
                this.method = "CBObject (CBReferenceSuperset) Scope: " + referenceSuperset.Scope;
                this.sourceClass = "CBObject";
                this.msg = $"{sourceClass}.{method}.Error Message: {e.Message}" +
                        $"\r\nname: {Name}\r\n";
                this.level = ALog.KLogMessage.LevelType.Exception;
                this.eventtype = ALog.KLogMessage.EventType.FailureAudit;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype, ALog.KLogMessage.LogDepth.None);
                klog?.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new System.Exception(msg);
            }

        }
        #endregion

        #region CBParameter Constructor
        // Wraps a parameter. The outer switch picks the parent from the scope, and the inner
        // switch picks the node type from the value state.
        public CBObject(CBParameter parameter)
        {
            try
            {
                Parameter = parameter;
                // Read before the switch because both connection scopes use it as the parent.
                CBConnection _connection = parameter.Connection;

                CBNode node = new CBNode();
                CBNode.NodeType nodeType = CBNode.NodeType.None;
                // This value is overwritten in every listed scope, so it remains only for a scope
                // the outer switch does not list.
                nodeType = node.setNodeType(parameter.ParameterScope.ToString());


                // Example: a package-scope parameter whose ValueState is Referenced becomes
                // PackageParameterReferenceMapped under its package wrapper. Any state other than
                // Literal or Referenced falls to that scope's Unmapped type.
                switch (parameter.ParameterScope)
                {
                    case CBReference.EnumReferenceScope.Project:
                        switch (parameter.ValueState)
                        {
                            case CBParameter.ParameterValueState.Literal:
                                nodeType = CBNode.NodeType.ProjectParameterLiteral;
                                break;
                            case CBParameter.ParameterValueState.Referenced:
                                nodeType = CBNode.NodeType.ProjectParameterReferenceMapped;
                                break;
                            default:
                                nodeType = CBNode.NodeType.ProjectParameterUnmapped;
                                break;
                        }
                        CBProject _project = parameter.Project;
                        _parent = new CBObject(_project);
                        break;
                    case CBReference.EnumReferenceScope.ProjectConnection:
                        switch (parameter.ValueState)
                        {
                            case CBParameter.ParameterValueState.Literal:
                                nodeType = CBNode.NodeType.ProjectConnectionPropertyLiteral;
                                break;
                            case CBParameter.ParameterValueState.Referenced:
                                nodeType = CBNode.NodeType.ProjectConnectionPropertyReferenceMapped;
                                break;
                            default:
                                nodeType = CBNode.NodeType.ProjectConnectionPropertyUnmapped;
                                break;
                        }
                        _parent = new CBObject(_connection);
                        break;
                    case CBReference.EnumReferenceScope.Package:
                        switch (parameter.ValueState)
                        {
                            case CBParameter.ParameterValueState.Literal:
                                nodeType = CBNode.NodeType.PackageParameterLiteral;
                                break;
                            case CBParameter.ParameterValueState.Referenced:
                                nodeType = CBNode.NodeType.PackageParameterReferenceMapped;
                                break;
                            default:
                                nodeType = CBNode.NodeType.PackageParameterUnmapped;
                                break;
                        }
                        CBPackage _package = parameter.Package;
                        _parent = new CBObject(_package);
                        break;
                    case CBReference.EnumReferenceScope.PackageConnection:
                        switch (parameter.ValueState)
                        {
                            case CBParameter.ParameterValueState.Literal:
                                nodeType = CBNode.NodeType.PackageConnectionPropertyLiteral;
                                break;
                            case CBParameter.ParameterValueState.Referenced:
                                nodeType = CBNode.NodeType.PackageConnectionPropertyReferenceMapped;
                                break;
                            default:
                                nodeType = CBNode.NodeType.PackageConnectionPropertyUnmapped;
                                break;
                        }
                        _parent = new CBObject(_connection);
                        break;
                    default:
                        break;
                }
                _comparison = parameter.Comparison;
                _name = parameter.Name;
                // Parameters supply PathSafeName as the query-safe name.
                QuerySafeName = parameter.PathSafeName;
                _type = "CBParameter";
                _path = parameter.Path;

                if (parameter != null && parameter.CatalogBaseObject == null)
                {
                    parameter.CatalogBaseObject = this;
                    if (parameter.CatalogBaseObject.Node == null)
                    {
                        Node = new CBNode();
                        Node.Type = nodeType;
                    }
                }
                if (_objects == null)
                {
                    if (parameter.CatalogBaseObject.Objects != null)
                    {
                        _objects = parameter.CatalogBaseObject.Objects;
                    }
                    else
                    {
                        _objects = new CBObjects();
                    }
                }
                                
                _parent.Objects.Add(this);
            }
            catch (Exception e)
            {
                // The label uses ParameterName. The Name line below uses this wrapper's _name,
                // which is blank if the failure happened before it was assigned.
                this.method = "CBObject (CBParameter) Name: " + parameter.ParameterName;
                this.sourceClass = "CBObject";
                this.msg = $"{sourceClass}.{method}.Error Message: {e.Message}" +
                        $"\r\nName: {Name}\r\n";
                this.level = ALog.KLogMessage.LevelType.Exception;
                this.eventtype = ALog.KLogMessage.EventType.FailureAudit;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype, ALog.KLogMessage.LogDepth.None);
                klog?.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new System.Exception(msg);
            }

        }
        #endregion

        #region CBParameterOverride Constructor
        // Wraps an override of a parameter value, placed under a wrapper of that parameter.
        public CBObject(CBParameterOverride parameterOverride)
        {
            try
            {
                ParameterOverride = parameterOverride;

                CBNode.NodeType nodeType;

                // Overrides always take the Literal node type for their parameter's scope,
                // whatever the parameter's own ValueState is. An unlisted scope gets None.
                switch (parameterOverride.Parameter.ParameterScope)
                {
                    case CBReference.EnumReferenceScope.Project:
                        nodeType = CBNode.NodeType.ProjectParameterLiteral;
                        break;
                    case CBReference.EnumReferenceScope.ProjectConnection:
                        nodeType = CBNode.NodeType.ProjectConnectionPropertyLiteral;
                        break;
                    case CBReference.EnumReferenceScope.Package:
                        nodeType = CBNode.NodeType.PackageParameterLiteral;
                        break;
                    case CBReference.EnumReferenceScope.PackageConnection:
                        nodeType = CBNode.NodeType.PackageConnectionPropertyLiteral;
                        break;
                    default:
                        nodeType = CBNode.NodeType.None;
                        break;

                }
                CBParameter _parentParameter = parameterOverride.Parameter;
                // The chain climbs override, parameter, then the parameter's project, package or
                // connection, and on up to the server.
                _parent = new CBObject(_parentParameter);
                _comparison = parameterOverride.Comparison;
                // Both name fields come from ParameterName rather than a Name member, so an
                // override prints under its parameter's name.
                _name = parameterOverride.ParameterName;
                QuerySafeName = parameterOverride.ParameterName;
                _type = "CBParameterOverride";
                _path = parameterOverride.Path;

                if (parameterOverride != null && parameterOverride.CatalogBaseObject == null)
                {
                    parameterOverride.CatalogBaseObject = this;
                    if (parameterOverride.CatalogBaseObject.Node == null)
                    {
                        Node = new CBNode();
                        Node.Type = nodeType;
                    }
                }
                if (_objects == null)
                {
                    if (parameterOverride.CatalogBaseObject.Objects != null)
                    {
                        _objects = parameterOverride.CatalogBaseObject.Objects;
                    }
                    else
                    {
                        _objects = new CBObjects();
                    }
                }
                                
                _parent.Objects.Add(this);
            }
            catch (Exception e)
            {
                this.method = "CBObject (CBParameterOverride) Type: " + parameterOverride.Parameter.ParameterScope;
                this.sourceClass = "CBObject";
                this.msg = $"{sourceClass}.{method}.Error Message: {e.Message}" +
                        $"\r\nName: {Name}\r\n";
                this.level = ALog.KLogMessage.LevelType.Exception;
                this.eventtype = ALog.KLogMessage.EventType.FailureAudit;
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype, ALog.KLogMessage.LogDepth.None);
                klog?.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new System.Exception(msg);
            }

        }
        #endregion

        #region CBPackage Constructor
        // Wraps a package under its project. The package wrapper is the parent for package
        // properties and for package-scope connections, references and parameters.
        public CBObject(CBPackage package)
        {
            try
            {
                Package = package;
                // Recurses through project, folder, catalog and IS to the server, so a package
                // wrapper has a chain of six wrappers.
                _parent = new CBObject(package.Project);
                _comparison = package.Comparison;
                _name = package.Name;
                QuerySafeName = package.QuerySafeName;
                _type = "CBPackage";
                _path = package.Path;

                // The same first-wrapper rule as elsewhere applies: only an unregistered package
                // is claimed and given a Package node.
                if (package != null && package.CatalogBaseObject == null)
                {
                    package.CatalogBaseObject = this;
                    if (package.CatalogBaseObject.Node == null)
                    {
                        Node = new CBNode();
                        Node.Type = CBNode.NodeType.Package;
                    }
                }
                if (_objects == null)
                {
                    if (package.CatalogBaseObject.Objects != null)
                    {
                        _objects = package.CatalogBaseObject.Objects;
                    }
                    else
                    {
                        _objects = new CBObjects();
                    }
                }
                                
                _parent.Objects.Add(this);
            }
            catch (Exception e)
            {
                method = "CBObject (CBPackage)";
                sourceClass = "CBObject";
                msg = $"{sourceClass}.{method}.Error Message: {e.Message}" +
                    $"\r\nName: {Name}\r\n";
                level = ALog.KLogMessage.LevelType.Exception;
                eventtype = ALog.KLogMessage.EventType.FailureAudit;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.None);
                klog?.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

        }
        #endregion

        #region CBPackageProperty Constructor
        // Wraps a package-level property under its package. It leaves QuerySafeName null like the
        // other property constructors.
        public CBObject(CBPackageProperty packageProperty)
        {
            try
            {
                PackageProperty = packageProperty;
                // Seven wrappers exist once this returns: property, package, project, folder,
                // catalog, IS and server.
                _parent = new CBObject(packageProperty.Package);
                _comparison = packageProperty.Comparison;
                _name = packageProperty.Name;
                _type = "CBPackageProperty";
                _path = packageProperty.Path;

                if (packageProperty != null && packageProperty.CatalogBaseObject == null)
                {
                    packageProperty.CatalogBaseObject = this;
                    if (packageProperty.CatalogBaseObject.Node == null)
                    {
                        Node = new CBNode();
                        Node.Type = CBNode.NodeType.PackageProperty;
                    }
                }
                if (_objects == null)
                {
                    if (packageProperty.CatalogBaseObject.Objects != null)
                    {
                        _objects = packageProperty.CatalogBaseObject.Objects;
                    }
                    else
                    {
                        _objects = new CBObjects();
                    }
                }
                                
                _parent.Objects.Add(this);
            }
            catch (Exception e)
            {
                method = "CBObject (CBPackageProperty)";
                sourceClass = "CBObject";
                msg = $"{sourceClass}.{method}.Error Message: {e.Message}" +
                    $"\r\nName: {Name}\r\n";
                level = ALog.KLogMessage.LevelType.Exception;
                eventtype = ALog.KLogMessage.EventType.FailureAudit;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.None);
                klog?.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

        }
        #endregion        

        #endregion
        #region Methods
        /// <summary>
        /// Returns the path of the instance.
        /// </summary>
        /// <returns>A string expression of the path of the instance.</returns>
        public override String ToString()
        {
            string init = "[" + this.TypeName + "]" + this.Name + "/";
            return buildToString(this, init);
        }

        // Prepends one "[TypeName]Name/" segment for each ancestor of o to init, then trims the
        // final slash. It follows whatever Parent links are set.
        private string buildToString(CBObject o, string init)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(init);
            try
            {
                // Each ancestor is inserted at position 0, so the root ends up first. The loop
                // stops at the first wrapper whose Parent is null, which is the server wrapper in
                // a chain built by these constructors.
                while (o.Parent != null)
                {
                    sb.Insert(0, "[" + o.Parent.TypeName + "]" + o.Parent.Name + "/");
                    if (o.Parent == null)
                        break;

                        o = o.Parent;
                }
            }
            catch (Exception e)
            {
                // Any failure while reading an ancestor, such as a null type string, returns the
                // text "Error: Error Message: ..." instead of throwing. Callers of ToString get a
                // string either way.
                string s = $"Error Message: {e.Message}";
                return ("Error: " + s);
            }
            // Drops the slash that every segment ends with. init always ends in one, so the
            // builder is never empty here.
            return sb.ToString().Substring(0, sb.Length - 1);
        }
        #endregion
        #region Properties
        // Serialized by Newtonsoft.Json, along with Path, Parent and Objects, unlike Type,
        // Comparison and Node.
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        // Excluded from JSON. TypeName, which is not excluded, carries the same value without its
        // two-character prefix.
        [JsonIgnore]
        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }
        // Drops the first two characters: "CBPackageProperty" gives "PackageProperty". Substring
        // throws when _type is null or shorter than two characters, and a two-character value
        // gives an empty name.
        public string TypeName
        {
            get { return _type.Substring(2, _type.Length - 2); }
        }
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }
        // Settable, so a wrapper can be relinked after construction. ToString follows whatever
        // chain this holds at the time it is called.
        public CBObject Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }
        // Excluded from JSON. Each constructor copies it from the wrapped entity.
        [JsonIgnore]
        public CBComparison Comparison
        {
            get { return _comparison; }
            set
            {
                _comparison = value;
            }
        }

        // Left null by the constructors on every wrapper except the one that first registered for
        // its entity.
        [JsonIgnore]
        public CBNode Node
        {
            get { return _node; }
            set { _node = value; }
        }
        // Replacing the collection through this setter changes only this wrapper's field. Other
        // wrappers of the same entity keep the collection they adopted at construction.
        public CBObjects Objects
        {
            get { return _objects; }
            set { _objects = value; }
        }
        #endregion
    }
}
