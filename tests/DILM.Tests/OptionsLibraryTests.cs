/*
 * Checks that every DilmOptions field survives DilmOptionsStore's settings, file and cross-session
 * round trips. It also checks that each DilmOptionsConfig preset shows its own tabs and text
 * fields in a DilmOptionsForm, and that OK, Cancel, Save and Load treat edits as a user expects.
 * Changed() moves each property off its default by reflection, giving every string property
 * "/srv/" plus its name, which is how the form tests find a field's box.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DILMOptions;
using Xunit;

namespace DILM.Tests
{
    /// <summary>006: the shared options window and keeping options between runs.</summary>
    public class OptionsLibraryTests
    {
        /// <summary>Options with every field away from its default.</summary>
        static DilmOptions Changed()
        {
            var options = new DilmOptions();
            foreach (PropertyInfo p in typeof(DilmOptions).GetProperties())
            {
                // Sets each value by property type: bool negated, int raised by 7, string
                // "/srv/Name", the two enums Heavy and TopProperties, and any other type a fixed
                // DateTimeOffset with a two-hour offset.
                object value = p.PropertyType == typeof(bool) ? !(bool)p.GetValue(options)
                    : p.PropertyType == typeof(int) ? (object)((int)p.GetValue(options) + 7)
                    : p.PropertyType == typeof(string) ? "/srv/" + p.Name
                    : p.PropertyType == typeof(DilmLogDepth) ? DilmLogDepth.Heavy
                    : p.PropertyType == typeof(DilmPackageContentDepth) ? DilmPackageContentDepth.TopProperties
                    : (object)new DateTimeOffset(2026, 3, 4, 5, 6, 7, TimeSpan.FromHours(2));
                p.SetValue(options, value);
            }
            return options;
        }

        static void AssertSame(DilmOptions expected, DilmOptions actual)
        {
            // OptionsSchemaVersion is skipped because the cross-session load reports
            // CurrentSchemaVersion, which is checked separately. object.Equals compares boxed
            // values, and the message names the property and the value that came back.
            foreach (PropertyInfo p in typeof(DilmOptions).GetProperties().Where(p => p.Name != "OptionsSchemaVersion"))
                Assert.True(Equals(p.GetValue(expected), p.GetValue(actual)), p.Name + ": " + p.GetValue(actual));
        }

        [Fact]
        public void EveryFieldComesBackFromTheSettingsTheFileAndTheCrossSessionFile()
        {
            DilmOptions saved = Changed();
            // A new GUID in the app name keeps this run's saved settings and cross-session file
            // apart from any other run's.
            string app = "DILM.Tests." + Guid.NewGuid().ToString("N");

            DilmOptionsStore.Save(app, saved);
            AssertSame(saved, DilmOptionsStore.Load(app));

            string file = Path.Combine(TestFolders.New(), "options.json");
            DilmOptionsStore.SaveToFile(file, saved);
            AssertSame(saved, DilmOptionsStore.LoadFromFile(file));

            DilmOptionsStore.SaveCrossSession(app, saved);
            Assert.True(DilmOptionsStore.TryLoadCrossSession(app, out DilmOptions crossSession));
            AssertSame(saved, crossSession);
            Assert.Equal(DilmOptionsStore.CurrentSchemaVersion, crossSession.OptionsSchemaVersion);
        }
    
        static string[] Shown(Form form)
        {
            // Only boxes showing "/srv/" text, that is, string options from Changed, sorted so the
            // order of controls on the form does not matter.
            return Dialogs.All<TextBox>(form).Select(t => t.Text).Where(t => t.StartsWith("/srv/")).OrderBy(t => t).ToArray();
        }

        [Fact]
        public void EachPresetShowsItsSectionsAndFieldsWithTheValuesPassedIn()
        {
            // Each preset comes with its tab titles in display order and the string options whose
            // boxes it must show, compared as sorted lists.
            var presets = new[]
            {
                (DilmOptionsConfig.ForDeploymentUtility(), new[] { "Logging", "Results", "Script Locations" },
                    new[] { "AdminFolder", "ResultsBaseFileName", "ResultsFolderPath", "SkipFileMask" }),
                (DilmOptionsConfig.ForFrameworkManager(), new[] { "Script Locations", "Logging", "Updates" },
                    new[] { "AdminFolder", "FWPACFolder", "ManifestFolder", "SFMPACFolder" }),
                (DilmOptionsConfig.ForCatalogCompare(), new[] { "Compare", "Logging", "Confirmations", "Scripting", "Script Locations" },
                    new[] { "AdminFolder", "CATPACFolder", "GitExportFolder", "ManifestFolder", "MarkdownExportFolder", "PackageVersionDiffFilesPath", "SCCPACFolder" })
            };
            DilmOptions passed = Changed();
            foreach (var (config, tabs, fields) in presets)
            {
                using (var form = new DilmOptionsForm(passed, config))
                {
                    Assert.Equal(tabs, Dialogs.All<TabControl>(form).Single().TabPages.Cast<TabPage>().Select(t => t.Text));
                    Assert.Equal(fields.Select(f => "/srv/" + f).OrderBy(f => f), Shown(form));
                }
            }
        }

        [Fact]
        public void OkReturnsTheEditsCancelKeepsTheOriginalsAndSaveAndLoadUseAFile()
        {
            DilmOptions passed = Changed();
            string file = Path.Combine(TestFolders.New(), "options.json");
            using (var form = new DilmOptionsForm(passed, DilmOptionsConfig.ForDeploymentUtility()))
            {
                TextBox baseName = Dialogs.All<TextBox>(form).Single(t => t.Text == "/srv/ResultsBaseFileName");
                // Handle passes the form itself to the handler, and also each file dialog that
                // Save and Load open while the handler runs. The else branch answers those dialogs
                // with the file path, choosing the button by dialog title. The sequence saves
                // saved.txt, types edited.txt, loads saved.txt back, types edited.txt again and
                // presses OK.
                Dialogs.Handle(() => form.ShowDialog(), dialog =>
                {
                    if (dialog == form)
                    {
                        baseName.Text = "saved.txt";
                        Dialogs.Click(form, "Save");
                        baseName.Text = "edited.txt";
                        Dialogs.Click(form, "Load");
                        Assert.Equal("saved.txt", baseName.Text);
                        baseName.Text = "edited.txt";
                        Dialogs.Click(form, "OK");
                    }
                    else
                    {
                        Dialogs.ChooseFile(dialog, file, dialog.Text == "Save Options" ? "Save" : "Open");
                    }
                });
                // OK leaves the last edit in form.Options, the file keeps the saved value, and the
                // options passed in must stay unchanged.
                Assert.Equal(DialogResult.OK, form.DialogResult);
                Assert.Equal("edited.txt", form.Options.ResultsBaseFileName);
                Assert.Equal("saved.txt", DilmOptionsStore.LoadFromFile(file).ResultsBaseFileName);
            }
            Assert.Equal("/srv/ResultsBaseFileName", passed.ResultsBaseFileName);

            // This time Cancel follows an edit; the form reports Cancel and the passed options
            // still hold the original text.
            using (var form = new DilmOptionsForm(passed, DilmOptionsConfig.ForDeploymentUtility()))
            {
                Dialogs.Handle(() => form.ShowDialog(), dialog =>
                {
                    Dialogs.All<TextBox>(form).Single(t => t.Text == "/srv/ResultsBaseFileName").Text = "discarded.txt";
                    Dialogs.Click(form, "Cancel");
                });
                Assert.Equal(DialogResult.Cancel, form.DialogResult);
            }
            Assert.Equal("/srv/ResultsBaseFileName", passed.ResultsBaseFileName);
        }
    }
}
