/*
 * Tests of the libraries the program uses, each on its own: the log writer, the options store
 * through a file and through the settings provider, form placement, and documentation lookup and
 * opening. Before each test stores anything, it points the library at a new empty folder from
 * TestFolders.New or resets its configuration, so no test reads what another left.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ALog;
using CyviRel;
using DILMOptions;
using VelvoTro;
using Xunit;

namespace DILM.Tests
{
    public class SmallPartsTests
    {
        [Fact]
        public void KLogWritesHeaderAndMessageLine()
        {
            string folder = TestFolders.New();
            // The log is created in the given folder under the given name; its first line is the
            // column header, and the message follows as a line ending with class, method and text.
            var klog = new KLog(folder, "test.log", false, "", "DILM.Tests", "1.0");
            klog.writeOneLog(new KLogMessage("TestClass", "TestMethod", "hello log", KLogMessage.LevelType.INFO,
                KLogMessage.EventType.Enter, KLogMessage.LogDepth.Normal), "");

            string[] lines = File.ReadAllLines(Path.Combine(folder, "test.log"));
            Assert.Equal("Date,Event,Level,Class,Method,Message", lines[0]);
            Assert.EndsWith(",TestClass,TestMethod,hello log", lines[1]);
        }

        [Fact]
        public void OptionsFileKeepsTheSavedValues()
        {
            string file = Path.Combine(TestFolders.New(), "options.json");
            var options = new DilmOptions { LogDepth = DilmLogDepth.Heavy, LogFileRetentionDays = 30, ResultsFolderPath = "/tmp/results", IgnoreVersionGUID = false };
            DilmOptionsStore.SaveToFile(file, options);

            DilmOptions loaded = DilmOptionsStore.LoadFromFile(file);
            Assert.Equal(DilmLogDepth.Heavy, loaded.LogDepth);
            Assert.Equal(30, loaded.LogFileRetentionDays);
            Assert.Equal("/tmp/results", loaded.ResultsFolderPath);
            Assert.False(loaded.IgnoreVersionGUID);
        }

        [Fact]
        public void SettingsProviderKeepsValuesAcrossSettingsInstances()
        {
            // A fresh application name in Guid N form keeps this test from reading values saved by
            // earlier runs; Load must find what Save stored under the same name.
            string app = "DILM.Tests." + Guid.NewGuid().ToString("N");
            DilmOptionsStore.Save(app, new DilmOptions { LogDepth = DilmLogDepth.Extreme, LogFileRetentionDays = 7, AdminFolder = "/srv/admin" });

            DilmOptions loaded = DilmOptionsStore.Load(app);
            Assert.Equal(DilmLogDepth.Extreme, loaded.LogDepth);
            Assert.Equal(7, loaded.LogFileRetentionDays);
            Assert.Equal("/srv/admin", loaded.AdminFolder);
        }

        [Fact]
        public void FormPlacementRestoresPositionSizeAndState()
        {
            // Placements are kept in a file under StorageFolder, so a new folder starts with none
            // saved.
            CyviRelConfig.StorageFolder = TestFolders.New();
            using (var first = new Form { Name = "placed", StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(40, 50, 300, 200) })
            {
                FormPlacement.track(first);
                first.Show();
                // The bounds change after track and Show, so the ones at close must be the ones
                // saved. The second form has no bounds set, only the same Name, and must get them
                // back, so placements are matched by Name.
                first.Bounds = new Rectangle(60, 70, 320, 210);
                first.Close();
            }
            using (var second = new Form { Name = "placed" })
            {
                FormPlacement.track(second);
                second.Show();
                Assert.Equal(new Rectangle(60, 70, 320, 210), second.Bounds);
                second.Close();
            }

            // Without a window manager X reports every shown window as Normal, so the state is
            // saved and restored on forms that are not shown.
            var maximized = new Form { Name = "state", WindowState = FormWindowState.Maximized };
            FormPlacement.save(maximized);
            var restored = new Form { Name = "state" };
            FormPlacement.restore(restored);
            Assert.Equal(FormWindowState.Maximized, restored.WindowState);
        }

        [Fact]
        public void FormPlacementSkipsAPositionOffEveryScreen()
        {
            CyviRelConfig.StorageFolder = TestFolders.New();
            // One line per form gives the name, x, y, width, height and state, separated by bars.
            // At -5000,-5000 the form would lie off every screen, so restore must leave the form's
            // own bounds unchanged.
            File.WriteAllText(Path.Combine(CyviRelConfig.StorageFolder, "FormPlacement.txt"), "away|-5000|-5000|300|200|Normal");
            var form = new Form { Name = "away", Bounds = new Rectangle(10, 20, 300, 200) };
            FormPlacement.restore(form);
            Assert.Equal(new Rectangle(10, 20, 300, 200), form.Bounds);
        }

        [Fact]
        public void DocumentationListedInTheManifestIsFound()
        {
            VelvoTroConfig.Reset();
            VelvoTroConfig.DocumentationRootOverride = TestFolders.New();
            string index = Path.Combine(VelvoTroConfig.DocumentationRootOverride, "index.html");
            File.WriteAllText(index, "<html/>");
            File.WriteAllText(DocManifestReader.ManifestPath,
                "{\"manifestVersion\":1,\"installed\":[{\"productKey\":\"DILM Deployment Utility\",\"indexPath\":\"" + index + "\"}]}");

            VelvoTroConfig.Initialize("DILM Deployment Utility");
            // Find is given the product key in lower case, so the lookup must ignore case.
            Assert.Equal(index, DocManifestReader.Find("dilm deployment utility").IndexPath);
            // With no argument the check uses the product named in Initialize; a product the
            // manifest does not list counts as not installed. Reset at the end leaves the next
            // test unconfigured.
            Assert.True(VelvoTro.VelvoTro.IsDocumentationInstalled());
            Assert.False(VelvoTro.VelvoTro.IsDocumentationInstalled("Other Product"));
            VelvoTroConfig.Reset();
        }

        [Fact]
        public void OpenDocumentationIsNotAvailableWhenNothingIsConfigured()
        {
            VelvoTroConfig.Reset();
            DocOpenResult result = null;
            // Dialogs.Answer answers the message box with OK and returns its text; after Reset
            // with no Initialize, opening documentation reports NotAvailable.
            string shown = Dialogs.Answer(DialogResult.OK, () => result = VelvoTro.VelvoTro.OpenDocumentation());
            Assert.Equal(DocOpenOutcome.NotAvailable, result.Outcome);
            Assert.Equal("Documentation is not configured for this application.", shown);
        }
    
        [Fact]
        public void AProductTheManifestDoesNotListGoesOnlineOnlyOverHttpsThenOffersTheManager()
        {
            VelvoTroConfig.Reset();
            VelvoTroConfig.DocumentationRootOverride = TestFolders.New();
            VelvoTroConfig.Initialize("DILM Deployment Utility", "http://docs.example/dilm");
            DocOpenResult result = null;

            // A plain http fallback is refused, and no manager is installed.
            string shown = Dialogs.Answer(DialogResult.OK, () => result = VelvoTro.VelvoTro.OpenDocumentation());
            Assert.Equal(DocOpenOutcome.NotAvailable, result.Outcome);
            // The text shown starts with the product line, then a blank line, then the install
            // advice.
            Assert.StartsWith("Online documentation for DILM Deployment Utility could not be opened.\r\n\r\nInstall", shown);

            // With a manager, the user is asked first; No leaves it closed.
            VelvoTroConfig.ManagerExePathOverride = Path.Combine(TestFolders.New(), "Manager.exe");
            // An empty file at the override path is enough here for the manager to count as
            // installed.
            File.WriteAllText(VelvoTroConfig.ManagerExePathOverride, "");
            shown = Dialogs.Answer(DialogResult.No, () => result = VelvoTro.VelvoTro.OpenDocumentation());
            Assert.EndsWith("Documentation manager to install a local copy?", shown);
            Assert.Equal(DocOpenOutcome.NotAvailable, result.Outcome);
            // The result's Message holds only the first sentence, without the question about the
            // manager.
            Assert.Equal("Online documentation for DILM Deployment Utility could not be opened.", result.Message);
            VelvoTroConfig.Reset();
        }
    }
}
