using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DILMDeploymentUtility;

namespace DILM.Tests
{
    /// <summary>
    /// The program's main window as Program.Main creates it, started with the given command line
    /// (what a double-click on a PAC file passes), with access to its controls by name.
    /// </summary>
    internal sealed class ProgramWindow : IDisposable
    {
        // Mono keeps the command line that Environment.GetCommandLineArgs returns; the test host's
        // own arguments would otherwise reach frmMain_Load as the file to open.
        [DllImport("__Internal", CharSet = CharSet.Ansi)]
        static extern int mono_runtime_set_main_args(int argc, string[] argv);

        public readonly frmMain Form;

        static ProgramWindow()
        {
            // Mono's settings provider takes its defaults from the entry assembly's configuration
            // file, and the test host has none: before its first read it is pointed at the
            // program's own, which it reads in the program.
            const BindingFlags own = BindingFlags.NonPublic | BindingFlags.Instance;
            object provider = Settings.Providers["LocalFileSettingsProvider"];
            object store = provider.GetType().GetField("impl", own).GetValue(provider);
            store.GetType().GetMethod("CreateExeMap", own).Invoke(store, null);
            ((System.Configuration.ExeConfigurationFileMap)store.GetType().GetField("exeMapCurrent", own).GetValue(store))
                .ExeConfigFilename = typeof(frmMain).Assembly.Location + ".config";
        }

        public ProgramWindow(params string[] fileToOpen)
        {
            string[] commandLine = new string[fileToOpen.Length + 1];
            commandLine[0] = typeof(frmMain).Assembly.Location;
            fileToOpen.CopyTo(commandLine, 1);
            mono_runtime_set_main_args(commandLine.Length, commandLine);

            Form = new frmMain();
            Form.Show();
            Application.DoEvents();
        }

        /// <summary>The program's user settings back to their defaults, as on a new installation.</summary>
        public static void ResetSettings()
        {
            // Mono's settings provider resets only the values it has read already.
            object read = Settings["LogDepth"];
            Settings.Reset();
        }

        /// <summary>The program's user settings read back from their file, as a new process reads them.</summary>
        public static void ReloadSettings()
        {
            Settings.Reload();
        }

        static System.Configuration.ApplicationSettingsBase Settings
        {
            get
            {
                return (System.Configuration.ApplicationSettingsBase)typeof(frmMain).Assembly
                    .GetType("DILMDeploymentUtility.Properties.Settings").GetProperty("Default").GetValue(null);
            }
        }

        public T Get<T>(string name)
        {
            return (T)typeof(frmMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public void Set(string name, object value)
        {
            typeof(frmMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, value);
        }

        /// <summary>Calls a handler of the window, as the control it is wired to would.</summary>
        public void Invoke(string handler, params object[] arguments)
        {
            typeof(frmMain).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, arguments);
        }

        public void Click(string menuItem)
        {
            Get<ToolStripMenuItem>(menuItem).PerformClick();
        }

        public string Status
        {
            get { return Get<TextBox>("txtStatus").Text; }
        }

        /// <summary>The log file the program writes in the home folder.</summary>
        public string LogFile
        {
            get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Get<string>("logFileName")); }
        }

        /// <summary>Execute on this server, answering the confirmation; returns once the run has ended.</summary>
        public void Execute(string server, DialogResult answer = DialogResult.Yes)
        {
            Get<TextBox>("txtServer").Text = server;
            Dialogs.Answer(answer, () => Get<Button>("btnExecute").PerformClick());
            WaitForDeployment();
        }

        public void WaitForDeployment()
        {
            while (Get<bool>("_isDeploying"))
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            if (!Form.IsDisposed)
            {
                Form.Close();
                Form.Dispose();
            }
        }
    }
}
