/*
 * Main checks the arguments, then builds one work folder, one KLog and one CBOptions that every
 * later step shares. A CBCatalogCompare is created, and its server slots 0 and 1 are filled by
 * returnCBServer. Steps 1 to 8 read and export the catalog of slot 0 and return 0 when only one
 * server is named. Steps 9 to 12 change the second server. Each deployment in them is preceded by
 * a fresh load and compare through Compared, so the folder paths looked up belong to the second
 * catalog as it stands after the previous change.
 */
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
    /// JSON and imports the file back, reads a deployed package's content at each depth, saves and loads
    /// the options, and writes the first catalog's deployment and difference scripts. With a second server
    /// it also changes the second catalog: deploys the first catalog's folders to it, changes single
    /// objects, deploys an environment made from .dtsConfig files, and renames and deletes a folder. Its
    /// log and files go to a CatalogBaseExample folder in the temp folder.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Uses Windows integrated security against the SSISDB database, and the server name is
        /// inserted as given. MultipleActiveResultSets lets one connection keep several readers
        /// open at once.
        /// </summary>
        static string ConnectionString(string server)
        {
            return "Data Source=" + server + ";Initial Catalog=SSISDB;Integrated Security=True;TrustServerCertificate=True;MultipleActiveResultSets=True";
        }

        /// <summary>
        /// Returns 2 on a usage error and 0 when the steps finish. Exceptions thrown by any step
        /// are not caught and end the program.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: CatalogBaseExample <server> [<second server>]");
                return 2;
            }
            // CreateDirectory does nothing when the folder already exists, so repeated runs reuse
            // it and overwrite files of the same names.
            string work = Path.Combine(Path.GetTempPath(), "CatalogBaseExample");
            Directory.CreateDirectory(work);
            var klog = new KLog(work, "CatalogBaseExample.log", false, "", "CatalogBaseExample", "1.0");
            var opt = new CBOptions(7, KLogMessage.LogDepth.Light);
            Font font = SystemFonts.DefaultFont;
            // The loop after this fills slots 0 and 1. Math.Min(i, args.Length - 1) gives index 0
            // for both slots when one server is named, so the catalog is then compared with
            // itself.
            var compare = new CBCatalogCompare(opt, "CatalogBaseExample", "1.0", work, "CatalogBaseExample.log", klog, font, null, null);

            // 1. Load each whole catalog.
            for (int i = 0; i < 2; i++)
                Console.WriteLine(compare.returnCBServer(new SqlConnection(ConnectionString(args[Math.Min(i, args.Length - 1)])), i, true, font, DateTime.Now).CatStats);
            // Steps 3 to 8 all work on this object from slot 0 rather than loading it again.
            CBCatalog catalog = compare.Server0.CBIS.Catalog;
            Console.WriteLine("Catalog " + catalog.Name + ": schema build " + catalog.SchemaBuild + ", retention window " + catalog.RetentionWindow + ", " + catalog.SQLServerEdition);
            foreach (CBFolder folder in catalog.Folders)
            {
                Console.WriteLine("Folder " + folder.Name);
                // All guards every list in the graph against null. Sensitive variables are shown
                // only by name, without a value.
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
            // This CBServer is built apart from the compare object and loads without the
            // whole-catalog flag used above.
            Console.WriteLine("Public load: " + string.Join(", ", server.CBIS.Catalog.Folders.Select(f => f.Name)));
            // Unlike step 1, this output prints SensitiveValue for sensitive variables.
            foreach (CBFolder folder in server.CBIS.Catalog.Folders)
                foreach (CBEnvironment environment in All(folder.getFolderEnvironments(server.SqlConnection, folder.Path, klog).Environments))
                    Console.WriteLine("  " + folder.Name + "/" + environment.Name + ": " + string.Join(", ", All(environment.EnvironmentVariables)
                        .Select(v => v.Name + " = " + (v.Sensitive ? v.SensitiveValue + " (sensitive)" : v.Value))));

            // 3. Compare the two catalogs.
            compare.compareCatalogsMain(opt);
            // Matched decides between "on both" and "missing", and ContainsMismatch adds "with
            // differences". These flags are read after compareCatalogsMain has run.
            foreach (CBFolder folder in catalog.Folders)
            {
                Console.WriteLine("Compared folder " + folder.Name + ": " + (folder.Comparison.Matched ? "on both" : "missing") + (folder.Comparison.ContainsMismatch ? ", with differences" : ""));
                // Puts each project's parameters first, followed by the parameters of each of its
                // packages, all in one sequence.
                foreach (CBParameter parameter in All(folder.Projects).SelectMany(p => All(p.Parameters).Concat(All(p.Packages).SelectMany(k => All(k.Parameters)))))
                    Console.WriteLine("  " + parameter.Path + ": " + (parameter.Comparison.Matched ? "matches" : "differs"));
            }

            // 4. Export the catalog and its first folder to manifest JSON, then import the catalog's file.
            string exportRoot = Path.Combine(work, "manifests"), serverSafe = CBManifestExport.InstanceFileSafeName(args[0]);
            // The path the import below reads. It is composed from exportRoot and the server's
            // file-safe name, the same values handed to the export calls.
            string file = Path.Combine(exportRoot, serverSafe, CBManifestExport.BuildCatalogManifestFileName(serverSafe, catalog.Name));
            Console.WriteLine("Exported " + file + ": " + CBManifestExport.ExportCatalogToJson(catalog, exportRoot, args[0])
                + (catalog.Folders.Count > 0 ? ", folder " + catalog.Folders[0].Name + ": " + CBManifestExport.ExportFolderToJson(catalog.Folders[0], catalog.Name, exportRoot, args[0]) : ""));
            // On failure only the error is printed. On success each warning is appended with a ";
            // " before it.
            if (CBManifestImport.TryImportServerFromFile(opt, klog, font, file, out CBServer imported, out string error, out List<string> warnings))
                Console.WriteLine("Imported: " + string.Join(", ", imported.CBIS.Catalog.Folders.Select(f => f.Name + " (" + f.Environments.Count + " environments, "
                    + f.Projects.Count + " projects, " + f.Projects.Sum(p => p.Packages.Count) + " packages)")) + string.Concat(warnings.Select(w => "; " + w)));
            else
                Console.WriteLine("Import failed: " + error);

            // 5. Read a deployed package's content at each depth.
            CBPackage first = catalog.Folders.SelectMany(f => All(f.Projects)).SelectMany(p => All(p.Packages)).FirstOrDefault();
            // first is the first package found across all folders and projects. When the catalog
            // has none, this step is skipped.
            if (first != null)
            {
                // The project bytes are fetched and the package's .dtsx is parsed once; the same
                // XDocument is then built at every depth.
                byte[] ispac = CBPackageContentLoader.LoadIspacBytes(ConnectionString(args[0]), first);
                XDocument dtsx = CBPackageContentLoader.ParseDtsxBytes(IspacPackageExtractor.ExtractDtsxBytes(ispac, first.Name));
                // Enum.GetValues yields each depth level in ascending value order.
                foreach (CBOptions.PackageContentDepthLevel depth in Enum.GetValues(typeof(CBOptions.PackageContentDepthLevel)))
                {
                    CBPackageContent content = CBPackageContentLoader.BuildPackageContent(dtsx, depth);
                    Console.WriteLine("Package " + first.Project.Name + "\\" + first.Name + " at " + depth + ": " + content.ConnectionManagers.Count + " connection managers, "
                        + content.Parameters.Count + " parameters, " + content.PackageProperties.Properties.Count + " package properties, hash " + content.PackageProperties.NormalizedHash);
                }
            }

            // 6. Save the options to a file and load them back.
            string optionsFile = Path.Combine(work, "options.json");
            // The flag is changed before saving, so the printed value of the loaded copy shows
            // whether it made the round trip.
            opt.IgnorePackageVersion = true;
            opt.saveOptions(optionsFile);
            CBOptions loaded = CBOptions.loadOptions(optionsFile);
            Console.WriteLine("Options from " + optionsFile + ": IgnorePackageVersion " + loaded.IgnorePackageVersion + ", LogFileRetentionDays " + loaded.LogFileRetentionDays);

            // 7. Write each folder's deployment scripts and .sccpac (the first folder's as GenerateCatPac does it).
            string scripts = Path.Combine(work, "scripts");
            opt.SccPacFileFolder = "";
            opt.ClearScriptTargetDirectory = true;
            foreach (CBFolder folder in catalog.Folders)
            {
                // The first folder goes through GenerateCatPac and every other folder through
                // GenerateAllFolderScripts, with the same path, name and "Scripts" arguments. The
                // file count after it expects scripts\<folder>\Scripts to exist once the call
                // returns.
                if (folder == catalog.Folders[0])
                    compare.GenerateCatPac(folder.Path, scripts, folder.Name, "Scripts", 0, compare.Server0, new CBScriptDetail());
                else
                    compare.GenerateAllFolderScripts(folder.Path, scripts, folder.Name, "Scripts", 0, compare.Server0, new CBScriptDetail(), "CatalogBaseExample");
                Console.WriteLine("Scripts of " + folder.Name + ": " + Path.Combine(scripts, folder.Name, folder.FileSafeName + ".sccpac") + ", "
                    + Directory.GetFiles(Path.Combine(scripts, folder.Name, "Scripts")).Length + " files");
            }

            // 8. Write the difference scripts of each folder, and the first project as an .ispac.
            string diffs = Path.Combine(work, "diffs"), ispacs = Path.Combine(work, "ispac");
            // Old output is removed first, so whether these folders exist afterwards reflects this
            // run only. A diffs folder that was never created prints as "nothing differs".
            foreach (string folder in new[] { diffs, ispacs })
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            // The trailing backslash is appended here because the root is passed as a folder
            // prefix.
            foreach (CBFolder folder in catalog.Folders)
                compare.GenerateAllFolderDiffScripts(folder.Path, diffs + "\\", 0, compare.Server0);
            CBProject firstProject = catalog.Folders.SelectMany(f => All(f.Projects)).FirstOrDefault();
            // Only the first project found is exported, and only when one exists.
            if (firstProject != null)
                compare.exportISPAC(firstProject.Path, ispacs + "\\", compare.Server0);
            foreach (string folder in new[] { diffs, ispacs })
                Console.WriteLine(folder + ": " + (Directory.Exists(folder) ? string.Join(", ", Directory.GetFiles(folder).Select(Path.GetFileName)) : "nothing differs"));

            // Every step below writes to the second server.
            if (args.Length < 2)
            {
                Console.WriteLine("Name a second server to deploy to it and change its catalog.");
                return 0;
            }

            // 9. Deploy each folder to the second catalog: its differences, or the whole folder where the second
            // lacks it; then the first folder whole in place of the second's, and compare again.
            foreach (CBFolder folder in catalog.Folders)
            {
                // A new pair is built for each folder, so a folder deployed in an earlier
                // iteration is present in this load.
                CBCatalogCompare pair = Compared(opt, klog, work, font, args);
                CBFolder there = pair.Server1.CBIS.Catalog.Folders.Find(f => f.Name == folder.Name);
                CBFolder source = pair.Server0.CBIS.Catalog.Folders.Find(f => f.Name == folder.Name);
                // When the second catalog lacks the folder, the whole folder is deployed with an
                // empty target path. Otherwise only the differences are deployed onto the existing
                // folder's path.
                if (there == null)
                    pair.DeployFolderAll(source.Path, "", pair.Server0, pair.Server1, 1, false, font, DateTime.Now);
                else
                    pair.DeployFolderDiffs(source.Path, there.Path, pair.Server0, pair.Server1, 1, font);
                Console.WriteLine("Deployed " + (there == null ? "all of " : "the differences of ") + folder.Name);
            }
            // The extra true argument and the second server's own folder path make this a
            // replacement of the existing folder; its path is found by the first folder's name.
            if (catalog.Folders.Count > 0)
            {
                CBCatalogCompare pair = Compared(opt, klog, work, font, args);
                pair.DeployFolderAll(pair.Server0.CBIS.Catalog.Folders[0].Path, pair.Server1.CBIS.Catalog.Folders.Find(f => f.Name == catalog.Folders[0].Name).Path,
                    pair.Server0, pair.Server1, 1, false, font, DateTime.Now, true);
                Console.WriteLine("Replaced " + catalog.Folders[0].Name);
            }
            // A folder counts as "as on the first" only when it matched and has no mismatch inside
            // it.
            foreach (CBFolder folder in Compared(opt, klog, work, font, args).Server1.CBIS.Catalog.Folders)
                Console.WriteLine("  " + folder.Name + " on the second server: " + (folder.Comparison.Matched && !folder.Comparison.ContainsMismatch ? "as on the first" : "differs"));

            // 10. Change single objects in the second catalog's first folder that has projects: a variable's
            // description, its environment deleted and deployed again, a reference deleted and deployed again,
            // a connection reference and the literals deployed, then the project deleted.
            CBServer second = compare.returnCBServer(new SqlConnection(ConnectionString(args[1])), 1, true, font, DateTime.Now);
            // Loads the second server afresh into slot 1 of compare, so the changes made in step 9
            // are visible.
            SqlConnection secondConnection = second.SqlConnection;
            // Only a folder with at least one project qualifies, which is why Projects[0] below
            // needs no check.
            CBFolder changed = second.CBIS.Catalog.Folders.FirstOrDefault(f => All(f.Projects).Count > 0);
            if (changed != null)
            {
                // Broken environments and sensitive variables are skipped. The update writes the
                // current value back, so only the description changes.
                CBEnvironment environment = All(changed.Environments).FirstOrDefault(e => !e.Broken);
                CBEnvironmentVariable variable = environment == null ? null : All(environment.EnvironmentVariables).FirstOrDefault(v => !v.Sensitive);
                if (variable != null)
                    Console.WriteLine("Variable " + variable.Name + " updated: " + variable.UpdateEnvironmentVariableValue(secondConnection, variable.Value.ToString(), "Updated by CatalogBaseExample", false));
                // C# evaluates string concatenation left to right, so the delete runs before the
                // deploy. The environment is then deployed again from the object still held in
                // memory.
                if (environment != null)
                    Console.WriteLine("Environment " + environment.Name + " deleted: " + environment.deleteEnvironment(secondConnection, changed) + ", deployed: " + environment.deployEnvironment(secondConnection, true, changed));
                CBProject project = changed.Projects[0];
                // Picks the first package with at least one reference that is not broken; the
                // reference at 720 is taken by the same test.
                CBPackage package = All(project.Packages).FirstOrDefault(p => All(p.References).Any(r => !r.Broken));
                if (package != null)
                {
                    CBReference reference = package.References.First(r => !r.Broken);
                    // Again the delete runs before the deploy. The reference is deployed back from
                    // its own fields, as relative when its Type is Relative.
                    Console.WriteLine("Reference " + reference.Name + " deleted: " + reference.deleteReference(secondConnection)
                        + ", deployed: " + reference.deployReference(secondConnection, reference, reference.Environment, changed, project, reference.Type == CBReference.ReferenceType.Relative, package, reference.Path));
                }
                // Broken references are skipped, and the connection references of every connection
                // in the project are deployed.
                foreach (CBConnection connection in All(project.Connections))
                    foreach (CBReference reference in All(connection.References).Where(r => !r.Broken))
                        Console.WriteLine("Connection reference " + connection.Name + " " + reference.Name + " deployed: "
                            + reference.deployConnectionReference(connection, secondConnection, reference, reference.Environment, changed, project, true, null, ""));
                // Project literals are deployed before those of each package, in list order.
                Console.WriteLine("Literals of " + project.Name + " deployed: " + project.deployProjectParameterLiterals(secondConnection, true)
                    + string.Concat(All(project.Packages).Select(p => ", " + p.Name + ": " + p.deployPackageParameterLiterals(secondConnection, true))));
                // The project is deleted last, after its references and literals have been
                // deployed again.
                Console.WriteLine("Project " + project.Name + " deleted: " + project.deleteProject(secondConnection));
            }

            // 11. Turn two .dtsConfig files into an environment and deploy it to the second catalog.
            string heading = "<?xml version=\"1.0\"?>\r\n<DTSConfiguration>\r\n  <DTSConfigurationHeading>\r\n    <DTSConfigurationFileInfo GeneratedBy=\"CatalogBaseExample\" "
                + "GeneratedFromPackageName=\"Load\" GeneratedFromPackageID=\"{6D1B5A52-3C55-4E55-9F4B-4B1A1C1D2E3F}\" GeneratedDate=\"1/31/2024 9:00:00 AM\" />\r\n  </DTSConfigurationHeading>\r\n";
            // Each file holds one Configuration element built by Configuration under the shared
            // heading: one for a connection string and one for an Int32 variable value.
            string[] configFiles = { Path.Combine(work, "Source.dtsConfig"), Path.Combine(work, "Batch.dtsConfig") };
            File.WriteAllText(configFiles[0], heading + Configuration(@"\Package.Connections[Source].Properties[ConnectionString]", "String", "Data Source=src01;Initial Catalog=Source;") + "</DTSConfiguration>\r\n");
            File.WriteAllText(configFiles[1], heading + Configuration(@"\Package.Variables[User::BatchSize].Properties[Value]", "Int32", "1000") + "</DTSConfiguration>\r\n");
            // The two files are read into the second catalog with the names "Legacy" and
            // "Settings". The resulting environment's folder and name are then printed and the
            // environment is deployed.
            var support = new CBCatalogSupport(klog, opt);
            support.OpenDtsConfigFile(klog, opt, configFiles.ToList(), second.CBIS.Catalog, "Legacy", "Settings");
            Console.WriteLine("Environment " + support.Environment.Folder.Name + "/" + support.Environment.Name + " from .dtsConfig: "
                + string.Join(", ", support.Environment.EnvironmentVariables.Select(v => v.Name + " = " + v.Value)) + "; deployed: " + support.Environment.deployEnvironment(secondConnection, true));

            // 12. Rename the second catalog's first folder, then delete it with everything in it.
            CBFolder renamed = second.CBIS.Catalog.Folders.FirstOrDefault();
            if (renamed != null)
            {
                // The folder's path changes with its name, so the second server is loaded again
                // and the folder is found by its new name before it is deleted.
                Console.WriteLine("Folder " + renamed.Name + " renamed: " + renamed.renameFolder(secondConnection, renamed.Name + " (renamed)"));
                second = compare.returnCBServer(secondConnection, 1, true, font, DateTime.Now);
                Console.WriteLine(compare.DeleteFolderAll(second.CBIS.Catalog.Folders.Find(f => f.Name == renamed.Name + " (renamed)").Path, 1, second, font));
                // A fresh public load lists the folders that remain after the deletion.
                Console.WriteLine("Folders on the second server: " + string.Join(", ", new CBServer(opt, args[1], new SqlConnection(ConnectionString(args[1])), "", klog).CBIS.Catalog.Folders.Select(f => f.Name)));
            }
            return 0;
        }

        /// <summary>Both servers' catalogs loaded afresh and compared.</summary>
        static CBCatalogCompare Compared(CBOptions opt, KLog klog, string work, Font font, string[] args)
        {
            var pair = new CBCatalogCompare(opt, "CatalogBaseExample", "1.0", work, "CatalogBaseExample.log", klog, font, null, null);
            for (int i = 0; i < 2; i++)
                pair.returnCBServer(new SqlConnection(ConnectionString(args[i])), i, true, font, DateTime.Now);
            pair.compareCatalogsMain(opt);
            return pair;
        }

        /// <summary>
        /// Writes one Configuration element in the shape a .dtsConfig file holds. The path, type
        /// and value are inserted as given, so they must not contain XML markup characters.
        /// </summary>
        static string Configuration(string path, string type, string value)
        {
            return "  <Configuration ConfiguredType=\"Property\" Path=\"" + path + "\" ValueType=\"" + type + "\">\r\n    <ConfiguredValue>" + value + "</ConfiguredValue>\r\n  </Configuration>\r\n";
        }

        /// <summary>The graph leaves a list null where it found nothing.</summary>
        static List<T> All<T>(List<T> list)
        {
            // The empty list returned for null is new, so adding to it never changes the graph.
            return list ?? new List<T>();
        }

        static string Parameters(List<CBParameter> parameters)
        {
            // Each parameter is written as "name = value (state)", joined by commas; a null or
            // empty list gives an empty string.
            return string.Join(", ", All(parameters).Select(p => p.Name + " = " + p.ParameterValue + " (" + p.ValueState + ")"));
        }
    }
}
