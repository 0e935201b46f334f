/*
 * Tests that open the main window through ProgramWindow and check the jobs that need no database
 * server: the start-up log and status texts, the About box, a new log, options kept in a file,
 * window bounds, and the PAC file associations. Each test starts from default user settings. Tests
 * of what survives a restart close one window, call ProgramWindow.ReloadSettings, then open a
 * second window that reads back what the first stored.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DILMDeploymentUtility;
using Microsoft.Win32;
using Xunit;

namespace DILM.Tests
{
    /// <summary>The program's start and the jobs of its main window that need no server.</summary>
    public class ProgramStartTests
    {
        public ProgramStartTests()
        {
            // xUnit makes a new instance of the class for each test, so this reset runs before
            // every test and no test sees settings another one changed.
            ProgramWindow.ResetSettings();
        }

        [Fact]
        public void StartUpWritesTheLogShowsTheSplashThenTheMainWindow()
        {
            using (var window = new ProgramWindow())
            {
                string[] log = File.ReadAllLines(window.LogFile);
                Assert.Equal("Date,Event,Level,Class,Method,Message", log[0]);
                // Log lines follow the header's columns, so Class, Method and Message form the
                // tail of a line; the date, event and level in front vary, hence Contains and
                // EndsWith.
                Assert.Contains(log, line => line.Contains(",frmMain,InitLog,Log Initialized. Log Path: "));
                Assert.Contains(log, line => line.EndsWith(",frmMain,frmMain,Application Starting"));

                Assert.Equal("DilmSuiteDB: Not Connected", window.Get<frmStart>("st").Status);
                Assert.True(window.Form.Visible);
                StatusStrip strip = window.Get<StatusStrip>("frmMainStatusStrip");
                Assert.Equal("DILM Deployment Utility v1.0.0.0", strip.Items["lblProductVersion"].Text);
                Assert.Equal("DilmSuiteDB: Not Connected", strip.Items["lblDILMSuiteConnectedStatus"].Text);
                Assert.Equal("DILM Deployment Utility: Ready.", window.Status);
            }
        }

        [Fact]
        public void AboutShowsProductVersionCopyrightAndRegistration()
        {
            using (var window = new ProgramWindow())
            {
                frmStart about = null;
                // The callback receives the About box the click opens. Setting DialogResult to OK
                // closes it, so the click returns and the captured form can be checked below.
                // IsSplash being false tells this box apart from the one shown at start-up.
                Dialogs.Handle(() => window.Click("menuMainHelpAbout"), dialog =>
                {
                    about = (frmStart)dialog;
                    Assert.False(about.IsSplash);
                    dialog.DialogResult = DialogResult.OK;
                });
                Assert.Equal("DILM Deployment Utility", about.Product);
                Assert.Equal("1.0.0.0", about.Version);
                Assert.Equal("Copyright © DILM Suite", about.Copyright);
                Assert.Equal("DILM Suite", about.CompanyName);
                Assert.Equal("DilmSuiteDB: Not Connected", about.Status);
            }
        }

        [Fact]
        public void StartNewLogStartsAnotherLogFile()
        {
            using (var window = new ProgramWindow())
            {
                string first = window.LogFile;
                // LogFile reads logFileName anew each time, so the paths taken before and after
                // the click name the old log and the new one.
                window.Click("menuMainHelpStartNewLog");

                string second = window.LogFile;
                Assert.NotEqual(first, second);
                Assert.Contains(File.ReadAllLines(second), line => line.Contains("Starting New Log - Previous Log Path: "));
                Assert.StartsWith("Closed out old log: ", window.Status);
                Assert.Contains("Started a new log: ", window.Status);
                Assert.EndsWith(Path.GetFileName(second), window.Status);
            }
        }

        [Fact]
        public void OptionsAreStoredSavedAndLoadedAndTheDepthSurvivesARestart()
        {
            string optionsFile = Path.Combine(TestFolders.New(), "options.json");
            using (var window = new ProgramWindow())
            {
                // The callback runs for more than one dialog: first the options form, then the
                // file dialog that its Save or Load button opens, which the else branch fills with
                // the test's file.
                Dialogs.Handle(() => window.Click("optionsToolStripMenuItem"), dialog =>
                {
                    if (dialog is frmOptions options)
                    {
                        Dialogs.All<ComboBox>(options).Single(c => c.Name == "cmbLogDepth").Text = "Medium";
                        Dialogs.Click(options, "Save");
                        Dialogs.Click(options, "OK");
                    }
                    else
                    {
                        Dialogs.ChooseFile(dialog, optionsFile, "Save");
                    }
                });
            }
            // Spaces are removed so the check does not depend on how the JSON is laid out; Medium
            // is expected to be stored as the number 1.
            Assert.Contains("\"LogDepth\":1", File.ReadAllText(optionsFile).Replace(" ", ""));

            ProgramWindow.ReloadSettings();
            using (var window = new ProgramWindow())
            {
                string shown = null, loaded = null;
                Dialogs.Handle(() => window.Click("optionsToolStripMenuItem"), dialog =>
                {
                    if (dialog is frmOptions options)
                    {
                        ComboBox depth = Dialogs.All<ComboBox>(options).Single(c => c.Name == "cmbLogDepth");
                        shown = depth.Text;
                        // Changing the depth to Extreme before Load shows that Load replaces it
                        // with the file's value.
                        depth.Text = "Extreme";
                        Dialogs.Click(options, "Load");
                        loaded = depth.Text;
                        Dialogs.Click(options, "Cancel");
                    }
                    else
                    {
                        Dialogs.ChooseFile(dialog, optionsFile, "Open");
                    }
                });
                // shown is read before Load, so it proves the depth came from the reloaded
                // settings; loaded proves it came back from the file.
                Assert.Equal("Medium", shown);
                Assert.Equal("Medium", loaded);
            }
        }

        [Fact]
        public void ClosingSavesTheWindowBoundsAndTheNextStartRestoresThem()
        {
            var bounds = new Rectangle(30, 40, 900, 600);
            using (var window = new ProgramWindow())
            {
                window.Form.Bounds = bounds;
                // Closing stores the bounds; after the reload the next window must open in Normal
                // state at exactly these bounds.
                window.Form.Close();
            }
            ProgramWindow.ReloadSettings();
            using (var window = new ProgramWindow())
            {
                Assert.Equal(FormWindowState.Normal, window.Form.WindowState);
                Assert.Equal(bounds, window.Form.Bounds);
            }
        }

        [Fact]
        public void StartUpRegistersThePacFileAssociations()
        {
            using (var window = new ProgramWindow())
            {
                foreach (string extension in new[] { ".sccpac", ".sfmpac", ".catpac", ".fwpac" })
                {
                    // For example .sccpac gives the ProgID .SCCPAC_Deployment_Wizard_File, the
                    // default value under Software\Classes\.sccpac, and its open command quotes
                    // both the executable path and %1.
                    string progId = extension.ToUpper() + "_Deployment_Wizard_File";
                    Assert.Equal(progId, Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + extension).GetValue(null));
                    Assert.Equal("\"" + Application.ExecutablePath + "\" \"%1\"",
                        Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + progId + @"\shell\open\command").GetValue(null));
                }
            }
        }
    }
}
