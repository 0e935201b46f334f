/*
 * Turns a manifest JSON file into an in-memory CBServer graph, passing a null SqlConnection to
 * every constructor. TryImportServerFromFile checks the path, deserializes with Newtonsoft.Json
 * and hands the result to ImportServer. ImportServer resets the static CBCatalog repositories and
 * then builds in ordered passes: folders, environments with variables, projects and packages; then
 * project and package connections; then references at all four scopes; then parameters; and last
 * the reference mappings, which need both a resolved environment and the parameters. Each pass
 * finds a built node's manifest entry again by name. A shared closure supplies synthetic ids for
 * zero ids, and a reference or mapping that cannot be resolved adds a warning instead of failing
 * the import.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ALog;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;

namespace CatalogBase
{
    // ===================================================================================
    // Manifest import driver
    // -----------------------------------------------------------------------------------
    // Deserializes a .cbmanifest / .cbjson (the CBManifest DTO set) and reconstructs an
    // in-memory CBServer graph from it: folders/environments/variables/projects (with their
    // connections and parameters)/packages (with recursive package contents)/references/
    // reference mappings — without any database connection.
    // ===================================================================================

    public static class CBManifestImport
    {
        /// <summary>
        /// Read a manifest file, deserialize it, and import it as a new CBServer graph.
        /// </summary>
        public static bool TryImportServerFromFile(CBOptions opt, KLog klog, Font baseFont,
            string manifestFilePath, out CBServer server, out string error,
            out List<string> warnings)
        {
            // The out values are set before the try, so every return path leaves them defined, and
            // warnings is never null when the method returns.
            server = null;
            error = null;
            warnings = new List<string>();
            try
            {
                // A blank or missing path fails with a message here, before File.ReadAllText is
                // reached.
                if (string.IsNullOrWhiteSpace(manifestFilePath) ||
                    !File.Exists(manifestFilePath))
                {
                    error = "Manifest file not found: " + (manifestFilePath ?? "(null)");
                    return false;
                }

                // Newtonsoft ignores JSON members that have no matching property. Empty text
                // deserializes to null, and malformed JSON throws, which the catch below turns
                // into a failed result.
                CBManifest manifest = JsonConvert.DeserializeObject<CBManifest>(
                    File.ReadAllText(manifestFilePath));
                if (manifest == null)
                {
                    error = "Manifest file is empty or not valid JSON: " + manifestFilePath;
                    return false;
                }

                // The warnings gathered while building come back to the caller on success as well.
                server = ImportServer(opt, klog, baseFont, manifest, warnings);
                return true;
            }
            catch (Exception e)
            {
                // Any exception from deserializing or building discards the server, and error
                // carries the full ToString output, stack trace included.
                server = null;
                error = e.ToString();
                return false;
            }
        }

        // ---------------------------------------------------------------------------------
        // Build the whole server/catalog/folder/environment/project/package graph.
        // ---------------------------------------------------------------------------------
        internal static CBServer ImportServer(CBOptions opt, KLog klog, Font baseFont,
            CBManifest m, List<string> warnings)
        {
            // These stay null when no logger is supplied, and they are passed unchanged into every
            // node constructor below.
            string lff = (klog != null) ? klog.LogFileFolder : null;
            string lfn = (klog != null) ? klog.LogFileName : null;

            string serverName = string.IsNullOrEmpty(m.ServerName) ? "(manifest)" : m.ServerName;

            // Synthetic IDs for nodes the manifest has no ID for.
            // High range, increasing, never persisted.
            long syntheticId = 1000000000L;
            // The closure captures syntheticId itself, so every call from any builder advances one
            // shared counter. The first zero id becomes 1000000000 and the next becomes
            // 1000000001, while any non-zero id passes through unchanged.
            Func<long, long> id = (long captured) => { return (captured == 0) ? syntheticId++ : captured; };

            // -----------------------------------------------------------------------------
            // Containment skeleton (server → IS → catalog → folders →
            // environments/projects/packages).
            // -----------------------------------------------------------------------------
            CBServer server = new CBServer(opt, serverName, klog, baseFont);
            // Every later path string is built from catalog.Path, which is the IS node path plus
            // the catalog name and a trailing backslash.
            CBIS isNode = new CBIS(opt, server, "IS", server.Path, klog);
            server.CBIS = isNode;

            CBCatalog catalog = new CBCatalog();
            catalog.Name = string.IsNullOrEmpty(m.CatalogName) ? "SSISDB" : m.CatalogName;
            catalog.CBIS = isNode;
            catalog.Path = isNode.Path + catalog.Name + "\\";
            catalog.Comparison = new CBComparison();
            catalog.BaseFont = baseFont;
            isNode.Catalog = catalog;
            catalog.CatalogBaseObject = new CBObject(catalog);

            // The graph-wide static repositories the constructors register into.
            CBCatalog.Environments = new List<CBEnvironment>();
            // These lists are static, so each import replaces those of any earlier graph.
            // BuildReference searches CBCatalog.Environments, so the list must be empty here
            // before the folder loop registers this manifest's environments.
            CBCatalog.EnvironmentVariables = new List<CBEnvironmentVariable>();
            CBCatalog.Projects = new List<CBProject>();
            CBCatalog.Packages = new List<CBPackage>();
            CBCatalog.Connections = new List<CBConnection>();
            CBCatalog.Parameters = new List<CBParameter>();
            CBCatalog.References = new List<CBReference>();
            CBCatalog.ReferenceMappings = new List<CBReferenceMapping>();
            CBCatalog.ParameterMappings = new List<CBParameterMapping>();

            // Catalog Properties (imported from the manifest so the node has its properties).
            catalog.CatalogProperties = new List<CBCatalogProperty>();
            string catalogPropertiesPath = catalog.Path + "Catalog Properties\\";
            // A null property list counts as empty. Each property gets the path "...\Catalog
            // Properties\<Name>\" and an empty final argument.
            foreach (CBManifestNameValue prop in m.CatalogProperties ?? new List<CBManifestNameValue>())
            {
                catalog.CatalogProperties.Add(new CBCatalogProperty(opt, catalog,
                    prop.Name, prop.Value, catalogPropertiesPath + prop.Name + "\\",
                    lff, lfn, klog, ""));
            }

            // ---- Folders ----
            catalog.Folders = new List<CBFolder>();
            string folderBasePath = catalog.Path + "Folders\\";
            foreach (CBManifestFolder mf in m.Folders ?? new List<CBManifestFolder>())
            {
                // The project and environment counts come from the manifest list sizes, and a null
                // list counts as 0. A FolderId of 0 gets a synthetic id.
                CBFolder folder = new CBFolder(opt, mf.Name, id(mf.FolderId), (SqlConnection)null, folderBasePath,
                    lff, lfn, mf.Description, mf.CreatedByName,
                    (mf.Projects != null) ? mf.Projects.Count : 0,
                    (mf.Environments != null) ? mf.Environments.Count : 0,
                    klog, baseFont, catalog);
                folder.CreatedDate = mf.CreatedDate;
                // The child lists are assigned here so that the loops below and the later passes
                // can add to them.
                folder.Environments = new List<CBEnvironment>();
                folder.Projects = new List<CBProject>();
                catalog.Folders.Add(folder);

                // The path uses folder.Name as the constructed folder holds it, and the same name
                // is used for every later path under this folder.
                string envBasePath = catalog.Path + "Folders\\" + folder.Name + "\\Environments\\";
                foreach (CBManifestEnvironment me in mf.Environments ?? new List<CBManifestEnvironment>())
                {
                    // The environment takes the folder's final id, which may be synthetic, and its
                    // variable count comes from the manifest list.
                    CBEnvironment env = new CBEnvironment(opt, folder.FolderId, id(me.EnvironmentId),
                        me.Name, folder.Name, folder.Name, me.Description, string.Empty,
                        me.CreatedByName, me.CreatedTime, envBasePath,
                        (me.Variables != null) ? me.Variables.Count : 0, 0, (SqlConnection)null,
                        lff, lfn, klog, folder, catalog, false);

                    env.EnvironmentVariables = new List<CBEnvironmentVariable>();
                    foreach (CBManifestEnvironmentVariable mev in me.Variables ?? new List<CBManifestEnvironmentVariable>())
                    {
                        // Each value is converted from invariant text using DataType; for example,
                        // Value "42" with DataType "Int32" becomes a boxed int 42. The same
                        // DataType is also mapped through CBUtil.returnParameterDataType.
                        CBEnvironmentVariable v = new CBEnvironmentVariable(opt, folder, folder.FolderId, env.EnvironmentId, id(mev.VariableId),
                            mev.Name, mev.Description, FromInvariantString(mev.Value, mev.DataType),
                            null, mev.Sensitive,
                            mev.DataType, CBUtil.returnParameterDataType(mev.DataType),
                            mev.ObjectType, env.Path,
                            lff, lfn, klog, env, false, catalog, string.Empty, string.Empty, string.Empty);
                        env.EnvironmentVariables.Add(v);
                        CBCatalog.EnvironmentVariables.Add(v);
                    }

                    folder.Environments.Add(env);
                    // Every environment of every folder is registered before any reference is
                    // built, so a reference can target an environment in a folder that appears
                    // later in the manifest.
                    CBCatalog.Environments.Add(env);
                }

                string projectBasePath = catalog.Path + "Folders\\" + folder.Name + "\\Projects\\";
                foreach (CBManifestProject mp in mf.Projects ?? new List<CBManifestProject>())
                {
                    // The project takes the folder's id, and its package count comes from the
                    // manifest list size.
                    CBProject project = new CBProject(opt, folder.Name, mp.Name, (SqlConnection)null, projectBasePath,
                        folder.FolderId, id(mp.ProjectId), mp.ProjectLsn, mp.ValidationStatus,
                        mp.DeployedByName, mp.LastDeployedTime, mp.CreatedTime,
                        mp.AvailableDeploymentsCount,
                        (mp.Packages != null) ? mp.Packages.Count : 0,
                        mp.Description, mp.LastValidationTime, lff, lfn, klog, baseFont, folder);

                    // Empty lists are assigned so that the connection, reference and parameter
                    // passes can append to them.
                    project.Packages = new List<CBPackage>();
                    project.Parameters = new List<CBParameter>();
                    project.Connections = new List<CBConnection>();
                    project.References = new List<CBReference>();
                    folder.Projects.Add(project);
                    CBCatalog.Projects.Add(project);

                    // Package paths hang under the constructed project's Path rather than a string
                    // rebuilt from the catalog.
                    string pkgBasePath = project.Path + "Packages\\";
                    foreach (CBManifestPackage mkg in mp.Packages ?? new List<CBManifestPackage>())
                    {
                        // Null version comments and GUID strings become empty strings, and
                        // EntryPoint is passed as 1 or 0.
                        CBPackage package = new CBPackage(opt, project, mkg.Name, pkgBasePath, id(mkg.PackageId),
                            mkg.VersionMajor, mkg.VersionMinor, mkg.VersionBuild,
                            mkg.VersionComments ?? string.Empty, mkg.VersionGuid ?? string.Empty,
                            mkg.PackageGuid ?? string.Empty, (mkg.EntryPoint ? 1 : 0),
                            mkg.ValidationStatus, mkg.LastValidationTime, (SqlConnection)null,
                            lff, lfn, klog, baseFont, mkg.Description,
                            false, false, false, -99);
                        package.Parameters = new List<CBParameter>();
                        package.Connections = new List<CBConnection>();
                        package.References = new List<CBReference>();
                        package.PackageContent = RehydrateContent(mkg.Contents);
                        // Package content has already been rebuilt from the manifest tree just
                        // above, before the package is registered.
                        project.Packages.Add(package);
                        CBCatalog.Packages.Add(package);
                    }
                }

                // The flag is derived from the constructed projects' HasPackages values.
                folder.HasPackages = folder.Projects.Any(p => p.HasPackages);
            }
            // ---- Containment skeleton complete (server → IS → catalog → folder → env/proj/pkg) ----

            // Project and package connections, built before the references that use them.
            foreach (CBFolder folder in catalog.Folders)
            {
                // Connections come before references because connection-scoped references attach
                // to these connection objects.
                foreach (CBProject project in folder.Projects)
                {
                    // FindProject returns an empty project when nothing matches, so mp is never
                    // null and its null lists become empty loops. When a folder has two projects
                    // with the same name, both get the first one's manifest data.
                    CBManifestProject mp = FindProject(m, folder.Name, project.Name);
                    string connBasePath = catalog.Path + "Folders\\" + folder.Name + "\\Projects\\" + project.Name + "\\Project Connections\\";
                    foreach (CBManifestConnection mc in mp.Connections ?? new List<CBManifestConnection>())
                    {
                        // Each project connection gets a null package argument, and its Parameters
                        // and References lists start empty for the later passes.
                        CBConnection conn = new CBConnection(opt, project, null, mc.Name, null, connBasePath, lff, lfn, klog, baseFont);
                        conn.Parameters = new List<CBParameter>();
                        conn.References = new List<CBReference>();
                        project.Connections.Add(conn);
                        CBCatalog.Connections.Add(conn);
                    }
                    foreach (CBPackage pkg in project.Packages)
                    {
                        // FindPackage returns an empty package when no name matches, so
                        // mpk.Connections is null and the loop adds nothing.
                        CBManifestPackage mpk = FindPackage(mp, pkg.Name);
                        string pkgConnBasePath = catalog.Path + "Folders\\" + folder.Name + "\\Projects\\" + project.Name + "\\Packages\\" + pkg.Name + "\\Package Connections\\";
                        foreach (CBManifestConnection mc in mpk.Connections ?? new List<CBManifestConnection>())
                        {
                            CBConnection conn = new CBConnection(opt, project, pkg, mc.Name, null, pkgConnBasePath, lff, lfn, klog, baseFont);
                            conn.Parameters = new List<CBParameter>();
                            conn.References = new List<CBReference>();
                            pkg.Connections.Add(conn);
                            CBCatalog.Connections.Add(conn);
                        }
                    }
                }
            }

            // ---- First pass: references (all scopes) ----
            var importedReferences = new List<KeyValuePair<CBReference, CBManifestReference>>();
            // Each built reference is paired with its manifest entry so that its mappings can be
            // built after the parameter pass, which a mapping needs.
            foreach (CBFolder folder in catalog.Folders)
            {
                foreach (CBProject project in folder.Projects)
                {
                    CBManifestProject mp = FindProject(m, folder.Name, project.Name);

                    // Project-scoped references
                    foreach (CBManifestReference mr in mp.References ?? new List<CBManifestReference>())
                    {
                        // BuildReference returns null for a skipped reference and has already
                        // added the warning, so only resolved references are registered.
                        CBReference r = BuildReference(opt, klog, baseFont, catalog, warnings, id, mr,
                            CBReference.EnumReferenceScope.Project, folder, project, null, null);
                        if (r != null)
                        {
                            project.References.Add(r);
                            CBCatalog.References.Add(r);
                            importedReferences.Add(new KeyValuePair<CBReference, CBManifestReference>(r, mr));
                        }
                    }
                    // ProjectConnection-scoped references
                    foreach (CBConnection conn in project.Connections)
                    {
                        // When a constructed connection has no manifest counterpart,
                        // FindConnection returns null and the connection gets no references.
                        CBManifestConnection mc = FindConnection(mp.Connections, conn.Name);
                        foreach (CBManifestReference mr in (mc != null ? mc.References : null) ?? new List<CBManifestReference>())
                        {
                            CBReference r = BuildReference(opt, klog, baseFont, catalog, warnings, id, mr,
                                CBReference.EnumReferenceScope.ProjectConnection, folder, project, null, conn);
                            if (r != null)
                            {
                                conn.References.Add(r);
                                CBCatalog.References.Add(r);
                                importedReferences.Add(new KeyValuePair<CBReference, CBManifestReference>(r, mr));
                            }
                        }
                    }
                    // Package-scoped references (incl. PackageConnection-scoped, registered on their connection too)
                    foreach (CBPackage pkg in project.Packages)
                    {
                        CBManifestPackage mpk = FindPackage(mp, pkg.Name);
                        foreach (CBManifestReference mr in mpk.References ?? new List<CBManifestReference>())
                        {
                            // A missing or unparsable Scope counts as Package here. Only an
                            // explicit PackageConnection scope is skipped, and those references
                            // are taken from each package connection's own list instead.
                            if (ParseEnum(mr.Scope, CBReference.EnumReferenceScope.Package) == CBReference.EnumReferenceScope.PackageConnection)
                                continue;   // handled in the PackageConnection loop below
                            // Package is only the fallback scope, so an entry whose Scope reads
                            // "Project" is built with a Project path while still carrying this
                            // package's id.
                            CBReference r = BuildReference(opt, klog, baseFont, catalog, warnings, id, mr,
                                CBReference.EnumReferenceScope.Package, folder, project, pkg, null);
                            if (r != null)
                            {
                                pkg.References.Add(r);
                                CBCatalog.References.Add(r);
                                importedReferences.Add(new KeyValuePair<CBReference, CBManifestReference>(r, mr));
                            }
                        }
                        foreach (CBConnection conn in pkg.Connections)
                        {
                            CBManifestConnection mc = FindConnection(mpk.Connections, conn.Name);
                            foreach (CBManifestReference mr in (mc != null ? mc.References : null) ?? new List<CBManifestReference>())
                            {
                                CBReference r = BuildReference(opt, klog, baseFont, catalog, warnings, id, mr,
                                    CBReference.EnumReferenceScope.PackageConnection, folder, project, pkg, conn);
                                if (r != null)
                                {
                                    conn.References.Add(r);
                                    // A package-connection reference is listed on both the
                                    // connection and the package, yet is registered once in
                                    // CBCatalog.References.
                                    pkg.References.Add(r);
                                    CBCatalog.References.Add(r);
                                    importedReferences.Add(new KeyValuePair<CBReference, CBManifestReference>(r, mr));
                                }
                            }
                        }
                    }
                }
            }

            // Parameters, under every node that defines them, then reference mappings once
            // their parameters exist.
            foreach (CBFolder folder in catalog.Folders)
            {
                foreach (CBProject project in folder.Projects)
                {
                    // The parameter pass looks the manifest nodes up again by name, with the same
                    // empty-object fallbacks as the earlier passes.
                    CBManifestProject mp = FindProject(m, folder.Name, project.Name);

                    // Project parameters go under "Project Parameters", and each one is built with
                    // Project as its fallback scope.
                    string projPath = catalog.Path + "Folders\\" + folder.Name + "\\Projects\\" + project.Name + "\\Project Parameters\\";
                    foreach (CBManifestParameter mpm in mp.Parameters ?? new List<CBManifestParameter>())
                    {
                        project.Parameters.Add(BuildParameter(opt, klog, baseFont, lff, lfn, id, mpm,
                            CBReference.EnumReferenceScope.Project, projPath, project, null, null));
                    }

                    foreach (CBConnection conn in project.Connections)
                    {
                        CBManifestConnection mc = FindConnection(mp.Connections, conn.Name);
                        // Connection parameter paths use the connection's PathSafeName as the
                        // folder segment.
                        string connParamBasePath = catalog.Path + "Folders\\" + folder.Name + "\\Projects\\" + project.Name + "\\Project Connections\\" + conn.PathSafeName + "\\Project Connection Parameters\\";
                        foreach (CBManifestParameter mpm in (mc != null ? mc.Parameters : null) ?? new List<CBManifestParameter>())
                        {
                            conn.Parameters.Add(BuildParameter(opt, klog, baseFont, lff, lfn, id, mpm,
                                CBReference.EnumReferenceScope.ProjectConnection, connParamBasePath, project, null, conn));
                        }
                    }

                    foreach (CBPackage pkg in project.Packages)
                    {
                        CBManifestPackage mpk = FindPackage(mp, pkg.Name);

                        // Package parameters carry this package, and the package id is passed
                        // through BuildParameter.
                        string pkgParamPath = catalog.Path + "Folders\\" + folder.Name + "\\Projects\\" + project.Name + "\\Packages\\" + pkg.Name + "\\Package Parameters\\";
                        foreach (CBManifestParameter mpm in mpk.Parameters ?? new List<CBManifestParameter>())
                        {
                            pkg.Parameters.Add(BuildParameter(opt, klog, baseFont, lff, lfn, id, mpm,
                                CBReference.EnumReferenceScope.Package, pkgParamPath, project, pkg, null));
                        }

                        foreach (CBConnection conn in pkg.Connections)
                        {
                            CBManifestConnection mc = FindConnection(mpk.Connections, conn.Name);
                            // Package connection parameters get PackageConnection as their
                            // fallback scope, and both the package and the connection are passed
                            // in.
                            string pkgConnParamBasePath = catalog.Path + "Folders\\" + folder.Name + "\\Projects\\" + project.Name + "\\Packages\\" + pkg.Name + "\\Package Connections\\" + conn.PathSafeName + "\\Package Connection Parameters\\";
                            foreach (CBManifestParameter mpm in (mc != null ? mc.Parameters : null) ?? new List<CBManifestParameter>())
                            {
                                conn.Parameters.Add(BuildParameter(opt, klog, baseFont, lff, lfn, id, mpm,
                                    CBReference.EnumReferenceScope.PackageConnection, pkgConnParamBasePath, project, pkg, conn));
                            }
                        }
                    }
                }
            }

            // Mappings are built last because each one resolves a parameter from the lists filled
            // in the pass above.
            foreach (KeyValuePair<CBReference, CBManifestReference> kv in importedReferences)
                BuildReferenceMappings(opt, klog, baseFont, lff, lfn, warnings, kv.Key, kv.Value);

            // BuildParameter registers no parameter itself, so the static list is filled here by
            // walking the finished graph.
            CBCatalog.Parameters = CollectAllParameters(catalog);
            return server;
        }

        // ---------------------------------------------------------------------------------
        // Rebuild one reference from the manifest; returns null (and records a warning)
        // when it cannot be resolved. The caller adds it to its containers.
        // ---------------------------------------------------------------------------------
        private static CBReference BuildReference(CBOptions opt, KLog klog, Font baseFont,
            CBCatalog catalog, List<string> warnings, Func<long, long> id, CBManifestReference mr,
            CBReference.EnumReferenceScope contextScope,
            CBFolder folder, CBProject project, CBPackage package, CBConnection connection)
        {
            // Any exception inside this method becomes a warning and a null result, so one bad
            // reference does not stop the import.
            try
            {
                // Resolve the target environment: manifest EnvironmentName may be
                // "Folder/Env" or just "Env"; fall back to the manifest's own fields.
                string envSlashName = mr.EnvironmentName ?? string.Empty;
                // "Shared/Prod" gives the leaf "Prod" and the folder "Shared", unless
                // EnvironmentFolderName is set. A plain "Prod" gives the referencing folder's
                // name.
                int slash = envSlashName.LastIndexOf('/');
                string envLeafName = (slash >= 0) ? envSlashName.Substring(slash + 1) : envSlashName;
                string envFolderName = !string.IsNullOrEmpty(mr.EnvironmentFolderName)
                    ? mr.EnvironmentFolderName
                    : ((slash >= 0) ? envSlashName.Substring(0, slash) : folder.Name);

                // An explicit manifest Scope overrides the caller's context scope, and a reference
                // type that is missing or unparsable defaults to Absolute.
                CBReference.EnumReferenceScope scope = ParseEnum(mr.Scope, contextScope);
                CBReference.ReferenceType referenceType = ParseEnum(mr.ReferenceType, CBReference.ReferenceType.Absolute);

                // A package or package-connection reference needs its package/connection context.
                if ((scope == CBReference.EnumReferenceScope.Package
                    || scope == CBReference.EnumReferenceScope.PackageConnection) && package == null)
                {
                    // For example, a Package-scoped entry listed under a project or a project
                    // connection reaches this point with a null package and is skipped.
                    warnings.Add($"Reference skipped — {scope}-scoped reference without a package context: {mr.EnvironmentName ?? "(unnamed)"}");
                    return null;
                }
                // This check runs after the package check, so a PackageConnection reference needs
                // both a package and a connection to be built.
                if (scope == CBReference.EnumReferenceScope.PackageConnection && connection == null)
                {
                    warnings.Add($"Reference skipped — PackageConnection-scoped reference without a connection context: {mr.EnvironmentName ?? "(unnamed)"}");
                    return null;
                }

                // A broken reference gets environment id -1 and folder id -1.
                long environmentPackageId = -1;
                long envFolderId = -1;
                if (!mr.Broken)
                {
                    // Lookup tries the leaf name within the resolved folder first. Failing that,
                    // it takes the first environment with that leaf name in any folder, in
                    // registration order.
                    CBEnvironment env = CBCatalog.Environments.Find(e => e.Name == envLeafName
                        && e.Folder != null && e.Folder.Name == envFolderName)
                        ?? CBCatalog.Environments.Find(e => e.Name == envLeafName);
                    if (env == null)
                    {
                        warnings.Add($"Reference skipped — environment not found: {envFolderName}/{envLeafName}");
                        return null;
                    }
                    environmentPackageId = env.EnvironmentId;
                    // The folder id is taken from the matched environment's own folder, which may
                    // differ from envFolderName when the fallback lookup matched.
                    envFolderId = (env.Folder != null) ? env.Folder.FolderId : -1;
                }

                // Reference tree path, keyed by <env_folder>|<env_name> under its scope's references node.
                string envTreeKey = envFolderName + "|" + envLeafName;
                string refPath;
                // Project scope in folder "F" and project "P" gives catalog.Path +
                // "Folders\F\Projects\P\Project References\Shared|Prod\". The ProjectConnection
                // path does not include a connection name.
                switch (scope)
                {
                    case CBReference.EnumReferenceScope.ProjectConnection:
                        refPath = string.Format("{0}Folders\\{1}\\Projects\\{2}\\Project Connections\\Project Connection References\\{3}\\",
                            catalog.Path, folder.Name, project.Name, envTreeKey);
                        break;
                    case CBReference.EnumReferenceScope.Package:
                        refPath = string.Format("{0}Folders\\{1}\\Projects\\{2}\\Packages\\{3}\\Package References\\{4}\\",
                            catalog.Path, folder.Name, project.Name, package.Name, envTreeKey);
                        break;
                    case CBReference.EnumReferenceScope.PackageConnection:
                        refPath = string.Format("{0}Folders\\{1}\\Projects\\{2}\\Packages\\{3}\\Package Connections\\{4}\\Package Connection References\\{5}\\",
                            catalog.Path, folder.Name, project.Name, package.Name, connection.Name, envTreeKey);
                        break;
                    default: // Project
                        refPath = string.Format("{0}Folders\\{1}\\Projects\\{2}\\Project References\\{3}\\",
                            catalog.Path, folder.Name, project.Name, envTreeKey);
                        break;
                }

                // The package id is -1 without a package, and the connection name is empty without
                // a connection. The name is "Folder/Env". The last two arguments carry the
                // environment and folder names only for broken references.
                CBReference reference = new CBReference(
                    folder.FolderId, project.ProjectId,
                    (package != null) ? package.PackageId : -1,
                    id(mr.ReferenceId), envFolderId, environmentPackageId,
                    (connection != null) ? connection.Name : string.Empty,
                    scope, referenceType, mr.Broken, envFolderName + "/" + envLeafName,
                    (SqlConnection)null, (klog != null) ? klog.LogFileFolder : null,
                    (klog != null) ? klog.LogFileName : null, klog, catalog, opt, baseFont,
                    refPath, mr.Broken ? envLeafName : string.Empty,
                    mr.Broken ? envFolderName : string.Empty);
                return reference;
            }
            catch (Exception e)
            {
                // Only the exception message is kept, together with the environment name from the
                // manifest.
                warnings.Add($"Reference skipped — {(mr.EnvironmentName ?? "(unnamed)")}: {e.Message}");
                return null;
            }
        }

        // Invariant (invariant-culture) string -> common scalar; falls back to the string.
        private static object FromInvariantString(string value, string dataType)
        {
            // Null or empty text is returned unchanged, so null stays null and BuildParameter's ??
            // fallbacks can apply.
            if (string.IsNullOrEmpty(value)) return value;
            if (string.IsNullOrEmpty(dataType) || dataType == "String") return value;
            try
            {
                // DataType is looked up as a type in the System namespace: "Int32" resolves to
                // System.Int32, while an unknown name resolves to null and the text is kept.
                Type t = Type.GetType("System." + dataType);
                if (t == null || t == typeof(string)) return value;
                // Conversion uses the invariant culture, and a failure such as "abc" for Int32
                // falls through to the catch, which returns the original string.
                return Convert.ChangeType(value, t, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return value;
            }
        }

        // ---------------------------------------------------------------------------------
        // Rebuild one parameter from the manifest; the caller adds it to its container.
        // A zero ParameterId gets a synthetic id.
        // ---------------------------------------------------------------------------------
        private static CBParameter BuildParameter(CBOptions opt, KLog klog, Font baseFont,
            string lff, string lfn, Func<long, long> id, CBManifestParameter mp,
            CBReference.EnumReferenceScope contextScope, string path,
            CBProject project, CBPackage package, CBConnection connection)
        {
            // An explicit manifest scope wins over the scope of the node the parameter is listed
            // under.
            CBReference.EnumReferenceScope scope = ParseEnum(mp.Scope, contextScope);
            // The fallback state depends on ReferencedVariableName: a non-empty name gives
            // Referenced and an empty one gives Design. The manifest ValueState overrides it when
            // it parses.
            CBParameter.ParameterValueState valueState = ParseEnum(mp.ValueState,
                (CBParameter.ParameterValueState)(!string.IsNullOrEmpty(mp.ReferencedVariableName)
                    ? (int)CBParameter.ParameterValueState.Referenced
                    : (int)CBParameter.ParameterValueState.Design));

            // With DefaultValue "5", no DesignDefaultValue and DataType "Int32", both values
            // become a boxed 5. A null DefaultValue becomes an empty string.
            object defaultValue = FromInvariantString(mp.DefaultValue, mp.DataType) ?? string.Empty;
            object designDefaultValue = FromInvariantString(mp.DesignDefaultValue, mp.DataType) ?? defaultValue;

            // A ParameterId of 0 becomes a synthetic id, and the package id is -1 when there is no
            // package.
            CBParameter parameter = new CBParameter(opt, project, mp.Name,
                mp.ReferencedVariableName ?? string.Empty, designDefaultValue, defaultValue,
                null, valueState, mp.ValueSet, mp.Sensitive, mp.DataType,
                path, lff, lfn, klog, baseFont, id(mp.ParameterId), scope,
                connection, (package != null) ? package.PackageId : -1, package);

            // Make sure a package-level parameter points back at its package.
            if (package != null && parameter.Package == null) parameter.Package = package;

            return parameter;
        }

        // ---------------------------------------------------------------------------------
        // Rebuild a reference's mappings (parameter --> environment variable), registering
        // each in the reference and in CBCatalog.ReferenceMappings.
        // ---------------------------------------------------------------------------------
        private static void BuildReferenceMappings(CBOptions opt, KLog klog, Font baseFont,
            string lff, string lfn, List<string> warnings,
            CBReference reference, CBManifestReference mr)
        {
            // The list is created only when it is missing, so mappings are appended to any the
            // reference already has.
            if (reference.ReferenceMappings == null) reference.ReferenceMappings = new List<CBReferenceMapping>();

            foreach (CBManifestReferenceMapping mm in mr.Mappings ?? new List<CBManifestReferenceMapping>())
            {
                // Each half is filled from the explicit pair when present; the legacy text is
                // consulted only for a half that is missing.
                string variableName = mm.EnvironmentVariableName;
                string paramName = mm.ParameterName;

                // Fall back to the 'param-->variable' text, split at the first arrow.
                if (string.IsNullOrEmpty(variableName) || string.IsNullOrEmpty(paramName))
                {
                    string legacy = mm.ParameterToEnvironmentVariableName;
                    if (!string.IsNullOrEmpty(legacy))
                    {
                        // "Timeout-->EnvTimeout" has its arrow at index 7, giving "Timeout" and
                        // "EnvTimeout". An arrow at index 0 or no arrow leaves both halves
                        // unchanged, and "a-->b-->c" gives "a" and "b-->c".
                        int arrow = legacy.IndexOf("-->", StringComparison.Ordinal);
                        if (arrow > 0)
                        {
                            if (string.IsNullOrEmpty(paramName)) paramName = legacy.Substring(0, arrow);
                            if (string.IsNullOrEmpty(variableName)) variableName = legacy.Substring(arrow + 3);
                        }
                    }
                }

                // Variables are sought only in the reference's resolved Environment. When that is
                // null, every mapping of the reference is skipped with a warning.
                CBEnvironmentVariable variable = (reference.Environment != null && reference.Environment.EnvironmentVariables != null)
                    ? reference.Environment.EnvironmentVariables.Find(v => v.Name == variableName) : null;
                CBParameter parameter = FindMappingParameter(reference, paramName);
                if (variable == null || parameter == null)
                {
                    warnings.Add($"Reference mapping skipped — could not resolve {paramName ?? "(parameter?)"} --> {variableName ?? "(variable?)"} on reference {reference.Name}");
                    continue;
                }

                // The mapping name falls back to the parameter name and is made path-safe for the
                // tree path under "Reference Mappings".
                string mapPath = reference.Path + "Reference Mappings\\" + CBUtil.returnPathSafeName(mm.Name ?? paramName, "reference mapping") + "\\";
                // The mapping takes its scope from the reference, not from the manifest mapping
                // entry.
                CBReferenceMapping mapping = new CBReferenceMapping(opt, reference, variable, parameter,
                    mm.Name ?? paramName, mapPath, lff, lfn, klog, baseFont, mm.Sensitive,
                    reference.ReferenceScope);
                reference.ReferenceMappings.Add(mapping);
                CBCatalog.ReferenceMappings.Add(mapping);
            }
        }

        // ---------------------------------------------------------------------------------
        // Resolve the parameter a reference mapping points at: a connection- or
        // package-scoped reference looks only at its own connection's / package's
        // parameters when those exist; otherwise the project's, then every connection's.
        // ---------------------------------------------------------------------------------
        private static CBParameter FindMappingParameter(CBReference reference, string parameterName)
        {
            // A parameter matches on either DisplayName or Name, and the first match in list order
            // is returned.
            if (string.IsNullOrEmpty(parameterName)) return null;
            // For a connection or package scope with a parameter list, the result of that list is
            // returned even when it is null, so the project-wide fallbacks below are not tried.
            switch (reference.ReferenceScope)
            {
                case CBReference.EnumReferenceScope.ProjectConnection:
                    if (reference.Connection != null && reference.Connection.Parameters != null)
                        return reference.Connection.Parameters.Find(p => p.DisplayName == parameterName || p.Name == parameterName);
                    break;
                case CBReference.EnumReferenceScope.Package:
                    if (reference.Package != null && reference.Package.Parameters != null)
                        return reference.Package.Parameters.Find(p => p.DisplayName == parameterName || p.Name == parameterName);
                    break;
                case CBReference.EnumReferenceScope.PackageConnection:
                    if (reference.Connection != null && reference.Connection.Parameters != null)
                        return reference.Connection.Parameters.Find(p => p.DisplayName == parameterName || p.Name == parameterName);
                    break;
                default:
                    break;
            }

            // Fallback order: project parameters, then each project connection in turn, then each
            // of the package's connections. The package's own parameters are not searched on this
            // path.
            if (reference.Project != null && reference.Project.Parameters != null)
            {
                var overall = reference.Project.Parameters.Find(p => p.DisplayName == parameterName || p.Name == parameterName);
                if (overall != null) return overall;
            }
            if (reference.Project != null && reference.Project.Connections != null)
            {
                foreach (CBConnection conn in reference.Project.Connections)
                {
                    if (conn.Parameters == null) continue;
                    var found = conn.Parameters.Find(p => p.DisplayName == parameterName || p.Name == parameterName);
                    if (found != null) return found;
                }
            }
            if (reference.Package != null && reference.Package.Connections != null)
            {
                foreach (CBConnection conn in reference.Package.Connections)
                {
                    if (conn.Parameters == null) continue;
                    var found = conn.Parameters.Find(p => p.DisplayName == parameterName || p.Name == parameterName);
                    if (found != null) return found;
                }
            }
            return null;
        }

        // ---------------------------------------------------------------------------------
        // Package-content reconstruction: CBPackageContent ->
        // {CBPackageContentItem | CBPackageContentExecutable}, recursive.
        // ---------------------------------------------------------------------------------
        internal static CBPackageContent RehydrateContent(CBManifestPackageContents mc)
        {
            // Missing contents produce a null content object, while each missing list inside
            // non-null contents becomes an empty list.
            if (mc == null) return null;
            CBPackageContent c = new CBPackageContent();
            if (mc.PackageProperties != null)
            {
                // The properties node goes through RehydrateItem, so when it carries executable
                // members it becomes a CBPackageContentExecutable.
                CBPackageContentItem pp = RehydrateItem(mc.PackageProperties);
                // Package properties without a category get "Package".
                pp.Category = pp.Category ?? "Package";
                c.PackageProperties = pp;
            }
            c.ConnectionManagers = RehydrateItems(mc.ConnectionManagers);
            c.LogProviders = RehydrateItems(mc.LogProviders);
            c.Variables = RehydrateItems(mc.Variables);
            c.Parameters = RehydrateItems(mc.Parameters);
            c.PrecedenceConstraints = RehydrateItems(mc.PrecedenceConstraints);
            // Event handlers and executables are always rebuilt as executables, whatever members
            // they carry.
            c.EventHandlers = RehydrateExecutables(mc.EventHandlers);
            c.Executables = RehydrateExecutables(mc.Executables);
            return c;
        }

        private static List<CBPackageContentItem> RehydrateItems(List<CBManifestContentItem> items)
        {
            List<CBPackageContentItem> list = new List<CBPackageContentItem>();
            // A null input gives an empty list, never null, so every rebuilt collection can be
            // iterated without checks.
            if (items == null) return list;
            foreach (CBManifestContentItem mi in items) list.Add(RehydrateItem(mi));
            return list;
        }

        private static List<CBPackageContentExecutable> RehydrateExecutables(List<CBManifestContentItem> items)
        {
            List<CBPackageContentExecutable> list = new List<CBPackageContentExecutable>();
            // An executable list uses the same null-to-empty rule as the item lists above.
            if (items == null) return list;
            foreach (CBManifestContentItem mi in items) list.Add(RehydrateExecutable(mi));
            return list;
        }

        private static CBPackageContentItem RehydrateItem(CBManifestContentItem mi)
        {
            // Defensive: an item carrying any executable-only member rehydrates as an executable.
            if (mi.Executables != null || mi.Components != null || mi.Variables != null
                || mi.EventHandlers != null || mi.PrecedenceConstraints != null
                || mi.ExecutableType != null)
                return RehydrateExecutable(mi);

            // Only an item whose six executable-only members are all null becomes a plain item,
            // and an empty JSON array counts as non-null.
            CBPackageContentItem item = new CBPackageContentItem();
            FillItem(item, mi);
            return item;
        }

        private static CBPackageContentExecutable RehydrateExecutable(CBManifestContentItem mi)
        {
            // Shared fields are copied first, then each child list is rebuilt recursively, so the
            // depth matches the JSON nesting.
            CBPackageContentExecutable exe = new CBPackageContentExecutable();
            FillItem(exe, mi);
            exe.ExecutableType = mi.ExecutableType;
            exe.Executables = RehydrateExecutables(mi.Executables);
            exe.Variables = RehydrateItems(mi.Variables);
            exe.PrecedenceConstraints = RehydrateItems(mi.PrecedenceConstraints);
            exe.EventHandlers = RehydrateExecutables(mi.EventHandlers);
            // Components are rebuilt as items, and each one can still become an executable through
            // RehydrateItem's member check.
            exe.Components = RehydrateItems(mi.Components);
            return exe;
        }

        /// <summary>
        /// This is shared by plain items and executables, which is possible because
        /// CBPackageContentExecutable is assignable to CBPackageContentItem.
        /// </summary>
        private static void FillItem(CBPackageContentItem item, CBManifestContentItem mi)
        {
            item.Name = mi.Name;
            item.Category = mi.Category;
            item.Value = mi.Value;
            item.NormalizedHash = mi.NormalizedHash;
            item.NormalizedHashNoVersionGuid = mi.NormalizedHashNoVersionGuid;
            // Properties are rebuilt recursively with the same item-or-executable rule.
            item.Properties = RehydrateItems(mi.Properties);
            // A script body's source text is kept as a <ProjectItem Name="..."> element.
            if (string.Equals(mi.Category, "ScriptBody", StringComparison.Ordinal) && mi.Source != null)
            {
                // Name "ScriptMain.cs" with some source text gives <ProjectItem
                // Name="ScriptMain.cs">text</ProjectItem>, and XElement escapes the text. RawXml
                // and NormalizedXml hold the same element instance.
                System.Xml.Linq.XElement scriptElement = new System.Xml.Linq.XElement("ProjectItem",
                    new System.Xml.Linq.XAttribute("Name", mi.Name ?? string.Empty), mi.Source);
                item.RawXml = scriptElement;
                item.NormalizedXml = scriptElement;
            }
        }

        // ---------------------------------------------------------------------------------
        // Small manifest lookup helpers.
        // ---------------------------------------------------------------------------------
        private static CBManifestProject FindProject(CBManifest m, string folderName, string projectName)
        {
            // Folder and project names are compared ordinally and the first match wins. No match
            // yields a new empty project whose lists are all null.
            foreach (CBManifestFolder f in m.Folders ?? new List<CBManifestFolder>())
            {
                if (f.Name != folderName) continue;
                foreach (CBManifestProject p in f.Projects ?? new List<CBManifestProject>())
                    if (p.Name == projectName) return p;
            }
            return new CBManifestProject();
        }

        private static CBManifestPackage FindPackage(CBManifestProject mp, string packageName)
        {
            // No match yields a new empty package, so callers dereference the result without a
            // null check.
            foreach (CBManifestPackage pk in mp.Packages ?? new List<CBManifestPackage>())
                if (pk.Name == packageName) return pk;
            return new CBManifestPackage();
        }

        private static CBManifestConnection FindConnection(List<CBManifestConnection> connections, string name)
        {
            // Unlike the two finders above, this one returns null when nothing matches, and each
            // caller checks for that.
            if (connections == null) return null;
            return connections.Find(c => c.Name == name);
        }

        // Graph-wide parameter collection (project, package and every connection's
        // parameters) for CBCatalog.Parameters.
        private static List<CBParameter> CollectAllParameters(CBCatalog catalog)
        {
            // The order is project parameters, then project connection parameters, then each
            // package's parameters followed by its connection parameters.
            var all = new List<CBParameter>();
            foreach (CBFolder folder in catalog.Folders)
            {
                foreach (CBProject project in folder.Projects)
                {
                    if (project.Parameters != null) all.AddRange(project.Parameters);
                    if (project.Connections != null)
                        foreach (CBConnection conn in project.Connections)
                            if (conn.Parameters != null) all.AddRange(conn.Parameters);
                    foreach (CBPackage p in project.Packages)
                    {
                        if (p.Parameters != null) all.AddRange(p.Parameters);
                        if (p.Connections != null)
                            foreach (CBConnection conn in p.Connections)
                                if (conn.Parameters != null) all.AddRange(conn.Parameters);
                    }
                }
            }
            return all;
        }

        private static T ParseEnum<T>(string value, T fallback) where T : struct
        {
            // Parsing ignores case, and a blank or unparsable value returns the fallback.
            // Enum.TryParse also accepts numeric text, so "2" yields the member with value 2.
            if (!string.IsNullOrWhiteSpace(value) && Enum.TryParse<T>(value, true, out T parsed)) return parsed;
            return fallback;
        }
    }
}
