/*
 * Runs the catalog library against the SQL catalogs that DeployedCatalogs sets up once for the
 * whole collection: Server, and Other, whose Sales project parameter holds a different literal.
 * Load goes through CBCatalogCompare.returnCBServer and, on any exception, rethrows with the full
 * text of catalog.log appended, so a failure shows what the library logged. The tests read the
 * graph, follow references and their parameter mappings, compare the two catalogs, export and
 * reimport manifests, read package content at every depth and round-trip options through a file.
 * Each test instance gets its own log folder, log and CBOptions.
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
using Xunit;

namespace DILM.Tests
{
    /// <summary>002's catalog jobs, as a caller runs them, on catalogs the program deployed into stand-ins.</summary>
    [Collection("Deployed catalogs")]
    public class CatalogReadTests
    {
        /// <summary>
        /// Built once by xUnit and handed to every test class in the Deployed catalogs collection.
        /// </summary>
        readonly DeployedCatalogs deployed;
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder; Load reads
        /// catalog.log from here when loading fails.
        /// </summary>
        readonly string logFolder = TestFolders.New();
        readonly KLog klog;
        /// <summary>
        /// Not read-only in practice: the comparison test sets
        /// IgnoreCatalogEnvironmentVariableValues on it, which reaches no other test because each
        /// has its own instance.
        /// </summary>
        readonly CBOptions opt = new CBOptions(7, KLogMessage.LogDepth.Light);

        public CatalogReadTests(DeployedCatalogs deployed)
        {
            this.deployed = deployed;
            klog = new KLog(logFolder, "catalog.log", false, "", "DILM.Tests", "1.0");
        }

        /// <summary>
        /// Passes this instance's log folder and file name, so Load can quote the same log; the
        /// last two arguments are null.
        /// </summary>
        CBCatalogCompare NewCompare()
        {
            return new CBCatalogCompare(opt, "DILM.Tests", "1.0", logFolder, "catalog.log", klog, SystemFonts.DefaultFont, null, null);
        }

        /// <summary>Loads a whole catalog as a caller does; on failure the message carries the log 002 wrote.</summary>
        CBCatalog Load(SqlStandIn server, CBCatalogCompare compare = null, int index = 0)
        {
            try
            {
                // The comparison test shares one CBCatalogCompare across two calls, passing index
                // 0 for Server and 1 for Other before comparing them.
                return (compare ?? NewCompare()).returnCBServer(new SqlConnection(server.ConnectionString()), index, true, SystemFonts.DefaultFont, DateTime.Now).CBIS.Catalog;
            }
            catch (Exception e)
            {
                // Only the original message survives, followed by the whole log file.
                throw new Exception(e.Message + "\n" + File.ReadAllText(Path.Combine(logFolder, "catalog.log")));
            }
        }

        static CBPackage Extract(CBCatalog catalog, string folder)
        {
            // Each folder is expected to hold exactly one project; Single throws and fails the
            // test if there are more or none.
            return catalog.Folders.Single(f => f.Name == folder).Projects.Single().Packages.Single(p => p.Name == "Extract.dtsx");
        }

        [Fact]
        public void AWholeCatalogLoadsWithEveryObjectWhereTheAssignStepsPutIt()
        {
            CBCatalog catalog = Load(deployed.Server);
            Assert.Equal("15.0.2000.5", catalog.SchemaBuild);
            Assert.Equal("AES_256", catalog.EncryptionAlgorithm);
            Assert.Equal(365, catalog.RetentionWindow);
            Assert.Equal(new[] { "Finance", "Sales" }, catalog.Folders.Select(f => f.Name));
            // Index 1 relies on folders loading in the order Finance, Sales, as the assertion just
            // above checks.
            CBFolder sales = catalog.Folders[1];
            Assert.Equal("The Sales folder", sales.Description);

            CBEnvironment prod = sales.Environments.Single();
            Assert.Same(sales, prod.Folder);
            // Variables are sorted by name before comparing; the sensitive Password shows an empty
            // Value in this load.
            Assert.Equal(new[] { "BatchSize=500", "Password=", "ServerName=sql01" }, prod.EnvironmentVariables.OrderBy(v => v.Name).Select(v => v.Name + "=" + v.Value));
            Assert.All(prod.EnvironmentVariables, v => Assert.Same(prod, v.Environment));
            Assert.True(prod.EnvironmentVariables.Single(x => x.Name == "Password").Sensitive);

            CBProject project = sales.Projects.Single();
            Assert.Same(sales, project.Folder);
            CBParameter environment = project.Parameters.Single();
            // Name, value state and value are boxed into one array so a single assertion checks
            // all three.
            Assert.Equal(new object[] { "Environment", CBParameter.ParameterValueState.Literal, "Production" }, new[] { environment.Name, environment.ValueState, environment.ParameterValue });
            CBConnection target = project.Connections.Single();
            Assert.Equal("Target", target.Name);
            Assert.Equal("Data Source=.;Initial Catalog=Target;Provider=SQLNCLI11.1;Integrated Security=SSPI;", target.Parameters.Single(x => x.Name == "CM.Target.ConnectionString").ParameterValue);

            Assert.Equal(new[] { "Extract.dtsx", "Load.dtsx" }, project.Packages.Select(p => p.Name));
            Assert.All(project.Packages, p => Assert.Same(project, p.Project));
            CBPackage load = project.Packages[1];
            Assert.Equal(new DateTime(2024, 1, 31), load.Parameters.Single().ParameterValue);
            Assert.Equal("Staging", load.Connections.Single().Name);
            Assert.Equal("Source", Extract(catalog, "Sales").Connections.Single().Name);

            // The folder reads its environments again, now with the sensitive value (E18, E30, E31).
            CBEnvironment reread = sales.getFolderEnvironments(catalog.CBIS.Server.SqlConnection, sales.Path, klog).Environments.Single();
            // The sensitive value appears only in this reread; the first load gave Password an
            // empty Value, as asserted above.
            Assert.Equal("s3cret!", reread.EnvironmentVariables.Single(x => x.Name == "Password").SensitiveValue);
        }

        [Fact]
        public void ReferencesReachOtherFoldersBindParametersToVariablesAndKeepBrokenOnes()
        {
            CBCatalog catalog = Load(deployed.Server);
            CBFolder finance = catalog.Folders[0], sales = catalog.Folders[1];

            // Sales refers to its own environment and, absolutely, to Finance's.
            CBPackage extract = Extract(catalog, "Sales");
            // References are named by the target folder and environment, which keeps the two Prod
            // environments apart.
            CBReference absolute = extract.References.Single(x => x.Name == "Finance/Prod"), relative = extract.References.Single(x => x.Name == "Sales/Prod");
            Assert.Equal(CBReference.ReferenceType.Absolute, absolute.Type);
            Assert.Same(finance.Environments[0], absolute.Environment);
            Assert.Same(finance, absolute.EnvironmentFolder);
            Assert.Equal(CBReference.ReferenceType.Relative, relative.Type);
            Assert.Same(sales.Environments[0], relative.Environment);

            // Its BatchSize parameter takes the environment variable BatchSize through both.
            CBParameter batchSize = extract.Parameters.Single();
            Assert.Equal(CBParameter.ParameterValueState.Referenced, batchSize.ValueState);
            Assert.Equal("BatchSize", batchSize.ReferencedVariableName);
            // Both references map the same parameter object, each to the BatchSize variable of its
            // own environment.
            foreach (CBReference reference in new[] { absolute, relative })
            {
                CBReferenceMapping mapping = reference.ReferenceMappings.Single();
                Assert.Same(batchSize, mapping.Parameter);
                Assert.Same(reference.Environment.EnvironmentVariables.Single(x => x.Name == "BatchSize"), mapping.EnvironmentVariable);
            }

            // Finance's reference to the environment it deleted stays, broken, with a broken environment.
            CBReference broken = Extract(catalog, "Finance").References.Single(r => r.Broken);
            // The broken reference is picked by its Broken flag, not by name, and still names the
            // deleted Retired environment.
            Assert.Equal("Retired", broken.Environment.Name);
            // The deleted environment still appears in the folder, marked Broken, beside the
            // intact Prod.
            Assert.True(finance.Environments.Single(x => x.Name == "Retired").Broken);
            Assert.False(finance.Environments.Single(x => x.Name == "Prod").Broken);
        }

        [Fact]
        public void ThePublicLoadListsTheFoldersOfTheCatalog()
        {
            // This constructor loads without CBCatalogCompare; only folder names and per-folder
            // project counts are checked.
            var server = new CBServer(opt, deployed.Server.Server, new SqlConnection(deployed.Server.ConnectionString()), "", klog);
            Assert.Equal(new[] { "Finance", "Sales" }, server.CBIS.Catalog.Folders.Select(f => f.Name));
            Assert.Equal(new[] { 1, 1 }, server.CBIS.Catalog.Folders.Select(f => f.FolderProjectCount));
        }

        [Fact]
        public void ACatalogWithNoFoldersLoadsEmptyBothWays()
        {
            // An empty instance, disposed at the end of the block; both load paths must give an
            // empty folder list rather than fail.
            using (var empty = new SqlStandIn())
            {
                Assert.Empty(Load(empty).Folders);
                Assert.Empty(new CBServer(opt, empty.Server, new SqlConnection(empty.ConnectionString()), "", klog).CBIS.Catalog.Folders);
            }
        }

        [Fact]
        public void ComparingTwoCatalogsMarksWhatMatchesAndWhatDiffersDownToParameterValues()
        {
            // One compare object receives both catalogs, at indexes 0 and 1, before
            // compareCatalogsMain runs.
            CBCatalogCompare compare = NewCompare();
            CBCatalog mine = Load(deployed.Server, compare, 0), other = Load(deployed.Other, compare, 1);
            compare.compareCatalogsMain(opt);

            // The same checks run on both graphs because the comparison marks each side.
            foreach (CBCatalog catalog in new[] { mine, other })
            {
                CBProject financeLoads = catalog.Folders[0].Projects[0], salesLoads = catalog.Folders[1].Projects[0];
                Assert.All(catalog.Folders, f => Assert.True(f.Comparison.Matched));
                Assert.True(financeLoads.Parameters.Single().Comparison.Matched);
                // Other's Sales Environment literal differs, so that parameter does not match, the
                // project contains a mismatch, and neither the project nor the Sales folder is
                // container-matched, while all folders still count as Matched.
                Assert.False(salesLoads.Parameters.Single().Comparison.Matched);
                Assert.True(salesLoads.Comparison.ContainsMismatch);
                Assert.False(salesLoads.Comparison.ContainerMatched);
                Assert.False(catalog.Folders[1].Comparison.ContainerMatched);
                // The Sales Extract parameter and the Load package are untouched by the change and
                // report no mismatch.
                Assert.True(Extract(catalog, "Sales").Parameters.Single().Comparison.Matched);
                Assert.False(salesLoads.Packages[1].Comparison.ContainsMismatch);
            }

            // With variable values ignored, variables still pair by name, data type and sensitivity.
            opt.IgnoreCatalogEnvironmentVariableValues = true;
            // Compare and both loads are rebuilt so the changed option applies to a new comparison
            // rather than to graphs already compared.
            compare = NewCompare();
            mine = Load(deployed.Server, compare, 0);
            other = Load(deployed.Other, compare, 1);
            compare.compareCatalogsMain(opt);
            // v.Path is the assertion message, naming any variable that fails to match.
            Assert.All(new[] { mine, other }.SelectMany(c => c.Folders).SelectMany(f => f.Environments).SelectMany(e => e.EnvironmentVariables), v => Assert.True(v.Comparison.Matched, v.Path));
        }

        /// <summary>Folders, environments with their variables, projects, packages, parameters and references of a graph.</summary>
        static IEnumerable<string> Shape(CBCatalog catalog)
        {
            // One text line per object in graph order, so two graphs compare equal as sequences
            // only when they hold the same objects in the same order; variable names and reference
            // lines are sorted, parameter lists are not.
            foreach (CBFolder folder in catalog.Folders)
            {
                yield return folder.Name;
                foreach (CBEnvironment environment in folder.Environments)
                    yield return folder.Name + "/" + environment.Name + ": " + string.Join(", ", environment.EnvironmentVariables.Select(v => v.Name).OrderBy(n => n));
                foreach (CBProject project in folder.Projects)
                {
                    // Parameter values are part of each line, so a changed literal also breaks
                    // equality.
                    yield return folder.Name + "/" + project.Name + ": " + string.Join(", ", project.Parameters.Select(p => p.Name + "=" + p.ParameterValue));
                    foreach (CBPackage package in project.Packages)
                        yield return folder.Name + "/" + project.Name + "/" + package.Name + ": " + string.Join(", ", package.Parameters.Select(p => p.Name + "=" + p.ParameterValue))
                            + "; " + string.Join(", ", (package.References ?? new List<CBReference>()).Select(r => r.Type + " " + r.Environment.Folder.Name + "/" + r.Environment.Name + (r.Broken ? " broken" : "")).OrderBy(r => r));
                }
            }
        }

        [Fact]
        public void TheCatalogAndAFolderExportToManifestsWithoutSensitiveValuesAndTheCatalogImportsBack()
        {
            CBCatalog catalog = Load(deployed.Server);
            CBFolder sales = catalog.Folders[1];
            // Called for its effect on the folder and its return value dropped; the exports below
            // must still leave the sensitive value out.
            sales.getFolderEnvironments(catalog.CBIS.Server.SqlConnection, sales.Path, klog);
            // Exports go into a subfolder named by InstanceFileSafeName of the server, with file
            // names built by the same class.
            string root = TestFolders.New(), serverSafe = CBManifestExport.InstanceFileSafeName(deployed.Server.Server);
            Assert.True(CBManifestExport.ExportCatalogToJson(catalog, root, deployed.Server.Server));
            Assert.True(CBManifestExport.ExportFolderToJson(sales, catalog.Name, root, deployed.Server.Server));

            string catalogFile = Path.Combine(root, serverSafe, CBManifestExport.BuildCatalogManifestFileName(serverSafe, "SSISDB"));
            string folderFile = Path.Combine(root, serverSafe, CBManifestExport.BuildFolderManifestFileName(serverSafe, "SSISDB", "Sales"));
            // The sensitive password deployed by the fixture must appear in neither file.
            Assert.DoesNotContain("s3cret!", File.ReadAllText(catalogFile));
            Assert.DoesNotContain("s3cret!", File.ReadAllText(folderFile));

            Assert.True(CBManifestImport.TryImportServerFromFile(opt, klog, SystemFonts.DefaultFont, catalogFile, out CBServer imported, out string error, out List<string> warnings), error);
            // Reimporting the catalog manifest must give no warnings and the same Shape as the
            // loaded graph.
            Assert.Empty(warnings);
            Assert.Equal(Shape(catalog), Shape(imported.CBIS.Catalog));
            Assert.True(CBManifestImport.TryImportServerFromFile(opt, klog, SystemFonts.DefaultFont, folderFile, out imported, out error, out warnings), error);
            // A folder manifest imports as a catalog that holds only that folder.
            Assert.Equal(new[] { "Sales" }, imported.CBIS.Catalog.Folders.Select(f => f.Name));
        }

        [Fact]
        public void ADeployedPackagesContentIsReadAtEachDepth()
        {
            CBPackage extract = Extract(Load(deployed.Server), "Sales");
            // Reads the deployed project's .ispac bytes from the server for this package, then
            // extracts and parses its package XML.
            byte[] ispac = CBPackageContentLoader.LoadIspacBytes(deployed.Server.ConnectionString(), extract);
            XDocument dtsx = CBPackageContentLoader.ParseDtsxBytes(IspacPackageExtractor.ExtractDtsxBytes(ispac, extract.Name));

            // One content object per PackageContentDepthLevel value, in the enum's declared order.
            var contents = Enum.GetValues(typeof(CBOptions.PackageContentDepthLevel)).Cast<CBOptions.PackageContentDepthLevel>()
                .Select(depth => CBPackageContentLoader.BuildPackageContent(dtsx, depth)).ToList();
            Assert.All(contents, c => Assert.Equal("Source", c.ConnectionManagers.Single().Name));
            Assert.All(contents, c => Assert.Equal("BatchSize", c.Parameters.Single().Name));
            // The property count grows with depth, 0, 3, 9 and 9, while the connection, the
            // parameter and the normalized hash stay the same at every depth.
            Assert.Equal(new[] { 0, 3, 9, 9 }, contents.Select(c => c.PackageProperties.Properties.Count));
            Assert.Single(contents.Select(c => c.PackageProperties.NormalizedHash).Distinct());
        }

        [Fact]
        public void OptionsSavedToAFileLoadBack()
        {
            // The file goes into a folder from TestFolders.New; the loaded object is checked on
            // retention days, log depth, two ignore flags and AdminFolder.
            string file = Path.Combine(TestFolders.New(), "options.json");
            var saved = new CBOptions(30, KLogMessage.LogDepth.Heavy) { IgnorePackageVersion = true, IgnoreCatalogProperties = false, AdminFolder = "/srv/admin" };
            // saveOptions reports success as a bool, which must be true before loading.
            Assert.True(saved.saveOptions(file));
            CBOptions loaded = CBOptions.loadOptions(file);
            Assert.Equal(new object[] { 30, KLogMessage.LogDepth.Heavy, true, false, "/srv/admin" },
                new object[] { loaded.LogFileRetentionDays, loaded.LogDepth, loaded.IgnorePackageVersion, loaded.IgnoreCatalogProperties, loaded.AdminFolder });
        }
    }
}
