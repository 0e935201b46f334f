/*
 * Lets the user view and edit an SPOptions instance. The constructor that takes options copies
 * their values into the form's properties and controls through InitFrmOptions. Load replaces
 * Options from a chosen JSON file and refills the controls. Save and OK both run SetOptions, which
 * reads the controls back, writes them into Options and into the application settings, and, for
 * Save only, writes Options to a file chosen in a dialog. Only the constructor that takes options
 * fills the controls.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using ALog;

namespace DILMDeploymentUtility
{
    public partial class frmOptions : Form
    {
        /// <summary>
        /// Read in the Load handler to decide whether the normally invisible cloud-logging checkbox
        /// is shown.
        /// </summary>
        private bool ShowHidden { get; set; }
        internal bool SaveOptions { get; set; }
        internal SPOptions Options { get; set; }
        internal String OptionsFilePath { get; set; }
        
        /// <summary>
        /// These four plain properties mirror controls. InitFrmOptions fills them from Options, the
        /// browse buttons update two of them, and SetOptions refreshes all four from the controls.
        /// </summary>
        internal bool StoreQueryResults { get; set; }
        internal string AdminFolder { get; set; }
        internal string ResultsFolderPath { get; set; }
        internal string ResultsBaseFileName { get; set; }

        public frmOptions(bool showHidden = false)
        {
            InitializeComponent();
            ShowHidden = showHidden;
        }

        /// <summary>
        /// InitFrmOptions writes to controls and reads Options, so it must run after
        /// InitializeComponent and after Options is assigned.
        /// </summary>
        public frmOptions(SPOptions opt, String optionsFilePath, bool showHidden = false)
        {
            InitializeComponent();
            this.ShowHidden = showHidden;
            this.Options = opt;
            this.OptionsFilePath = optionsFilePath;
            InitFrmOptions();
        }

        private void frmOptions_Load(object sender, EventArgs e)
        {
            if (ShowHidden)
            {
                chkLogToTheCloud.Visible = true;
            }
        }

        private void InitFrmOptions()
        {
            this.LogDepth = Options.LogDepth;
            // The net effect is that LogFileRetentionDays takes the value from Options. For
            // example, 30 in Options puts "30" in the combo box.
            this.LogFileRetentionDays = 90;
            if (Options.LogFileRetentionDays != 90)
                this.LogFileRetentionDays = Options.LogFileRetentionDays;
            this.LogToTheCloud = Options.LogToTheCloud;
            // A null admin folder becomes empty so that the browse handler's comparison with ""
            // and the text box both get a string.
            this.AdminFolder = Options.AdminFolder == null ? string.Empty : Options.AdminFolder;
            this.StoreQueryResults = Options.StoreQueryResults;
            this.ResultsFolderPath = Options.ResultsFolderPath;
            this.ResultsBaseFileName = Options.ResultsBaseFileName;

            this.cmbLogDepth.Text = KLogMessage.DeclaredName(this.LogDepth);
            this.cmbLogFileRetentionDays.Text = this.LogFileRetentionDays.ToString();
            this.chkLogToTheCloud.Checked = this.LogToTheCloud;
            this.txtAdminFolder.Text = this.AdminFolder;
            this.chkStoreQueryResults.Checked = this.StoreQueryResults;
            this.txtResultsFolderPath.Text = this.ResultsFolderPath;
            this.txtResultsBaseFileName.Text = this.ResultsBaseFileName;
            // Skip mask has no mirror property; it goes straight from Options to the text box,
            // with null shown as empty.
            this.txtSkipFileMask.Text = Options.SkipFileMask == null ? "" : Options.SkipFileMask;
        }

        /// <summary>
        /// Backed only by the combo box text. Any text other than the four listed names, including
        /// empty, reads as Light. For example, "Heavy" returns LogDepth.Heavy.
        /// </summary>
        public KLogMessage.LogDepth LogDepth
        {
            get
            {
                KLogMessage.LogDepth ld = KLogMessage.LogDepth.Light;
                switch (this.cmbLogDepth.Text)
                {
                    case "Light":
                        ld = KLogMessage.LogDepth.Light;
                        break;
                    case "Medium":
                        ld = KLogMessage.LogDepth.Medium;
                        break;
                    case "Heavy":
                        ld = KLogMessage.LogDepth.Heavy;
                        break;
                    case "Extreme":
                        ld = KLogMessage.LogDepth.Extreme;
                        break;
                }
                return ld;
            }
            set
            {
                this.cmbLogDepth.Text = KLogMessage.DeclaredName(value);
            }
        }

        /// <summary>
        /// Parses the combo text on each read. Empty text makes Convert.ToInt32 throw
        /// FormatException, so a value must be selected or set first.
        /// </summary>
        public int LogFileRetentionDays
        {
            get
            {
                int days = -1;
                days = Convert.ToInt32(this.cmbLogFileRetentionDays.Text);
                return days;
            }
            set
            {
                this.cmbLogFileRetentionDays.Text = value.ToString();
            }
        }

        /// <summary>
        /// Reads and writes the checkbox directly, so its value survives even while the checkbox is
        /// hidden.
        /// </summary>
        public bool LogToTheCloud
        {
            get
            {
                return this.chkLogToTheCloud.Checked;
            }
            set
            {
                this.chkLogToTheCloud.Checked = value;
            }
        }

        /// <summary>
        /// Seeds the dialog with the current folder when one is set. A cancelled dialog leaves
        /// AdminFolder and the text box unchanged.
        /// </summary>
        private void btnBrowseAdminFolder_Click(object sender, EventArgs e)
        {
            if (AdminFolder != "")
                this.browseFolderDialog.SelectedPath = this.AdminFolder;

            var result = this.browseFolderDialog.ShowDialog(this);

            if (result != DialogResult.Cancel)
            {
                this.AdminFolder = this.browseFolderDialog.SelectedPath;
                this.txtAdminFolder.Text = this.AdminFolder;
            }
        }

        /// <summary>
        /// Shares browseFolderDialog with the admin-folder button, so when ResultsFolderPath is
        /// empty the dialog starts from whatever path it last held. The dialog result is not
        /// checked before the path is copied back.
        /// </summary>
        private void btnBrowseResultsFolder_Click(object sender, EventArgs e)
        {
            if (ResultsFolderPath != "")
                this.browseFolderDialog.SelectedPath = this.ResultsFolderPath;

            this.browseFolderDialog.ShowDialog(this);
            this.ResultsFolderPath = this.browseFolderDialog.SelectedPath;
            this.txtResultsFolderPath.Text = this.ResultsFolderPath;
        }

        /// <summary>
        /// Returns the text after the last dot only for paths longer than seven characters that
        /// contain a dot after the first character. For example, "options.json" gives "json", while
        /// "a.json" (six characters) gives "".
        /// </summary>
        private string parseExtension(string filePath)
        {
            string extension = "";
            try
            {
                if ((filePath != null) && (filePath.Length > 7))
                {
                    if (filePath.IndexOf(".") > 0)
                    {
                        int start = filePath.LastIndexOf(".");
                        extension = filePath.Substring(start + 1);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return extension;
        }
        /// <summary>
        /// Starts in the admin folder and preselects the current file name. After a confirmed
        /// choice, InitFrmOptions reruns so the controls show the newly loaded options.
        /// </summary>
        private void btnLoad_Click(object sender, EventArgs e)
        {
            this.openFileDialog.Filter = "JSON Files|*.json|All Files|*.*";
            this.openFileDialog.InitialDirectory = GetAdminFolderForDialog();
            if (OptionsFilePath != "")
                this.openFileDialog.FileName = Path.GetFileName(OptionsFilePath);

            var r = this.openFileDialog.ShowDialog(this);

            if (r != DialogResult.Cancel)
            {
                OptionsFilePath = this.openFileDialog.FileName;
                Options = SPOptions.loadOptions(OptionsFilePath);
                this.InitFrmOptions();
            }
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            // Save passes true so the save-file dialog is shown; OK passes false, and the button's
            // DialogResult of OK then closes the form.
            SetOptions(true);
        }

        /// <summary>
        /// Normalizes the control values, pushes them into Options and the application settings,
        /// and saves settings even when no file is written.
        /// </summary>
        private void SetOptions(bool saveOptionsFile)
        {
            // Unrecognized text falls back to defaults: Light here, and 90 days in the retention
            // switch below. Listed values are written back unchanged.
            switch(this.cmbLogDepth.Text)
            {
                case "Light":
                    this.LogDepth = KLogMessage.LogDepth.Light;
                    break;
                case "Medium":
                    this.LogDepth = KLogMessage.LogDepth.Medium;
                    break;
                case "Heavy":
                    this.LogDepth = KLogMessage.LogDepth.Heavy;
                    break;
                case "Extreme":
                    this.LogDepth = KLogMessage.LogDepth.Extreme;
                    break;
                default:
                    this.LogDepth = KLogMessage.LogDepth.Light;
                    break;
            }

            switch (this.cmbLogFileRetentionDays.Text)
            {
                case "7":
                    this.LogFileRetentionDays = 7;
                    break;
                case "15":
                    this.LogFileRetentionDays = 15;
                    break;
                case "30":
                    this.LogFileRetentionDays = 30;
                    break;
                case "90":
                    this.LogFileRetentionDays = 90;
                    break;
                case "180":
                    this.LogFileRetentionDays = 180;
                    break;
                case "360":
                    this.LogFileRetentionDays = 360;
                    break;
                default:
                    this.LogFileRetentionDays = 90;
                    break;
            }

            this.LogToTheCloud = this.chkLogToTheCloud.Checked;
            this.AdminFolder = this.txtAdminFolder.Text;
            this.StoreQueryResults = this.chkStoreQueryResults.Checked;
            this.ResultsBaseFileName = this.txtResultsBaseFileName.Text;
            this.ResultsFolderPath = this.txtResultsFolderPath.Text;

            // Ensures a trailing backslash. For example, "C:\Results" becomes "C:\Results\", and
            // an empty box becomes "\".
            if (!this.ResultsFolderPath.EndsWith(@"\"))
            {
                this.ResultsFolderPath = this.ResultsFolderPath + @"\";
            }
            // Folder and base name are set on Options before ReturnResultsPath is called; its
            // result is stored in ResultsPath below.
            this.Options.ResultsFolderPath = this.ResultsFolderPath;
            this.Options.ResultsBaseFileName = this.ResultsBaseFileName;
            String resultsPath = this.Options.ReturnResultsPath();

            Options.LogDepth = LogDepth;
            Options.LogFileRetentionDays = LogFileRetentionDays;
            Options.LogToTheCloud = LogToTheCloud;
            Options.AdminFolder = AdminFolder;
            Options.StoreQueryResults = StoreQueryResults;
            Options.ResultsFolderPath = this.ResultsFolderPath;
            Options.ResultsBaseFileName = this.ResultsBaseFileName;
            Options.ResultsPath = resultsPath;
            Options.SkipFileMask = this.txtSkipFileMask.Text;

            string fileName = string.Empty;

            // Starts from the last saved options path. If no file is saved, or the dialog is
            // cancelled, that previous path is written back to settings unchanged.
            fileName = Properties.Settings.Default.OptionsFilePath;
            if (saveOptionsFile == true)
            {
                this.saveFileDialog.InitialDirectory = GetAdminFolderForDialog();
                this.saveFileDialog.FileName = fileName;
                this.saveFileDialog.Filter = "JSON Files|*.json|All Files|*.*";
                DialogResult result = this.saveFileDialog.ShowDialog(this);

                if (result == DialogResult.OK)
                {
                    fileName = this.saveFileDialog.FileName;
                    Options.saveOptions(fileName);
                }
            }

            // Every option is copied to user settings and persisted, whether or not an options
            // file was written.
            Properties.Settings.Default.OptionsFilePath = fileName;
            Properties.Settings.Default.LogDepth = KLogMessage.DeclaredName(this.LogDepth);
            Properties.Settings.Default.LogFileRetentionDays = this.LogFileRetentionDays;
            Properties.Settings.Default.LogToTheCloud = this.LogToTheCloud;
            Properties.Settings.Default.AdminFolder = this.AdminFolder;
            Properties.Settings.Default.StoreQueryResults = this.StoreQueryResults;
            Properties.Settings.Default.ResultsFolderPath = this.ResultsFolderPath;
            Properties.Settings.Default.ResultsBaseFileName = this.ResultsBaseFileName;
            Properties.Settings.Default.SkipFileMask = this.txtSkipFileMask.Text;
            Properties.Settings.Default.Save();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            SetOptions(false);
        }

        /// <summary>
        /// Determines which folder OpenFileDialog/SaveFileDialog should start in.
        /// This ensures Load/Save dialogs bootstrap from the Administration Folder.
        /// </summary>
        private string GetAdminFolderForDialog()
        {
            // A typed folder is preferred over the stored setting. Either one is used only if the
            // directory exists; otherwise empty is returned and the dialog chooses its own start
            // folder.
            var enteredPath = txtAdminFolder.Text;
            if (!string.IsNullOrWhiteSpace(enteredPath) && Directory.Exists(enteredPath))
            {
                return enteredPath;
            }

            var settingsPath = Properties.Settings.Default.AdminFolder;
            if (!string.IsNullOrWhiteSpace(settingsPath) && Directory.Exists(settingsPath))
            {
                return settingsPath;
            }

            return string.Empty;
        }
    }
}
