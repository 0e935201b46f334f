using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ALog;
using CatalogBase;
using Microsoft.Data.SqlClient;

namespace CatalogBaseExample
{
    /// <summary>
    /// Runs 002's catalog jobs on the SSIS catalogs of one or two servers: loads each whole catalog, lists
    /// the folders through the public load and reads their environments with the sensitive values, compares
    /// the two catalogs (the catalog with itself when one server is named), exports the first to manifest
    /// JSON and imports the file back, reads a deployed package's content at each depth, and saves and loads
    /// the options. Its log and files go to a CatalogBaseExample folder in the temp folder.
    /// </summary>
    static class Program
    {
        static string ConnectionString(string server)
        {
            return "Data Source=" + server + ";Initial Catalog=SSISDB;Integrated Security=True;TrustServerCertificate=True;MultipleActiveResultSets=True";
        }

        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: CatalogBaseExample <server> [<second server>]");
                return 2;
            }
            string work = Path.Combine(Path.GetTempPath(), "CatalogBaseExample");
            Directory.CreateDirectory(work);
            var klog = new KLog(work, "CatalogBaseExample.log", false, "", "CatalogBaseExample", "1.0");
            var opt = new CBOptions(7, KLogMessage.LogDepth.Light);
            Font font = SystemFonts.DefaultFont;
            var compare = new CBCatalogCompare(opt, "CatalogBaseExample", "1.0", work, "CatalogBaseExample.log", klog, font, null, null);

            // 1. Load each whole catalog.
            for (int i = 0; i < 2; i++)
                Console.WriteLine(compare.returnCBServer(new SqlConnection(ConnectionString(args[Math.Min(i, args.Length - 1)])), i, true, font, DateTime.Now).CatStats);
            CBCatalog catalog = compare.Server0.CBIS.Catalog;
            Console.WriteLine("Catalog " + catalog.Name + ": schema build " + catalog.SchemaBuild + ", retention window " + catalog.RetentionWindow + ", " + catalog.SQLServerEdition);
            foreach (CBFolder folder in catalog.Folders)
            {
                Console.WriteLine("Folder " + folder.Name);
                foreach (CBEnvironment environment in All(folder.Environments))
                    Console.WriteLine("  Environment " + environment.Name + (environment.Broken ? " (broken reference)" : "") + ": "
                        + string.Join(", ", All(environment.EnvironmentVariables).Select(v => v.Name + (v.Sensitive ? " (sensitive)" : " = " + v.Value))));
                foreach (CBProject project in All(folder.Projects))
                {
                    Console.WriteLine("  Project " + project.Name + ": " + Parameters(project.Parameters));
                    foreach (CBConnection connection in All(project.Connections))
                        Console.WriteLine("    Connection " + connection.Name + ": " + Parameters(connection.Parameters));
                    foreach (CBPackage package in All(project.Packages))
                    {
                        Console.WriteLine("    Package " + package.Name + ": " + Parameters(package.Parameters));
                        foreach (CBReference reference in All(package.References))
                            Console.WriteLine("      Reference " + reference.Name + " (" + reference.Type + (reference.Broken ? ", broken" : "") + "): "
                                + string.Join(", ", All(reference.ReferenceMappings).Select(m => m.Name)));
                    }
                }
            }

            // 2. The public load lists the folders; each folder reads its environments with their sensitive values.
            var server = new CBServer(opt, args[0], new SqlConnection(ConnectionString(args[0])), "", klog);
            Console.WriteLine("Public load: " + string.Join(", ", server.CBIS.Catalog.Folders.Select(f => f.Name)));
            foreach (CBFolder folder in server.CBIS.Catalog.Folders)
                foreach (CBEnvironment environment in All(folder.getFolderEnvironments(server.SqlConnection, folder.Path, klog).Environments))
                    Console.WriteLine("  " + folder.Name + "/" + environment.Name + ": " + string.Join(", ", All(environment.EnvironmentVariables)
                        .Select(v => v.Name + " = " + (v.Sensitive ? v.SensitiveValue + " (sensitive)" : v.Value))));

