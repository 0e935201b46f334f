/*
 * Turns an in-memory catalog model into the catalog.manifest.json document and writes it to disk.
 * The two Export methods build a server-first path, create the instance directory, build the JSON
 * and write it, and report any exception only as a false return. The two Build methods share
 * NewManifest and BuildFolder, which walk from folder to environments and projects, then to
 * packages and package content, copying each source object into its manifest model counterpart.
 * Named collections are sorted by name ignoring case, so the output order does not depend on load
 * order, while package-content items keep their source order. Sensitive parameter and variable
 * values are written as null.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CatalogBase
{
    /// <summary>
    /// Export of a CBCatalog (or a single CBFolder) to the catalog.manifest.json format.
    /// All SSISDB object identifiers are preserved in the manifest. No SSISDB connection
    /// is required to build the manifest once the raw source data has been loaded.
    /// </summary>
    public static class CBManifestExport
    {
        /// <summary>
        /// Shared suffix of both manifest file names; the Build*FileName helpers put the catalog
        /// name, and for folders the folder name, in front of it with '.' separators.
        /// </summary>
        public const string ManifestFileName = "catalog.manifest.json";
        /// <summary>
        /// Stamped into the manifestVersion field of every manifest built here through NewManifest.
        /// </summary>
        public const string ManifestVersion = "1.3";

        /// <summary>Server/instance file safe name.</summary>
        public static string InstanceFileSafeName(string instanceName)
        {
            // A null instance name becomes an empty string before the helper runs, and whatever it
            // returns then has every character the current platform rejects in file names replaced
            // with '_', because the result is used both as a directory name and as a file-name
            // prefix.
            return ReplaceInvalidFileNameChars(CBUtil.returnFileSafeName(instanceName ?? string.Empty, "server"));
        }

        /// <summary>Instance directory, server-first by design (instance name lives above catalogs).</summary>
        public static string BuildInstanceDirectory(string exportRootPath, string instanceName)
        {
            // Computes the same path that ExportCatalogToJson and ExportFolderToJson build inline,
            // so callers can locate exported manifests without exporting.
            return Path.Combine(exportRootPath, InstanceFileSafeName(instanceName));
        }

        /// <summary>Catalog manifest file name: {server}_{catalog}.catalog.manifest.json</summary>
        public static string BuildCatalogManifestFileName(string serverFileSafeName, string catalogName)
        {
            // Example: server "SRV01" and catalog "SSISDB" give
            // "SRV01_SSISDB.catalog.manifest.json". Null parts become empty strings, and the whole
            // result is sanitized, so a ':' in the catalog name turns into '_' on Windows.
            return ReplaceInvalidFileNameChars(string.Format("{0}_{1}.{2}", serverFileSafeName ?? string.Empty, catalogName ?? string.Empty, ManifestFileName));
        }

        /// <summary>Folder manifest file name: {server}_{catalog}.{folder}.catalog.manifest.json</summary>
        public static string BuildFolderManifestFileName(string serverFileSafeName, string catalogName, string folderName)
        {
            // Example: server "SRV01", catalog "SSISDB" and folder "Sales" give
            // "SRV01_SSISDB.Sales.catalog.manifest.json"; a null folder name gives
            // "SRV01_SSISDB..catalog.manifest.json" with two dots.
            return ReplaceInvalidFileNameChars(string.Format("{0}_{1}.{2}.{3}", serverFileSafeName ?? string.Empty, catalogName ?? string.Empty, folderName ?? string.Empty, ManifestFileName));
        }

        /// <summary>
        /// Exports a full catalog to {exportRootPath}\{server}\{server}_{catalog}.catalog.manifest.json
        /// The instance directory is server-first (always the SSIS instance/server name).
        /// </summary>
        public static bool ExportCatalogToJson(CBCatalog catalog, string exportRootPath, string instanceName)
        {
            // Every failure, including a null or invalid exportRootPath, an I/O error or a
            // serialization error, is caught and reported only as false, so the caller gets no
            // exception detail.
            try
            {
                // A catalog without a folders list is rejected here, even though BuildJson could
                // serialize it with an empty folders array.
                if (catalog == null || catalog.Folders == null)
                {
                    return false;
                }

                string serverFileSafe = InstanceFileSafeName(instanceName);
                string serverDir = Path.Combine(exportRootPath, serverFileSafe);
                // Directory.CreateDirectory also creates any missing parent directories, so
                // exportRootPath need not exist yet.
                if (!Directory.Exists(serverDir))
                {
                    Directory.CreateDirectory(serverDir);
                }

                // catalog.Name may be null; the file-name builder then puts in an empty string,
                // giving for example "SRV01_.catalog.manifest.json".
                string path = Path.Combine(serverDir, BuildCatalogManifestFileName(serverFileSafe, catalog.Name));

                string json = BuildJson(catalog, instanceName);
                // UTF8Encoding(false) writes the file without a byte-order mark, and any existing
                // file at the same path is overwritten.
                File.WriteAllText(path, json, new UTF8Encoding(false));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Exports a single folder to {exportRootPath}\{server}\{server}_{catalog}.{folder}.catalog.manifest.json
        /// </summary>
        public static bool ExportFolderToJson(CBFolder folder, string catalogName, string exportRootPath, string instanceName)
        {
            try
            {
                // Only the folder is checked; a null catalogName or instanceName is allowed and
                // ends up as an empty segment in the file name and as a null field in the JSON.
                if (folder == null)
                {
                    return false;
                }

                string serverFileSafe = InstanceFileSafeName(instanceName);
                string serverDir = Path.Combine(exportRootPath, serverFileSafe);
                if (!Directory.Exists(serverDir))
                {
                    Directory.CreateDirectory(serverDir);
                }

                string path = Path.Combine(serverDir, BuildFolderManifestFileName(serverFileSafe, catalogName, folder.Name));

                // The instance name goes into the JSON as given, not in its file-safe form, as in
                // ExportCatalogToJson.
                string json = BuildFolderJson(folder, catalogName, instanceName);
                File.WriteAllText(path, json, new UTF8Encoding(false));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Builds the full catalog manifest as an indented JSON string.</summary>
        public static string BuildJson(CBCatalog catalog, string serverName)
        {
            // NewManifest runs even for a null catalog, which gives a manifest with a null
            // catalogName and empty catalogProperties and folders arrays.
            CBManifest manifest = NewManifest(catalog?.Name, serverName);

            if (catalog != null)
            {
                AddCatalogProperties(manifest.CatalogProperties, catalog.CatalogProperties);
            }

            if (catalog?.Folders != null)
            {
                // OrderBy is a stable sort, so folders whose names differ only in case keep their
                // source order relative to each other.
                foreach (CBFolder folder in catalog.Folders.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                {
                    manifest.Folders.Add(BuildFolder(folder));
                }
            }

            // No NullValueHandling is set here, so null string fields such as redacted values
            // appear as explicit nulls, except where a model property opts out with
            // NullValueHandling.Ignore.
            return JsonConvert.SerializeObject(manifest, Formatting.Indented);
        }

        /// <summary>Builds a single-folder manifest (folders array holds exactly one folder) as an indented JSON string.</summary>
        public static string BuildFolderJson(CBFolder folder, string catalogName, string serverName)
        {
            // Catalog properties are never added on this path, so a single-folder manifest always
            // serializes catalogProperties as an empty array.
            CBManifest manifest = NewManifest(catalogName, serverName);
            if (folder != null)
            {
                manifest.Folders.Add(BuildFolder(folder));
            }
            return JsonConvert.SerializeObject(manifest, Formatting.Indented);
        }

        private static CBManifest NewManifest(string catalogName, string serverName)
        {
            // GeneratedBy and GeneratorVersion come from helpers that catch their own exceptions,
            // so building a manifest does not fail on a reflection or version lookup error.
            return new CBManifest
            {
                ManifestVersion = ManifestVersion,
                GeneratedBy = SafeGeneratedBy(),
                GeneratorVersion = SafeProductVersion(),
                ServerName = serverName,
                CatalogName = catalogName
            };
        }

        private static void AddCatalogProperties(List<CBManifestNameValue> target, List<CBCatalogProperty> properties)
        {
            if (properties == null)
            {
                return;
            }
            // Each name and value is copied unchanged, in case-insensitive name order.
            foreach (CBCatalogProperty p in properties.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                target.Add(new CBManifestNameValue { Name = p.Name, Value = p.Value });
            }
        }

        private static CBManifestFolder BuildFolder(CBFolder folder)
        {
            // CreatedDate is assigned as the source holds it; the model stores a string, so no
            // date formatting happens here.
            CBManifestFolder mf = new CBManifestFolder
            {
                Name = folder.Name,
                Description = folder.Description,
                CreatedDate = folder.CreatedDate,
                CreatedByName = folder.CreatedByName,
                FolderId = folder.FolderId
            };

            // Environments are added before projects; both lists stay empty rather than null when
            // the source list is null.
            if (folder.Environments != null)
            {
                foreach (CBEnvironment env in folder.Environments.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
                {
                    mf.Environments.Add(BuildEnvironment(env));
                }
            }

            if (folder.Projects != null)
            {
                foreach (CBProject project in folder.Projects.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
                {
                    mf.Projects.Add(BuildProject(project));
                }
            }

            return mf;
        }

        private static CBManifestEnvironment BuildEnvironment(CBEnvironment env)
        {
            CBManifestEnvironment me = new CBManifestEnvironment
            {
                Name = env.Name,
                Description = env.Description,
                CreatedTime = env.CreatedTime,
                CreatedByName = env.CreatedByName,
                EnvironmentId = env.EnvironmentId
            };

            if (env.EnvironmentVariables != null)
            {
                // Non-sensitive values go through ValueToString, so numbers and dates are written
                // as invariant-culture text.
                foreach (CBEnvironmentVariable ev in env.EnvironmentVariables.OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase))
                {
                    me.Variables.Add(new CBManifestEnvironmentVariable
                    {
                        Name = ev.Name,
                        // Sensitive values are redacted at export time.
                        Value = ev.Sensitive ? null : ValueToString(ev.Value),
                        DataType = ev.DataType,
                        Sensitive = ev.Sensitive,
                        VariableId = ev.EnvironmentVariableId,
                        Description = ev.Description,
                        ObjectType = ev.ObjectType
                    });
                }
            }

            return me;
        }

        private static CBManifestProject BuildProject(CBProject project)
        {
            CBManifestProject mp = new CBManifestProject
            {
                Name = project.Name,
                // Falls back to Description when the project description is missing.
                Description = !string.IsNullOrEmpty(project.ProjectDescription) ? project.ProjectDescription : project.Description,
                VersionMajor = project.ProjectVersionMajor,
                VersionMinor = project.ProjectVersionMinor,
                VersionBuild = project.ProjectVersionBuild,
                ValidationStatus = project.ValidationStatus,
                LastDeployedTime = project.LastDeployedTime,
                DeployedByName = project.DeployedByName,
                CreatedTime = project.CreatedTime,
                ProjectId = project.ProjectId,
                ProjectLsn = project.ProjectLSN,
                AvailableDeploymentsCount = project.ProjectAvailableDeploymentsCount,
                LastValidationTime = project.LastValidationTime
            };

            // Project-level parameters, connections and references are each sorted by name and
            // appended to lists the model has already created.
            AddParameters(mp.Parameters, project.Parameters);
            AddConnections(mp.Connections, project.Connections);
            AddReferences(mp.References, project.References);

            if (project.Packages != null)
            {
                foreach (CBPackage package in project.Packages.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
                {
                    mp.Packages.Add(BuildPackage(package));
                }
            }

            return mp;
        }

        private static CBManifestPackage BuildPackage(CBPackage pkg)
        {
            // EntryPoint becomes true only when the source value is exactly 1; 0 or any other
            // number gives false.
            CBManifestPackage mp = new CBManifestPackage
            {
                Name = pkg.Name,
                Description = pkg.Description,
                VersionMajor = pkg.VersionMajor,
                VersionMinor = pkg.VersionMinor,
                VersionBuild = pkg.VersionBuild,
                EntryPoint = pkg.EntryPoint == 1,
                ValidationStatus = pkg.ValidationStatus,
                PackageGuid = pkg.PackageGuid,
                PackageId = pkg.PackageId,
                LastValidationTime = pkg.LastValidationTime,
                VersionComments = pkg.VersionComments,
                VersionGuid = pkg.VersionGUID
            };

            AddParameters(mp.Parameters, pkg.Parameters);
            AddConnections(mp.Connections, pkg.Connections);
            AddReferences(mp.References, pkg.References);

            // A package without loaded content gets null Contents, which the model then leaves out
            // of the JSON entirely.
            mp.Contents = BuildContents(pkg.PackageContent);

            return mp;
        }

        private static CBManifestPackageContents BuildContents(CBPackageContent content)
        {
            if (content == null)
            {
                return null;
            }

            // Each section is built on its own; a section whose source is null, or holds only null
            // items, ends up null and is left out by the model's NullValueHandling.Ignore.
            return new CBManifestPackageContents
            {
                PackageProperties = BuildContentItem(content.PackageProperties),
                ConnectionManagers = BuildContentItems(content.ConnectionManagers),
                LogProviders = BuildContentItems(content.LogProviders),
                Variables = BuildContentItems(content.Variables),
                Parameters = BuildContentItems(content.Parameters),
                PrecedenceConstraints = BuildContentItems(content.PrecedenceConstraints),
                EventHandlers = BuildContentItems(content.EventHandlers),
                Executables = BuildContentItems(content.Executables)
            };
        }

        private static List<CBManifestContentItem> BuildContentItems(IEnumerable<CBPackageContentItem> items)
        {
            if (items == null)
            {
                return null;
            }

            // Unlike the named collections elsewhere in this class, content items are not sorted;
            // null entries are dropped and the rest keep the order the source yields.
            List<CBManifestContentItem> list = items.Where(i => i != null).Select(BuildContentItem).ToList();
            // Example: a source list holding [null, null] filters to an empty list, which is
            // returned as null rather than [].
            return list.Count > 0 ? list : null;
        }

        private static CBManifestContentItem BuildContentItem(CBPackageContentItem item)
        {
            if (item == null)
            {
                return null;
            }

            // Properties recurses through BuildContentItems, so nested property items are
            // converted to whatever depth the source tree has.
            CBManifestContentItem mci = new CBManifestContentItem
            {
                Name = item.Name,
                Category = item.Category,
                Value = item.Value,
                NormalizedHash = item.NormalizedHash,
                NormalizedHashNoVersionGuid = item.NormalizedHashNoVersionGuid,
                Properties = BuildContentItems(item.Properties)
            };

            // ScriptBody-derived clarity — never overwrite Value/NormalizedHash.
            if (string.Equals(item.Category, "ScriptBody", StringComparison.Ordinal))
            {
                // The category match is ordinal, so only the exact spelling "ScriptBody" gets
                // these fields; an empty encoding string is normalised to null.
                string encoding = CBPackageContentLoader.GetScriptBodyEncoding(item);
                mci.Encoding = string.IsNullOrEmpty(encoding) ? null : encoding;
                mci.Source = CBPackageContentLoader.DecodeScriptBody(item);
            }

            // Executable nodes carry their own variables, constraints, event handlers, child
            // executables and components; each is converted recursively, so the control-flow tree
            // is rebuilt level by level.
            CBPackageContentExecutable exe = item as CBPackageContentExecutable;
            if (exe != null)
            {
                mci.ExecutableType = exe.ExecutableType;
                mci.Variables = BuildContentItems(exe.Variables);
                mci.PrecedenceConstraints = BuildContentItems(exe.PrecedenceConstraints);
                mci.EventHandlers = BuildContentItems(exe.EventHandlers);
                mci.Executables = BuildContentItems(exe.Executables);
                mci.Components = BuildContentItems(exe.Components);
            }

            return mci;
        }

        private static void AddParameters(List<CBManifestParameter> target, List<CBParameter> parameters)
        {
            if (parameters == null)
            {
                return;
            }

            // OrderBy is stable, so parameters whose names differ only in case keep their source
            // order.
            foreach (CBParameter param in parameters.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                // The Sensitive flag blanks both DefaultValue and DesignDefaultValue while the
                // flag itself is still written, so null with sensitive=true marks a redacted value
                // rather than an absent one; Scope and ValueState are written as the ToString text
                // of their source values.
                target.Add(new CBManifestParameter
                {
                    Name = param.Name,
                    // Sensitive values are redacted at export time.
                    DefaultValue = param.Sensitive ? null : ValueToString(param.DefaultValue),
                    DataType = param.DataType,
                    Sensitive = param.Sensitive,
                    Required = param.Required,
                    ReferencedVariableName = param.ReferencedVariableName,
                    ObjectType = param.ObjectType,
                    ParameterId = param.ParameterId,
                    Scope = param.ParameterScope.ToString(),
                    ValueState = param.ValueState.ToString(),
                    ValueSet = param.ValueSet,
                    DesignDefaultValue = param.Sensitive ? null : ValueToString(param.DesignDefaultValue)
                });
            }
        }

        private static void AddConnections(List<CBManifestConnection> target, List<CBConnection> connections)
        {
            if (connections == null)
            {
                return;
            }

            foreach (CBConnection conn in connections.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Each connection carries its own parameters and references, built with the same
                // sorting and redaction as the project-level ones.
                CBManifestConnection mc = new CBManifestConnection
                {
                    Name = conn.Name,
                    Scope = conn.Scope.ToString()
                };
                AddParameters(mc.Parameters, conn.Parameters);
                AddReferences(mc.References, conn.References);
                target.Add(mc);
            }
        }

        private static void AddReferences(List<CBManifestReference> target, List<CBReference> references)
        {
            if (references == null)
            {
                return;
            }

            foreach (CBReference r in references.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                // The reference's Name is written to environmentName, and Type and ReferenceScope
                // are written as their ToString text.
                CBManifestReference mr = new CBManifestReference
                {
                    EnvironmentName = r.Name,
                    EnvironmentFolderName = r.EnvironmentFolderName,
                    ReferenceType = r.Type.ToString(),
                    Broken = r.Broken,
                    ReferenceId = r.ReferenceId,
                    Scope = r.ReferenceScope.ToString(),
                    EnvironmentId = r.EnvironmentId,
                    EnvironmentFolderId = r.EnvironmentFolderId
                };

                if (r.ReferenceMappings != null)
                {
                    // Mappings turn the linked variable and parameter objects into names, using
                    // the variable's Name and the parameter's DisplayName, or null when the link
                    // is missing.
                    foreach (CBReferenceMapping m in r.ReferenceMappings.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        mr.Mappings.Add(new CBManifestReferenceMapping
                        {
                            Name = m.Name,
                            ParameterToEnvironmentVariableName = m.ParameterToEnvironmentVariableName,
                            EnvironmentVariableToParameterName = m.EnvironmentVariableToParameterName,
                            EnvironmentVariableName = m.EnvironmentVariable != null ? m.EnvironmentVariable.Name : null,
                            ParameterName = m.Parameter != null ? m.Parameter.DisplayName : null,
                            Sensitive = m.Sensitive
                        });
                    }
                }

                target.Add(mr);
            }
        }

        private static string ReplaceInvalidFileNameChars(string name)
        {
            // GetInvalidFileNameChars differs by platform: on Windows it includes characters such
            // as '\\', ':' and '*', while on Unix it is mainly '/' and NUL, so the same input can
            // come out differently.
            char[] invalid = Path.GetInvalidFileNameChars();
            foreach (char c in invalid)
            {
                // Each invalid character is replaced one for one with '_', so the length never
                // changes; for example "A/B" becomes "A_B".
                name = name.Replace(c, '_');
            }
            return name;
        }

        private static string SafeGeneratedBy()
        {
            try
            {
                // GetEntryAssembly can return null, for example when called from unmanaged code;
                // the fallback name is used then and on any exception.
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetEntryAssembly();
                return asm != null ? asm.GetName().Name : "CatalogBase";
            }
            catch
            {
                return "CatalogBase";
            }
        }

        private static string SafeProductVersion()
        {
            try
            {
                // A failed version lookup yields null, which is written as a null generatorVersion
                // instead of stopping the export.
                return CBUtil.returnProductVersion();
            }
            catch
            {
                return null;
            }
        }

        private static string ValueToString(object value)
        {
            // DBNull from database reads is treated like null, so it is written as null instead of
            // the empty string Convert.ToString would give.
            if (value == null || value is DBNull)
            {
                return null;
            }
            // Invariant culture keeps the text the same on every machine: 1.5 is written as "1.5",
            // never "1,5".
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
