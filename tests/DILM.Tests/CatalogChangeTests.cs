/*
 * Runs the CatalogBase jobs that script, deploy, rename and delete SSISDB catalog content against
 * servers from the shared DeployedCatalogs fixture, then checks the results with direct SQL on the
 * catalog views. A test loads one or two catalogs into a CBCatalogCompare (slot 0 and slot 1),
 * compares them if it needs to, and runs a job through Job so that any failure also carries the
 * text of catalog.log. Unmatched turns the comparison flags into sorted-friendly slash paths, and
 * Column turns query rows into ordinally sorted text, so most assertions compare plain string
 * arrays. Tests that change a catalog do so on deployed.Copy() or on a new empty SqlStandIn, and
 * dispose it when they finish.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ALog;
using CatalogBase;
using Microsoft.Data.SqlClient;
using Xunit;

namespace DILM.Tests
{
    /// <summary>002's jobs that script, deploy and change catalogs, on catalogs the program deployed into stand-ins.</summary>
    [Collection("Deployed catalogs")]
    public class CatalogChangeTests
    {
        /// <summary>
        /// Shared by the whole "Deployed catalogs" collection. Tests read Server and Other, and
        /// take copies when they need to write.
        /// </summary>
        readonly DeployedCatalogs deployed;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and its own
        /// catalog.log.
        /// </summary>
        readonly string logFolder = TestFolders.New();
        /// <summary>
        /// Writes catalog.log inside logFolder. Job and the missing-folder test read that same
        /// file.
        /// </summary>
        readonly KLog klog;
        /// <summary>
        /// One options object is given to every compare, to compareCatalogsMain and to
        /// CBCatalogSupport, so they all run with the same settings.
        /// </summary>
        readonly CBOptions opt = new CBOptions(7, KLogMessage.LogDepth.Light) { SccPacFileFolder = "" };
        /// <summary>
        /// Passed to every job that takes a Font.
        /// </summary>
        readonly Font font = SystemFonts.DefaultFont;

        /// <summary>What a catalog deployed from Server's scripts lacks: the broken reference and its environment.</summary>
        static readonly string[] BrokenOnly = { "Finance/Retired", "Finance/Retired/BatchSize", "Finance/Loads/Extract.dtsx/./Retired" };

        /// <summary>
        /// xUnit injects the collection's fixture here.
        /// </summary>
        public CatalogChangeTests(DeployedCatalogs deployed)
        {
            this.deployed = deployed;
            // The file name must stay equal to the one that Job and NewCompare use; otherwise a
            // failure message would point at the wrong log.
            klog = new KLog(logFolder, "catalog.log", false, "", "DILM.Tests", "1.0");
        }

        /// <summary>
        /// Each compare logs through the class's klog into the same file. The last two arguments
        /// are passed as null.
        /// </summary>
        CBCatalogCompare NewCompare()
        {
            return new CBCatalogCompare(opt, "DILM.Tests", "1.0", logFolder, "catalog.log", klog, font, null, null);
        }

        /// <summary>Runs a 002 job; on failure the message carries the log 002 wrote.</summary>
        T Job<T>(Func<T> job)
        {
            // Job takes a delegate rather than a value so that the call itself runs inside this
            // try.
            try
            {
                return job();
            }
            catch (Exception e)
            {
                // The rethrow is a plain Exception, so the original type is lost. A test that
                // expects SqlException must therefore call the job directly, as the
                // missing-environment check does.
                throw new Exception(e.Message + "\n" + File.ReadAllText(Path.Combine(logFolder, "catalog.log")));
            }
        }

        void Job(Action job)
        {
            // Wraps the Action in a Func that returns 0, so both overloads share one catch path.
            Job(() => { job(); return 0; });
        }

        /// <summary>
        /// Reads the catalog on server into slot index of compare over a new SqlConnection. When
        /// compare is omitted, a fresh one is built, which suits tests that work on a single
        /// server.
        /// </summary>
        CBServer Load(SqlStandIn server, CBCatalogCompare compare = null, int index = 0)
        {
            return Job(() => (compare ?? NewCompare()).returnCBServer(new SqlConnection(server.ConnectionString()), index, true, font, DateTime.Now));
        }

        /// <summary>Both catalogs loaded (Server0, Server1) and compared.</summary>
        CBCatalogCompare Compared(SqlStandIn source, SqlStandIn target)
        {
            // The source always goes to slot 0 and the target to slot 1, so Server0 and Server1
            // follow that order in every test.
            CBCatalogCompare compare = NewCompare();
            Load(source, compare, 0);
            Load(target, compare, 1);
            // Both loads must come first, because the comparison works on what slots 0 and 1
            // already hold.
            compare.compareCatalogsMain(opt);
            return compare;
        }

        /// <summary>The objects of a compared catalog that the other catalog lacks or holds otherwise.</summary>
        static List<string> Unmatched(CBCatalog catalog)
        {
            // Collects paths in visiting order. Callers sort the result or compare it against
            // BrokenOnly in this order.
            var found = new List<string>();
            void Add(string path, CBComparison comparison) { if (!comparison.Matched) found.Add(path); }
            IEnumerable<CBParameter> Parameters(List<CBParameter> parameters, List<CBConnection> connections)
            {
                // Merges an owner's own parameters with those of its connections, treating any
                // null list as empty. Connection parameters therefore sit at the owner's path
                // level, as in Sales/Loads/CM.Target.ServerName.
                return (parameters ?? new List<CBParameter>()).Concat((connections ?? new List<CBConnection>()).SelectMany(c => c.Parameters ?? new List<CBParameter>()));
            }
            foreach (CBFolder folder in catalog.Folders)
            {
                // Paths are folder, then folder/environment/variable, then
                // folder/project/parameter and folder/project/package/reference. An environment
                // and a project share the folder/name shape, as with Finance/Retired.
                Add(folder.Name, folder.Comparison);
                foreach (CBEnvironment environment in folder.Environments ?? new List<CBEnvironment>())
                {
                    Add(folder.Name + "/" + environment.Name, environment.Comparison);
                    foreach (CBEnvironmentVariable variable in environment.EnvironmentVariables ?? new List<CBEnvironmentVariable>())
                        Add(folder.Name + "/" + environment.Name + "/" + variable.Name, variable.Comparison);
                }
                foreach (CBProject project in folder.Projects ?? new List<CBProject>())
                {
                    string path = folder.Name + "/" + project.Name;
                    Add(path, project.Comparison);
                    foreach (CBParameter parameter in Parameters(project.Parameters, project.Connections))
                        Add(path + "/" + parameter.Name, parameter.Comparison);
                    foreach (CBPackage package in project.Packages ?? new List<CBPackage>())
                    {
                        Add(path + "/" + package.Name, package.Comparison);
                        foreach (CBParameter parameter in Parameters(package.Parameters, package.Connections))
                            Add(path + "/" + package.Name + "/" + parameter.Name, parameter.Comparison);
                        foreach (CBReference reference in package.References ?? new List<CBReference>())
                            Add(path + "/" + package.Name + "/" + reference.Name, reference.Comparison);
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Returns the first cell of the first row, or null when the query returns no rows.
        /// </summary>
        static object Scalar(SqlStandIn server, string sql)
        {
            DataTable table = server.Query(sql);
            return table.Rows.Count == 0 ? null : table.Rows[0][0];
        }

        /// <summary>The first column of a query's rows, as text in ordinal order.</summary>
        static string[] Column(SqlStandIn server, string sql)
        {
            // Ordinal ordering makes each array independent of both the server's row order and the
            // culture.
            return server.Query(sql).Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])).OrderBy(v => v, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Reads the stored bytes of project Loads in the given folder. Tests compare exported
        /// .ispac files with these bytes one for one.
        /// </summary>
        static byte[] ProjectStream(SqlStandIn server, string folder)
        {
            return (byte[])Scalar(server, "Exec SSISDB.[catalog].get_project @folder_name = N'" + folder + "', @project_name = N'Loads'");
        }

        /// <summary>
        /// One row per parameter whose value_set is 1, as "folder/object/parameter type value".
        /// With type R the value is the referenced variable name, and with type V it is the default
        /// value, for example Finance/Loads/Environment V Production.
        /// </summary>
        const string Literals = "Select f.name + '/' + op.[object_name] + '/' + op.parameter_name + ' ' + op.value_type + ' ' + Coalesce(op.referenced_variable_name, Convert(nvarchar(100), op.default_value))"
            + " From SSISDB.[catalog].object_parameters op Join SSISDB.[catalog].projects p On p.project_id = op.project_id Join SSISDB.[catalog].folders f On f.folder_id = p.folder_id"
            + " Where op.value_set = 1";

        /// <summary>
        /// One row per environment reference, as "folder type environmentFolder/environment". A
        /// relative reference has no environment folder and shows '.', as in Finance R ./Prod; an
        /// absolute one names it, as in Sales A Finance/Prod.
        /// </summary>
        const string References = "Select f.name + ' ' + er.reference_type + ' ' + Coalesce(er.environment_folder_name, '.') + '/' + er.environment_name From SSISDB.[catalog].environment_references er "
            + "Join SSISDB.[catalog].projects p On p.project_id = er.project_id Join SSISDB.[catalog].folders f On f.folder_id = p.folder_id";

        [Fact]
        public void AFoldersScriptsAndSccPacDeployThroughTheProgramIntoAnEmptyCatalogThatThenComparesEqual()
        {
            // One compare both scripts Sales as a .sccpac and scripts every Finance script.
            // Folders[1] and Folders[0] are Sales and Finance here, as the folder names passed
            // show.
            CBCatalogCompare compare = NewCompare();
            CBServer source = Load(deployed.Server, compare);
            string target = TestFolders.New();
            // Both jobs write under target/<folder>: a Scripts directory, plus the <folder>.sccpac
            // archive checked below.
            Assert.Equal("", Job(() => compare.GenerateCatPac(source.CBIS.Catalog.Folders[1].Path, target, "Sales", "Scripts", 0, source, new CBScriptDetail())));
            Assert.Equal("", Job(() => compare.GenerateAllFolderScripts(source.CBIS.Catalog.Folders[0].Path, target, "Finance", "Scripts", 0, source, new CBScriptDetail(), "DILM.Tests")));

            // Each .sccpac holds its folder's scripts at the root, named <n>_..., with the project as the catalog stores it.
            string prefix = "_" + deployed.Server.Server + "_SSISDB_";
            // Finance yields 8 scripts and Sales 11, and each archive must hold exactly as many
            // entries as its Scripts directory.
            foreach (var (folder, count) in new[] { ("Finance", 8), ("Sales", 11) })
            {
                Assert.Equal(count, Directory.GetFiles(Path.Combine(target, folder, "Scripts")).Length);
                using (ZipArchive pac = ZipFile.OpenRead(Path.Combine(target, folder, folder + ".sccpac")))
                {
                    Assert.Equal(count, pac.Entries.Count);
                    // Every entry sits at the archive root, with a step digit from 1 to 5, an
                    // underscore, and a .sql or .ispac ending.
                    Assert.All(pac.Entries, e => Assert.Matches(@"^[1-5]_[^/\\]+\.(sql|ispac)$", e.FullName));
                    Assert.Contains(pac.Entries, e => e.FullName == "1" + prefix + folder + ".folder.sql");
                    using (var ispac = new MemoryStream())
                    {
                        // The step-2 project entry must match, byte for byte, what the source
                        // catalog returns from get_project for that folder.
                        pac.GetEntry("2" + prefix + "[Loads].ispac").Open().CopyTo(ispac);
                        Assert.Equal(ProjectStream(deployed.Server, folder), ispac.ToArray());
                    }
                }
            }

            using (var empty = new SqlStandIn())
            {
                foreach (var (folder, count) in new[] { ("Finance", 8), ("Sales", 11) })
                {
                    // Called before each window is constructed, so the Finance and Sales runs each
                    // start from the same settings.
                    ProgramWindow.ResetSettings();
                    using (var window = new ProgramWindow(Path.Combine(target, folder, folder + ".sccpac")))
                    {
                        // Deploys the whole archive into the empty server. The status reports the
                        // script count, which must equal that folder's count.
                        window.Execute(empty.Server);
                        Assert.Matches(@"^Deployment complete: " + count + @" scripts in \d+ seconds?$", window.Status);
                    }
                }
                // Compares the source with the catalog that now holds both folders. The source
                // side may differ only in BrokenOnly, and the deployed side must match completely.
                CBCatalogCompare both = Compared(deployed.Server, empty);
                Assert.Equal(BrokenOnly, Unmatched(both.Server0.CBIS.Catalog));
                Assert.Empty(Unmatched(both.Server1.CBIS.Catalog));
            }
        }

        [Fact]
        public void DiffScriptsAreWrittenOnlyForWhatDiffersAndAProjectExportsAsIspac()
        {
            // Other is the comparison target, so every diff script is made against it.
            CBCatalogCompare compare = Compared(deployed.Server, deployed.Other);
            CBServer source = compare.Server0;
            string diff = TestFolders.New(), ispac = TestFolders.New();
            // The trailing backslash is part of the folder path each job receives.
            foreach (CBFolder folder in source.CBIS.Catalog.Folders)
                Job(() => compare.GenerateAllFolderDiffScripts(folder.Path, diff + "\\", 0, source));
            // A folder the catalog lacks is logged and skipped, as in the whole-folder scripts.
            string missing = source.CBIS.Catalog.Folders[0].Path.Replace(source.CBIS.Catalog.Folders[0].Name, "NoSuch");
            Job(() => compare.GenerateAllFolderDiffScripts(missing, diff + "\\", 0, source));
            Assert.Contains("NoSuch\\ could not find a folder.", File.ReadAllText(Path.Combine(logFolder, "catalog.log")));

            // Other differs only in the Sales project's literal: its script comes with the project it sets.
            string prefix = "_" + deployed.Server.Server + "_SSISDB_";
            // Only Sales produces files: its folder script, its project, and the script that sets
            // its differing project literal. Finance writes nothing.
            Assert.Equal(new[] { "1" + prefix + "Sales.folder.sql", "2" + prefix + "[Loads].ispac", "3" + prefix + "Sales_Loads_projectparameter.literals.sql" },
                Directory.GetFiles(diff).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // The step-3 script carries the source's value for the Environment project parameter.
            Assert.Contains("Declare @ProjectParameter_Environment_0 sql_variant = N'Production'", File.ReadAllText(Directory.GetFiles(diff, "3_*").Single()));

            // Exporting the Sales project writes its folder script and the project file. The
            // .ispac bytes must equal the catalog's stored stream.
            Assert.True(Job(() => compare.exportISPAC(source.CBIS.Catalog.Folders[1].Projects[0].Path, ispac + "\\", source)));
            Assert.Equal(new[] { "1" + prefix + "Sales.folder.sql", "2" + prefix + "[Loads].ispac" }, Directory.GetFiles(ispac).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(ProjectStream(deployed.Server, "Sales"), File.ReadAllBytes(Directory.GetFiles(ispac, "*.ispac").Single()));
        }

        [Fact]
        public void DeployingAFoldersDifferencesOrTheWholeFolderLeavesTheTwoCatalogsEqual()
        {
            using (SqlStandIn target = deployed.Copy())
            using (var empty = new SqlStandIn())
            {
                // Makes four edits to the copy: sets the Sales project's Environment, changes
                // Sales/Prod ServerName, clears the Finance project's Environment, and adds
                // TargetOnly to Finance/Prod.
                target.Query("Exec SSISDB.[catalog].set_object_parameter_value @object_type = 20, @folder_name = N'Sales', @project_name = N'Loads', @parameter_name = N'Environment', @parameter_value = N'Staging'; "
                    + "Exec SSISDB.[catalog].set_environment_variable_value @folder_name = N'Sales', @environment_name = N'Prod', @variable_name = N'ServerName', @value = N'sql02'; "
                    + "Exec SSISDB.[catalog].clear_object_parameter_value @object_type = 20, @folder_name = N'Finance', @project_name = N'Loads', @parameter_name = N'Environment'; "
                    + "Exec SSISDB.[catalog].create_environment_variable @variable_name = N'TargetOnly', @sensitive = 0, @environment_name = N'Prod', @folder_name = N'Finance', @value = N'x', @data_type = N'String', @description = N''; Select 1");
                CBCatalogCompare compare = Compared(deployed.Server, target);
                // The target side reports exactly those four edits, plus the ./Retired reference
                // on Extract.dtsx.
                Assert.Equal(new[] { "Finance/Loads/Environment", "Finance/Loads/Extract.dtsx/./Retired", "Finance/Prod/TargetOnly", "Sales/Loads/Environment", "Sales/Prod/ServerName" },
                    Unmatched(compare.Server1.CBIS.Catalog).OrderBy(p => p, StringComparer.Ordinal));

                // The differences of Sales, then the whole of Finance in place of the target's.
                Job(() => compare.DeployFolderDiffs(compare.Server0.CBIS.Catalog.Folders[1].Path, compare.Server1.CBIS.Catalog.Folders[1].Path, compare.Server0, compare.Server1, 1, font));
                // Finance's environment, which Sales refers to and the target already holds, is left alone.
                Assert.Equal(new[] { "Finance" }, Column(target, "Select f.name From SSISDB.[catalog].environment_variables ev Join SSISDB.[catalog].environments e On e.environment_id = ev.environment_id "
                    + "Join SSISDB.[catalog].folders f On f.folder_id = e.folder_id Where ev.name = N'TargetOnly'"));
                // The target has changed since the last load, so both catalogs are read and
                // compared again before Finance is deployed whole.
                compare = Compared(deployed.Server, target);
                Job(() => compare.DeployFolderAll(compare.Server0.CBIS.Catalog.Folders[0].Path, compare.Server1.CBIS.Catalog.Folders[0].Path, compare.Server0, compare.Server1, 1, false, font, DateTime.Now, true));
                compare = Compared(deployed.Server, target);
                // After both deploys, the result is the same as deploying into an empty catalog:
                // BrokenOnly on the source side and nothing on the target side.
                Assert.Equal(BrokenOnly, Unmatched(compare.Server0.CBIS.Catalog));
                Assert.Empty(Unmatched(compare.Server1.CBIS.Catalog));
                // The cleared and changed Environment literals are back to Production in both
                // folders, and the BatchSize references remain.
                Assert.Equal(new[] { "Finance/Extract.dtsx/BatchSize R BatchSize", "Finance/Loads/Environment V Production", "Sales/Extract.dtsx/BatchSize R BatchSize", "Sales/Loads/Environment V Production" },
                    Column(target, Literals));

                // Both whole folders into an empty catalog.
                foreach (int folder in new[] { 1, 0 })
                {
                    // Each pass reloads and recompares, so the Finance deploy sees the Sales
                    // folder that the first pass created.
                    compare = Compared(deployed.Server, empty);
                    // The target folder path is passed empty because the folder does not yet exist
                    // in the empty catalog.
                    Job(() => compare.DeployFolderAll(compare.Server0.CBIS.Catalog.Folders[folder].Path, "", compare.Server0, compare.Server1, 1, false, font, DateTime.Now));
                }
                compare = Compared(deployed.Server, empty);
                Assert.Equal(BrokenOnly, Unmatched(compare.Server0.CBIS.Catalog));
                Assert.Empty(Unmatched(compare.Server1.CBIS.Catalog));
            }
        }

        [Fact]
        public void AFolderIsRenamedAndDeletedWithEverythingInIt()
        {
            using (SqlStandIn target = deployed.Copy())
            {
                CBCatalogCompare compare = NewCompare();
                // The copy is loaded into slot 0 of a compare, and DeleteFolderAll is later given
                // slot 0.
                CBServer server = Load(target, compare);
                CBFolder sales = server.CBIS.Catalog.Folders[1];
                // The rename succeeds for a free name.
                Assert.True(Job(() => sales.renameFolder(server.SqlConnection, "Sales 2024")));
                // The rename is refused with false when another folder already has that name. The
                // following query confirms that the catalog holds Finance and the renamed folder.
                Assert.False(Job(() => sales.renameFolder(server.SqlConnection, "Finance")));
                Assert.Equal(new[] { "Finance", "Sales 2024" }, Column(target, "Select name From SSISDB.[catalog].folders"));

                // Deletes Finance with everything in it. The returned status text ends with the
                // deleting and deleted lines for that folder.
                string status = Job(() => compare.DeleteFolderAll(server.CBIS.Catalog.Folders[0].Path, 0, server, font));
                Assert.EndsWith(" - Deleting folder: Finance\r\n - Folder: Finance deleted", status);
                Assert.Equal(new[] { "Sales 2024" }, Column(target, "Select name From SSISDB.[catalog].folders"));
                // The renamed folder keeps its project Loads and its environment Prod.
                Assert.Equal(new[] { "Sales 2024/Loads", "Sales 2024/Prod" }, Column(target, "Select f.name + '/' + p.name From SSISDB.[catalog].projects p Join SSISDB.[catalog].folders f On f.folder_id = p.folder_id "
                    + "Union All Select f.name + '/' + e.name From SSISDB.[catalog].environments e Join SSISDB.[catalog].folders f On f.folder_id = e.folder_id"));

                // The catalog refuses to delete a folder that still holds a project; deleteFolder then empties it first.
                CBServer reloaded = Load(target);
                // deleteFolder must succeed even though the folder still holds a project and an
                // environment.
                Assert.True(Job(() => reloaded.CBIS.Catalog.Folders.Single().deleteFolder(reloaded.SqlConnection)));
                // The three counts sum to 0 only when no folder, project or environment is left.
                Assert.Equal(0, (int)Scalar(target, "Select (Select Count(*) From SSISDB.[catalog].folders) + (Select Count(*) From SSISDB.[catalog].projects) + (Select Count(*) From SSISDB.[catalog].environments)"));
            }
        }

        [Fact]
        public void AnEnvironmentVariableChangesAndItsEnvironmentIsDeletedDeployedAndDroppedFromReferences()
        {
            using (SqlStandIn target = deployed.Copy())
            {
                CBServer server = Load(target);
                CBFolder sales = server.CBIS.Catalog.Folders[1];
                CBEnvironment prod = sales.Environments.Single();
                // One row per Sales variable as "name value sensitive description". The value
                // shows '-' when the view returns null, which the catalog does for sensitive
                // variables.
                const string variables = "Select ev.name + ' ' + Coalesce(Convert(nvarchar(100), ev.value), '-') + ' ' + Convert(nvarchar(1), ev.sensitive) + ' ' + ev.[description] "
                    + "From SSISDB.[catalog].environment_variables ev Join SSISDB.[catalog].environments e On e.environment_id = ev.environment_id Join SSISDB.[catalog].folders f On f.folder_id = e.folder_id "
                    + "Where f.name = N'Sales'";

                // Sets BatchSize to 750 with a description and marks it sensitive. Its value then
                // reads '-' in the view, as Password already does.
                Assert.True(Job(() => prod.EnvironmentVariables.Single(v => v.Name == "BatchSize").UpdateEnvironmentVariableValue(server.SqlConnection, "750", "Rows per batch", true)));
                Assert.Equal(new[] { "BatchSize - 1 Rows per batch", "Password - 1 ", "ServerName sql01 0 Server" }, Column(target, variables));
                // The folder reads its environments again, with the sensitive value.
                prod = sales.getFolderEnvironments(server.SqlConnection, sales.Path, klog).Environments.Single();
                Assert.Equal("750", prod.EnvironmentVariables.Single(v => v.Name == "BatchSize").SensitiveValue.ToString());

                // Deleting the environment removes its variables in the catalog and also removes
                // it from the loaded folder's Environments.
                Assert.True(Job(() => prod.deleteEnvironment(server.SqlConnection, sales)));
                Assert.Empty(Column(target, variables));
                Assert.Empty(sales.Environments);
                // Redeploys from the loaded object, restoring all three variables with their
                // sensitive flags and descriptions.
                Assert.True(Job(() => prod.deployEnvironment(server.SqlConnection, true, sales)));
                Assert.Equal(new[] { "BatchSize - 1 Rows per batch", "Password - 1 ", "ServerName sql01 0 Server" }, Column(target, variables));

                // Only the parameters that take the given variable are cleared, and a reference goes once its project maps no other variable.
                server = Load(target);
                // A snapshot, used to prove that removing the ServerName mapping leaves every
                // literal unchanged.
                string[] literals = Column(target, Literals);
                CBEnvironmentVariable serverName = server.CBIS.Catalog.Folders[1].Environments.Single().EnvironmentVariables.Single(v => v.Name == "ServerName");
                // No parameter takes ServerName here, so all four references and every literal
                // remain. The Sales ./Prod reference stays because BatchSize is still mapped.
                Assert.True(Job(() => serverName.deleteEnvironmentVariableReferenceMapping(server.SqlConnection, serverName)));
                Assert.Equal(new[] { "Finance R ./Prod", "Finance R ./Retired", "Sales A Finance/Prod", "Sales R ./Prod" }, Column(target, References));
                Assert.Equal(literals, Column(target, Literals));
                CBEnvironmentVariable batchSize = server.CBIS.Catalog.Folders[1].Environments.Single().EnvironmentVariables.Single(v => v.Name == "BatchSize");
                // Removing BatchSize clears Sales/Extract.dtsx/BatchSize. Sales then maps no
                // variable of Prod, so its R ./Prod reference goes too, while the Finance rows are
                // untouched.
                Assert.True(Job(() => batchSize.deleteEnvironmentVariableReferenceMapping(server.SqlConnection, batchSize)));
                Assert.Equal(new[] { "Finance R ./Prod", "Finance R ./Retired", "Sales A Finance/Prod" }, Column(target, References));
                Assert.Equal(new[] { "Finance/Extract.dtsx/BatchSize R BatchSize", "Finance/Loads/Environment V Production", "Sales/Loads/Environment V Production" }, Column(target, Literals));
            }
        }

        [Fact]
        public void ReferencesLiteralsAndAProjectAreDeployedAndDeletedOneByOne()
        {
            using (SqlStandIn target = deployed.Copy())
            {
                // A connection parameter that takes an environment variable, and literals of a package and of connections.
                target.Query("Exec SSISDB.[catalog].set_object_parameter_value @object_type = 20, @folder_name = N'Sales', @project_name = N'Loads', @parameter_name = N'CM.Target.ServerName', @parameter_value = N'ServerName', @value_type = 'R'; "
                    + "Exec SSISDB.[catalog].set_object_parameter_value @object_type = 30, @folder_name = N'Sales', @project_name = N'Loads', @object_name = N'Load.dtsx', @parameter_name = N'LoadDate', @parameter_value = N'2024-02-29'; "
                    + "Exec SSISDB.[catalog].set_object_parameter_value @object_type = 20, @folder_name = N'Sales', @project_name = N'Loads', @parameter_name = N'CM.Target.InitialCatalog', @parameter_value = N'TargetDB'; "
                    + "Exec SSISDB.[catalog].set_object_parameter_value @object_type = 30, @folder_name = N'Sales', @project_name = N'Loads', @object_name = N'Load.dtsx', @parameter_name = N'CM.Staging.ServerName', @parameter_value = N'stg01'; Select 1");
                CBServer server = Load(target);
                CBProject project = server.CBIS.Catalog.Folders[1].Projects.Single();
                // The project has one connection, and its reference to Sales/Prod is the one
                // removed and redeployed next.
                CBConnection targetConnection = project.Connections.Single();
                CBReference connectionReference = targetConnection.References.Single(r => r.Name == "Sales/Prod");
                // The ordinal order puts Sales R ./Prod last, so Take(3) is exactly what remains
                // after deleting it.
                string[] all = { "Finance R ./Prod", "Finance R ./Retired", "Sales A Finance/Prod", "Sales R ./Prod" };
                Assert.Equal(all, Column(target, References));

                // A connection reference: deleted, then deployed with its parameter mapping.
                Assert.True(Job(() => connectionReference.deleteReference(server.SqlConnection)));
                Assert.Equal(all.Take(3), Column(target, References));
                Assert.DoesNotContain(connectionReference, targetConnection.References);
                // The mapping is cleared in the catalog, so the deploy below must set it back
                // itself.
                target.Query("Exec SSISDB.[catalog].clear_object_parameter_value @object_type = 20, @folder_name = N'Sales', @project_name = N'Loads', @parameter_name = N'CM.Target.ServerName'; Select 1");
                // Deploys the reference again from the loaded objects, restoring both the
                // reference row and the R mapping of CM.Target.ServerName to ServerName.
                Assert.True(Job(() => connectionReference.deployConnectionReference(targetConnection, server.SqlConnection, connectionReference, connectionReference.Environment, project.Folder, project, true, null, "")));
                Assert.Equal(all, Column(target, References));
                Assert.Contains("Sales/Loads/CM.Target.ServerName R ServerName", Column(target, Literals));

                // A package reference, loaded again with its new id: deleted and deployed again.
                server = Load(target);
                SqlConnection connection = server.SqlConnection;
                CBFolder sales = server.CBIS.Catalog.Folders[1];
                project = sales.Projects.Single();
                // Taken by position in the loaded Packages list.
                CBPackage extract = project.Packages[0], load = project.Packages[1];
                CBReference relative = extract.References.Single(r => r.Name == "Sales/Prod");
                // The same deletion as before, this time on Extract.dtsx, with the same effect on
                // the reference rows and on the loaded list.
                Assert.True(Job(() => relative.deleteReference(connection)));
                Assert.Equal(all.Take(3), Column(target, References));
                Assert.DoesNotContain(relative, extract.References);
                Assert.True(Job(() => relative.deployReference(connection, relative, relative.Environment, sales, project, true, extract, relative.Path)));
                Assert.Equal(all, Column(target, References));

                // A reference whose environment is missing fails with the script's own message.
                target.Query("Exec SSISDB.[catalog].delete_environment @folder_name = N'Sales', @environment_name = N'Prod'; Select 1");
                // Called outside Job so the SqlException keeps its type. The message starts with
                // the script's own text about the missing environment.
                var missing = Assert.ThrowsAny<SqlException>(() => relative.deployReference(connection, relative, relative.Environment, sales, project, true, extract, relative.Path));
                Assert.StartsWith(" - Sales/Prod environment does not exist.", missing.Message);

                // Literals of the project, a package and their connections, cleared in the catalog, are
                // deployed again from the loaded project and packages.
                target.Query("Exec SSISDB.[catalog].clear_object_parameter_value @object_type = 20, @folder_name = N'Sales', @project_name = N'Loads', @parameter_name = N'Environment'; "
                    + "Exec SSISDB.[catalog].clear_object_parameter_value @object_type = 20, @folder_name = N'Sales', @project_name = N'Loads', @parameter_name = N'CM.Target.InitialCatalog'; "
                    + "Exec SSISDB.[catalog].clear_object_parameter_value @object_type = 30, @folder_name = N'Sales', @project_name = N'Loads', @object_name = N'Load.dtsx', @parameter_name = N'CM.Staging.ServerName'; "
                    + "Exec SSISDB.[catalog].clear_object_parameter_value @object_type = 30, @folder_name = N'Sales', @project_name = N'Loads', @object_name = N'Load.dtsx', @parameter_name = N'LoadDate'; Select 1");
                // Each call writes one group of literals back from the loaded objects: project,
                // project connection, package, and package connection.
                Assert.True(Job(() => project.deployProjectParameterLiterals(connection, true)));
                Assert.True(Job(() => project.deployProjectConnectionParameterLiterals(project.Connections.Single(), connection, true)));
                Assert.True(Job(() => load.deployPackageParameterLiterals(connection, true)));
                Assert.True(Job(() => load.deployPackageConnectionParameterLiterals(load.Connections.Single(), connection, true)));
                // Every Sales literal is back, including the R mapping that was restored earlier.
                Assert.Equal(new[] { "Sales/Extract.dtsx/BatchSize R BatchSize", "Sales/Load.dtsx/CM.Staging.ServerName V stg01", "Sales/Load.dtsx/LoadDate V Feb 29 2024 12:00AM",
                    "Sales/Loads/CM.Target.InitialCatalog V TargetDB", "Sales/Loads/CM.Target.ServerName R ServerName", "Sales/Loads/Environment V Production" },
                    Column(target, Literals).Where(l => l.StartsWith("Sales/")));

                // In a version of the project without the parameter, its literal is left out (the script
                // says so) and nothing fails.
                using (var deploy = new SqlCommand("SSISDB.[catalog].deploy_project", new SqlConnection(target.ConnectionString())) { CommandType = CommandType.StoredProcedure })
                {
                    deploy.Parameters.AddWithValue("@folder_name", "Sales");
                    deploy.Parameters.AddWithValue("@project_name", "Loads");
                    // Replaces Loads with a version built by TestIspac.Build that has only the
                    // Region project parameter, so the loaded project's Environment literal now
                    // has no parameter to set.
                    deploy.Parameters.AddWithValue("@project_stream", TestIspac.Build("Loads", "Dev", "Region"));
                    deploy.Connection.Open();
                    deploy.ExecuteNonQuery();
                    deploy.Connection.Close();
                }
                // The deploy still returns true even though the Environment literal has no target.
                Assert.True(Job(() => project.deployProjectParameterLiterals(connection, true)));
                // Region is the only non-connection project parameter left, and it stays unset.
                Assert.Equal(new[] { "Region 0" }, Column(target, "Select op.parameter_name + ' ' + Convert(nvarchar(1), op.value_set) From SSISDB.[catalog].object_parameters op "
                    + "Join SSISDB.[catalog].projects p On p.project_id = op.project_id Join SSISDB.[catalog].folders f On f.folder_id = p.folder_id "
                    + "Where f.name = N'Sales' And op.object_type = 20 And op.parameter_name Not Like 'CM.%'"));

                // Deletes the Sales project. Only Finance's Loads remains in the catalog, and the
                // loaded folder's Projects list becomes empty.
                Assert.True(Job(() => project.deleteProject(connection)));
                Assert.Equal(new[] { "Loads" }, Column(target, "Select name From SSISDB.[catalog].projects"));
                Assert.Empty(sales.Projects);
            }
        }

        [Fact]
        public void DtsConfigFilesBecomeAnEnvironmentThatDeploysIntoTheCatalog()
        {
            string folder = TestFolders.New();
            const string heading = "<?xml version=\"1.0\"?>\r\n<DTSConfiguration>\r\n  <DTSConfigurationHeading>\r\n    <DTSConfigurationFileInfo GeneratedBy=\"tester\" GeneratedFromPackageName=\"Load\" "
                + "GeneratedFromPackageID=\"{6D1B5A52-3C55-4E55-9F4B-4B1A1C1D2E3F}\" GeneratedDate=\"1/31/2024 9:00:00 AM\" />\r\n  </DTSConfigurationHeading>\r\n";
            // Builds one Property configuration with its path, value type and value.
            string Configuration(string path, string type, string value) =>
                "  <Configuration ConfiguredType=\"Property\" Path=\"" + path + "\" ValueType=\"" + type + "\">\r\n    <ConfiguredValue>" + value + "</ConfiguredValue>\r\n  </Configuration>\r\n";
            string source = Path.Combine(folder, "Source.dtsConfig"), batch = Path.Combine(folder, "Batch.dtsConfig");
            // The first file configures one connection string; the second configures two
            // variables.
            File.WriteAllText(source, heading + Configuration(@"\Package.Connections[Source].Properties[ConnectionString]", "String", "Data Source=src01;Initial Catalog=Source;") + "</DTSConfiguration>\r\n");
            File.WriteAllText(batch, heading + Configuration(@"\Package.Variables[User::BatchSize].Properties[Value]", "Int32", "1000")
                + Configuration(@"\Package.Variables[User::Region].Properties[Value]", "String", "EMEA") + "</DTSConfiguration>\r\n");

            using (var empty = new SqlStandIn())
            {
                CBServer server = Load(empty);
                var support = new CBCatalogSupport(klog, opt);
                // Reads both files into an environment named Settings for a folder named Legacy on
                // the empty catalog.
                Job(() => support.OpenDtsConfigFile(klog, opt, new List<string> { source, batch }, server.CBIS.Catalog, "Legacy", "Settings"));
                // Three configurations across two files give three elements, and the combined XML
                // holds all three.
                Assert.Equal(3, support.DtsConfigElements.Count);
                Assert.Equal(3, System.Xml.Linq.XDocument.Parse(support.CombinedFile).Root.Elements("Configuration").Count());

                CBEnvironment settings = support.Environment;
                // Each variable name is the value type followed by the configuration path, with
                // the Package prefix, User:: and brackets dropped and the parts joined by
                // underscores. For example, \Package.Variables[User::BatchSize].Properties[Value]
                // of type Int32 becomes Int32_Variables_BatchSize_Properties_Value.
                Assert.Equal(new[] { "Int32_Variables_BatchSize_Properties_Value=1000", "String_Connections_Source_Properties_ConnectionString=Data Source=src01;Initial Catalog=Source;", "String_Variables_Region_Properties_Value=EMEA" },
                    settings.EnvironmentVariables.Select(v => v.Name + "=" + v.Value).OrderBy(v => v));
                // Deploys the built environment. The query below finds it under Legacy with each
                // variable's type and value, even though the catalog started empty.
                Assert.True(Job(() => settings.deployEnvironment(server.SqlConnection, true)));
                Assert.Equal(new[] { "Legacy/Settings/Int32_Variables_BatchSize_Properties_Value Int32 1000", "Legacy/Settings/String_Connections_Source_Properties_ConnectionString String Data Source=src01;Initial Catalog=Source;",
                    "Legacy/Settings/String_Variables_Region_Properties_Value String EMEA" },
                    Column(empty, "Select f.name + '/' + e.name + '/' + ev.name + ' ' + ev.type + ' ' + Convert(nvarchar(100), ev.value) From SSISDB.[catalog].environment_variables ev "
                        + "Join SSISDB.[catalog].environments e On e.environment_id = ev.environment_id Join SSISDB.[catalog].folders f On f.folder_id = e.folder_id"));
            }
        }
    }
}
