/*
 * Drives the program's window end to end against a SqlStandIn server. Each test writes a PAC with
 * TestPac.Write, often from DeployScripts entries, and opens it in a ProgramWindow. After
 * executing, it checks the status text, the tree node colours, the log or results file and catalog
 * rows read back through server.Query. Green marks a script that ran, Red one the server refused,
 * Blue one skipped by the mask, and WindowText one never touched. Confirmations, hints, file
 * dialogs and the options dialog are answered through Dialogs.
 */
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DILM.Tests
{
    /// <summary>Execute: deploying a PAC from the program into the stand-in's SSIS catalog.</summary>
    public class ExecuteTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so settings are reset before every test, and
        /// options chosen through SetOptions in one test never reach the next.
        /// </summary>
        public ExecuteTests()
        {
            ProgramWindow.ResetSettings();
        }

        /// <summary>
        /// The tree's childless nodes in pre-order, which the tests compare one to one with the
        /// PAC's scripts in file order.
        /// </summary>
        static TreeNode[] Leaves(ProgramWindow window)
        {
            return All(window.Get<TreeView>("tvFiles").Nodes).Where(n => n.Nodes.Count == 0).ToArray();
        }

        /// <summary>
        /// Yields each node before its children, depth first, so Leaves keeps tree order.
        /// </summary>
        static System.Collections.Generic.IEnumerable<TreeNode> All(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                yield return node;
                foreach (TreeNode child in All(node.Nodes)) yield return child;
            }
        }

        /// <summary>
        /// Returns the first column of the first row, or null for an empty result. Count(*) comes
        /// back as an int, hence the (int) casts at the call sites.
        /// </summary>
        static object Scalar(SqlStandIn server, string sql)
        {
            DataTable table = server.Query(sql);
            return table.Rows.Count == 0 ? null : table.Rows[0][0];
        }

        /// <summary>What the folder's scripts and project put in the catalog.</summary>
        static void AssertFolderDeployed(SqlStandIn server, string folder)
        {
            // Each query below ends with this join, completes it with p.folder_id or e.folder_id,
            // and then filters on the folder name.
            string where = " Join SSISDB.catalog.folders f On f.folder_id = ";
            Assert.Equal("The " + folder + " folder", Scalar(server, "Select description From SSISDB.catalog.folders Where name = N'" + folder + "'"));
            // The Loads ispac must leave exactly Extract.dtsx and Load.dtsx in the project, sorted
            // by name.
            Assert.Equal(new[] { "Extract.dtsx", "Load.dtsx" }, server.Query("Select pk.name From SSISDB.catalog.packages pk Join SSISDB.catalog.projects p On p.project_id = pk.project_id"
                + where + "p.folder_id Where p.name = N'Loads' And f.name = N'" + folder + "' Order By pk.name").Rows.Cast<DataRow>().Select(r => (string)r[0]));
            Assert.Equal("Production", Scalar(server, "Select op.default_value From SSISDB.catalog.object_parameters op Join SSISDB.catalog.projects p On p.project_id = op.project_id"
                + where + "p.folder_id Where f.name = N'" + folder + "' And op.parameter_name = N'Environment' And op.value_type = 'V'"));
            Assert.Equal("sql01", Scalar(server, "Select ev.value From SSISDB.catalog.environment_variables ev Join SSISDB.catalog.environments e On e.environment_id = ev.environment_id"
                + where + "e.folder_id Where f.name = N'" + folder + "' And e.name = N'Prod' And ev.name = N'ServerName'"));
            // The three are ServerName, BatchSize and Password. A second deployment of the same
            // folder still counts three, because Environment deletes and recreates the
            // environment.
            Assert.Equal(3, (int)Scalar(server, "Select Count(*) From SSISDB.catalog.environment_variables ev Join SSISDB.catalog.environments e On e.environment_id = ev.environment_id"
                + where + "e.folder_id Where f.name = N'" + folder + "'"));
            // R, because FolderEntries calls Reference without an environment folder.
            Assert.Equal("R", Scalar(server, "Select er.reference_type From SSISDB.catalog.environment_references er Join SSISDB.catalog.projects p On p.project_id = er.project_id"
                + where + "p.folder_id Where f.name = N'" + folder + "' And er.environment_name = N'Prod'"));
            Assert.Equal("BatchSize", Scalar(server, "Select op.referenced_variable_name From SSISDB.catalog.object_parameters op Join SSISDB.catalog.projects p On p.project_id = op.project_id"
                + where + "p.folder_id Where f.name = N'" + folder + "' And op.object_name = N'Extract.dtsx' And op.parameter_name = N'BatchSize' And op.value_type = 'R'"));
        }

        /// <summary>
        /// The sccpac holds five entries with the ispac counted as a script, hence 5 scripts;
        /// "seconds?" also accepts "1 second". The catpac then carries Finance and Sales under
        /// their prefixes, ten entries, and deploys Sales again over the first run. Both folders
        /// still pass AssertFolderDeployed because every script can be rerun.
        /// </summary>
        [Fact]
        public void ExecuteDeploysAnSccPacAndACatPacIntoTheCatalog()
        {
            using (var server = new SqlStandIn())
            using (var window = new ProgramWindow(TestPac.Write("Sales.sccpac", DeployScripts.FolderEntries("Sales"))))
            {
                window.Execute(server.Server);
                Assert.Matches(@"^Deployment complete: 5 scripts in \d+ seconds?$", window.Status);
                Assert.All(All(window.Get<TreeView>("tvFiles").Nodes), n => Assert.Equal(Color.Green, n.ForeColor));
                AssertFolderDeployed(server, "Sales");

                string catpac = TestPac.Write("SRV_SSISDB.catpac", DeployScripts.FolderEntries("Finance", "Finance/").Concat(DeployScripts.FolderEntries("Sales", "Sales/")).ToArray());
                // The menu click opens the file dialog, which Handle catches; the handler then
                // types the catpac path and presses Open.
                Dialogs.Handle(() => window.Click("menuMainFileOpen"), dialog => Dialogs.ChooseFile(dialog, catpac, "Open"));
                window.Execute(server.Server);
                Assert.Matches(@"^Deployment complete: 10 scripts in \d+ seconds?$", window.Status);
                AssertFolderDeployed(server, "Finance");
                AssertFolderDeployed(server, "Sales");
            }
        }
    
        /// <summary>Sets the results and skip options through View > Options, as a user does.</summary>
        static void SetOptions(ProgramWindow window, bool storeResults, string resultsFolder, string skipMask)
        {
            // The handler fills the options dialog from inside its message loop and presses OK;
            // the results base name is always Results.txt.
            Dialogs.Handle(() => window.Click("optionsToolStripMenuItem"), dialog =>
            {
                Dialogs.All<CheckBox>(dialog).Single(c => c.Name == "chkStoreQueryResults").Checked = storeResults;
                Dialogs.All<TextBox>(dialog).Single(t => t.Name == "txtResultsFolderPath").Text = resultsFolder;
                Dialogs.All<TextBox>(dialog).Single(t => t.Name == "txtResultsBaseFileName").Text = "Results.txt";
                Dialogs.All<TextBox>(dialog).Single(t => t.Name == "txtSkipFileMask").Text = skipMask;
                Dialogs.Click(dialog, "OK");
            });
        }

        [Fact]
        public void WithStoreQueryResultsThePrintOutputOfEveryScriptGoesToTheResultsFile()
        {
            string results = TestFolders.New();
            using (var server = new SqlStandIn())
            using (var window = new ProgramWindow(TestPac.Write("Sales.sccpac", DeployScripts.FolderEntries("Sales"))))
            {
                SetOptions(window, true, results, "");
                window.Execute(server.Server);
                // Single() requires exactly one file in the fresh results folder.
                string first = File.ReadAllText(Directory.GetFiles(results).Single());
                // Matches exactly once because only the Folder script prints this line;
                // Environment creates a missing folder without printing it.
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(first, " - Creating Sales folder"));
                // No DeployScripts text contains this line or "Load Time: ", so the results file
                // also holds output beyond the scripts' own prints.
                Assert.Contains("Deploying Project: Loads to Folder: Sales", first);
                Assert.Contains(" - Environment Project Parameter Value set to: Production", first);
                Assert.Contains(" - Creating Environment Sales/Prod", first);
                Assert.Matches(@" - Reference Sales\\Loads\[Sales\|Prod\] created with id \d+", first);
                Assert.Matches(@"Deploy Date: \d\d/\d\d/\d{4} \d\d:\d\d:\d\d", first);
                Assert.Contains("Load Time: ", first);

                // The second run finds the folder.
                window.Execute(server.Server);
                // There is still one file, and it lacks the first run's "Creating" line, so the
                // second run replaced the file's content instead of adding to it.
                string second = File.ReadAllText(Directory.GetFiles(results).Single());
                Assert.Contains(" - Sales folder already exists.", second);
                Assert.DoesNotContain(" - Creating Sales folder", second);
            }
        }

        [Fact]
        public void FilesMatchingTheSkipMaskAreSkippedAndCounted()
        {
            // Take(4) drops the reference script. The mask "4_*; *.literals.sql" matches the
            // environment script by prefix and the literals script by suffix. The folder and ispac
            // entries run and two entries are skipped, giving Green, Green, Blue, Blue, no
            // environment and one project.
            using (var server = new SqlStandIn())
            using (var window = new ProgramWindow(TestPac.Write("Sales.sccpac", DeployScripts.FolderEntries("Sales").Take(4).ToArray())))
            {
                SetOptions(window, false, "", "4_*; *.literals.sql");
                window.Execute(server.Server);
                Assert.Matches(@"^Deployment complete: 4 scripts in \d+ seconds? \(2 skipped\)$", window.Status);
                Assert.Equal(new[] { Color.Green, Color.Green, Color.Blue, Color.Blue }, Leaves(window).Select(n => n.ForeColor));
                Assert.Equal(0, (int)Scalar(server, "Select Count(*) From SSISDB.catalog.environments"));
                Assert.Equal(1, (int)Scalar(server, "Select Count(*) From SSISDB.catalog.projects"));
            }
        }

        [Fact]
        public void AReferenceRunBeforeWhatItNeedsEndsInTheProgramsHintAndTheRunGoesOn()
        {
            // Entry 1 is named as a folder script but holds a reference, so with no Sales folder
            // it fails; entry 3 fails the same way. Entry 4 creates the folder and Prod. Entry 5
            // then passes the folder check but fails on the project, since no ispac ran. That
            // gives three errors, one environment and no reference.
            using (var server = new SqlStandIn())
            using (var window = new ProgramWindow(TestPac.Write("Sales.sccpac",
                ("1_SRV_SSISDB_Sales.folder.sql", DeployScripts.Reference("Sales", "Loads", "Prod")),
                ("3_SRV_SSISDB_Sales_Loads_Sales_Prod.projectreference.sql", DeployScripts.Reference("Sales", "Loads", "Prod")),
                ("4_SRV_SSISDB_Sales_Prod.environment.sql", DeployScripts.Environment("Sales", "Prod")),
                ("5_SRV_SSISDB_Sales_Loads_Sales_Prod.projectreference.sql", DeployScripts.Reference("Sales", "Loads", "Prod")))))
            {
                window.Execute(server.Server);
                Assert.Matches(@"^Deployment complete: 4 scripts in \d+ seconds? \(3 errors\)$", window.Status);
                string log = File.ReadAllText(window.LogFile);
                // For each RAISERROR text, the log holds the program's hint: the message, a
                // newline, then a question about the missing deployment.
                Assert.Contains("Error - The Sales project folder does not exist.\nHas the Sales Folder been deployed to the SSIS Catalog on the " + server.Server + " server?", log);
                Assert.Contains("Error - The Sales/Loads project does not exist.\nHas the Loads project (ispac file) been deployed in the Sales folder?", log);
                // The environment script after them ran; RAISERROR and RETURN left no reference behind.
                Assert.Equal(1, (int)Scalar(server, "Select Count(*) From SSISDB.catalog.environments"));
                Assert.Equal(0, (int)Scalar(server, "Select Count(*) From SSISDB.catalog.environment_references"));
            }
        }

        [Fact]
        public void AScriptTheServerRefusesTurnsRedAndCountsAsAnErrorAndTheNextStillRuns()
        {
            // Framework25 is filled in because an empty database box stops the run with a hint, as
            // the next test shows. The second script is not valid T-SQL, so the server refuses it;
            // the run counts one error and still runs the third.
            using (var server = new SqlStandIn())
            using (var window = new ProgramWindow(TestPac.Write("Apps.sfmpac",
                ("1_Err.sql", "Print 'first'"), ("2_oops.sql", "SELEC nothing FROM nowhere"), ("3_after.sql", "Print 'after'"))))
            {
                window.Get<TextBox>("txtDatabase").Text = "Framework25";
                window.Execute(server.Server);
                Assert.Matches(@"^Deployment complete: 3 scripts in \d+ seconds? \(1 error\)$", window.Status);
                Assert.Equal(new[] { Color.Green, Color.Red, Color.Green }, Leaves(window).Select(n => n.ForeColor));
                Assert.Contains("Incorrect syntax near 'SELEC'", File.ReadAllText(window.LogFile));
            }
        }

        [Fact]
        public void ExecuteWithTheDatabaseBoxEmptyShowsTheHintAndDeploysNothing()
        {
            // No server is used. The server box gets an address so that check passes, the database
            // box stays empty, and every box is answered Yes. The database hint must be the last
            // message shown, and nothing may start: the button keeps its Execute text,
            // _isDeploying stays false and the leaf keeps its default colour.
            using (var window = new ProgramWindow(TestPac.Write("Apps.sfmpac", ("1_create.sql", "Print 'create'"))))
            {
                window.Get<TextBox>("txtServer").Text = "127.0.0.1,1";
                string shown = Dialogs.Answer(DialogResult.Yes, () => window.Get<Button>("btnExecute").PerformClick());
                Assert.Equal("Please enter a target Database.", shown);
                Assert.Equal("Execute", window.Get<Button>("btnExecute").Text);
                Assert.False(window.Get<bool>("_isDeploying"));
                Assert.Equal(SystemColors.WindowText, Leaves(window).Single().ForeColor);
            }
        }

        [Fact]
        public void CancelStopsAfterTheCurrentArtifact()
        {
            // Thirty environment scripts, each making its own environment in Sales, so every
            // completed script adds one row to environments.
            var entries = Enumerable.Range(1, 30).Select(i => ((string, object))("4_SRV_SSISDB_Sales_Env" + i.ToString("00") + ".environment.sql",
                DeployScripts.Environment("Sales", "Env" + i.ToString("00")))).ToArray();
            using (var server = new SqlStandIn())
            using (var window = new ProgramWindow(TestPac.Write("Sales.sccpac", entries)))
            {
                // The button is clicked directly, with Yes to the confirmation, so the test can
                // click it again while the run is underway and the button reads Cancel.
                // WaitForDeployment then blocks until the run ends.
                window.Get<TextBox>("txtServer").Text = server.Server;
                Button execute = window.Get<Button>("btnExecute");
                Dialogs.Answer(DialogResult.Yes, () => execute.PerformClick());
                Assert.Equal("Cancel", execute.Text);
                execute.PerformClick();
                window.WaitForDeployment();

                Assert.Matches(@"^Deployment cancelled after \d+ of 30 scripts", window.Status);
                Assert.Equal("Execute", execute.Text);
                int deployed = (int)Scalar(server, "Select Count(*) From SSISDB.catalog.environments");
                // At most 29 of the 30 ran, and the green leaves must equal the environments made,
                // so each script either finished or never started.
                Assert.InRange(deployed, 0, 29);
                Assert.Equal(deployed, Leaves(window).Count(n => n.ForeColor == Color.Green));
            }
        }

        [Fact]
        public void ExecuteAsksForAServerAndNoToTheConfirmationDeploysNothing()
        {
            using (var server = new SqlStandIn())
            using (var window = new ProgramWindow(TestPac.Write("Sales.sccpac", DeployScripts.FolderEntries("Sales"))))
            {
                // With the server box empty, the first click only shows the server hint.
                string shown = Dialogs.Answer(DialogResult.OK, () => window.Get<Button>("btnExecute").PerformClick());
                Assert.Equal("Please enter a Target Server.", shown);

                // Answering No to the confirmation leaves the button idle and creates no folder.
                window.Execute(server.Server, DialogResult.No);
                Assert.Equal("Execute", window.Get<Button>("btnExecute").Text);
                Assert.Equal(0, (int)Scalar(server, "Select Count(*) From SSISDB.catalog.folders"));
            }
        }
    
        [Fact]
        public void AFrameworkPacRunsItsScriptsInTheFramework25Database()
        {
            // GO is not T-SQL, so these scripts only succeed if the program splits them at GO
            // lines, whether written "go" with CRLF or "GO" with LF alone. Traced: ids 1 and 2 are
            // inserted and 1 becomes Loads v2; then 3 Stage is inserted and 2 becomes Sales v2.
            // Ordered by id, the names read Loads v2, Sales v2, Stage.
            using (var server = new SqlStandIn())
            using (var window = new ProgramWindow(TestPac.Write("Framework.fwpac",
                ("Apps/1_create.sql", "Create Table dbo.Applications(ApplicationId int Not NULL Primary Key, ApplicationName nvarchar(255) Not NULL)\r\ngo\r\n"),
                ("Apps/2_data.sql", "Insert Into dbo.Applications(ApplicationId, ApplicationName) Values(1, N'Loads'), (2, N'Sales')\r\ngo\r\nUpdate dbo.Applications Set ApplicationName = N'Loads v2' Where ApplicationId = 1"),
                // As a script saved elsewhere may be: GO in capitals, lines ending in LF alone.
                ("Apps/3_more.sql", "Insert Into dbo.Applications(ApplicationId, ApplicationName) Values(3, N'Stage')\nGO\nUpdate dbo.Applications Set ApplicationName = N'Sales v2' Where ApplicationId = 2\nGO\n"))))
            {
                // Opened from the command line, a framework PAC leaves the database box to the user.
                window.Get<TextBox>("txtDatabase").Text = "Framework25";
                window.Execute(server.Server);
                Assert.Matches(@"^Deployment complete: 3 scripts in \d+ seconds?$", window.Status);
                Assert.Equal(new[] { "Loads v2", "Sales v2", "Stage" }, server.Query("Select ApplicationName From dbo.Applications Order By ApplicationId", "Framework25")
                    .Rows.Cast<DataRow>().Select(r => (string)r[0]));
            }
        }
    }
}