            // 3. Compare the two catalogs.
            compare.compareCatalogsMain(opt);
            foreach (CBFolder folder in catalog.Folders)
            {
                Console.WriteLine("Compared folder " + folder.Name + ": " + (folder.Comparison.Matched ? "on both" : "missing") + (folder.Comparison.ContainsMismatch ? ", with differences" : ""));
                foreach (CBParameter parameter in All(folder.Projects).SelectMany(p => All(p.Parameters).Concat(All(p.Packages).SelectMany(k => All(k.Parameters)))))
                    Console.WriteLine("  " + parameter.Path + ": " + (parameter.Comparison.Matched ? "matches" : "differs"));
            }

            // 4. Export the catalog and its first folder to manifest JSON, then import the catalog's file.
            string exportRoot = Path.Combine(work, "manifests"), serverSafe = CBManifestExport.InstanceFileSafeName(args[0]);
            string file = Path.Combine(exportRoot, serverSafe, CBManifestExport.BuildCatalogManifestFileName(serverSafe, catalog.Name));
            Console.WriteLine("Exported " + file + ": " + CBManifestExport.ExportCatalogToJson(catalog, exportRoot, args[0])
                + (catalog.Folders.Count > 0 ? ", folder " + catalog.Folders[0].Name + ": " + CBManifestExport.ExportFolderToJson(catalog.Folders[0], catalog.Name, exportRoot, args[0]) : ""));
            if (CBManifestImport.TryImportServerFromFile(opt, klog, font, file, out CBServer imported, out string error, out List<string> warnings))
                Console.WriteLine("Imported: " + string.Join(", ", imported.CBIS.Catalog.Folders.Select(f => f.Name + " (" + f.Environments.Count + " environments, "
                    + f.Projects.Count + " projects, " + f.Projects.Sum(p => p.Packages.Count) + " packages)")) + string.Concat(warnings.Select(w => "; " + w)));
            else
                Console.WriteLine("Import failed: " + error);

            // 5. Read a deployed package's content at each depth.
            CBPackage first = catalog.Folders.SelectMany(f => All(f.Projects)).SelectMany(p => All(p.Packages)).FirstOrDefault();
            if (first != null)
            {
                byte[] ispac = CBPackageContentLoader.LoadIspacBytes(ConnectionString(args[0]), first);
                XDocument dtsx = CBPackageContentLoader.ParseDtsxBytes(IspacPackageExtractor.ExtractDtsxBytes(ispac, first.Name));
                foreach (CBOptions.PackageContentDepthLevel depth in Enum.GetValues(typeof(CBOptions.PackageContentDepthLevel)))
                {
                    CBPackageContent content = CBPackageContentLoader.BuildPackageContent(dtsx, depth);
                    Console.WriteLine("Package " + first.Project.Name + "\\" + first.Name + " at " + depth + ": " + content.ConnectionManagers.Count + " connection managers, "
                        + content.Parameters.Count + " parameters, " + content.PackageProperties.Properties.Count + " package properties, hash " + content.PackageProperties.NormalizedHash);
                }
            }

            // 6. Save the options to a file and load them back.
            string optionsFile = Path.Combine(work, "options.json");
            opt.IgnorePackageVersion = true;
            opt.saveOptions(optionsFile);
            CBOptions loaded = CBOptions.loadOptions(optionsFile);
            Console.WriteLine("Options from " + optionsFile + ": IgnorePackageVersion " + loaded.IgnorePackageVersion + ", LogFileRetentionDays " + loaded.LogFileRetentionDays);
            return 0;
        }

        /// <summary>The graph leaves a list null where it found nothing.</summary>
        static List<T> All<T>(List<T> list)
        {
            return list ?? new List<T>();
        }

        static string Parameters(List<CBParameter> parameters)
        {
            return string.Join(", ", All(parameters).Select(p => p.Name + " = " + p.ParameterValue + " (" + p.ValueState + ")"));
        }
    }
}
