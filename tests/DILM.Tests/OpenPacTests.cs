/*
 * Tests that opening a packed archive through the File Open menu, the load button or a constructor
 * argument fills the tvFiles tree, sets the database box and writes a status line. Each test
 * builds an archive with TestPac.Write from name and content pairs, listing entries out of order
 * so that the assertions also check the order the tree shows. The helpers compare node texts level
 * by level and check that leaf Tags name files extracted under the temp directory. The last test
 * checks how changing one checkbox spreads to the nodes above and below it.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DILM.Tests
{
    /// <summary>Opening a PAC file and choosing what to deploy (004).</summary>
    public class OpenPacTests
    {
        /// <summary>
        /// Content for every .sql entry; no assertion reads it back.
        /// </summary>
        const string Script = "print 'x'";

        /// <summary>
        /// xUnit creates a new instance for each fact, so this constructor runs before every test.
        /// </summary>
        public OpenPacTests()
        {
            ProgramWindow.ResetSettings();
        }

        /// <summary>
        /// Four entries are written in the order 4, 2, 1 and then readme.txt, but the tests expect
        /// three leaves in the order 1, 2, 4, so the non-artifact entry is dropped and the rest are
        /// sorted by prefix.
        /// </summary>
        static string SccPac()
        {
            return TestPac.Write("Sales.sccpac",
                ("4_SRV_SSISDB_Sales_Prod.environment.sql", Script),
                ("2_SRV_SSISDB_[Loads].ispac", TestIspac.Build("Loads")),
                ("1_SRV_SSISDB_Sales.folder.sql", Script),
                ("readme.txt", "not an artifact"));
        }

        /// <summary>
        /// Reads one level only, in tree order, so comparing the result with Assert.Equal also
        /// checks the order.
        /// </summary>
        static string[] Texts(TreeNodeCollection nodes)
        {
            return nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
        }

        /// <summary>The folder's artifacts in deployment order: its 1_ script, the projects, the other scripts.</summary>
        static void AssertArtifacts(TreeNode folder, params string[] expected)
        {
            // Array equality is element by element, so an extra, missing or misplaced artifact
            // fails the test.
            Assert.Equal(expected, Texts(folder.Nodes));
        }

        static void AssertLeavesAreExtractedFiles(TreeNode folder)
        {
            foreach (TreeNode leaf in folder.Nodes)
            {
                // The cast assumes the Tag is a path string, so this helper is only used on
                // artifact levels; folder nodes carry other tags.
                Assert.True(File.Exists((string)leaf.Tag), (string)leaf.Tag);
                Assert.StartsWith(Path.GetTempPath(), ((string)leaf.Tag).Replace('\\', '/').Replace("//", "/"));
            }
        }

        [Fact]
        public void FileOpenReadsAnSccPacIntoOneFolder()
        {
            string pac = SccPac();
            using (var window = new ProgramWindow())
            {
                // The first action opens the dialog and the second acts on it, here by choosing
                // the archive and pressing Open.
                Dialogs.Handle(() => window.Click("menuMainFileOpen"), dialog => Dialogs.ChooseFile(dialog, pac, "Open"));

                TreeView tree = window.Get<TreeView>("tvFiles");
                TreeNode folder = tree.Nodes.Cast<TreeNode>().Single();
                Assert.Equal("Sales", folder.Text);
                // Image indexes asserted by these tests: 2 for this folder, 1 for an .ispac, 0 for
                // a .sql and 4 for a catalog.
                Assert.Equal(2, folder.ImageIndex);
                AssertArtifacts(folder, "1_SRV_SSISDB_Sales.folder.sql", "2_SRV_SSISDB_[Loads].ispac", "4_SRV_SSISDB_Sales_Prod.environment.sql");
                Assert.Equal(1, folder.Nodes.Cast<TreeNode>().Single(n => n.Text.EndsWith(".ispac")).ImageIndex);
                Assert.All(folder.Nodes.Cast<TreeNode>().Where(n => n.Text.EndsWith(".sql")), n => Assert.Equal(0, n.ImageIndex));
                AssertLeavesAreExtractedFiles(folder);
                Assert.Equal("SSISDB", window.Get<TextBox>("txtDatabase").Text);
                Assert.True(window.Get<TextBox>("txtDatabase").ReadOnly);
                // The count is three because readme.txt is not an artifact.
                Assert.Equal("3 artifacts loaded. for folder Sales", window.Status);

                // Cancelling a second open keeps the tree.
                Dialogs.Handle(() => window.Get<Button>("btnLoadPACFile").PerformClick(), dialog => Dialogs.Click(dialog, "Cancel"));
                Assert.Equal("Sales", tree.Nodes[0].Text);
                Assert.Equal(3, tree.Nodes[0].Nodes.Count);
            }
        }

        [Fact]
        public void TheButtonReadsACatPacIntoACatalogOfFolders()
        {
            // Each entry's first path segment names a folder, and the archive name without its
            // extension names the catalog node above those folders.
            string pac = TestPac.Write("SRV_SSISDB.catpac",
                ("Sales/2_SRV_SSISDB_[Loads].ispac", TestIspac.Build("Loads")),
                ("Sales/1_SRV_SSISDB_Sales.folder.sql", Script),
                ("Finance/4_SRV_SSISDB_Finance_Prod.environment.sql", Script),
                ("Finance/1_SRV_SSISDB_Finance.folder.sql", Script));
            using (var window = new ProgramWindow())
            {
                Dialogs.Handle(() => window.Get<Button>("btnLoadPACFile").PerformClick(), dialog => Dialogs.ChooseFile(dialog, pac, "Open"));

                TreeNode catalog = window.Get<TreeView>("tvFiles").Nodes.Cast<TreeNode>().Single();
                Assert.Equal("SRV_SSISDB", catalog.Text);
                Assert.Equal(4, catalog.ImageIndex);
                TreeNode sales = catalog.Nodes.Cast<TreeNode>().Single(n => n.Text == "Sales");
                TreeNode finance = catalog.Nodes.Cast<TreeNode>().Single(n => n.Text == "Finance");
                // Folder nodes are tagged "folder:" plus their name rather than a path, which is
                // why only their children go through AssertLeavesAreExtractedFiles.
                Assert.Equal("folder:Sales", sales.Tag);
                AssertArtifacts(sales, "1_SRV_SSISDB_Sales.folder.sql", "2_SRV_SSISDB_[Loads].ispac");
                AssertArtifacts(finance, "1_SRV_SSISDB_Finance.folder.sql", "4_SRV_SSISDB_Finance_Prod.environment.sql");
                AssertLeavesAreExtractedFiles(sales);
                AssertLeavesAreExtractedFiles(finance);
                Assert.Equal("SSISDB", window.Get<TextBox>("txtDatabase").Text);
                // Two artifacts in each of two folders give four.
                Assert.Equal("4 artifacts loaded. for catalog SRV_SSISDB", window.Status);
            }
        }

        [Fact]
        public void FrameworkPacsOpenInAnEditableFramework25Database()
        {
            string fwpac = TestPac.Write("Framework.fwpac",
                ("Apps/2_data.sql", Script),
                ("Apps/1_create.sql", Script),
                ("Jobs/1_jobs.sql", Script),
                ("Jobs/2_[Loads].ispac", TestIspac.Build("Loads")));
            // More than 16 artifacts in one folder, past where a sort's small-array path ends.
            string[] literals = Enumerable.Range(10, 16).Select(i => "3_SRV_SSISDB_Apps_Loads" + i + "_projectparameter.literals.sql").ToArray();
            // The sixteen literal scripts, numbered 10 to 25 so that every number has two digits,
            // are written before the 2_ and 1_ entries, which makes eighteen artifacts in one
            // folder. The casts to object give every tuple the same type, so the concatenated
            // array has one element type.
            string sfmpac = TestPac.Write("Apps.sfmpac", literals.Select(name => (name, (object)Script)).Concat(new[] {
                ("2_SRV_SSISDB_[Loads].ispac", (object)TestIspac.Build("Loads")),
                ("1_SRV_SSISDB_Apps.folder.sql", Script) }).ToArray());
            using (var window = new ProgramWindow())
            {
                Dialogs.Handle(() => window.Click("menuMainFileOpen"), dialog => Dialogs.ChooseFile(dialog, fwpac, "Open"));
                TreeNode framework = window.Get<TreeView>("tvFiles").Nodes.Cast<TreeNode>().Single();
                Assert.Equal("Framework", framework.Text);
                TreeNode apps = framework.Nodes.Cast<TreeNode>().Single(n => n.Text == "Apps");
                // Apps is written 2 then 1 and shown 1 then 2, so framework folders are sorted
                // too.
                AssertArtifacts(apps, "1_create.sql", "2_data.sql");
                // The framework layout reads scripts only.
                Assert.Equal(new[] { "1_jobs.sql" }, Texts(framework.Nodes.Cast<TreeNode>().Single(n => n.Text == "Jobs").Nodes));
                AssertLeavesAreExtractedFiles(apps);
                // Framework packs set Framework25 and leave the box editable, whereas the .sccpac
                // and .catpac tests expect a read-only SSISDB.
                Assert.Equal("Framework25", window.Get<TextBox>("txtDatabase").Text);
                Assert.False(window.Get<TextBox>("txtDatabase").ReadOnly);
                // The count is three: two Apps scripts and one Jobs script, with the .ispac left
                // out.
                Assert.Equal("3 artifacts loaded. for framework Framework", window.Status);

                // A second open replaces the first tree; Single shows that only the new root is
                // left.
                Dialogs.Handle(() => window.Click("menuMainFileOpen"), dialog => Dialogs.ChooseFile(dialog, sfmpac, "Open"));
                TreeNode folder = window.Get<TreeView>("tvFiles").Nodes.Cast<TreeNode>().Single();
                Assert.Equal("Apps", folder.Text);
                AssertArtifacts(folder, new[] { "1_SRV_SSISDB_Apps.folder.sql", "2_SRV_SSISDB_[Loads].ispac" }.Concat(literals).ToArray());
                // The .sfmpac loads as a single folder yet still selects the Framework25 database.
                Assert.Equal("Framework25", window.Get<TextBox>("txtDatabase").Text);
            }
        }

        [Fact]
        public void APacGivenOnTheCommandLineIsOpenedAtStart()
        {
            // Passing the path to the constructor loads the archive without a dialog, with the
            // same result as SccPac opened through the menu.
            using (var window = new ProgramWindow(SccPac()))
            {
                TreeNode folder = window.Get<TreeView>("tvFiles").Nodes.Cast<TreeNode>().Single();
                Assert.Equal("Sales", folder.Text);
                Assert.Equal(3, folder.Nodes.Count);
                AssertLeavesAreExtractedFiles(folder);
                Assert.Equal("SSISDB", window.Get<TextBox>("txtDatabase").Text);
                Assert.True(window.Get<TextBox>("txtDatabase").ReadOnly);
            }
        }

        [Fact]
        public void CheckingANodeUpdatesItsChildrenAndParents()
        {
            string pac = TestPac.Write("SRV_SSISDB.catpac",
                ("Sales/1_SRV_SSISDB_Sales.folder.sql", Script),
                ("Sales/2_SRV_SSISDB_[Loads].ispac", TestIspac.Build("Loads")),
                ("Finance/1_SRV_SSISDB_Finance.folder.sql", Script));
            using (var window = new ProgramWindow(pac))
            {
                // Every node starts checked after loading, because the steps below rely on the
                // sibling and Finance being checked.
                TreeNode catalog = window.Get<TreeView>("tvFiles").Nodes[0];
                TreeNode sales = catalog.Nodes.Cast<TreeNode>().Single(n => n.Text == "Sales");
                TreeNode finance = catalog.Nodes.Cast<TreeNode>().Single(n => n.Text == "Finance");

                // Unchecking an artifact unchecks its folder and the catalog, not its sibling.
                sales.Nodes[1].Checked = false;
                Assert.False(sales.Checked);
                Assert.False(catalog.Checked);
                Assert.True(sales.Nodes[0].Checked);

                // Checking it again, with every sibling checked, checks the folder and the catalog.
                sales.Nodes[1].Checked = true;
                Assert.True(sales.Checked);
                Assert.True(catalog.Checked);

                // A folder takes its artifacts with it.
                finance.Checked = false;
                Assert.False(finance.Nodes[0].Checked);
                // The catalog unchecks even though Sales is still fully checked, so a parent is
                // checked only while every child is checked.
                Assert.False(catalog.Checked);

                // The catalog takes both levels with it.
                catalog.Checked = true;
                Assert.True(finance.Checked);
                Assert.True(finance.Nodes[0].Checked);
                // Unchecking the catalog must clear both levels below it, just as checking it set
                // them.
                catalog.Checked = false;
                Assert.False(sales.Checked);
                Assert.False(sales.Nodes[0].Checked);

                // The catalog, now the selected node, has no file to open.
                window.Click("contextMenuFileOpen");
            }
        }
    }
}
