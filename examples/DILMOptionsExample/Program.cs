using System;
using System.Windows.Forms;
using DILMOptions;

namespace DILMOptionsExample
{
    /// <summary>
    /// Shows the shared options window for each tool's preset, starting from the options saved by
    /// the last run, and keeps what OK returns for the next run (in the tool's settings and in the
    /// cross-session file).
    /// </summary>
    static class Program
    {
        const string AppFolder = "DILMOptionsExample";

        [STAThread]
        static void Main()
        {
            DilmOptions options = DilmOptionsStore.Load(AppFolder);
            if (DilmOptionsStore.TryLoadCrossSession(AppFolder, out DilmOptions crossSession))
                Console.WriteLine("Cross-session file: last saved by run at " + crossSession.LastCheckAt);

            var channels = new UpdateSettingsContext();
            channels.Channels.Add(new OptionChannel("Stable", "Released versions"));
            channels.Channels.Add(new OptionChannel("Preview", "Versions under test"));
            foreach (DilmOptionsConfig config in new[] { DilmOptionsConfig.ForDeploymentUtility(),
                DilmOptionsConfig.ForFrameworkManager(channels), DilmOptionsConfig.ForCatalogCompare() })
            {
                using (DilmOptionsForm form = new DilmOptionsForm(options, config))
                {
                    if (form.ShowDialog() == DialogResult.OK)
                        options = form.Options;
                    Console.WriteLine(config.WindowTitle + ": " + form.DialogResult + ", log depth " + options.LogDepth
                        + ", admin folder '" + options.AdminFolder + "'");
                }
            }

            options.LastCheckAt = DateTimeOffset.Now;
            DilmOptionsStore.Save(AppFolder, options);
            DilmOptionsStore.SaveCrossSession(AppFolder, options);
            Console.WriteLine("Saved to the settings and to " + DilmOptionsStore.GetCrossSessionPath(AppFolder));
        }
    }
}
