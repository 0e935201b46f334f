using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using ALog;
using CatalogBase;
using DILMLicense;
using DILMNotification;
using DILMUpdate;

namespace DILMDeploymentUtility
{
    public partial class frmMain : Form
    {
        #region Member Variables

        /// <summary>
        /// Passed as the second argument of every writeOneLog call in this form. The KLog writer
        /// itself is built with logTarget instead, so the two fields feed different parameters.
        /// </summary>
        private const string cloudLogTarget = "http://telemetry.suite-vendor.example/tables/CatalogCompareTelemetry";

        /// <summary>
        /// Built by setConnection or setConnectionString from the server and database boxes, or
        /// taken from the sign-in dialog for names containing .database.windows.net. It is emptied
        /// again on failure, on cancel and by resetConnectionAttributes.
        /// </summary>
        private string connectionString = string.Empty;
        /// <summary>
        /// Filled only from the sign-in dialog's UserName; every other path leaves it empty.
        /// </summary>
        private string userName = string.Empty;
        /// <summary>
        /// Set and cleared at the same points as userName.
        /// </summary>
        private string password = string.Empty;
        /// <summary>
        /// Handed to the KLog constructor in InitLog and startNewLog, together with
        /// opt.LogToTheCloud.
        /// </summary>
        private string logTarget = "http://telemetry.suite-vendor.example/tables/DILMDeploymentUtilityTelemetry";
        /// <summary>
        /// Read from settings in InitOptions and menuMainViewOptions_Click, replaced when the
        /// options are saved to a file in updateOptions, and written back to settings on closing.
        /// </summary>
        private string optionsFilePath = string.Empty;
        /// <summary>
        /// The package extension without its dot, as parseExtension returns it, for example catpac.
        /// It picks the tree layout in populateList, the default database in OpenFile and
        /// artifactType when a run starts. The tests against it are case-sensitive, so CATPAC takes
        /// the other branches.
        /// </summary>
        private string fileType = "";
        /// <summary>
        /// Set to catalog for catpac and fwpac packages and to folder otherwise when a run starts.
        /// It appears only in the audit line written when the run ends.
        /// </summary>
        private string artifactType = "";
        /// <summary>
        /// Shared progress text. OpenFile writes the loaded count into it. executeFile,
        /// executeCatalog and the folder paths rewrite it as (done of total), for example (3 of
        /// 12).
        /// </summary>
        private string countStr = "";
        /// <summary>
        /// The node last clicked or toggled. respondToCheck, tvFiles_NodeMouseClick and setNode set
        /// it, and the Open... context item reads its Tag.
        /// </summary>
        private TreeNode selected = null;
        /// <summary>
        /// True while respondToCheck is changing other nodes. Each Checked change it makes raises
        /// AfterCheck again, and this flag makes those nested events return at once instead of
        /// propagating further.
        /// </summary>
        private bool recursion = false;
        /// <summary>
        /// Set to 16 by 16 before each LoadImages call, the size the image list is then built with.
        /// </summary>
        private Size IconSize { get; set; }

        //Sql database objects
        private SqlConnection connection;
        //CatalogFolders contains Catalog Folder Files
        private CatalogFolders folders;
        //Catalogs contains CatalogFolders
        private Catalogs catalogs;

        /// <summary>
        /// The frmStart splash screen will open before the frmMain form opens.
        /// </summary>
        private frmStart st;


        //Logging variables
        private string logFilePath;
        /// <summary>
        /// The active log writer. InitLog replaces it on each call, which is how startNewLog
        /// switches to a new file.
        /// </summary>
        private ALog.KLog klog;
        /// <summary>
        /// sourceClass through klm are scratch fields shared by almost every method. Each logging
        /// block assigns them and builds a KLogMessage, so after a call the values belong to
        /// whichever method logged last. logOptions even reads msg as it was left.
        /// </summary>
        private string sourceClass;
        private string logFileFolder;
        /// <summary>
        /// Composed in InitLog as the product name without spaces, _v, the version, an underscore,
        /// a timestamp and .log.
        /// </summary>
        private string logFileName;
        private string method;
        private string msg;
        private KLogMessage.EventType eventtype;
        private KLogMessage.LevelType level;
        private KLogMessage klm = null;

        //Deployment Utility variables
        private SPOptions opt;
        /// <summary>
        /// Seeded from settings here and read again from settings by writeArtifacts and
        /// execArtifacts, which also store the chosen paths back.
        /// </summary>
        private string executorFilePath = Properties.Settings.Default.executorFilePath;
        private string executorExePath = Properties.Settings.Default.executorExePath;
        /// <summary>
        /// executeCatalog counts files in a run and, after every 10, writes the gathered output and
        /// refreshes the status line.
        /// </summary>
        private int scriptBatchSize = 10;
        /// <summary>
        /// Set to opt.ResultsPath when a run starts with query results stored. Every
        /// writePrintOutput call during the run targets this path.
        /// </summary>
        private string resultsLogFile = string.Empty;
        /// <summary>
        /// Raised by setConnection or setConnectionString when the sign-in dialog is cancelled. It
        /// stays set until btnExecute_Click or testConnectionClick notices it and clears it. While
        /// it is set, setConnection opens nothing.
        /// </summary>
        private bool cancelConnectionOperation = false;

        /// <summary>
        /// Collects the print output of the executed scripts.
        /// </summary>
        public static StringBuilder PrintOutput { get; set; }

        //executeCatalog function main vars
        private System.DateTime clock;
        /// <summary>
        /// Number of checked leaf nodes with a Tag, recomputed by CountArtifacts.
        /// BatchScriptsRecursive picks leaves by the same rule, so right after both run this equals
        /// the length of the list a run deploys.
        /// </summary>
        private int artifactsCount = 0;
        /// <summary>
        /// Reset to 0 when a run starts and raised by executeFile only when an ISPAC or SQL file
        /// deploys, so it counts successes rather than scripts attempted.
        /// </summary>
        private int artifactsSoFar = 0;
        /// <summary>
        /// Filled by batchFolderScripts with one FolderBatch per folder that has checked items.
        /// </summary>
        private List<FolderBatch> scriptFolderBatch;
        /// <summary>
        /// Flat list of the Tag paths of checked leaves, rebuilt by batchScripts in the tree's
        /// current order. That order is the deployment order.
        /// </summary>
        private List<string> scriptBatch;

        // Background deployment worker
        private BackgroundWorker deploymentWorker = null;
        /// <summary>
        /// True from the moment the worker is started until RunWorkerCompleted. While it is true,
        /// the Execute button acts as Cancel.
        /// </summary>
        private bool _isDeploying = false;
        /// <summary>
        /// Zeroed when a run starts and copied from the worker's own counters at the end of DoWork.
        /// A cancelled run returns before that copy, so these keep their zero values.
        /// </summary>
        private int _deploymentErrors = 0;
        /// <summary>
        /// Read only by RunWorkerCompleted, to build the skipped part of the summary line.
        /// </summary>
        private int _deploymentSkips = 0;
        /// <summary>
        /// Copied from the server box at run start and by the executeFiles and executeCatalog
        /// paths. The SQL error mapping names this server when a project folder cannot be found.
        /// </summary>
        private string _targetServerName = string.Empty;

        // Encryption salt for the license configuration
        private string dilmSuiteApplicationEncryptionSalt;

        /// <summary>
        /// Product registration GUID (retrieved from the database)
        /// </summary>
        private Guid? productRegistrationGuid = null;

        /// <summary>
        /// Used as the product key for the license configuration, the registration lookup and the
        /// notification and update checkers.
        /// </summary>
        private string dilmSuiteProductName = Application.ProductName;
        /// <summary>
        /// Connected or Not Connected, set by returnDILMSuiteDBConnectionStatus during the splash.
        /// InitializeStatusStrip shows it later in the status bar.
        /// </summary>
        private string dilmSuiteDbConnectionStatus = "Not Connected";

        //Subscription variables
        private ApiCredential apiCredential;
        /// <summary>
        /// Created by configureAPIcredentials when the credentials file loads, and passed on to
        /// displaySubscriptionForm.
        /// </summary>
        private WooCommerceSubscriptionManager manager;
        /// <summary>
        /// The subscription found for the stored order id and e-mail, or null.
        /// checkProductRegistrationAsync returns true without registering while it is null or has
        /// no positive Id.
        /// </summary>
        private WooSubscription subscription;

        #endregion
        #region frmMain 

        /// <summary>
        /// The order of steps matters. opt must exist before InitLog, which reads its cloud and
        /// depth settings, and the log must exist before the first writeOneLog. The splash, which
        /// blocks for about two seconds, runs before the designer controls are built.
        /// </summary>
        public frmMain()
        {
            //Get the encryption salt and intialize DILMSuite Configuration
            dilmSuiteApplicationEncryptionSalt = System.Configuration.ConfigurationManager.AppSettings["dilmSuiteEncryptionSalt"];
            // The salt is read from the dilmSuiteEncryptionSalt appSettings key.
            // ConfigurationManager yields null when that key is absent, and null is then what gets
            // passed on.
            DILMLicenseConfig.Initialize(dilmSuiteProductName, dilmSuiteApplicationEncryptionSalt);

            //Create New Options
            opt = new SPOptions(90, KLogMessage.LogDepth.LogLight); //This will set defaults.

            //Initialize frmMain
            InitLog();

            // These values go into the first log entry. The next method that logs overwrites the
            // fields.
            sourceClass = "frmMain";
            method = "frmMain";
            msg = "Application Starting";
            level = KLogMessage.LevelType.LOGALWAYS;
            eventtype = KLogMessage.EventType.Informational;
            klm = new KLogMessage(sourceClass: sourceClass,
            method: method, message: msg, level: level, eventType: eventtype,
            applicationName: Application.ProductName,
            applicationVersion: Application.ProductVersion,
            logDepth: opt.LogDepth);
            // Writes the Application Starting entry to the file InitLog has just opened.
            klog.writeOneLog(klm, cloudLogTarget);

            //Open the splash screen while the main dialog loads behind it.
            st = new frmStart();
            // Shows the splash, looks up the registration GUID and sleeps two seconds before
            // InitializeComponent runs, so the main window can only appear after that.
            showFrmStart();

            //This call is required by the Windows Form Designer.
            InitializeComponent();

            // Initialize background worker for async deployment
            deploymentWorker = new BackgroundWorker();
            // Needed for ReportProgress, which BackgroundWorker refuses with
            // InvalidOperationException when reporting is off. DoWork reports once or twice per
            // script.
            deploymentWorker.WorkerReportsProgress = true;
            // Needed for the CancelAsync call the Execute button makes mid-run. Without it,
            // CancelAsync throws InvalidOperationException.
            deploymentWorker.WorkerSupportsCancellation = true;
            // DoWork runs on a thread-pool thread. ProgressChanged and RunWorkerCompleted are
            // raised back on the UI thread that started the worker, and they are the handlers that
            // update the tree and status box.
            deploymentWorker.DoWork += new DoWorkEventHandler(deploymentWorker_DoWork);
            deploymentWorker.ProgressChanged += new ProgressChangedEventHandler(deploymentWorker_ProgressChanged);
            deploymentWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(deploymentWorker_RunWorkerCompleted);

            this.BringToFront();
        }

        /// <summary>
        /// Opens the Start form while frmMain completes loading.
        /// </summary>
        private void showFrmStart()
        {
            //set the title of the splash screen
            st.Text = Application.ProductName + " v" + Application.ProductVersion;
            // Product and Version fill the splash labels. The About box reuses frmStart with the
            // version given without the v prefix.
            st.Product = Application.ProductName;
            st.Version = "v" + Application.ProductVersion;
            st.Copyright = AssemblyCopyright;
            st.CompanyName = Application.CompanyName;
            // Shown first while the registration lookup below runs, then replaced by that lookup's
            // result.
            st.Status = "Connecting to DilmSuiteDB...";

            //set the splash screen to display the startup form
            st.IsSplash = true;
            // Show, Refresh and DoEvents force the splash to paint now, before the blocking
            // registration lookup takes over the UI thread.
            st.Show();
            st.Refresh();
            Application.DoEvents();

            // Check registration status from database (dilmSuiteDb) - Simple blocking call
            st.Status = returnDILMSuiteDBConnectionStatus();
            // Shown and refreshed again, and its pending messages run, so the splash paints the
            // registration result before the sleep, during which no messages are pumped.
            st.Show();
            st.Refresh();
            Application.DoEvents();

            //pause the app on the startup form for 2 seconds so it can be seen.
            System.Threading.Thread.Sleep(2000);

            //close the splash screen
            st.Close();
        }

        /// <summary>
        /// Checks product registration status in dilmSuiteDb and returns display string.
        /// </summary>
        private string returnDILMSuiteDBConnectionStatus()
        {
            // GetProductGuid returns a nullable GUID for this product; a value counts as Connected
            // and no value as Not Connected. Calling this method again, as the About box does,
            // refreshes productRegistrationGuid and the status field as a side effect.
            productRegistrationGuid = SPUtil.GetProductGuid(dilmSuiteProductName);
            dilmSuiteDbConnectionStatus = (productRegistrationGuid.HasValue) ? "Connected" : "Not Connected";
            // For example DilmSuiteDB: Connected, the text the splash and About box show.
            return "DilmSuiteDB: " + dilmSuiteDbConnectionStatus;
        }

        /// <summary>
        /// Initialize the logging
        /// </summary>
        private void InitLog()
        {
            // The scratch fields are reset here because InitLog also runs from startNewLog.
            sourceClass = "frmMain";
            method = "InitLog";
            msg = "Starting";
            level = KLogMessage.LevelType.LOGALWAYS;
            eventtype = KLogMessage.EventType.Informational;
            // Log files go into the user's profile folder.
            logFileFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            // The timestamp uses yyyyMMddHmmss, whose hour has no leading zero, so names made
            // before ten o'clock have one digit fewer there. Names differ only by the second, so
            // two logs started within the same second share a name.
            logFileName = Application.ProductName.Replace(" ", "") + "_v" + Application.ProductVersion + "_" + System.DateTime.Now.ToString("yyyyMMddHmmss") + ".log";
            // Kept for View Log and for startNewLog's report of the previous path. It is joined
            // with a backslash, so the folder is expected without a trailing separator.
            logFilePath = logFileFolder + "\\" + logFileName;
            // Built with opt.LogToTheCloud as it is at this moment. In the constructor opt still
            // holds the SPOptions defaults, because InitOptions loads the saved settings only
            // later, during Load.
            klog = new ALog.KLog(logFileFolder, logFileName, opt.LogToTheCloud, logTarget, Application.ProductName, Application.ProductVersion);
            // Make sure we have a KLogMessage to work with
            if (klm == null)
            {
                // klm is null only on the first call, from the constructor. On later calls the
                // existing message object is reused and only its Message changes, so the header
                // entries keep the class, method and level of whatever was logged last.
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype,
                applicationName: Application.ProductName,
                applicationVersion: Application.ProductVersion,
                logDepth: opt.LogDepth);
            }
            // Write the header messages to the log
            msg = "Log Initialized. Log Path: " + logFilePath;
            // Two header entries follow: the log path, then opt.ToString() as a dump of the
            // current options.
            klm.Message = msg;
            klog.writeOneLog(klm, cloudLogTarget);
            klm.Message = opt.ToString();
            klog.writeOneLog(klm, cloudLogTarget);
        }

        /// <summary>
        /// Initialize the main form
        /// </summary>
        private void InitFrmMain()
        {
            // Entry and exit of this method are logged at LogLight depth, whatever opt.LogDepth
            // is.
            method = "InitFrmMain";
            msg = "Starting";
            eventtype = KLogMessage.EventType.Entrance;
            level = KLogMessage.LevelType.LOGALWAYS;
            klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype,
                logDepth: KLogMessage.LogDepth.LogLight);
            klog.writeOneLog(klm, cloudLogTarget);

            //Set event handlers
            tvFiles.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.tvFiles_NodeMouseClick);
            // These handlers are attached here rather than in InitializeComponent, once per Load,
            // so the Execute button's Click is live only after Load has run.
            txtServer.KeyDown += new KeyEventHandler(txtServer_KeyDown);
            btnExecute.Click += new System.EventHandler(this.btnExecute_Click);

            //Restore prior settings
            int width = Properties.Settings.Default.frmMainWidth;
            // Saved by frmMain_Closing. On a first run the settings hold their defaults, and the
            // clamps below decide the size.
            int height = Properties.Settings.Default.frmMainHeight;
            int left = Properties.Settings.Default.frmMainLeft;
            int top = Properties.Settings.Default.frmMainTop;
            int state = Properties.Settings.Default.frmMainState;

            //ensure minimum width & height.
            if (width <= 860)
            {
                // Minimum width 860: a stored width of 0 or 500 becomes 860, while 861 is kept.
                width = 860;
            }
            this.Width = width;

            if (height <= 543)
            {
                // Minimum height 543, applied the same way as the width.
                height = 543;
            }
            this.Height = height;

            // Only negative positions are corrected. A window closed while minimized stores the
            // large negative coordinates Windows reports for it, and this clamp pulls such values
            // back to 0.
            if (left < 0)
            {
                left = 0;
            }
            this.Left = left;

            if (top < 0)
            {
                top = 0;
            }
            this.Top = top;

            // State 1, saved while minimized, reopens as Normal, so the form never starts
            // minimized. State 2 reopens maximized, and any other value leaves the designer
            // default.
            switch (state)
            {
                case 0: this.WindowState = FormWindowState.Normal; break;
                case 1: this.WindowState = FormWindowState.Normal; break;
                case 2: this.WindowState = FormWindowState.Maximized; break;
                default: break;
            }

            // The constructor already creates opt; this guard builds a fresh SPOptions only if it
            // is still null.
            if (opt == null)
            {
                opt = new SPOptions();
            }

            //Retrieve the Catalog Compare Options
            InitOptions();

            method = "InitFrmMain";
            msg = "Completed.";
            eventtype = KLogMessage.EventType.Entrance;
            level = KLogMessage.LevelType.LOGALWAYS;
            klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype,
                logDepth: KLogMessage.LogDepth.LogLight);
            klog.writeOneLog(klm, cloudLogTarget);
        }

        /// <summary>
        /// Get the options specified in the app.config file. 
        /// </summary>
        private void InitOptions()
        {
            // Maps the saved depth name to the enum. Any unknown or empty name falls back to
            // LogLight; the match is case-sensitive, so Heavy gives LogHeavy but heavy gives
            // LogLight.
            switch (Properties.Settings.Default.LogDepth)
            {
                case "Light": opt.LogDepth = KLogMessage.LogDepth.LogLight; break;
                case "Medium": opt.LogDepth = KLogMessage.LogDepth.LogMedium; break;
                case "Heavy": opt.LogDepth = KLogMessage.LogDepth.LogHeavy; break;
                case "Extreme": opt.LogDepth = KLogMessage.LogDepth.LogExtreme; break;
                default: opt.LogDepth = KLogMessage.LogDepth.LogLight; break;
            }
            opt.LogFileRetentionDays = Properties.Settings.Default.LogFileRetentionDays;
            opt.LogToTheCloud = Properties.Settings.Default.LogToTheCloud;
            opt.AdminFolder = Properties.Settings.Default.AdminFolder;
            opt.StoreQueryResults = Properties.Settings.Default.StoreQueryResults;
            opt.ResultsFolderPath = Properties.Settings.Default.ResultsFolderPath;
            opt.ResultsBaseFileName = Properties.Settings.Default.ResultsBaseFileName;
            opt.SkipFileMask = Properties.Settings.Default.SkipFileMask;
            // Computed after ResultsFolderPath and ResultsBaseFileName are assigned, so
            // ReturnResultsPath works from the values just loaded.
            opt.ResultsPath = opt.ReturnResultsPath();
            // optionsFilePath lives outside opt and is loaded separately.
            optionsFilePath = Properties.Settings.Default.OptionsFilePath;
        }

        #endregion
        #region Event Handlers

        /// <summary>
        /// Form load event handler - Make these calls AFTER the main form has opened
        /// </summary>
        private async void frmMain_Load(object sender, EventArgs e)
        {
            // Every step of Load runs inside this try, so a startup failure ends Load at the catch
            // below with a message box. Later steps do not run then.
            try
            {
                method = "frmMain_Load";
                msg = "Starting";
                eventtype = KLogMessage.EventType.Informational;
                level = KLogMessage.LevelType.LOGALWAYS;
                if (opt.LogDepth >= KLogMessage.LogDepth.LogLight)
                {
                    klm = new KLogMessage(sourceClass: sourceClass,
                    method: method, message: msg, level: level, eventType: eventtype,
                    applicationName: Application.ProductName,
                    applicationVersion: Application.ProductVersion,
                    logDepth: opt.LogDepth);
                    klog.writeOneLog(klm, cloudLogTarget);
                }

                //get the path of the project file from the args during a file assocation installation
                string[] args = Environment.GetCommandLineArgs();
                // Element 0 of GetCommandLineArgs is the program itself. The loop takes only
                // element 1, the package path a file association passes, and ignores any further
                // arguments.
                int nArgs = 0;
                string inFilePath = string.Empty;
                string inFolder = string.Empty;
                foreach (string arg in args)
                {
                    if (nArgs == 1)
                    {
                        inFilePath = args[1];
                        //Get the path to the project folder
                        inFolder = Path.GetDirectoryName(inFilePath);
                        Properties.Settings.Default.Save();
                    }
                    nArgs++;
                }

                string version = "v" + Application.ProductVersion;
                // VersionNote comes from settings and is used only in the Initializing log line
                // below.
                string _VersionNote = Properties.Settings.Default.VersionNote;

                string versionNote = Application.ProductName + " " + _VersionNote;

                //Set the cursor to "WaitCursor"
                this.Cursor = Cursors.WaitCursor;
                // Update repaints now so the wait cursor shows during the synchronous setup that
                // follows.
                this.Update();

                //Initialize frmMain list views etc
                InitFrmMain();

                //Set the text for frmMain
                this.Text = Application.ProductName;

                // Reuses level and method from the start of Load; only the message and event type
                // change.
                msg = "Initializing " + versionNote;
                eventtype = KLogMessage.EventType.Informational;
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype);
                klog.writeOneLog(klm, cloudLogTarget);

                //Create Registry Entries for .catpac, .sccpac, and .fwpac format
                if (System.Diagnostics.Debugger.IsAttached == false)
                {
                    //Register Executable to the .catpac, .sccpac, .sfmpac, and .fwpac file extension
                    string associatedAppPath = System.Windows.Forms.Application.ExecutablePath;
                    // Registration runs only when no debugger is attached. Each InitReg call
                    // associates one extension with this executable; the four extensions are the
                    // package kinds the Open dialog lists.
                    string extension = ".sccpac";
                    InitReg(extension, associatedAppPath);
                    associatedAppPath = System.Windows.Forms.Application.ExecutablePath;
                    extension = ".sfmpac";
                    InitReg(extension, associatedAppPath);
                    associatedAppPath = System.Windows.Forms.Application.ExecutablePath;
                    extension = ".catpac";
                    InitReg(extension, associatedAppPath);
                    associatedAppPath = System.Windows.Forms.Application.ExecutablePath;
                    extension = ".fwpac";
                    InitReg(extension, associatedAppPath);
                }

                // Initialize status strip
                InitializeStatusStrip();
                //the connection status was already checked.
                this.txtStatus.Text = Application.ProductName + ": Ready.";
                // SelectionLength 0 leaves the read-only status text unselected.
                this.txtStatus.SelectionLength = 0;

                //Set the cursor back to the "Default" cursor
                this.Cursor = Cursors.Default;
                this.Update();

                // Start checking for active notifications after the main form has loaded
                if (!productRegistrationGuid.HasValue)
                {
                    // From here on productRegistrationGuid always has a value, Guid.Empty when the
                    // splash lookup found none. The HasValue guards in StartNotificationChecker
                    // and StartUpdateChecker therefore pass, and both checkers start with that
                    // value.
                    productRegistrationGuid = Guid.Empty;
                }

                // Start notification checking
                StartNotificationChecker();
                // Both checkers are started with true. Their handlers marshal back to the UI
                // thread with Invoke before touching controls.
                StartUpdateChecker();

                //load the file in the passed args if present
                if (inFilePath != string.Empty)
                {
                    //Determine whether we are loading a catalog or folder PAC
                    fileType = parseExtension(inFilePath);

                    // Catalog packages (sccpac, catpac) always target SSISDB, so the database box
                    // is filled and locked. For other kinds it is unlocked, but unlike OpenFile no
                    // default name is put in.
                    if (fileType == "sccpac" || fileType == "catpac")
                    {
                        txtDatabase.Text = "SSISDB";
                        txtDatabase.ReadOnly = true;
                    }
                    else
                    {
                        txtDatabase.ReadOnly = false;
                    }
                    // LoadFile fills txtPACFile, which populateList reads as the archive path. No
                    // artifact count is shown on this path; the status stays Ready.
                    LoadFile(inFilePath, fileType);
                }

                method = "frmMain_Load";
                msg = "Application Started.";
                eventtype = KLogMessage.EventType.Informational;
                level = KLogMessage.LevelType.LOGALWAYS;
                if (opt.LogDepth >= KLogMessage.LogDepth.LogLight)
                {
                    klm = new KLogMessage(sourceClass: sourceClass,
                    method: method, message: msg, level: level, eventType: eventtype,
                    applicationName: Application.ProductName,
                    applicationVersion: Application.ProductVersion,
                    logDepth: opt.LogDepth);
                    klog.writeOneLog(klm, cloudLogTarget);
                }

                //move the cursor to the initial control when frmMain loads
                this.txtStatus.SelectionLength = 0;
            }
            catch (Exception ex)
            {
                // Shows the message of whichever startup step threw.
                CenteredMessageBox.Show(this, 
                    "An error occurred during application startup:\n\n" + ex.Message,
                    "Startup Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Form close event handler
        /// </summary>
        private void frmMain_Closing(object sender, System.EventArgs e)
        {
            // Local variables keep the shared logging fields untouched while the form closes.
            string closingMethod = "frmMain_Closing";
            string closingMsg = "Application Stopping";
            KLogMessage.EventType closingEventType = KLogMessage.EventType.LogAlways;
            KLogMessage.LevelType closingLevel = KLogMessage.LevelType.LOGALWAYS;
            KLogMessage closingKlm = new KLogMessage(sourceClass: sourceClass,
            method: closingMethod, message: closingMsg, level: closingLevel, eventType: closingEventType);
            klog.writeOneLog(closingKlm, cloudLogTarget);

            // Stop notification checker
            notificationChecker?.Dispose();

            // Stop update checker
            updateChecker?.Dispose();

            //Set the frmMain position and size settings
            int state = 0;

            // Maps the window state to the numbers InitFrmMain reads back: 0 normal, 1 minimized,
            // 2 maximized.
            switch (this.WindowState)
            {
                case FormWindowState.Normal: state = 0; break;
                case FormWindowState.Minimized: state = 1; break;
                case FormWindowState.Maximized: state = 2; break;
                default: state = 0; break;
            }

            Properties.Settings.Default.frmMainState = state;

            // Bounds are saved only when not maximized, so a maximized window keeps the normal
            // bounds of an earlier session for when it is restored. A minimized window's bounds
            // are saved as they are, and the clamps in InitFrmMain correct them next time.
            if (state != 2) //not maximized
            {
                Properties.Settings.Default.frmMainWidth = this.Width;
                Properties.Settings.Default.frmMainHeight = this.Height;
                Properties.Settings.Default.frmMainLeft = this.Left;
                Properties.Settings.Default.frmMainTop = this.Top;
            }

            //Save the Upload Options
            Properties.Settings.Default.LogDepth = KLogMessage.DeclaredName(opt.LogDepth);
            Properties.Settings.Default.LogFileRetentionDays = opt.LogFileRetentionDays;
            Properties.Settings.Default.LogToTheCloud = opt.LogToTheCloud;
            Properties.Settings.Default.StoreQueryResults = opt.StoreQueryResults;
            Properties.Settings.Default.ResultsFolderPath = opt.ResultsFolderPath;
            Properties.Settings.Default.ResultsBaseFileName = opt.ResultsBaseFileName;
            Properties.Settings.Default.OptionsFilePath = optionsFilePath;
            // One Save persists the window and option values written above.
            Properties.Settings.Default.Save();
        }
        #endregion
        #region Load Pac File

        private void btnLoadPACFile_Click(object sender, EventArgs e)
        {
            OpenFile();
        }

        private void OpenFile()
        {
            // Starts in the folder of the last package opened, stored as PACFolder.
            string inFilePath = Properties.Settings.Default.PACFolder;

            openPACFileDialog.InitialDirectory = inFilePath;
            // execArtifacts reuses the same dialog with an EXE filter, so the filter and file name
            // are set again on every open.
            openPACFileDialog.Filter = "DILM PAC Files (*.sccpac;*.sfmpac;*.catpac;*.fwpac) Files|*.sccpac;*.sfmpac;*.catpac;*.fwpac|All Files|*.*";
            openPACFileDialog.FileName = "";
            if (openPACFileDialog.ShowDialog(this) == DialogResult.OK)
            {
                fileType = parseExtension(openPACFileDialog.FileName);

                // Catalog package kinds lock the database box to SSISDB. All other kinds reset it
                // to Framework25 and leave it editable.
                if (fileType == "sccpac" || fileType == "catpac")
                {
                    txtDatabase.Text = "SSISDB";
                    txtDatabase.ReadOnly = true;
                }
                else
                {
                    txtDatabase.Text = "Framework25";
                    txtDatabase.ReadOnly = false;
                }
                // Only the folder is remembered, as the next dialog's starting point.
                inFilePath = Path.GetDirectoryName(openPACFileDialog.FileName);
                Properties.Settings.Default.PACFolder = inFilePath;
                Properties.Settings.Default.Save();
                LoadFile(openPACFileDialog.FileName, fileType);
                // Counts checked leaves with a Tag. After a fresh load every node is checked, so
                // this is the number of artifacts in the package.
                countStr = CountArtifacts().ToString() + " artifacts loaded.";
                // The first root's text names the package in the status line: catalog for catpac,
                // framework for fwpac and folder for other kinds, for example "12 artifacts
                // loaded. for catalog Sales".
                if (tvFiles.Nodes.Count > 0)
                {
                    if (fileType == "catpac" || fileType == "fwpac")
                    {
                        if (fileType == "catpac")
                            txtStatus.Text = countStr + " for catalog " + tvFiles.Nodes[0].Text;
                        else
                            txtStatus.Text = countStr + " for framework " + tvFiles.Nodes[0].Text;
                    }
                    else
                        txtStatus.Text = countStr + " for folder " + tvFiles.Nodes[0].Text;
                }
                // Moves focus to the server box, the next field to fill before a run.
                txtServer.Focus();
            }
            else
            {
                // A cancelled dialog clears the path box but leaves the tree from the previous
                // load in place.
                txtPACFile.Text = "";
            }
        }

        /// <summary>
        /// Count the number of checked artifacts to be processed.
        /// </summary>
        private int CountArtifacts()
        {
            // Reset before the walk, because CountArtifactsRecursive only increments the field.
            artifactsCount = 0;
            CountArtifactsRecursive(tvFiles.Nodes);
            return artifactsCount;
        }

        private void CountArtifactsRecursive(TreeNodeCollection nodes)
        {
            // A node with children is never counted itself. Only leaves count, and only when
            // checked and carrying a Tag. For a catalog with two folders of three files each and
            // one file unchecked, the count is 5.
            foreach (TreeNode node in nodes)
            {
                if (node.Nodes != null && node.Nodes.Count > 0)
                {
                    CountArtifactsRecursive(node.Nodes);
                }
                else if (node.Checked && node.Tag != null)
                {
                    artifactsCount++;
                }
            }
        }

        /// <summary>
        /// Enumerate all currently confirmed checked artifacts in the treeview.
        /// The Server name is output to the first index, followed by each artifact name and
        /// batch folder for audit purposes.
        /// </summary>
        /// <returns></returns>
        private StringBuilder EnumerateArtifacts()
        {
            // Produces a pipe-separated string: the server name, then each checked item two levels
            // below the first root. For server SRV and checked items A.sql and B.ispac it yields
            // SRV|A.sql|B.ispac; with nothing checked it yields just SRV. An empty tree makes
            // Nodes[0] throw.
            StringBuilder sb = new StringBuilder();
            //add the server name as the first index
            sb.Append(txtServer.Text + "|");
            //add each checked artifact and its folder container
            foreach (TreeNode n in tvFiles.Nodes[0].Nodes)
            {
                if (n.Nodes != null)
                {
                    if (n.Nodes.Count > 0)
                    {
                        foreach (TreeNode c in n.Nodes)
                        {
                            if (c.Checked)
                            {
                                // Relies on every checked grandchild having a Tag; returnNodes
                                // gives each artifact its path.
                                sb.Append(c.Tag.ToString() + "|");
                            }
                        }
                    }
                }
            }

            //remove the last separator
            sb.Remove(sb.Length - 1, 1);

            return sb;
        }

        /// <summary>
        /// Write the artifacts to a txt file that is passed to the executor.
        /// </summary>
        private void writeArtifacts(StringBuilder artifacts)
        {
            try
            {
                // Re-reads the stored path so the dialog offers the last executor file.
                executorFilePath = DILMDeploymentUtility.Properties.Settings.Default.executorFilePath;
                saveFileDialog.InitialDirectory = DILMDeploymentUtility.Properties.Settings.Default.executorFileInitDir;
                saveFileDialog.FileName = executorFilePath;
                saveFileDialog.Filter = saveFileDialog.Filter = "Text Files|*.txt|All Files|*.*";
                if (saveFileDialog.ShowDialog(this) == DialogResult.OK)
                {
                    // The chosen file is deleted and recreated, so its content is exactly the
                    // artifact string.
                    executorFilePath = saveFileDialog.FileName;
                    if (File.Exists(executorFilePath))
                    {
                        File.Delete(executorFilePath);
                    }

                    using (StreamWriter sw = File.CreateText(executorFilePath))
                    {
                        sw.Write(artifacts.ToString());
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                // This finally block runs after a cancelled dialog and after any swallowed error
                // too, so the settings are saved on every call. executorFileInitDir receives the
                // dialog's FileName, a full file path.
                DILMDeploymentUtility.Properties.Settings.Default.executorFileInitDir = saveFileDialog.FileName;
                DILMDeploymentUtility.Properties.Settings.Default.executorFilePath = executorFilePath;
                DILMDeploymentUtility.Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Check for the executor exe and if found call it.
        /// </summary>
        private void execArtifacts()
        {
            // Both paths are re-read from settings, which writeArtifacts has just saved when this
            // is reached through callExecutor.
            executorFilePath = DILMDeploymentUtility.Properties.Settings.Default.executorFilePath;
            executorExePath = DILMDeploymentUtility.Properties.Settings.Default.executorExePath;
            // When no executor is configured, the user is asked for one through the PAC open
            // dialog with an EXE filter. A cancel leaves the path empty, and the File.Exists test
            // below then skips the launch.
            if (executorExePath == "")
            {
                openPACFileDialog.InitialDirectory = System.Windows.Forms.Application.ExecutablePath;
                openPACFileDialog.Filter = "EXE Files|*.exe|All Files|*.*";
                if (openPACFileDialog.ShowDialog(this) == DialogResult.OK)
                {
                    executorExePath = openPACFileDialog.FileName;
                    DILMDeploymentUtility.Properties.Settings.Default.executorExePath = executorExePath;
                    DILMDeploymentUtility.Properties.Settings.Default.Save();
                }
            }
            // The executor receives the artifact file path as its whole argument string, and
            // WaitForExit blocks the UI thread until the executor ends.
            if (File.Exists(executorExePath))
            {
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
                psi.Arguments = executorFilePath;
                psi.FileName = executorExePath;
                psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
                psi.CreateNoWindow = true;
                using (System.Diagnostics.Process proc = System.Diagnostics.Process.Start(psi))
                {
                    proc.WaitForExit();
                    // Retrieve the app's exit code
                    int exitCode = proc.ExitCode;
                }
            }
        }

        /// <summary>
        /// Parse the PAC file extension
        /// </summary>
        /// <param name="filePath">The PAC file path</param>
        /// <returns>The extension. Ex. The return will be sccpac for a CAT file or sfmpac for a SFM file</returns>
        private string parseExtension(string filePath)
        {
            // Returns the text after the last dot, for example catpac from C:\pac\Sales.catpac.
            // Paths of 7 characters or fewer, and paths whose only dot is at index 0, give an
            // empty string. A dot in a folder name when the file name has none returns the rest
            // after it, such as 2\file from C:\v1.2\file.
            string returnString = "";
            try
            {
                if (filePath != null)
                {
                    if (filePath.Length > 7)
                    {
                        if (filePath.IndexOf(".") > 0)
                        {
                            int nDot = filePath.LastIndexOf(".");
                            returnString = filePath.Substring(nDot + 1);
                        }
                    }
                }
            }
            catch (Exception ex) { throw ex; }
            return returnString;
        }

        /// <summary>
        /// Parse the Catalog name
        /// </summary>
        /// <param name="filePath">The PAC file path</param>
        /// <returns>The Catalog name.</returns>
        private string parseCatalogName(string filePath)
        {
            // Takes the file name between the last path separator and the last dot:
            // "C:\pac\Sales.catpac" gives "Sales". With no separator the name starts at index 0.
            // If the last dot lies before the last separator, the result is "".
            string returnString = "";
            try
            {
                if (filePath != null)
                {
                    // Paths of two characters or fewer, and those without a dot after index 0,
                    // return an empty string.
                    if (filePath.Length > 2)
                    {
                        if (filePath.IndexOf(".") > 0)
                        {
                            int from = filePath.LastIndexOfAny(new[] { '\\', '/' }) + 1;
                            int to = filePath.LastIndexOf(".");
                            if (to > from)
                            {
                                int last = to - from;
                                returnString = filePath.Substring(from, last);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { throw ex; }
            return returnString;
        }

        /// <summary>
        /// Open folder
        /// </summary>
        private void OpenFolder()
        {
            string inFilePath = Properties.Settings.Default.PACFolder;

            openPACFolderDialog.RootFolder = Environment.SpecialFolder.MyComputer;
            openPACFolderDialog.SelectedPath = inFilePath;
            if (openPACFolderDialog.ShowDialog(this) == DialogResult.OK)
            {
                // GetDirectoryName of the selected folder yields its parent, so PACFolder stores
                // one level up: selecting C:\pac\Sales stores C:\pac. The selected folder itself
                // is what gets loaded.
                inFilePath = Path.GetDirectoryName(openPACFolderDialog.SelectedPath);
                Properties.Settings.Default.PACFolder = inFilePath;
                Properties.Settings.Default.Save();
                LoadFiles(openPACFolderDialog.SelectedPath);
            }
            else
                txtPACFile.Text = "";
        }


        /// <summary>
        /// Open the CAT file and iterate through it.
        /// Expand the nodes and convert each file to it's respective Class.
        /// </summary>
        /// <param name="path">The path of the PAC file to be opened.</param>
        /// <returns>True for success</returns>
        private bool LoadFile(string path, string fileType)
        {
            bool returnBool = false;
            try
            {
                // Must come before populateList, which reads the archive path back from
                // txtPACFile.Text.
                txtPACFile.Text = path;
                // The file name without its extension becomes the text of the catalog or framework
                // root node.
                string catalogName = parseCatalogName(path);

                // The sorter of an earlier load would place each node as it is added, by a
                // comparer that only knows "1_" first, and scramble the deployment order.
                tvFiles.TreeViewNodeSorter = null;
                tvFiles.Sorted = false;
                populateList(fileType, catalogName);

                // Sort the tree view by Name, that will order it in alphabetical order          
                tvFiles.TreeViewNodeSorter = new NodeSorter(); // sort the tree view
                // Sorting after population puts the nodes in NodeSorter order. batchScripts later
                // walks the tree in exactly this order, so the sorter decides the deployment
                // order.
                tvFiles.Sort();
            }
            catch
            {
                throw;
            }
            return returnBool;
        }


        /// <summary>
        ///  Open the folder and iterate through the file types displaying them in the treeView
        /// </summary>
        /// <param name="path"></param>
        /// <returns>True for success</returns>
        private bool LoadFiles(string path)
        {
            bool returnBool = false;
            try
            {
                // Must come before populatePACFileList, which reads the folder path from the same
                // box.
                txtPACFile.Text = path;
                // Add the files to tree view
                populatePACFileList();

                // Sort the tree view by Name, that will order it in alphabetical order          
                tvFiles.TreeViewNodeSorter = new NodeSorter(); // sort the tree view
                // Sorts the flat list of file nodes with the same sorter that package loads use.
                tvFiles.Sort();
            }
            catch
            {
                throw;
            }
            return returnBool;
        }

        /// <summary>
        /// Lists the available catalogs, projects and named scripts
        /// </summary>
        private void populateList(string fileType, string catalogName = "")
        {
            try
            {
                //clear the treeview list
                tvFiles.Nodes.Clear();

                // Set up the IconSize and the ImageList
                IconSize = new Size(16, 16);
                // Rebuilds the image list. The image index each node gets doubles as its kind: 0
                // script, 1 ISPAC, 2 folder, 3 loose file, 4 catalog root. respondToCheck and
                // respondToTvCatClick switch on these numbers.
                LoadImages(IconSize);

                //Assign the file icons to the tvFiles
                tvFiles.ImageList = ilPAC;

                // Three layouts. catpac and fwpac get one root named after the package, with a
                // child per folder; any other extension gets one root per folder and no catalog
                // node above.
                if (fileType != "fwpac")
                {
                    if (fileType != "catpac")
                    {
                        folders = new CatalogFolders();
                        //Get any named script files in each folder
                        folders = Unzip.returnFolders(txtPACFile.Text, folders);
                        // Each folder becomes a root holding its ISPAC and script leaves; roots
                        // are checked and expanded as they are added.
                        foreach (CatalogFolderFile fold in folders.FolderFiles)
                        {
                            TreeNode catalogFolderFile = new TreeNode();
                            catalogFolderFile.Text = fold.Name;
                            catalogFolderFile.ImageIndex = 2;
                            catalogFolderFile.SelectedImageIndex = 2;
                            catalogFolderFile.Checked = true;
                            // returnNodes adds the leaves to the node it is given and returns that
                            // same node.
                            catalogFolderFile = returnNodes(fold, catalogFolderFile);
                            catalogFolderFile.ExpandAll();
                            tvFiles.Nodes.Add(catalogFolderFile);
                            getFolder();
                        }
                    }
                    else
                    { //Catalog is selected
                        // returnCatalogs fills the Catalogs object from the archive. folders is
                        // then pointed at the same folder collection, so later code sees this
                        // package's folders.
                        catalogs = new Catalogs(catalogName);
                        folders = new CatalogFolders();
                        catalogs = Unzip.returnCatalogs(txtPACFile.Text, catalogs, parseExtension(txtPACFile.Text));
                        folders = catalogs.CatalogFolders;

                        TreeNode cat = new TreeNode(catalogName);
                        cat.ImageIndex = 4; //catalog image
                        cat.SelectedImageIndex = 4; //catalog image
                        cat.Checked = true;
                        foreach (CatalogFolderFile fold in catalogs.CatalogFolders.FolderFiles)
                        {
                            TreeNode catalogFolderFile = new TreeNode();
                            catalogFolderFile.Text = fold.Name;
                            catalogFolderFile.ImageIndex = 2;
                            catalogFolderFile.SelectedImageIndex = 2;
                            catalogFolderFile.Checked = true;
                            // Store the name of the folder for enhanced audit and batch processing capabilities
                            catalogFolderFile.Tag = "folder:" + fold.Name;
                            catalogFolderFile = returnNodes(fold, catalogFolderFile);
                            catalogFolderFile.ExpandAll();
                            cat.Nodes.Add(catalogFolderFile);
                            getFolder();
                        }
                        tvFiles.Nodes.Add(cat);
                        // ExpandAll on the tree opens the catalog root as well as the already
                        // expanded folders.
                        tvFiles.ExpandAll();
                    }
                }
                else
                { //Framework is selected
                    folders = new CatalogFolders();
                    // Framework packages are read with returnFrameworkFolders; unlike catalog
                    // folders, these folder nodes get no Tag.
                    folders = Unzip.returnFrameworkFolders(txtPACFile.Text, folders);
                    TreeNode cat = new TreeNode(catalogName);
                    cat.ImageIndex = 4; //catalog image
                    cat.SelectedImageIndex = 4; //catalog image
                    cat.Checked = true;
                    //Get each folder in the framework
                    foreach (CatalogFolderFile fold in folders.FolderFiles)
                    {
                        TreeNode catalogFolderFile = new TreeNode();
                        catalogFolderFile.Text = fold.Name;
                        catalogFolderFile.ImageIndex = 2;
                        catalogFolderFile.SelectedImageIndex = 2;
                        catalogFolderFile.Checked = true;
                        catalogFolderFile = returnNodes(fold, catalogFolderFile);
                        catalogFolderFile.ExpandAll();
                        cat.Nodes.Add(catalogFolderFile);
                        getFolder();
                    }
                    tvFiles.Nodes.Add(cat);
                    tvFiles.ExpandAll();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns an empty folder name.
        /// </summary>
        private string getFolder()
        {
            string folderName = "";
            return folderName;
        }

        /// <summary>
        /// This initializes iconSize for our icons and sets the image lists for the icons. 
        /// This also fills up the treeView by looping thru all the files.
        /// </summary>
        private void populatePACFileList()
        {
            try
            {
                //clear the treeview list
                tvFiles.Nodes.Clear();

                // Set up the IconSize and the ImageList
                IconSize = new Size(16, 16);
                LoadImages(IconSize);

                //Assign the file icons to the tvFiles
                tvFiles.ImageList = ilPAC;

                //enumerate the files and add them to the tvFiles tree
                string pacFolder = txtPACFile.Text;
                // The extension is the text after the last dot of the folder path itself, so a
                // folder named Sales.sccpac yields sccpac and a search for *.sccpac in all
                // subfolders. For a path with no dot LastIndexOf returns -1, and the whole path
                // becomes the extension.
                string ext = pacFolder.Substring(pacFolder.LastIndexOf(".") + 1);

                //get folder based files.
                foreach (string file in Directory.EnumerateFiles(pacFolder, "*." + ext, SearchOption.AllDirectories))
                {
                    // Each file found becomes a checked root node whose text is its full path.
                    // These nodes get no Tag and use image 3 (image 2 when selected).
                    TreeNode addNode = new TreeNode();
                    addNode.Text = file;
                    addNode.ImageIndex = 3;
                    addNode.SelectedImageIndex = 2;
                    addNode.Checked = true;
                    tvFiles.Nodes.Add(addNode);

                    // The status line is rewritten once per file, so after the loop it reflects
                    // the last pass.
                    CountArtifacts();
                    txtStatus.Text = artifactsCount.ToString() + " " + ext.ToUpper() + " files loaded for folder " + pacFolder;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// This method populates a catalogfolderfile node with all the files in that folder
        /// </summary>
        internal TreeNode returnNodes(CatalogFolderFile folder, TreeNode nod)
        {
            // Adds ISPAC leaves first, ordered by name, then script leaves ordered by name. The
            // sort in LoadFile can reorder them afterwards.
            foreach (Ispac ispac in folder.Ispacs.OrderBy(i => i.Name))
            {
                TreeNode file = new TreeNode(ispac.Name);
                file.ImageIndex = 1;
                file.SelectedImageIndex = 1;
                file.Checked = true;
                // The Tag holds the file path; counting, batching and FindNodeByPath all key on
                // it.
                file.Tag = ispac.Path;
                nod.Nodes.Add(file);
            }
            foreach (Script script in folder.Scripts.OrderBy(s => s.Name))
            {
                TreeNode file = new TreeNode(script.Name);
                file.ImageIndex = 0;
                file.SelectedImageIndex = 0;
                file.Checked = true;
                file.Tag = script.Path;
                nod.Nodes.Add(file);
            }
            return nod;
        }

        /// <summary>
        /// This sets the images for the icons we use for the tvFiles treeView.
        /// </summary>
        internal void LoadImages(Size s)
        {
            //Load the image list with our images
            ilPAC.ImageSize = s;
            // Cleared first so repeated loads do not append duplicates. The Add order below sets
            // the indexes 0 to 4 that nodes refer to.
            ilPAC.Images.Clear();
            ilPAC.Images.Add(DILMDeploymentUtility.Properties.Resources.script);
            ilPAC.Images.Add(DILMDeploymentUtility.Properties.Resources.ispac);
            ilPAC.Images.Add(DILMDeploymentUtility.Properties.Resources.folder);
            ilPAC.Images.Add(DILMDeploymentUtility.Properties.Resources.DUIcon);
            ilPAC.Images.Add(DILMDeploymentUtility.Properties.Resources.catalog);
        }

        /// <summary>
        /// Raised for user clicks and for every Checked change made in code while the node is in
        /// the tree.
        /// </summary>
        private void tvFiles_AfterCheck(object sender, TreeViewEventArgs e)
        {
            // if recursion is set to true then we are not making a user event and we can just return.
            // if recursion is false then we want to perform final event logic.
            if (recursion == false)
                respondToCheck(e);
        }

        /// <summary>
        /// Every time a TreeView node's checkbox is checked or unChecked this method is initiated.
        /// This method will set the children and parent nodes checked or unchecked relative to the user's changes.
        /// The sub folder item will mark the parent folder item checked if all children are checked in that folder.
        /// IF any of the sub folder items are unchecked, the parent folder item will be unchecked.
        /// </summary>
        private void respondToCheck(TreeViewEventArgs e)
        {
            // The toggled node is kept in selected, and its new state drives all propagation
            // below.
            selected = e.Node;
            bool cecked = selected.Checked;
            bool parentExecute = cecked;
            bool parentCatExecute = cecked;
            TreeNode p;
            // Set before any other node is changed, so the AfterCheck events those changes raise
            // return at once. It is cleared at the end and on the error path.
            recursion = true;

            try
            {
                if (cecked)
                {
                    switch (selected.ImageIndex)
                    {
                        case 0:
                        case 1:

                            // For a script or ISPAC leaf, parentExecute stays true only if every
                            // sibling is checked too. Siblings are matched by Text, so a sibling
                            // with the same text as the clicked node is not inspected.
                            parentExecute = parentExecute && checkSiblingNodes(selected, cecked);
                            //check the parent nodes of a checked child and set the checked property
                            p = selected.Parent;
                            // The folder follows its children: checked when all are checked,
                            // otherwise unchecked.
                            if (p != null)
                            {
                                if (parentExecute)
                                    p.Checked = true;
                                else
                                    p.Checked = false;

                                // Only when the folder has sibling folders is parentCatExecute
                                // narrowed by whether all of them are checked. In a catalog with
                                // folders A and B where A is complete, checking the last file of B
                                // then checks the root as well.
                                if (SiblingsExist(p))
                                {
                                    bool cats = checkSiblingNodes(p, cecked);
                                    parentCatExecute = parentExecute && parentCatExecute && cats;
                                    if (parentCatExecute)
                                    {
                                        p.Checked = true;
                                    }
                                }
                                // In the checked branch the grandparent is only ever checked here,
                                // never unchecked.
                                if (p.Parent != null)
                                {
                                    TreeNode o = p.Parent;
                                    if (parentCatExecute)
                                        o.Checked = true;
                                }
                            }
                            break;

                        case 2:

                            // Checking a folder checks each direct child. The changes happen while
                            // recursion is true, so the children trigger no further propagation.
                            if (selected.Nodes != null)
                            {
                                if (selected.Nodes.Count > 0)
                                {
                                    foreach (var n in selected.Nodes)
                                    {
                                        ((TreeNode)n).Checked = true;
                                    }
                                }
                            }

                            checkChildNodes(selected, cecked);
                            // The parent catalog is checked only when this folder's sibling
                            // folders are already checked; otherwise the parent is left as it was.
                            parentExecute = parentExecute && checkSiblingNodes(selected, cecked);
                            p = selected.Parent;
                            if (p != null && parentExecute)
                            {

                                p.Checked = true;
                            }

                            break;

                        case 4:
                            // Checking the catalog root checks every folder and every artifact two
                            // levels down.
                            if (selected.Nodes != null)
                            {
                                if (selected.Nodes.Count > 0)
                                {
                                    foreach (TreeNode folderNode in selected.Nodes)
                                    {
                                        folderNode.Checked = true;
                                        // Also check all child artifact nodes within each folder
                                        if (folderNode.Nodes != null && folderNode.Nodes.Count > 0)
                                        {
                                            foreach (var artifactNode in folderNode.Nodes)
                                            {
                                                ((TreeNode)artifactNode).Checked = true;
                                            }
                                        }
                                    }
                                }
                            }

                            break;

                        // Loose file nodes (image 3), and any other index, change only themselves.
                        default:
                            break;
                    }//end switch
                }
                else
                {
                    switch (selected.ImageIndex)
                    {
                        // Unchecking a leaf unchecks its folder and that folder's parent, so a
                        // container never shows checked over an unchecked item.
                        case 0:
                        case 1:
                            //uncheck the parent nodes of an unchecked child
                            p = selected.Parent;
                            if (p != null)
                            {
                                p.Checked = false;
                                if (p.Parent != null)
                                {
                                    TreeNode o = p.Parent;
                                    o.Checked = false;
                                }
                            }
                            break;

                        // Unchecking a folder unchecks its parent and all of its direct children.
                        case 2:
                            if (selected.Parent != null)
                            {
                                p = selected.Parent;
                                p.Checked = false;
                            }
                            if (selected.Nodes != null && selected.Nodes.Count > 0)
                            {
                                foreach (var n in selected.Nodes)
                                {
                                    ((TreeNode)n).Checked = false;
                                }
                            }
                            break;

                        // Unchecking the catalog root clears both levels below it.
                        case 4:
                            if (selected.Nodes != null && selected.Nodes.Count > 0)
                            {
                                foreach (TreeNode folderNode in selected.Nodes)
                                {
                                    folderNode.Checked = false;
                                    // Also uncheck all child artifact nodes within each folder
                                    if (folderNode.Nodes != null && folderNode.Nodes.Count > 0)
                                    {
                                        foreach (var artifactNode in folderNode.Nodes)
                                        {
                                            ((TreeNode)artifactNode).Checked = false;
                                        }
                                    }
                                }
                            }
                            break;

                        default:
                            break;
                    }//end switch
                }

                recursion = false;
            }
            catch (Exception)
            {
                // Reset before rethrowing, so a failure does not leave the tree ignoring later
                // clicks.
                recursion = false;
                throw;
            }

        }//End of nodeCheck


        /// <summary>
        /// Returns whether all the child nodes are checked.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="check"></param>
        /// <returns>True if all children are checked.</returns>
        private bool checkChildNodes(TreeNode node, bool check)
        {
            // True when every direct child is checked; a node without children gives true.
            bool execute = true;
            foreach (TreeNode n in node.Nodes)
            {
                execute = execute && n.Checked;
            }
            return execute;
        }

        /// <summary>
        /// This method is called by respondToCheck (oncheckBoxClicked).
        /// It returns true if all the sibling nodes are checked.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="check"></param>
        /// <returns>True if all siblings are checked.</returns>
        private bool checkSiblingNodes(TreeNode node, bool check)
        {
            // Stops at the first unchecked sibling, and a root node with no parent returns true.
            // With siblings a checked and b unchecked next to the clicked node, the result is
            // false.
            bool execute = true;
            TreeNode parent = node.Parent;
            if (parent != null)
            {
                foreach (TreeNode n in parent.Nodes)
                {
                    // Identity here is by Text, not by reference.
                    if (n.Text != node.Text)
                    {
                        execute = execute && n.Checked;
                        if (execute == false) { break; }
                    }
                }
            }
            return execute;
        }

        /// <summary>
        /// Returns the node's own Checked state.
        /// </summary>
        private bool checkParent(TreeNode node)
        {
            bool returnBool = false;
            returnBool = node.Checked;
            return returnBool;
        }

        /// <summary>
        /// It checks or unChecks each of the parent nodes depending on the user interaction.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="check"></param>
        private void checkParentNodes(TreeNode node, bool check)
        {
            // Sets every ancestor up to the root to the given state, one level per recursive call.
            TreeNode parent = node.Parent;
            if (parent != null)
            {
                parent.Checked = check;
                checkParentNodes(parent, check);
            }
        }

        /// <summary>
        /// Set the node Parent and Child checked properties.
        /// </summary>
        private void setChildNodes(TreeNode node, bool check)
        {
            // Sets each direct child to the given state.
            foreach (TreeNode n in node.Nodes)
            {
                n.Checked = check;
                checkChildNodes(n, check);
            }
        }

        /// <summary>
        /// Set all the child nodes
        /// </summary>
        private int SetAllNodes(TreeNode nod, bool chkd, CatalogFolderFile folder)
        {
            // Sets each direct child and mirrors the state onto the matching Ispac or Script
            // object of folder through markNodeObject. Returns the number of children touched.
            int count = 0;
            foreach (TreeNode n in nod.Nodes)
            {
                n.Checked = chkd;
                //Mark the Generic object as checked as well as the Package object and the CatalogFolderFile object.
                markNodeObject(n, chkd, folder);
                count++;
            }
            return count;

        }
        /// <summary>
        /// Set all the child nodes and the package/folder nodes they represent.
        /// </summary>
        private int SetAllChildNodes(TreeNode nod, bool chkd)
        {
            // Sets each direct child and, through markChildNodeObject, every node beneath it. The
            // count covers direct children only, so a folder with 4 files returns 4.
            int count = 0;
            foreach (TreeNode n in nod.Nodes)
            {
                n.Checked = chkd;
                //Mark the Generic object as checked as well as the Package object and the CatalogFolderFile object.
                markChildNodeObject(n, chkd);
                count++;
            }
            return count;
        }
        /// <summary>
        /// Set all the child nodes and the package/folder nodes they represent.
        /// </summary>
        private int SetAllSiblingNodes(TreeNode nod, bool chkd)
        {
            // Same steps as SetAllChildNodes, applied to the children of the node passed in.
            int count = 0;
            foreach (TreeNode n in nod.Nodes)
            {
                n.Checked = chkd;
                markChildNodeObject(n, chkd);
                count++;
            }
            return count;
        }
        /// <summary>
        /// Set all the parent nodes
        /// </summary>
        private void SetAllParentNodes(TreeNode nod, bool chkd)
        {
            // Sets the node itself, then each ancestor in turn up to the root.
            nod.Checked = chkd;
            if (nod.Parent != null)
                SetAllParentNodes(nod.Parent, chkd);
        }

        /// <summary>
        /// Mark the child node object as checked or unchecked.
        /// </summary>
        private void markNodeObject(TreeNode nod, bool chkd, CatalogFolderFile folder)
        {
            //Mark the Generic object as checked as well as the Package object and the CatalogFolderFile object.
            string type = nod.Text.Substring(nod.Text.LastIndexOf(".") + 1);
            // The type is the text after the last dot of the node text, compared case-sensitively.
            // Only lower-case ispac and sql update an object; anything else is ignored.
            switch (type)
            {
                case "ispac":
                    // Looks the object up by the node text in the folder's list and stores the
                    // check state on it. executeFolder later reads these object flags, not the
                    // tree.
                    Ispac ispac = CatalogFolderFile.getIspac(nod.Text, folder.Ispacs);
                    ispac.Checked = chkd;
                    break;
                case "sql":
                    Script script = CatalogFolderFile.getScript(nod.Text, folder.Scripts);
                    script.Checked = chkd;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Check the parent and sibbling nodes
        /// </summary>
        /// <returns>True if all the sibling nodes are checked</returns>
        private bool CheckParents(TreeNode p)
        {
            // True when all siblings of p are checked and, if p has a parent, all siblings of that
            // parent too.
            bool returnBool = true;
            returnBool = returnBool && CheckSiblings(p);
            if (p.Parent != null)
            {
                returnBool = returnBool && CheckSiblings(p.Parent);
            }
            return returnBool;
        }

        /// <summary>
        /// Check to see if a node has a sibling node
        /// </summary>
        /// <returns>True if a node has a sibling node</returns>
        private bool SiblingsExist(TreeNode n)
        {
            // True only when the node has a parent with more than one child; a root node gives
            // false.
            bool returnBool = false;
            if (n.Parent != null)
            {
                if (n.Parent.Nodes.Count > 1)
                {
                    returnBool = true;
                }
            }
            return returnBool;
        }

        /// <summary>
        /// Check the sibling nodes
        /// </summary>
        /// <returns>True if all the sibling nodes are checked</returns>
        private bool CheckSiblings(TreeNode n)
        {
            // Same test as checkSiblingNodes, but skipped when the node is its parent's only
            // child. Siblings are again compared by Text.
            bool returnBool = true;

            // If there is a parent to the node
            if (n.Parent != null)
            {
                //If the Parent has child nodes
                if (n.Parent.Nodes.Count > 1)
                {
                    // For each node check to see if it's the passed in node
                    foreach (TreeNode node in n.Parent.Nodes)
                    {
                        // if not passed in node then check it's checked property
                        if (node.Text != n.Text)
                        {
                            // if the sibling is not checked
                            if (!node.Checked)
                            {
                                // then return false;
                                returnBool = false;
                                break;
                            }
                        }
                    }
                }
            }
            return returnBool;
        }

        /// <summary>
        /// Mark the parent node objects as checked or unchecked
        /// </summary>
        private void markParentNodeObject(TreeNode nod, bool chkd)
        {

            // Sets the parent, and recurses upward while that parent has a parent of its own, so
            // every ancestor including the root ends in the given state.
            TreeNode parent = nod.Parent;
            if (parent != null)
            {
                parent.Checked = chkd;
                if (parent.Parent != null)
                    //check the parent nodes too
                    markParentNodeObject(parent, chkd);
            }
        }

        /// <summary>
        /// Mark each child node depending on the node clicked.
        /// </summary>
        private void markChildNodeObject(TreeNode nod, bool chkd)
        {
            // Walks the whole subtree depth-first, setting each descendant.
            if (nod.Nodes != null)
            {
                foreach (TreeNode node in nod.Nodes)
                {
                    node.Checked = chkd;
                    //check the child nodes too
                    if (node.Nodes != null)
                        markChildNodeObject(node, chkd);
                }
            }
        }

        /// <summary>
        /// Not currently in use - MouseDown event handler for the tvFiles tree
        /// </summary>
        private void tvFiles_MouseDown(object sender, MouseEventArgs e)
        {

        }

        /// <summary>
        /// Not currently in use - Sets the selected node.
        /// </summary>
        private void setNode(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // HitTest resolves the node under the mouse coordinates; clicks on empty space leave
            // selected unchanged.
            TreeViewHitTestInfo info = tvFiles.HitTest(e.X, e.Y);
            if (info.Node != null) selected = info.Node;
        }

        /// <summary>
        /// Execute button event handler
        /// </summary>
        private void btnExecute_Click(object sender, EventArgs e)
        {
            // If currently deploying, this button acts as a Cancel button
            if (_isDeploying)
            {
                // Cancellation is cooperative. DoWork checks CancellationPending only before each
                // script, so the script in progress runs to its end. The button stays disabled
                // until RunWorkerCompleted re-enables it.
                deploymentWorker.CancelAsync();
                txtStatus.Text = "Cancelling after current script...";
                btnExecute.Enabled = false;
                return;
            }
            method = "btnExecute_Click";
            msg = "Starting";
            eventtype = KLogMessage.EventType.FunctionStart;
            level = KLogMessage.LevelType.LOGALWAYS;
            // The entry is logged only at LogMedium depth or above.
            if (opt.LogDepth >= KLogMessage.LogDepth.LogMedium)
            {
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype,
                applicationName: Application.ProductName,
                applicationVersion: Application.ProductVersion,
                logDepth: opt.LogDepth);
                klog.writeOneLog(klm, cloudLogTarget);
            }
            // Reset before the run, so the cancellation summary counts only this run's successful
            // deployments.
            artifactsSoFar = 0;

            //Open the results output file from options
            if (opt.StoreQueryResults)
                resultsLogFile = opt.ResultsPath;

            //check to make sure sql server is specified first
            if (txtServer.Text != "")
            {
                // Every results write during the run goes to resultsLogFile, which was taken from
                // opt.ResultsPath just above only when results are stored.
                DialogResult dr = DialogResult.None;
                // The confirmation text depends on the database box. SSISDB warns that SSIS
                // Catalog artifacts will be overwritten; any other name warns that Framework
                // database artifacts will be overwritten or added. No and Cancel both end the
                // click with nothing done.
                if (txtDatabase.Text == "SSISDB")
                {
                    dr = CenteredMessageBox.Show(
                                    this,
                                    "Are you sure you want to deploy all selected objects to the SSIS Catalog on " +
                                    txtServer.Text + "? Existing SSIS Catalog artifacts will be overwritten!",
                                    "Confirm Deploy Folder All",
                                    MessageBoxButtons.YesNoCancel,
                                    MessageBoxIcon.Warning,
                                    MessageBoxDefaultButton.Button1);
                }
                else
                {
                    dr = CenteredMessageBox.Show(
                                        this,
                                        "Are you sure you want to deploy all selected objects to the Framework database on " +
                                        txtServer.Text + "? Existing Framework database artifacts will be overwritten, selected artifacts that do not already exist will be added.",
                                        "Confirm Deploy Folder All",
                                        MessageBoxButtons.YesNoCancel,
                                        MessageBoxIcon.Warning,
                                        MessageBoxDefaultButton.Button1);
                }
                if (dr == DialogResult.Yes)
                {
                    this.Cursor = Cursors.WaitCursor;
                    this.Update();
                    // Start time for the elapsed seconds reported when the worker completes.
                    clock = System.DateTime.Now; //Start the clock
                    artifactType = (fileType == "catpac" || fileType == "fwpac") ? "catalog" : "folder";
                    // Refreshes artifactsCount, which every progress report carries as the total.
                    CountArtifacts(); //Count the number of artifacts to be deployed.

                    //Create the scripts array - .ispac items will be parsed in executefile later on
                    batchScripts();

                    // Copy script batch for background thread
                    List<string> batchCopy = new List<string>(scriptBatch);

                    //Make sure the connection can connect.
                    setConnection();
                    // This flag is set when the Azure sign-in dialog was cancelled inside
                    // setConnection. It is cleared here so the next attempt starts clean, and no
                    // worker is started. An empty Database box, for which setConnection showed its
                    // hint and opened nothing, stops the run the same way. setConnection builds a
                    // new SqlConnection on each call, so the InfoMessage handler attached below is
                    // attached once per connection and does not pile up across runs.
                    if (cancelConnectionOperation == true || txtDatabase.Text == "")
                    {
                        // The wait cursor set above is undone before leaving.
                        this.Cursor = Cursors.Default;
                        cancelConnectionOperation = false;
                        return;
                    }

                    //Subscribe to the InfoMessage event if we are writing the results to a file.
                    if (opt.StoreQueryResults)
                        connection.InfoMessage += OnInfoMessageGenerated;
                    else
                        connection.InfoMessage -= OnInfoMessageGenerated;

                    // Set up deployment state
                    _isDeploying = true;
                    _deploymentErrors = 0;
                    _deploymentSkips = 0;
                    _targetServerName = txtServer.Text;
                    // The button now shows Cancel, and the next click goes to the branch at the
                    // top of this method.
                    btnExecute.Text = "Cancel";

                    // Run deployment on background thread
                    deploymentWorker.RunWorkerAsync(batchCopy);
                }
            }
            else
            {
                // Without a server name nothing is batched or connected.
                CenteredMessageBox.Show(
                                this,
                                "Please enter a Target Server.",
                                "Server Name Missing", MessageBoxButtons.OK,
                                 MessageBoxIcon.Information);
                txtServer.Focus();
            }
        }

        private TreeNode FindNodeByPath(string path)
        {
            // Search all nodes, which means the holistic physical path needs to be provided
            return FindNodeByPathRecursive(tvFiles.Nodes, path);
        }

        private TreeNode FindNodeByPathRecursive(TreeNodeCollection nodes, string path)
        {
            // Depth-first, checking each node before its children. Returns the first node whose
            // Tag string equals the path exactly, or null, so a path present twice in the tree
            // only ever matches its first node.
            foreach (TreeNode n in nodes)
            {
                if (n.Tag != null && n.Tag.ToString() == path)
                {
                    return n;
                }
                TreeNode found = FindNodeByPathRecursive(n.Nodes, path);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Update the color of a folder node based on the colors of its child nodes.
        /// </summary>
        /// <param name="folderNode">The node whose color is to be updated.</param>
        private void UpdateFolderNodeColor(TreeNode folderNode)
        {
            // Red wins as soon as any child is red. Otherwise the folder turns green when no
            // checked child is still Goldenrod or uncolored, and Goldenrod when one is. Unchecked
            // children are ignored and blue skipped children count as finished, so green, blue and
            // unchecked children give green, as does a folder with no children.
            bool hasRed = false;
            bool allGreen = true;
            foreach (TreeNode childNode in folderNode.Nodes)
            {
                if (childNode.ForeColor == Color.Red)
                {
                    hasRed = true;
                    break;
                }
                if (childNode.Checked)
                {
                    // Non-checked Nodes are not considered.
                    if (childNode.ForeColor == Color.Goldenrod || childNode.ForeColor == Color.Empty || childNode.ForeColor == SystemColors.WindowText)
                    {
                        allGreen = false; //don't paint this folder green if it has a Goldenrod, Empty, or default Black node
                    }
                }
            }

            if (hasRed)
            {
                folderNode.ForeColor = Color.Red; // set the folder node to red if any of it's children are flagged red - indicates an error
            }
            else if (allGreen)
            {
                //no nodes flagged red and all (checked) nodes are flagged green, so make the folder green
                folderNode.ForeColor = Color.Green; // set the folder node to green
            }
            else
            {
                //no nodes were flagged red but there were checked nodes that are not finished
                folderNode.ForeColor = Color.Goldenrod;
            }
        }

        // ── Background deployment worker ──

        private void deploymentWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a worker thread with a private copy of the batch, so changes to the tree
            // during the run do not alter the list.
            BackgroundWorker worker = (BackgroundWorker)sender;
            List<string> scripts = (List<string>)e.Argument;
            // Local counters are copied to the shared fields only after the loop, where
            // RunWorkerCompleted reads them.
            int deploymentErrors = 0;
            int deploymentSkips = 0;

            // Reset print output for this deployment
            PrintOutput = new StringBuilder();

            // Clear results file from previous run
            if (opt.StoreQueryResults && File.Exists(opt.ResultsPath))
                File.Delete(opt.ResultsPath);

            // One pass per script in batch order. The results file was deleted just above, so this
            // run's output starts a fresh file.
            for (int i = 0; i < scripts.Count; i++)
            {
                // Check for cancellation between scripts
                if (worker.CancellationPending)
                {
                    // Setting e.Cancel makes RunWorkerCompleted see Cancelled; returning here
                    // skips the copy of the counters.
                    e.Cancel = true;
                    return;
                }

                string scriptPath = scripts[i];
                // The bare file name is what the skip mask is matched against and what the status
                // line shows.
                string scriptName = Path.GetFileName(scriptPath);
                // Share of the batch done, counting this script: index 2 of 8 gives (3 / 8) * 100
                // = 37.5, truncated to 37.
                int progressPercentage = (int)(((double)(i + 1) / scripts.Count) * 100);

                // Check the file name against the skip file mask
                bool skip = false;
                // The mask holds patterns separated by semicolons; each is trimmed and empty parts
                // are dropped. With the mask *.bak; 0_* the script 0_setup.sql is skipped, and the
                // first matching pattern decides.
                string skipFileMask = opt.SkipFileMask ?? "";
                if (!string.IsNullOrWhiteSpace(skipFileMask))
                {
                    foreach (string maskPart in skipFileMask.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string mask = maskPart.Trim();
                        if (mask.Length > 0 && MatchesWildcard(scriptName, mask))
                        {
                            skip = true;
                            break;
                        }
                    }
                }

                if (skip)
                {
                    // A skipped script is not run, does not count as an error, and is logged at
                    // LogLight depth whatever the configured depth.
                    deploymentSkips++;
                    method = "deploymentWorker_DoWork";
                    msg = "Skipped - matched skip file mask: " + scriptName;
                    level = KLogMessage.LevelType.LOGALWAYS;
                    eventtype = KLogMessage.EventType.FunctionStart;
                    klm = new KLogMessage(sourceClass: sourceClass,
                        method: method, message: msg, level: level, eventType: eventtype,
                        logDepth: KLogMessage.LogDepth.LogLight);
                    klog.writeOneLog(klm, cloudLogTarget);
                    if (opt.StoreQueryResults)
                    {
                        // With results stored, the skip is recorded in the results file as well.
                        PrintOutput.AppendLine(string.Format("Skipped: {0} (matched skip file mask)", scriptName));
                        writePrintOutput(resultsLogFile);
                    }

                    // Report: skipped this script
                    worker.ReportProgress(progressPercentage, new DeploymentProgress
                    {
                        IsStarting = false,
                        Success = false,
                        WasSkipped = true,
                        ScriptPath = scriptPath,
                        ScriptName = scriptName,
                        ArtifactsSoFar = i + 1,
                        ArtifactsCount = artifactsCount,
                        ErrorCount = deploymentErrors
                    });
                }
                else
                {
                    // Report: starting this script
                    worker.ReportProgress(progressPercentage, new DeploymentProgress
                    {
                        IsStarting = true,
                        ScriptPath = scriptPath,
                        ScriptName = scriptName,
                        ArtifactsSoFar = i,
                        ArtifactsCount = artifactsCount,
                        ErrorCount = deploymentErrors
                    });

                    // success is false when executeFile throws or reports a script or project
                    // that failed. deploymentErrors counts both, and the exception text travels in
                    // ErrorMessage with the finished report.
                    bool success = false;
                    string errorMessage = null;
                    try
                    {
                        // The false argument stops executeFile from writing the results file
                        // itself; the write below does it after each script.
                        success = executeFile(scriptPath, artifactsCount, false);
                    }
                    catch (Exception ex)
                    {
                        errorMessage = ex.Message;
                    }
                    if (!success)
                        deploymentErrors++;

                    // Flushes this script's PRINT output to the results file before the done
                    // report.
                    if (opt.StoreQueryResults)
                        writePrintOutput(resultsLogFile);

                    // Report: done with this script
                    worker.ReportProgress(progressPercentage, new DeploymentProgress
                    {
                        IsStarting = false,
                        Success = success,
                        ScriptPath = scriptPath,
                        ScriptName = scriptName,
                        ArtifactsSoFar = i + 1,
                        ArtifactsCount = artifactsCount,
                        ErrorCount = deploymentErrors,
                        ErrorMessage = errorMessage
                    });
                }
            }

            // Assigned on the worker thread and read by RunWorkerCompleted on the UI thread after
            // the worker has finished.
            _deploymentErrors = deploymentErrors;
            _deploymentSkips = deploymentSkips;
        }

        private void deploymentWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Raised on the UI thread, so the tree and status box can be changed here. Each run
            // script yields a starting report and a done report; a skipped one yields only a done
            // report.
            DeploymentProgress progress = (DeploymentProgress)e.UserState;

            // Status bar update: current script and error count
            if (progress.IsStarting)
            {
                // For 2 errors so far the suffix is ", 2 errors", for 1 it is ", 1 error", and for
                // none it is empty.
                string errorSuffix = progress.ErrorCount > 0
                    ? string.Format(", {0} error{1}", progress.ErrorCount, progress.ErrorCount != 1 ? "s" : "")
                    : "";
                // In a starting report ArtifactsSoFar is the zero-based index, so adding 1 gives
                // the position. The third of eight scripts after one error shows (3 of 8, 1 error)
                // Executing: followed by the name.
                txtStatus.Text = string.Format("({0} of {1}{2}) Executing: {3}",
                    progress.ArtifactsSoFar + 1,
                    progress.ArtifactsCount,
                    errorSuffix,
                    progress.ScriptName);

                // Highlight node yellow (in-progress)
                TreeNode node = FindNodeByPath(progress.ScriptPath);
                // Goldenrod marks the script under way. The folder is recolored from its children
                // first and the catalog after it, so the root sees the folder's new color.
                if (node != null)
                {
                    node.ForeColor = Color.Goldenrod;
                    if (node.Parent != null)
                    {
                        UpdateFolderNodeColor(node.Parent);
                        if (node.Parent.Parent != null)
                        {
                            UpdateFolderNodeColor(node.Parent.Parent);
                        }
                    }
                }
            }
            else
            {
                // Highlight node blue (skipped), green (success) or red (failure)
                TreeNode node = FindNodeByPath(progress.ScriptPath);
                if (node != null)
                {
                    // Blue marks a skipped script, green one that reported success, red one that
                    // failed.
                    if (progress.WasSkipped)
                        node.ForeColor = Color.Blue;
                    else
                        node.ForeColor = progress.Success ? Color.Green : Color.Red;
                    // Same inside-out recoloring as for the starting report.
                    if (node.Parent != null)
                    {
                        UpdateFolderNodeColor(node.Parent);
                        if (node.Parent.Parent != null)
                        {
                            UpdateFolderNodeColor(node.Parent.Parent);
                        }
                    }
                }
            }
        }

        private void deploymentWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Restores the idle state whether the run finished, was cancelled or failed.
            _isDeploying = false;
            btnExecute.Text = "Execute";
            btnExecute.Enabled = true;
            this.Cursor = Cursors.Default;

            TimeSpan elapsed = System.DateTime.Now - clock;
            // Whole seconds, truncated: 12.9 seconds shows as 12 seconds, and exactly 1 uses the
            // singular.
            int t = (int)elapsed.TotalSeconds;
            string timeText = t.ToString() + (t != 1 ? " seconds" : " second");

            // Status bar: error count immediate; log/audit: elapsed time on completion
            if (e.Error != null)
            {
                // e.Error holds an exception that escaped DoWork itself, such as a failed results
                // write. Exceptions from executeFile are caught per script and counted as errors
                // instead.
                txtStatus.Text = "Deployment error: " + e.Error.Message;

                method = "deploymentWorker_RunWorkerCompleted";
                msg = "Deployment error: " + e.Error.Message;
                eventtype = KLogMessage.EventType.FunctionStart;
                level = KLogMessage.LevelType.Error;
                klm = new KLogMessage(sourceClass: sourceClass,
                    method: method, message: msg, level: level, eventType: eventtype,
                    logDepth: KLogMessage.LogDepth.LogLight);
                klog.writeOneLog(klm, cloudLogTarget);
            }
            else if (e.Cancelled)
            {
                // artifactsSoFar counts scripts that deployed, so failed scripts before the cancel
                // are not included in the first number.
                txtStatus.Text = string.Format("Deployment cancelled after {0} of {1} scripts ({2})",
                    artifactsSoFar, artifactsCount, timeText);
            }
            else
            {
                // For 10 scripts with 2 errors and 1 skip the line reads "Deployment complete: 10
                // scripts in 12 seconds (2 errors, 1 skipped)". With no errors and 3 skips it ends
                // " (3 skipped)", and with neither it ends after the time.
                string skipSuffix = _deploymentSkips > 0
                    ? string.Format(", {0} skipped", _deploymentSkips)
                    : "";
                string errorSuffix = _deploymentErrors > 0
                    ? string.Format(" ({0} error{1}{2})", _deploymentErrors, _deploymentErrors != 1 ? "s" : "", skipSuffix)
                    : _deploymentSkips > 0 ? string.Format(" ({0} skipped)", _deploymentSkips) : "";
                txtStatus.Text = string.Format("Deployment complete: {0} scripts in {1}{2}",
                    artifactsCount, timeText, errorSuffix);
            }

            // Elapsed time log and audit sent on thread completion
            method = "deploymentWorker_RunWorkerCompleted";
            eventtype = KLogMessage.EventType.FunctionStart;
            // The audit entry is written after every run, including cancelled and failed ones.
            level = KLogMessage.LevelType.Audit;
            msg = "Load Time: " + t.ToString() + (t != 1 ? " seconds" : " second") +
                  " for " + artifactType + ": " + txtPACFile.Text +
                  " containing " + artifactsCount.ToString() + " artifacts.";
            klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype);
            klog.writeOneLog(klm, cloudLogTarget);

            if (opt.StoreQueryResults)
            {
                // The same audit line closes the results file.
                PrintOutput.AppendLine(msg);
                writePrintOutput(resultsLogFile);
            }

            // Closes the connection setConnection opened for this run.
            resetConnection();
            txtServer.Focus();
        }

        /// <summary>
        /// Check for the executor exe and if found call it.
        /// </summary>
        private void callExecutor()
        {
            // The order matters: the artifact string is built, written to the file the user picks,
            // and that file's path, stored in settings by writeArtifacts, is then passed to the
            // executor.
            StringBuilder sb = EnumerateArtifacts();
            writeArtifacts(sb);
            execArtifacts();
        }

        private void executeCatalog(int fileCount)
        {
            // Deploys the checked scripts synchronously on the calling thread, refreshing the
            // status line every scriptBatchSize files.
            _targetServerName = txtServer.Text;

            method = "executeCatalog";
            msg = "Starting for fileCount: " + fileCount.ToString();
            eventtype = KLogMessage.EventType.FunctionStart;
            level = KLogMessage.LevelType.LOGALWAYS;
            if (opt.LogDepth >= KLogMessage.LogDepth.LogMedium)
            {
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype,
                applicationName: Application.ProductName,
                applicationVersion: Application.ProductVersion,
                logDepth: opt.LogDepth);
                klog.writeOneLog(klm, cloudLogTarget);
            }

            int step = 0;
            try
            {
                // Starts the progress text at (0 of total).
                artifactsSoFar = 0;
                countStr = "(" + artifactsSoFar.ToString() + " of " + artifactsCount.ToString() + ")";
                txtStatus.Text = string.Format("{0} Executing", countStr);
                this.Update();

                //Initialize the log that will record Script.sql output etc.
                PrintOutput = new StringBuilder();
                if (opt.StoreQueryResults)
                    if (File.Exists(opt.ResultsPath))
                        File.Delete(opt.ResultsPath);

                int j = 0;

                //Create the scripts array
                batchScripts();
                foreach (string file in scriptBatch)
                {
                    // Every scriptBatchSize files the gathered output is flushed and the status
                    // refreshed. With 25 files this happens before files 11 and 21.
                    if (j >= scriptBatchSize)
                    {
                        j = 0;
                        if (opt.StoreQueryResults)
                            writePrintOutput(resultsLogFile);
                        countStr = "(" + artifactsSoFar.ToString() + " of " + artifactsCount.ToString() + ")";

                        // One dot per ten artifacts deployed, so 20 successes give two dots.
                        int periods = artifactsSoFar / 10;
                        string pS = new string('.', periods);

                        txtStatus.Text = string.Format("{0} Executing{1}", countStr, pS);
                        this.Update();
                    }
                    // Each file is run with its output kept for the batched flush above.
                    executeFile(file, fileCount, false);
                    j++;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and rethrown as a new Exception carrying the logged text,
                // so callers see a plain Exception.
                method = "executeCatalog";
                msg = string.Format("{0} Step: {1} Error:\n{2}", method, step, ex.Message);
                eventtype = KLogMessage.EventType.FunctionStart;
                level = KLogMessage.LevelType.Error;
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype,
                applicationName: Application.ProductName,
                applicationVersion: Application.ProductVersion,
                logDepth: opt.LogDepth);
                klog.writeOneLog(klm, cloudLogTarget);
                throw new Exception(msg);
            }

            method = "executeCatalog";
            msg = "Completed for fileCount: " + fileCount.ToString();
            eventtype = KLogMessage.EventType.FunctionStart;
            level = KLogMessage.LevelType.LOGALWAYS;
            if (opt.LogDepth >= KLogMessage.LogDepth.LogMedium)
            {
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype,
                applicationName: Application.ProductName,
                applicationVersion: Application.ProductVersion,
                logDepth: opt.LogDepth);
                klog.writeOneLog(klm, cloudLogTarget);
            }
        }

        /// <summary>
        /// Divide the scripts to be deployed into batches, by Folder.
        /// </summary>
        /// <returns>A List of FolderBatch objects</returns>
        private List<FolderBatch> batchFolderScripts()
        {
            method = "batchFolderScripts";
            msg = "Starting";
            eventtype = KLogMessage.EventType.FunctionStart;
            level = KLogMessage.LevelType.LOGALWAYS;
            if (opt.LogDepth >= KLogMessage.LogDepth.LogMedium)
            {
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype,
                applicationName: Application.ProductName,
                applicationVersion: Application.ProductVersion,
                logDepth: opt.LogDepth);
                klog.writeOneLog(klm, cloudLogTarget);
            }

            // Walks the roots, their folder children and the leaves below those. Each folder with
            // at least one checked leaf yields one FolderBatch, named after the first root and the
            // folder, holding one ScriptBatch of that folder's checked Tag paths.
            ScriptBatch sb = null;
            scriptFolderBatch = new List<FolderBatch>();
            FolderBatch folderBatch = null;
            bool execute = false;
            try
            {
                if (tvFiles.Nodes != null)
                {
                    if (tvFiles.Nodes.Count > 0)
                    {

                        // The first root's text is used as the catalog name for every batch.
                        string cat = tvFiles.Nodes[0].Text;

                        foreach (TreeNode n in tvFiles.Nodes)
                        {
                            if (n.Nodes != null)
                            {
                                if (n.Nodes.Count > 0)
                                {
                                    foreach (TreeNode fold in n.Nodes)
                                    {
                                        //Check each node
                                        string folder = "";
                                        if (fold.Nodes != null)
                                        {
                                            if (fold.Nodes.Count > 0)
                                            {
                                                folder = fold.Text;
                                                foreach (TreeNode c in fold.Nodes)
                                                {
                                                    if (c.Checked)
                                                    {
                                                        if (!execute)
                                                            execute = true;
                                                        // The first checked leaf creates the folder's
                                                        // ScriptBatch; later ones are appended to it.
                                                        if (sb == null)
                                                        {
                                                            sb = new ScriptBatch(folder, c.Tag.ToString());
                                                        }
                                                        else
                                                        {
                                                            sb.Scripts.Add(c.Tag.ToString());
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        if (execute)
                                        {
                                            execute = false;
                                            if (folderBatch == null)
                                            {
                                                folderBatch = new FolderBatch(cat, folder, sb);
                                            }
                                            else
                                            {
                                                folderBatch.ScriptBatch.Add(sb);
                                            }
                                            sb = null;
                                        }
                                        // Only folders with checked leaves reach the list, and
                                        // folderBatch is cleared after each folder.
                                        if (folderBatch != null)
                                            scriptFolderBatch.Add(folderBatch);
                                        folderBatch = null;
                                    }
                                }
                                //end if n.Nodes != null
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                method = "batchFolderScripts";
                msg = string.Format("{0} Error:\n{1}", method, ex.Message);
                eventtype = KLogMessage.EventType.FunctionStart;
                level = KLogMessage.LevelType.Error;
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype,
                applicationName: Application.ProductName,
                applicationVersion: Application.ProductVersion,
                logDepth: opt.LogDepth);
                klog.writeOneLog(klm, cloudLogTarget);
                throw new Exception(msg);
            }
            method = "batchFolderScripts";
            msg = "Completed";
            eventtype = KLogMessage.EventType.FunctionStart;
            level = KLogMessage.LevelType.LOGALWAYS;
            if (opt.LogDepth >= KLogMessage.LogDepth.LogMedium)
            {
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype,
                applicationName: Application.ProductName,
                applicationVersion: Application.ProductVersion,
                logDepth: opt.LogDepth);
                klog.writeOneLog(klm, cloudLogTarget);
            }
            return scriptFolderBatch;
        }

        /// <summary>
        /// Divide the scripts to be deployed into batches, by Folder.
        /// </summary>
        private List<ScriptBatch> batchScriptBatches()
        {
            method = "batchScriptBatches";
            msg = "Starting";
            eventtype = KLogMessage.EventType.FunctionStart;
            level = KLogMessage.LevelType.LOGALWAYS;
            if (opt.LogDepth >= KLogMessage.LogDepth.LogMedium)
            {
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype,
                applicationName: Application.ProductName,
                applicationVersion: Application.ProductVersion,
                logDepth: opt.LogDepth);
                klog.writeOneLog(klm, cloudLogTarget);
            }

            List<ScriptBatch> returnList = new List<ScriptBatch>();

            try
            {
                if (tvFiles.Nodes != null)
                {
                    if (tvFiles.Nodes.Count > 0)
                    {
                        foreach (TreeNode n in tvFiles.Nodes)
                        {
                            if (n.Nodes != null)
                            {
                                if (n.Nodes.Count > 0)
                                {
                                    foreach (TreeNode fold in n.Nodes)
                                    {
                                        //Check each folder node's children
                                        if (fold.Nodes != null)
                                        {
                                            if (fold.Nodes.Count > 0)
                                            {
                                                // A fresh ScriptBatch per folder; it stays null when
                                                // none of the folder's children is checked.
                                                ScriptBatch sb = null;
                                                foreach (TreeNode c in fold.Nodes)
                                                {
                                                    if (c.Checked)
                                                    {
                                                        if (sb == null)
                                                        {
                                                            sb = new ScriptBatch(fold.Text, c.Tag.ToString());
                                                        }
                                                        else
                                                        {
                                                            sb.Scripts.Add(c.Tag.ToString());
                                                        }
                                                    }
                                                }

                                                // The ScriptBatch is added even when it is null, so
                                                // the returned list can hold null entries for
                                                // folders with nothing checked.
                                                returnList.Add(sb);
                                            }
                                        }
                                        //end if fold.Nodes != null
                                    }
                                }
                                //end if n.Nodes != null
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                method = "batchScriptBatches";
                msg = string.Format("{0} Error:\n{1}", method, ex.Message);
                eventtype = KLogMessage.EventType.FunctionStart;
                level = KLogMessage.LevelType.Error;
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype,
                applicationName: Application.ProductName,
                applicationVersion: Application.ProductVersion,
                logDepth: opt.LogDepth);
                klog.writeOneLog(klm, cloudLogTarget);
                throw new Exception(msg);
            }

            method = "batchScriptBatches";
            msg = "Completed";
            eventtype = KLogMessage.EventType.FunctionStart;
            level = KLogMessage.LevelType.LOGALWAYS;
            if (opt.LogDepth >= KLogMessage.LogDepth.LogMedium)
            {
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype,
                applicationName: Application.ProductName,
                applicationVersion: Application.ProductVersion,
                logDepth: opt.LogDepth);
                klog.writeOneLog(klm, cloudLogTarget);
            }
            return returnList;
        }

        /// <summary>
        /// Divide the scripts to be deployed into batches.
        /// </summary>
        private void batchScripts()
        {
            method = "batchScripts";
            msg = "Starting";
            eventtype = KLogMessage.EventType.FunctionStart;
            level = KLogMessage.LevelType.LOGALWAYS;
            if (opt.LogDepth >= KLogMessage.LogDepth.LogMedium)
            {
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype,
                applicationName: Application.ProductName,
                applicationVersion: Application.ProductVersion,
                logDepth: opt.LogDepth);
                klog.writeOneLog(klm, cloudLogTarget);
            }

            // A new list on every call, so nothing from an earlier run carries over.
            scriptBatch = new List<string>();

            try
            {
                if (tvFiles.Nodes != null)
                {
                    if (tvFiles.Nodes.Count > 0)
                    {
                        BatchScriptsRecursive(tvFiles.Nodes);
                    }
                }
            }
            catch (Exception ex)
            {
                method = "batchScripts";
                msg = string.Format("{0} Error:\n{1}", method, ex.Message);
                eventtype = KLogMessage.EventType.FunctionStart;
                level = KLogMessage.LevelType.Error;
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype,
                applicationName: Application.ProductName,
                applicationVersion: Application.ProductVersion,
                logDepth: opt.LogDepth);
                klog.writeOneLog(klm, cloudLogTarget);
                throw new Exception(msg);
            }

            method = "batchScripts";
            msg = "Completed";
            eventtype = KLogMessage.EventType.FunctionStart;
            level = KLogMessage.LevelType.LOGALWAYS;
            if (opt.LogDepth >= KLogMessage.LogDepth.LogMedium)
            {
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype,
                applicationName: Application.ProductName,
                applicationVersion: Application.ProductVersion,
                logDepth: opt.LogDepth);
                klog.writeOneLog(klm, cloudLogTarget);
            }
        }

        private void BatchScriptsRecursive(TreeNodeCollection nodes)
        {
            foreach (TreeNode n in nodes)
            {
                // Same leaf rule as CountArtifactsRecursive: containers are only descended into,
                // and a leaf is taken when checked and tagged. That keeps scriptBatch.Count equal
                // to artifactsCount.
                if (n.Nodes != null && n.Nodes.Count > 0)
                {
                    // Recurse into subnodes (folders, parent folders, root folders)
                    BatchScriptsRecursive(n.Nodes);
                }
                else if (n.Checked && n.Tag != null)
                {
                    // Leaf node with a checked artifact — add to batch
                    scriptBatch.Add(n.Tag.ToString());
                }
            }
        }

        /// <summary>
        /// Write the output of the print statements to a log file specified on the frmOptions.
        /// </summary>
        /// <param name="resultsPath">The filepath and name to write to.</param>
        private void writePrintOutput(string resultsPath)
        {
            try
            {
                bool fileExists = false;
                // An empty path opens the options dialog so a results location can be set.
                if (resultsPath == "")
                {
                    menuMainViewOptions_Click(this, null);
                }
                // When storing results is off, nothing is written and PrintOutput is not cleared.
                if (opt.StoreQueryResults)
                {
                    if (File.Exists(resultsPath))
                        fileExists = true;
                    // Appends when the file exists and creates it otherwise; the delete at the
                    // start of each run makes every run begin with a fresh file. What is written
                    // is emptied, so the next write adds only new output.
                    if (fileExists)
                    {
                        using (StreamWriter sw = File.AppendText(resultsPath))
                        {
                            sw.Write(PrintOutput.ToString());
                        }
                    }
                    else
                    {
                        using (StreamWriter sw = File.CreateText(resultsPath))
                        {
                            sw.Write(PrintOutput.ToString());
                        }
                    }
                    PrintOutput.Clear();
                }
            }
            catch (Exception ex)
            {
                // A write failure is logged and rethrown as a new Exception. Inside DoWork this
                // ends the worker and surfaces as e.Error.
                method = "writePrintOutput";
                msg = string.Format("{0} Error:\n{1}", method, ex.Message);
                eventtype = KLogMessage.EventType.FunctionStart;
                level = KLogMessage.LevelType.Error;
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype,
                applicationName: Application.ProductName,
                applicationVersion: Application.ProductVersion,
                logDepth: opt.LogDepth);
                klog.writeOneLog(klm, cloudLogTarget);
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Use the nodeText to return the filename number
        /// </summary>
        /// <param name="nodeText">Ex. "1_file.sql"</param>
        /// <returns>Ex.  1</returns>
        private int parseNodeNumber(string nodeText)
        {
            // Returns the first character as a number when it is a digit, otherwise the character
            // after the first backslash; only one digit is read. 1_file.sql gives 1, 12_file.sql
            // also gives 1, C:\3_a.sql gives 3, and abc.sql, null or an empty string give -1.
            int returnInt = -1;
            if (nodeText != null)
            {
                if (nodeText != "")
                {
                    Char nodeChar = Convert.ToChar(nodeText.Substring(0, 1));
                    if (Char.IsNumber(nodeChar))
                    {
                        returnInt = Convert.ToInt32(nodeChar.ToString());
                    }
                    else
                    {
                        int sub = nodeText.IndexOf(@"\") + 1;
                        nodeChar = Convert.ToChar(nodeText.Substring(sub, 1));
                        if (Char.IsNumber(nodeChar))
                        {
                            returnInt = Convert.ToInt32(nodeChar.ToString());
                        }
                    }
                }
            }
            return returnInt;
        }

        private void executeFolder()
        {
            try
            {
                //iterate through all the catalogFolderFiles in the catalogs in the tvFiles
                foreach (TreeNode n in tvFiles.Nodes)
                {
                    // A fresh collection for each root. For a checked root, returnFolders is given
                    // the root's text as its path.
                    folders = new CatalogFolders();
                    if (n.Checked)
                    {
                        folders = Unzip.returnFolders(n.Text, folders);
                        foreach (CatalogFolderFile folder in folders.FolderFiles)
                        {
                            // Each folder is run without a confirmation prompt.
                            executeFiles(false, folder);
                        }
                    }
                }
            }
            catch (Exception ex) { throw ex; }
        }

        private void executeFiles(bool confirm = false, CatalogFolderFile folderIn = null,
            bool bWritePrintOutput = true)
        {
            //Save the server selection for writing project summary logs
            _targetServerName = txtServer.Text;

            //Initialize the log that will record Script.sql output etc.
            if (opt.StoreQueryResults)
                PrintOutput = new StringBuilder();

            // With no folder passed, the first folder of the last loaded package is used, so a
            // package must have been loaded first.
            CatalogFolderFile folder = null;
            if (folderIn == null)
            {
                folder = folders.FolderFiles[0];
            }
            else
            {
                folder = folderIn;
            }
            sourceClass = "frmMain";
            method = "execute for folder: " + folder.Name;
            msg = "Starting";
            level = KLogMessage.LevelType.LOGALWAYS;
            eventtype = KLogMessage.EventType.FunctionStart;
            if (opt.LogDepth >= KLogMessage.LogDepth.LogMedium)
            {
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype);
                klog.writeOneLog(klm, cloudLogTarget);
            }
            // Set only when deployment actually ran, so the results file is written only then.
            bool bCompleted = false;
            try
            {
                if (txtServer.Text != "")
                {

                    //Deploy files if there is at least one selected element in the treeView
                    if (tvFiles.Nodes.Count > 0)
                    {
                        TreeNode selectedFolder = tvFiles.Nodes[0];
                        // With confirm set the user is asked first. The default button is the
                        // third, Cancel, so pressing Enter deploys nothing.
                        if (confirm)
                        {
                            System.Windows.Forms.DialogResult dr = CenteredMessageBox.Show(
                                this,
                                "Are you sure you want to deploy all selected objects in the folder " +
                                selectedFolder.Text + " to the SSIS Catalog on the server: " + txtServer.Text + "?",
                                "Confirm Deploy Folder All",
                                 MessageBoxButtons.YesNoCancel,
                                  MessageBoxIcon.Question,
                                   MessageBoxDefaultButton.Button3);

                            switch (dr)
                            {
                                case System.Windows.Forms.DialogResult.Yes:
                                    //Deploy the files
                                    executeFolder(folder);
                                    bCompleted = true;
                                    break;

                                case System.Windows.Forms.DialogResult.No:
                                    txtStatus.Text = "User clicked No.\r\nNo action was taken.";
                                    break;

                                case System.Windows.Forms.DialogResult.Cancel:
                                    txtStatus.Text = "User cancelled the operation.\r\nNo action was taken.";
                                    break;

                                default:
                                    txtStatus.Text = "An unforeseen issue arose.\r\nNo action was taken.";
                                    break;

                            }//end switch(dr)
                        }
                        else
                        {
                            //Deploy each checked file
                            foreach (TreeNode n in tvFiles.Nodes[0].Nodes)
                            {
                                // Without confirmation, each checked direct child of the first
                                // root is run through executeFile with its Tag.
                                if (n.Checked)
                                    executeFile(n.Tag.ToString(), 0);
                            }
                            bCompleted = true;
                        }
                    }
                    else
                    {
                        txtStatus.Text = "Please enter (or load) the path to a file before executing.";
                        txtPACFile.Focus();
                    }
                }
                else
                {
                    txtStatus.Text = "Please configure a Target Server before executing.";
                    txtServer.Focus();
                }
            }
            catch (Exception ex)
            {
                // Logged with the folder name, then rethrown unchanged.
                this.msg = "Error Message: " + ex.Message;
                this.method = "execute for folder: " + folder.Name;
                this.eventtype = KLogMessage.EventType.Error;
                this.level = KLogMessage.LevelType.Error;
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype);
                klog.writeOneLog(klm, cloudLogTarget);
                throw;
            }
            finally
            {
                if (bCompleted)
                    if (opt.StoreQueryResults)
                        writePrintOutput(resultsLogFile);
            }
        }

        private bool executeFile(string filePath, int fileCount,
            bool bWritePrintOutput = true)
        {
            method = "executeFile";
            msg = "Starting for file: " + filePath;
            level = KLogMessage.LevelType.LOGALWAYS;
            eventtype = KLogMessage.EventType.FunctionStart;
            if (opt.LogDepth >= KLogMessage.LogDepth.LogMedium)
            {
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype);
                klog.writeOneLog(klm, cloudLogTarget);
            }

            //Initialize the log that will record Script.sql output etc.
            if (opt.StoreQueryResults && bWritePrintOutput)
                PrintOutput = new StringBuilder();
            // When results are stored, each file starts a fresh PrintOutput, which the finally
            // block below appends to the results file. A caller that passes false gathers the
            // output of several files and writes it itself.
            // A false return from executeISPAC or executeSQL, which log their own failure, makes
            // this false; a missing file or another suffix leaves it true.
            bool bDeployed = true;
            try
            {
                // A path that does not exist skips both branches, adds nothing to artifactsSoFar
                // and returns true.
                if (File.Exists(filePath))
                {
                    // The suffix tests are case-sensitive. A file ending in .ispac is deployed as
                    // a project, one ending in .sql is run as a script, and each success adds one
                    // to artifactsSoFar.
                    if (filePath.EndsWith(".ispac"))
                        if (executeISPAC(filePath))
                            artifactsSoFar += 1;
                        else
                            bDeployed = false;
                    if (filePath.EndsWith(".sql"))
                        if (executeSQL(filePath))
                            artifactsSoFar += 1;
                        else
                            bDeployed = false;
                    // Refreshed for the progress text, for example (4 of 10).
                    countStr = "(" + artifactsSoFar.ToString() + " of " + artifactsCount.ToString() + ")";
                }
            }
            catch (Exception ex)
            {
                // Errors thrown by the helpers are logged and rethrown as a new Exception with the
                // logged message; DoWork catches it and counts an error.
                method = "executeFile";
                msg = string.Format("{0} Error:\n{1}", method, ex.Message);
                eventtype = KLogMessage.EventType.FunctionStart;
                level = KLogMessage.LevelType.Error;
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype);
                klog.writeOneLog(klm, cloudLogTarget);
                throw new Exception(msg);
            }
            finally
            {
                // Runs on success and on failure, so output gathered before an error still reaches
                // the results file, unless the caller writes the results itself.
                if (opt.StoreQueryResults && bWritePrintOutput)
                    writePrintOutput(resultsLogFile);
            }

            method = "executeFile for file: " + filePath;
            msg = "Completed for file: " + filePath;
            level = KLogMessage.LevelType.LOGALWAYS;
            eventtype = KLogMessage.EventType.FunctionStart;
            if (opt.LogDepth >= KLogMessage.LogDepth.LogMedium)
            {
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype);
                klog.writeOneLog(klm, cloudLogTarget);
            }
            return bDeployed;
        }

        private bool executeISPAC(string filePath)
        {
            method = "executeISPAC";
            msg = "Starting for file: " + filePath;
            level = KLogMessage.LevelType.LOGALWAYS;
            eventtype = KLogMessage.EventType.FunctionStart;
            if (opt.LogDepth >= KLogMessage.LogDepth.LogMedium)
            {
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype);
                klog.writeOneLog(klm, cloudLogTarget);
            }
            // Stays false unless deploy_project returns. Failures are logged here and not
            // rethrown, so the caller only sees false.
            bool bDeployed = false;
            try
            {
                // For C:\pac\Sales\[SalesETL].ispac the project name is SalesETL, taken from
                // between the brackets, and the folder name is Sales, the parent directory.
                string projectName = parseProjectName(filePath);
                string folderName = parseFolderName(filePath);
                //Create the target folder in the database if it doesn't already exist
                createCatalogFolder(folderName, filePath);
                // These lines go into PrintOutput only when results are stored.
                string output = string.Format("\nScript Name: {0}\nDeploying Project: {1} to Folder: {2}", filePath, projectName, folderName);
                if (opt.StoreQueryResults)
                    PrintOutput.AppendLine(output);
                // The whole .ispac file is loaded into memory and sent as the project stream.
                byte[] fileStream = File.ReadAllBytes(filePath);
                // Uses the shared connection opened by setConnection. An exception from it is
                // caught below and leaves the result false.
                bDeployed = returnProjectDeploymentSql(folderName, projectName, fileStream, connection);
                output = string.Format("Project: {1} deployed to Folder: {2}\n", filePath, projectName, folderName);
                if (opt.StoreQueryResults)
                    PrintOutput.AppendLine(output);
            }
            catch (Exception ex)
            {
                method = "executeISPAC";
                msg = "Error: " + ex.Message;
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.FunctionStart;
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype);
                klog.writeOneLog(klm, cloudLogTarget);
            }

            method = "executeISPAC";
            msg = "Completed for file: " + filePath;
            level = KLogMessage.LevelType.LOGALWAYS;
            eventtype = KLogMessage.EventType.FunctionStart;
            if (opt.LogDepth >= KLogMessage.LogDepth.LogMedium)
            {
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype);
                klog.writeOneLog(klm, cloudLogTarget);
            }
            return bDeployed;
        }

        private bool createCatalogFolder(string folderName, string filePath)
        {
            // Single quotes are doubled because the name is placed inside N'...' literals and
            // print strings; a name such as Q'4 becomes Q''4.
            string folder = folderName.Replace("'", "''");
            // The batch looks the name up in SSISDB.catalog.folders and calls
            // catalog.create_folder only when it is absent. Its print lines reach PrintOutput
            // through the InfoMessage handler when results are stored.
            string sql = string.Format(
                "\nprint ''\n" +
                "print 'DILM Deployment Utility INTERNAL Project Deployment Folder Check'\n" +
                "print ''\n" +
                "print 'Folder {0}'\n" +
                "If Not Exists(Select *\nFrom SSISDB.[catalog].folders\nWhere name = N'{0}')\n" +
                "begin\n" +
                "print ' - Creating {0} folder'\n" +
                "declare @folder_id bigint\n" +
                "Exec SSISDB.[catalog].create_folder\n" +
                "  @folder_name = N'{0}'\n" +
                ", @folder_id = @folder_id OUTPUT\n" +
                "print ' - {0} folder created'\n" +
                " end\n" +
                "else \n" +
                " begin\n" +
                "  print ' - {0} folder already exists.'\n " +
                "end", folder);
            // The script uses bare line feeds and contains no go line, so executeSQLOneOff runs it
            // as one batch.
            return executeSQLOneOff(sql, filePath);
        }

        private string parseProjectName(string fileName)
        {
            string returnString = "";

            if (fileName != null)
            {
                if (fileName.Length > 6)
                {
                    // Only paths ending in .ispac that contain both brackets qualify. The name
                    // lies between the first [ anywhere in the path and the last ], so
                    // C:\pac\Sales\[SalesETL].ispac gives SalesETL and a path without brackets
                    // gives an empty string.
                    if (fileName.EndsWith(".ispac") && fileName.Contains("[") && fileName.Contains("]"))
                    {
                        int start = fileName.IndexOf("[") + 1;
                        int end = fileName.LastIndexOf("]");
                        if (end > start)
                        {
                            int length = end - start;
                            if (length > 0)
                            {
                                returnString = fileName.Substring(start, length);
                            }
                        }
                    }
                }
            }
            return returnString;
        }

        private string parseFolderName(string fileName)
        {
            string returnString = "";

            if (fileName != null)
            {
                if (fileName.Length > 6)
                {
                    if (fileName.EndsWith(".ispac") && fileName.Contains("\\"))
                    {
                        // stopStr is the last backslash together with the file name, for example
                        // \[SalesETL].ispac.
                        int start = fileName.LastIndexOf("\\");
                        string stopStr = fileName.Substring(start);
                        // Replace removes every occurrence of that text, leaving the parent path,
                        // here C:\pac\Sales.
                        string pathString = fileName.Replace(stopStr, "");
                        if (pathString.Contains("\\"))
                        {
                            // The last segment of the parent path, Sales, becomes the folder name.
                            // Only backslash separators are recognized.
                            int start2 = pathString.LastIndexOf("\\") + 1;
                            if (pathString.Length > start2)
                            {
                                returnString = pathString.Substring(start2);
                            }
                        }
                    }
                }
            }
            return returnString;
        }

        /// <summary>
        /// Goes through all the files in a folder and executes them in order.
        /// </summary>
        private void executeFolder(CatalogFolderFile folder)
        {
            //Log  message
            sourceClass = "frmMain";
            method = "executeFolder";
            level = KLogMessage.LevelType.LOGALWAYS;
            eventtype = KLogMessage.EventType.FunctionStart;
            msg = "Starting for folder: " + folder.Name;
            if (opt.LogDepth >= KLogMessage.LogDepth.LogMedium)
            {
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype);
                klog.writeOneLog(klm, cloudLogTarget);
            }
            try
            {
                // Deploy the scripts whose names start with "1_" first.
                foreach (Script script in folder.Scripts.Where(s => s.Name.StartsWith("1_")))
                {
                    // Selection comes from the Checked flags on the Script and Ispac objects,
                    // which markNodeObject sets, not from the tree.
                    if (script.Checked)
                    {
                        // The status line reports each 1_ script's outcome; the countStr prefix
                        // holds whatever progress text was written last.
                        if (executeSQL(script.Path))
                            txtStatus.Text = countStr + " Folder script deployed: " + script.Name;
                        else
                            txtStatus.Text = Application.ProductName + " hit a snag deploying: " + script.Name;
                    }
                }

                //Execute the ISPAC files after the connection sets have been established
                foreach (Ispac ispac in folder.Ispacs)
                {
                    // Projects are deployed after the 1_ scripts and before the rest. Their
                    // results are not checked, but an exception stops the folder.
                    if (ispac.Checked)
                    {
                        //Get the ISPAC file as a byte stream
                        byte[] fileStream = File.ReadAllBytes(ispac.Path);
                        //Execute the deploy_project stored procedure
                        returnProjectDeploymentSql(folder.Name, ispac.ProjectName, fileStream, connection);
                    }
                }
                //Execute all the remaining scripts.
                foreach (Script script in folder.Scripts.Where(s => s.Name.StartsWith("1_") == false))
                {
                    // The remaining scripts run in their list order, and their results are not
                    // checked.
                    if (script.Checked)
                        executeSQL(script.Path);
                }
                countStr = "(" + artifactsSoFar.ToString() + " of " + artifactsCount.ToString() + ")";
            }
            catch (Exception ex)
            {
                sourceClass = "frmMain";
                method = "executeFolder";
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.FunctionStart;
                msg = "Error Message: " + ex.Message;
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype);
                klog.writeOneLog(klm, cloudLogTarget);
                // The folder's error is shown in the status box, then rethrown to the caller.
                txtStatus.Text = "Folder: " + folder.Name + " deployment hit a snag. " + "\r\n" + "Error Message: " + ex.Message;
                throw;
            }

            //Log trace message
            sourceClass = "frmMain";
            method = "executeFolder";
            level = KLogMessage.LevelType.LOGALWAYS;
            eventtype = KLogMessage.EventType.FunctionStart;
            msg = "Completed for folder: " + folder.Name;
            if (opt.LogDepth >= KLogMessage.LogDepth.LogMedium)
            {
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype);
                klog.writeOneLog(klm, cloudLogTarget);
            }
        }

        /// <summary>
        /// Open the .sql files and execute them using an sqlCommand object.
        /// </summary>
        /// <param name="path">The path for the .sql file.</param>
        private bool executeSQL(string path)
        {
            //Log  message
            sourceClass = "frmMain";
            method = "executeSQL";
            level = KLogMessage.LevelType.LOGALWAYS;
            eventtype = KLogMessage.EventType.FunctionStart;
            msg = "Starting for path: " + path;
            if (opt.LogDepth >= KLogMessage.LogDepth.LogMedium)
            {
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype);
                klog.writeOneLog(klm, cloudLogTarget);
            }
            // True only when the file exists and every batch ran without an exception.
            bool bDeployed = false;
            try
            {
                if (File.Exists(path))
                {
                    // The whole file is read; the command text is then replaced by each batch in
                    // turn.
                    string sql = File.ReadAllText(path);

                    // Runs on the shared connection, which must already be open.
                    using (SqlCommand cmd = new SqlCommand(sql, connection))
                    {
                        cmd.CommandType = CommandType.Text;
                        //Split the script on the "go" batch separators
                        // Batches are split at "go" as the first word of a line, in any case, with
                        // CRLF or LF line ends. Anything after "go" on the same line starts the
                        // next batch. For example, "a\r\nGO\r\nb" runs "a" and then "\r\nb".
                        var commands = Regex.Split(sql, @"^[ \t]*go\b", RegexOptions.Multiline | RegexOptions.IgnoreCase);

                        foreach (var command in commands)
                        {
                            cmd.CommandText = command;
                            // Whitespace-only pieces, such as the text before a go on the first
                            // line, are skipped.
                            if (command.Trim() != "")
                            {
                                // The first batch that throws ends the file. Earlier batches have
                                // already run, and later ones do not.
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }

                    //Set the return bool
                    bDeployed = true;
                }
            }
            catch (Exception ex)
            {
                sourceClass = "frmMain";
                method = "executeSQL";
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.FunctionStart;

                //check for known errors with known resolutions and set the message to the resolution
                if (ex.Message.Contains("project folder does not exist."))
                {
                    // Known catalog error texts are turned into hints, with names cut out of
                    // ex.Message at literal markers. For " - Sales  project folder does not
                    // exist." the folder is Sales.
                    string folderName = parseErrorProjectFolderName(ex.Message);
                    msg = string.Format("Error - The {0} project folder does not exist.\nHas the {0} Folder been deployed to the SSIS Catalog on the {1} server?", folderName, _targetServerName);
                }
                else if (ex.Message.Contains("project does not exist."))
                {
                    // For " - Sales/Load project does not exist." the folder is Sales and the
                    // project Load.
                    string folderName = parseErrorFolderName(ex.Message);
                    string projectName = parseErrorProjectName(ex.Message, folderName);
                    msg = string.Format("Error - The {1}/{0} project does not exist.\nHas the {0} project (ispac file) been deployed in the {1} folder?", projectName, folderName);
                }
                else if (ex.Message.Contains("environment does not exist"))
                {
                    string folderName = parseErrorFolderName(ex.Message);
                    // Environment messages are parsed the same way, the name being the text before
                    // " environment does not exist.".
                    string envName = parseErrorEnvironmentName(ex.Message, folderName);
                    msg = string.Format("Error - The {1}/{0} environment does not exist.\nHas the {0} Environment been deployed in the {1} folder?", envName, folderName);
                }
                else
                {
                    msg = "Error Message: " + ex.Message;
                }
                // The error is logged, and the method returns false instead of throwing.
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype);
                klog.writeOneLog(klm, cloudLogTarget);
            }

            //Log trace message
            sourceClass = "frmMain";
            method = "executeSQL";
            level = KLogMessage.LevelType.LOGALWAYS;
            eventtype = KLogMessage.EventType.FunctionStart;
            msg = "Completed for path: " + path;
            if (opt.LogDepth >= KLogMessage.LogDepth.LogMedium)
            {
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype);
                klog.writeOneLog(klm, cloudLogTarget);
            }
            return bDeployed;
        }

        private bool executeSQLOneOff(string sql, string filePath)
        {
            sourceClass = "frmMain";
            // Logged under the name executeSQL, so its entries read like those of the file-based
            // method.
            method = "executeSQL";
            level = KLogMessage.LevelType.LOGALWAYS;
            eventtype = KLogMessage.EventType.FunctionStart;
            msg = "Starting";
            if (opt.LogDepth >= KLogMessage.LogDepth.LogMedium)
            {
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype);
                klog.writeOneLog(klm, cloudLogTarget);
            }
            bool bDeployed = false;
            try
            {
                using (SqlCommand cmd = new SqlCommand(sql, connection))
                {
                    cmd.CommandType = CommandType.Text;
                    //Split the script on the "go" batch separators
                    var strSplitter = new[] { "\r\ngo" };

                    // Splits only on CRLF followed by lower-case go, unlike executeSQL's pattern,
                    // and drops empty pieces. A script with LF line ends or GO in capitals stays
                    // one batch.
                    var commands = sql.Split(strSplitter,
                    StringSplitOptions.RemoveEmptyEntries);

                    foreach (var command in commands)
                    {
                        cmd.CommandText = command;
                        if (command.Trim() != "")
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                }

                //Set the return bool
                bDeployed = true;
            }
            catch (Exception ex)
            {
                // Same error mapping as executeSQL: the failure is logged and false is returned.
                sourceClass = "frmMain";
                method = "executeSQL";
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.FunctionStart;
                //check for known errors with known resolutions and set the message to the resolution
                if (ex.Message.Contains("project folder does not exist."))
                {
                    string folderName = parseErrorProjectFolderName(ex.Message);
                    msg = string.Format("Error - The {0} project folder does not exist.\nHas the {0} Folder been deployed to the SSIS Catalog on the {1} server?", folderName, _targetServerName);
                }
                else if (ex.Message.Contains("project does not exist."))
                {
                    string folderName = parseErrorFolderName(ex.Message);
                    string projectName = parseErrorProjectName(ex.Message, folderName);
                    msg = string.Format("Error - The {1}/{0} project does not exist.\nHas the {0} project (ispac file) been deployed in the {1} folder?", projectName, folderName);
                }
                else if (ex.Message.Contains("environment does not exist"))
                {
                    string folderName = parseErrorFolderName(ex.Message);
                    string envName = parseErrorEnvironmentName(ex.Message, folderName);
                    msg = string.Format("Error - The {1}/{0} environment does not exist.\nHas the {0} Environment been deployed in the {1} folder?", envName, folderName);
                }
                else
                {
                    msg = "Error Message: " + ex.Message;
                }
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype);
                klog.writeOneLog(klm, cloudLogTarget);
            }

            //Log trace message
            sourceClass = "frmMain";
            method = "executeSQL";
            level = KLogMessage.LevelType.LOGALWAYS;
            eventtype = KLogMessage.EventType.FunctionStart;
            msg = "Completed";
            if (opt.LogDepth >= KLogMessage.LogDepth.LogMedium)
            {
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype);
                klog.writeOneLog(klm, cloudLogTarget);
            }
            return bDeployed;
        }

        /// <summary>
        /// Event handler for sqlConnection print messages
        /// </summary>
        private static void OnInfoMessageGenerated(object sender, SqlInfoMessageEventArgs args)
        {
            // This check is necessary as the above event may be triggered when no file is being executed
            if (PrintOutput == null)
                PrintOutput = new StringBuilder();
            // Each server message, such as PRINT output, becomes one line. The handler is static
            // because PrintOutput is, and it runs on whichever thread executes the command, which
            // is the worker thread during a run.
            PrintOutput.AppendLine(args.Message);
        }

        private string parseErrorProjectFolderName(string msg)
        {
            // Takes the text from just after the first " - " up to the first "  project folder"
            // with two spaces. Both markers must be present; when the length comes out negative,
            // Substring throws ArgumentOutOfRangeException.
            int start = msg.IndexOf(" - ") + 3;
            int end = msg.IndexOf("  project folder");
            int length = end - start;
            return msg.Substring(start, length);
        }

        private string parseErrorFolderName(string msg)
        {
            // From just after the first " - " up to the first slash: " - Sales/Load project does
            // not exist." gives Sales.
            int start = msg.IndexOf(" - ") + 3;
            int end = msg.IndexOf("/");
            int length = end - start;
            return msg.Substring(start, length);
        }

        private string parseErrorProjectName(string msg, string folderName)
        {
            // Removes " - Sales/" and keeps what precedes " project does not exist."; any text
            // before " - " in the message stays in front of the name.
            string strippedMsg = msg.Replace(" - " + folderName + "/", "");
            int first = strippedMsg.IndexOf(" project does not exist.");
            string result = strippedMsg.Substring(0, first);
            return result;
        }

        private string parseErrorEnvironmentName(string msg, string folderName)
        {
            // Same method for environments, ending at " environment does not exist.".
            string strippedMsg = msg.Replace(" - " + folderName + "/", "");
            int first = strippedMsg.IndexOf(" environment does not exist.");
            string result = strippedMsg.Substring(0, first);
            return result;
        }

        private byte[] returnIspacStream(string path)
        {
            byte[] returnStream;
            // Open a FileStream and create a binary reader for the file
            using (FileStream inFile = new FileStream(path, System.IO.FileMode.Open))
            {
                // Reads the whole file in one call. The length is cast to int, so the file must be
                // under 2 GB.
                returnStream = new BinaryReader(inFile).ReadBytes((int)inFile.Length);
                inFile.Close();
            }
            return returnStream;
        }

        /// <summary>
        /// This method deploys a .ispac file and returns the status of the deployment.
        /// </summary>
        /// <param name="connection"></param>
        /// <returns>True for success</returns>
        private bool returnProjectDeploymentSql(string folderName, string projectName,
        byte[] projectStream, SqlConnection connection)
        {
            // step records how far the method got and is appended to the error log entry, for
            // example [Step: 4a] when adding the stream parameter fails.
            string step = "-2";
            bool bDeployed = false;
            try
            {
                step = "0";
                //Log  message
                sourceClass = "frmMain";
                method = "returnProjectDeploymentSql";
                level = KLogMessage.LevelType.LOGALWAYS;
                eventtype = KLogMessage.EventType.FunctionStart;
                msg = "Starting for project: " + projectName;
                if (opt.LogDepth >= KLogMessage.LogDepth.LogMedium)
                {
                    klm = new KLogMessage(sourceClass: sourceClass,
                    method: method, message: msg, level: level, eventType: eventtype);
                    klog.writeOneLog(klm, cloudLogTarget);
                }
                step = "1";
                // deploy_project ( @folder_name, @project_name, @project_stream, @operation_id = operation_id OUT )
                // @folder_name	nvarchar(128)	The name of the folder into which to deploy this project.
                // @project_name	nvarchar(128)	The name of the project to deploy.
                // @project_stream	varbinary(max)	A byte array that contains the .ispac file.
                // @operation_id	bigint	OUT	Returns the identifier of the operation for this deployment.

                //Deploy a project
                step = "2";
                // Calls catalog.deploy_project in SSISDB on the connection passed in, which both
                // callers give as the shared connection.
                using (SqlCommand cmd = new SqlCommand("SSISDB.catalog.deploy_project", connection))
                {
                    step = "3";
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The SqlDbType argument lands in the value slot of AddWithValue and is
                    // replaced at once by the assignment to Value.
                    cmd.Parameters.AddWithValue("@folder_name", SqlDbType.NVarChar).Value = folderName;
                    step = "4";
                    cmd.Parameters.AddWithValue("@project_name", SqlDbType.NVarChar).Value = projectName;
                    step = "4a";
                    cmd.Parameters.AddWithValue("@project_stream", SqlDbType.Binary).Value = projectStream;
                    step = "4b";
                    //Create an out parameter
                    cmd.Parameters.Add("@operation_id", System.Data.SqlDbType.BigInt);
                    step = "5";
                    cmd.ExecuteNonQuery();
                    step = "8";
                    // Set only after the procedure returns.
                    bDeployed = true;
                }
            }
            catch (Exception ex)
            {
                sourceClass = "frmMain";
                method = "returnProjectDeploymentSql";
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.FunctionStart;
                msg = "Error Message: " + ex.Message + "[Step: " + step + "]";
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype);
                klog.writeOneLog(klm, cloudLogTarget);
                // Rethrown after logging, so executeISPAC turns it into a false result while
                // executeFolder lets it end the folder.
                throw;
            }
            //Log
            sourceClass = "frmMain";
            method = "returnProjectDeploymentSql";
            level = KLogMessage.LevelType.LOGALWAYS;
            eventtype = KLogMessage.EventType.FunctionStart;
            msg = "Completed for project: " + projectName;
            if (opt.LogDepth >= KLogMessage.LogDepth.LogMedium)
            {
                klm = new KLogMessage(sourceClass: sourceClass,
                method: method, message: msg, level: level, eventType: eventtype);
                klog.writeOneLog(klm, cloudLogTarget);
            }
            return bDeployed;
        }

        /// <summary>
        /// Close the SqlConnection upon completion.
        /// </summary>
        private void resetConnection()
        {
            // Closes the shared connection; it expects setConnection to have created one.
            connection.Close();
        }

        /// <summary>
        /// Create and open the SqlConnection for the target server and database.
        /// </summary>
        /// <returns></returns>
        private SqlConnection setConnection()
        {

            // Returns the connection field, which after a failed or cancelled attempt can be an
            // unopened object or the one from an earlier call.
            if (txtServer.Text != null && txtDatabase.Text != null)
            {
                if (txtServer.Text != "" && txtDatabase.Text != "")
                {
                    try
                    {
                        //Check to see if we have a SQL Azure DB.
                        if (txtServer.Text.Contains(".database.windows.net"))
                        {
                            // Names ending in .database.windows.net go through frmDbConnect for
                            // SQL credentials. Cancelling that dialog closes the earlier connection
                            // and sets cancelConnectionOperation, which the caller has to check and
                            // clear.
                            frmDbConnect newDbConnect = new frmDbConnect();
                            // The dialog's DatabaseName property is given the server name from the
                            // box.
                            newDbConnect.DatabaseName = txtServer.Text;
                            if (newDbConnect.ShowDialog(this) == DialogResult.OK)
                            {
                                // The dialog's own connection is stored first but replaced below,
                                // where a new SqlConnection is built from the dialog's connection
                                // string and opened.
                                connection = newDbConnect.Connection;
                                //set the database name to the name set in the ConnectionBuilder for the Azure case.
                                newDbConnect.DatabaseName = txtServer.Text;
                                txtServer.Text = newDbConnect.DatabaseName;
                                connectionString = newDbConnect.ConnectionString;
                                userName = newDbConnect.UserName;
                                password = newDbConnect.Password;
                            }
                            else
                            {
                                //User cancelled the operation
                                cancelConnectionOperation = true;
                                connection?.Close();
                                txtStatus.Text = "User cancelled the connection operation.";
                                connectionString = string.Empty;
                                userName = string.Empty;
                                password = string.Empty;
                            }
                        }
                        else //no Azure server specified
                        {
                            // Clears the credentials so the Windows-authentication string below
                            // carries none from an earlier sign-in.
                            resetConnectionAttributes();

                            // Reached only for names that contain database.windows.net without the
                            // dot in front.
                            if (txtServer.Text.Contains("database.windows.net"))
                            {
                                connectionString =
                                $"Data Source=\"{txtServer.Text}\";" +
                                $"Initial Catalog={txtDatabase.Text};" +
                                "Persist Security Info=True;" +
                                "User ID=" + userName + ";Password=" + password + ";" +
                                "MultipleActiveResultSets=True;" +
                                "Application Name=DILM Deployment Utility;" +
                                "Connect Timeout=90;";
                            }
                            else
                            {
                                // Uses Windows authentication, trusts the server certificate and
                                // allows 30 seconds to connect; the server name is quoted in Data
                                // Source.
                                connectionString =
                                $"Data Source=\"{txtServer.Text}\";" +
                                $"Initial Catalog={txtDatabase.Text};" +
                                "Integrated Security=True;" +
                                "TrustServerCertificate=True;" +
                                "MultipleActiveResultSets=True;" +
                                "Application Name=DILM Deployment Utility;" +
                                "Connect Timeout=30;";
                            }
                        }

                        //Cancel operation means don't open a connection
                        if (cancelConnectionOperation == false)
                        {
                            // A new SqlConnection on every call, opened at once; an Open failure
                            // lands in the catch below.
                            connection = new SqlConnection(connectionString);
                            if (connection.State != ConnectionState.Open)
                            {
                                connection.Open();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error text goes to the status box and the credentials are cleared.
                        // The exception is not passed on.
                        string errorMsg = ex.Message;
                        txtStatus.Text = errorMsg;
                        connectionString = string.Empty;
                        userName = string.Empty;
                        password = string.Empty;
                    }
                }
                else
                {
                    // With both boxes empty the message reads "Please enter a target Server.
                    // Please enter a target Database.", and focus ends on the database box, the
                    // later of the two Focus calls.
                    string errorMsg = "";
                    if (txtServer.Text == "")
                    {
                        errorMsg = "Please enter a target Server. ";
                        txtServer.Focus();
                    }
                    if (txtDatabase.Text == "")
                    {
                        errorMsg += "Please enter a target Database.";
                        txtDatabase.Focus();
                    }
                    if (errorMsg != "")
                    {
                        CenteredMessageBox.Show(
                                this,
                                errorMsg,
                                "Information Required", MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                    }
                }
            }
            else
            {
                string errorMsg = "";
                if (txtServer.Text == null)
                {
                    errorMsg = "Please enter a target Server. ";
                    txtServer.Focus();
                }
                if (txtDatabase.Text == null)
                {
                    errorMsg += "Please enter a target Database.";
                    txtDatabase.Focus();
                }
                if (errorMsg != "")
                {
                    CenteredMessageBox.Show(
                            this,
                            errorMsg,
                            "Information Required", MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                }
            }

            return connection;
        }

        /// <summary>
        /// Create the connectionString from the txtServer.Text
        /// </summary>
        /// <returns>The SQL Server connectionString value</returns>
        private string setConnectionString()
        {
            // Builds the same strings as setConnection but neither assigns nor opens a connection.
            // With an empty server box it returns whatever connectionString already holds.
            if (txtServer.Text != null && txtServer.Text != "")
            {
                try
                {
                    //Check to see if we have a SQL Azure DB.
                    if (txtServer.Text.Contains(".database.windows.net"))
                    {
                        // Unlike setConnection, a cancel here closes nothing.
                        frmDbConnect newDbConnect = new frmDbConnect();
                        newDbConnect.DatabaseName = txtServer.Text;

                        if (newDbConnect.ShowDialog(this) == DialogResult.OK)
                        {
                            //set the database name to the name set in the ConnectionBuilder for the Azure case.
                            newDbConnect.DatabaseName = txtServer.Text;
                            txtServer.Text = newDbConnect.DatabaseName;
                            connectionString = newDbConnect.ConnectionString;
                            userName = newDbConnect.UserName;
                            password = newDbConnect.Password;
                        }
                        else
                        {
                            //User cancelled the operation
                            cancelConnectionOperation = true;
                            txtStatus.Text = "User cancelled the connection operation.";
                            connectionString = string.Empty;
                            userName = string.Empty;
                            password = string.Empty;
                        }
                    }
                    else //no Azure server specified
                    {
                        resetConnectionAttributes();

                        if (txtServer.Text.Contains("database.windows.net"))
                        {
                            connectionString =
                            $"Data Source=\"{txtServer.Text}\";" +
                            $"Initial Catalog={txtDatabase.Text};" +
                            "Persist Security Info=True;" +
                            "User ID=" + userName + ";Password=" + password + ";" +
                            "MultipleActiveResultSets=True;" +
                            "Application Name=DILM Deployment Utility;" +
                            "Connect Timeout=90;";
                        }
                        else
                        {
                            connectionString =
                            $"Data Source=\"{txtServer.Text}\";" +
                            $"Initial Catalog={txtDatabase.Text};" +
                            "Integrated Security=True;" +
                            "TrustServerCertificate=True;" +
                            "MultipleActiveResultSets=True;" +
                            "Application Name=DILM Deployment Utility;" +
                            "Connect Timeout=30;";
                        }
                    }
                }
                catch (Exception ex)
                {
                    string errorMsg = ex.Message;
                    txtStatus.Text = errorMsg;
                    connectionString = string.Empty;
                    userName = string.Empty;
                    password = string.Empty;
                }
            }
            return connectionString;
        }

        internal void resetConnectionAttributes()
        {
            // Clears the three connection values that both connection builders fill.
            connectionString = string.Empty;
            userName = string.Empty;
            password = string.Empty;
        }

        /// <summary>
        /// Use the setConnection method to test the connection specified in 
        /// the frmMain UI.
        /// </summary>
        private void btnTestConnection_Click(object sender, EventArgs e)
        {
            testConnectionClick();
        }

        /// <summary>
        /// Call the testConnection() method from both
        /// the txtServer KeyDown event and the btnTestConnection Click event.
        /// </summary>
        private void testConnectionClick()
        {
            //Set the cursor to "WaitCursor"
            this.Cursor = Cursors.WaitCursor;
            this.Update();
            try
            {
                //Test the connection
                if (testConnection())
                {
                    // testConnection is true only when the query returned bit 1.
                    txtStatus.Text = "Successfully connected to " + txtServer.Text + " " + txtDatabase.Text + " database.";
                }
                else if (cancelConnectionOperation)
                {
                    // The flag is cleared here so the next Execute or test starts clean.
                    txtStatus.Text = "Connection attempt to " + txtServer.Text + " " + txtDatabase.Text + " database was cancelled.";
                    cancelConnectionOperation = false;
                }
                else
                {
                    txtStatus.Text = "Connection attempt to " + txtServer.Text + " " + txtDatabase.Text + " database failed.";
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                //Set the cursor back to the "Default" cursor
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Test the connection to the Database server specified in the UI
        /// </summary>
        /// <returns>The bool result</returns>
        private bool testConnection()
        {
            bool bSuccess = false;
            try
            {
                // Cleared first, so an error from this attempt replaces earlier status text.
                txtStatus.Text = "Ready";
                // A minimal query whose bit 1 result converts to true.
                string sql = "Select Convert(bit, 1) As Result";
                // Opens a fresh connection. It stays open after the test and is replaced by the
                // next setConnection call.
                setConnection();
                using (SqlCommand cmd = new SqlCommand(sql, connection))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = sql;
                    // After a cancelled sign-in the connection is closed, so ExecuteScalar throws
                    // and the catch below returns false; testConnectionClick then shows the cancel
                    // message.
                    bSuccess = Convert.ToBoolean(cmd.ExecuteScalar());
                }
            }
            catch (Exception ex)
            {
                string errorMsg = ex.Message;
                txtStatus.Text = errorMsg;
            }
            return bSuccess;
        }

        /// <summary>
        /// Associate the passed application path with the passed extension.
        /// </summary>
        private void InitReg(string extension, string associatedAppPath)
        {
            string message = "";
            try
            {
                FileAssociation reg = new FileAssociation();
                reg.ExecutableFilePath = associatedAppPath;
                reg.Extension = extension;
                // ToUpper keeps the dot, so .sccpac is described as .SCCPAC Deployment Wizard
                // File, with ProgId .SCCPAC_Deployment_Wizard_File.
                reg.FileTypeDescription = extension.ToUpper() + " Deployment Wizard File";
                reg.ProgId = extension.ToUpper() + "_Deployment_Wizard_File";
                FileAssociations.EnsureAssociationsSet(reg);
                message = "Successfully associated " + extension + " with application path: " + associatedAppPath;
            }
            catch (Exception e)
            {
                // Only a failure message reaches the status box; success shows nothing.
                message = "Error associating " + extension + " with " + associatedAppPath + "\r\n" + e.Message;
                txtStatus.Text = message;
            }
        }

        /// <summary>
        /// This method responds to every node that is clicked upon.
        /// Clicking near the text will insure you're clicking the node and not the whitespace to the right.
        /// </summary>
        private void tvFiles_NodeMouseClick(System.Object sender, System.Windows.Forms.TreeNodeMouseClickEventArgs args)
        {
            // The node under the click location becomes both selected and the tree's SelectedNode
            // before the click is handled.
            selected = tvFiles.GetNodeAt(args.Location.X, args.Location.Y);
            tvFiles.SelectedNode = selected;
            respondToTvCatClick(selected, args);
        }

        /// <summary>
        /// Respond to the node's mouse click event.
        /// </summary>
        private void respondToTvCatClick(TreeNode selected, System.Windows.Forms.TreeNodeMouseClickEventArgs args)
        {
            // Right-clicking any node other than a folder attaches and shows the Open... menu.
            // Right-clicking a folder disables that menu.
            if (selected.ImageIndex != 2)
            {
                if (args.Button == MouseButtons.Right)
                {
                    contextMenuFile.Enabled = true;
                    // Once attached, the context menu stays set on that node for later clicks.
                    selected.ContextMenuStrip = contextMenuFile;
                    contextMenuFile.Show();
                }
            }
            else
            {
                if (args.Button == MouseButtons.Right)
                {
                    contextMenuFile.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Set the txtServer delegate to invoke the test connection when Return Key is pressed
        /// </summary>
        private void txtServer_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == System.Windows.Forms.Keys.Return)
            {
                testConnectionClick();
                // SuppressKeyPress keeps Enter from reaching the text box, and focus moves on to
                // Execute after the test.
                e.SuppressKeyPress = true;
                e.Handled = true;
                btnExecute.Focus();
            }
        }

        /// <summary>
        /// Open the selected file
        /// </summary>
        private void contextMenuFileOpen_Click(object sender, EventArgs e)
        {
            // The Tag holds the artifact path, which Process.Start opens with the program
            // associated with its extension. The catalog root and folder-mode files have none.
            string path = selected.Tag?.ToString();
            if (path != null)
                OpenFile(path);
        }

        /// <summary>
        /// Open the file with its associated application
        /// </summary>
        private void OpenFile(string path)
        {
            System.Diagnostics.Process.Start(path);
        }

        private void menuMainFileOpen_Click(object sender, EventArgs e)
        {
            // The menu item and the ... button share OpenFile.
            OpenFile();
        }

        private void menuMainHelpReportABug_Click(object sender, EventArgs e)
        {
            // The Help menu's web pages are opened by handing their address to Process.Start.
            System.Diagnostics.Process.Start("https://suite-vendor.example/ssis-catalog-compare-bug-report/");
        }

        private void menuMainHelpRequestAFeature_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("https://suite-vendor.example/ssis-catalog-compare-feature-request/");
        }

        private void menuMainHelpDILMSuite_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("https://www.suite-vendor.example");
        }

        private void viewLogToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Opens the current log file; logFilePath follows each InitLog call.
            System.Diagnostics.Process.Start(logFilePath);
        }

        private void menuMainHelpAbout_Click(object sender, EventArgs e)
        {
            // The splash form doubles as the About box when IsSplash is false, and is shown
            // modally.
            frmStart about = new frmStart();
            about.IsSplash = false;
            about.Product = Application.ProductName;
            about.Version = Application.ProductVersion;
            about.Copyright = AssemblyCopyright;
            about.CompanyName = Application.CompanyName;
            // Re-runs the registration lookup, which also refreshes productRegistrationGuid and
            // the stored connection status.
            about.Status = returnDILMSuiteDBConnectionStatus();
            about.ShowDialog(this);
        }

        #region Programmed Code
        /// <summary>
        /// Get the assembly Copyright property from the environment.
        /// </summary>
        public string AssemblyCopyright
        {
            get
            {
                // Reads this assembly's AssemblyCopyrightAttribute; with none declared the
                // property returns an empty string.
                object[] copyrightAttributes = System.Reflection.Assembly.GetExecutingAssembly().
                    GetCustomAttributes(typeof(System.Reflection.AssemblyCopyrightAttribute), false);

                if (copyrightAttributes.Length == 0)
                {
                    return "";
                }
                else
                {
                    return ((System.Reflection.AssemblyCopyrightAttribute)copyrightAttributes[0]).Copyright;
                }
            }
        }

        private void startNewLog()
        {
            // Captured before InitLog replaces logFilePath with the new file's path.
            string oldLogPath = logFilePath;
            // InitLog builds a new KLog with a fresh timestamped file name and writes the header
            // entries into it.
            InitLog();
            sourceClass = "frmMain";
            method = "startNewLog";
            msg = "Starting New Log - Previous Log Path: " + oldLogPath;
            eventtype = KLogMessage.EventType.Entrance;
            level = KLogMessage.LevelType.LOGALWAYS;
            // This entry is built with property setters rather than the named-argument constructor
            // used elsewhere.
            klm = new KLogMessage();
            klm.ApplicationName = Application.ProductName;
            klm.ApplicationVersion = Application.ProductVersion;
            klm.Method = method;
            klm.Message = msg;
            klm.Level = level;
            klm.Class = sourceClass;
            if (klog == null)
                klog = new ALog.KLog(logFileFolder, logFileName, opt.LogToTheCloud, logTarget,
                Application.ProductName, Application.ProductVersion);
            klog.writeOneLog(klm, cloudLogTarget);
            // The new path is read back from the writer and joined with a backslash when the
            // folder lacks one.
            string newLogPath = klog.LogFileFolder;
            if (!newLogPath.EndsWith(@"\"))
                newLogPath += @"\";
            newLogPath += klog.LogFileName;
            txtStatus.Text = "Closed out old log: " + oldLogPath + "\r\nStarted a new log: " + newLogPath;
        }

        private void menuMainHelpStartNewLog_Click(object sender, EventArgs e)
        {
            startNewLog();
        }

        private void rbFile_CheckedChanged(object sender, EventArgs e)
        {
            // Only relabels the path prompt; rbFolder_CheckedChanged sets the folder wording.
            lblPACFileFolder.Text = "File:";
        }

        private void rbFolder_CheckedChanged(object sender, EventArgs e)
        {
            lblPACFileFolder.Text = "Folder:";
        }

        /// <summary>
        /// Open the options form.
        /// </summary>
        private void menuMainViewOptions_Click(object sender, EventArgs e)
        {
            // Local variables keep the shared logging fields intact, since writePrintOutput can
            // call this handler in the middle of a run.
            string optionsMethod = "menuMainViewOptions_Click";
            string optionsMsg = "Starting";
            KLogMessage.EventType optionsEventType = KLogMessage.EventType.Entrance;
            KLogMessage.LevelType optionsLevel = KLogMessage.LevelType.LOGALWAYS;
            KLogMessage optionsKlm = new KLogMessage(sourceClass: sourceClass,
            method: optionsMethod, message: optionsMsg, level: optionsLevel, eventType: optionsEventType);
            if (opt.LogDepth >= KLogMessage.LogDepth.LogMedium)
                klog.writeOneLog(optionsKlm, cloudLogTarget);
            try
            {
                // opt is reloaded from the saved settings before the dialog is built.
                InitOptions();
                optionsFilePath = DILMDeploymentUtility.Properties.Settings.Default.OptionsFilePath;
                //set the form to open centered.
                bool extendedOptions = (Control.ModifierKeys & Keys.Control) == Keys.Control;
                frmOptions frm = new frmOptions(opt, optionsFilePath, extendedOptions);
                frm.StartPosition = FormStartPosition.CenterParent;
                // Cancel returns at once, skipping the options log and the completion entry below.
                if (frm.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }
                else
                {
                    updateOptions(frm);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged at Error level and shown, and the completion entry below then
                // carries that level.
                optionsMsg = ex.Message;
                optionsLevel = KLogMessage.LevelType.Error;
                optionsKlm = new KLogMessage(sourceClass: sourceClass,
                method: optionsMethod, message: optionsMsg, level: optionsLevel, eventType: optionsEventType);
                klog.writeOneLog(optionsKlm, cloudLogTarget);
                CenteredMessageBox.Show(this, ex.Message, sourceClass + "." + optionsMethod);
            }
            logOptions();

            optionsMsg = "Completed";
            optionsKlm = new KLogMessage(sourceClass: sourceClass,
            method: optionsMethod, message: optionsMsg, level: optionsLevel, eventType: optionsEventType);
            klog.writeOneLog(optionsKlm, cloudLogTarget);
        }

        /// <summary>
        /// Set the options according to the options form.
        /// </summary>
        private void updateOptions(frmOptions optionsForm)
        {
            // The depth goes through its declared name and back; unknown names map to LogLight.
            string value = KLogMessage.DeclaredName(optionsForm.LogDepth);
            switch (value)
            {
                case "Light": opt.LogDepth = KLogMessage.LogDepth.LogLight; break;
                case "Medium": opt.LogDepth = KLogMessage.LogDepth.LogMedium; break;
                case "Heavy": opt.LogDepth = KLogMessage.LogDepth.LogHeavy; break;
                case "Extreme": opt.LogDepth = KLogMessage.LogDepth.LogExtreme; break;
                default: opt.LogDepth = KLogMessage.LogDepth.LogLight; break;
            }
            opt.LogFileRetentionDays = optionsForm.LogFileRetentionDays;
            opt.LogToTheCloud = optionsForm.LogToTheCloud;
            opt.StoreQueryResults = optionsForm.StoreQueryResults;
            opt.ResultsFolderPath = optionsForm.ResultsFolderPath;
            opt.ResultsBaseFileName = optionsForm.ResultsBaseFileName;
            // ResultsPath and SkipFileMask come from the dialog's Options object, the other values
            // from the dialog's own properties.
            opt.ResultsPath = optionsForm.Options.ResultsPath;
            opt.SkipFileMask = optionsForm.Options.SkipFileMask;

            //set optionsFile path
            if (optionsForm.SaveOptions)
            {
                // The save dialog starts in the current options file's folder only when that file
                // exists.
                if ((File.Exists(optionsFilePath)))
                    saveFileDialog.InitialDirectory = Path.GetDirectoryName(optionsFilePath);

                saveFileDialog.FileName = optionsFilePath;

                saveFileDialog.Filter = saveFileDialog.Filter = "JSON Files|*.json|All Files|*.*";

                // A cancel keeps the previous options file path.
                if (saveFileDialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Get the filepath for the options
                    optionsFilePath = saveFileDialog.FileName;
                    //save the options to a file
                    opt.saveOptions(optionsFilePath);
                }
            }
            // The options path is stored whether or not a file was saved.
            Properties.Settings.Default.OptionsFilePath = optionsFilePath;
            Properties.Settings.Default.Save();
        }


        /// <summary>
        /// Log the options when they are changed through the Options form.
        /// </summary>
        private void logOptions()
        {
            string optionsMethod = "logOptions";
            KLogMessage.EventType optionsEventType = KLogMessage.EventType.Entrance;
            KLogMessage.LevelType optionsLevel = KLogMessage.LevelType.LOGALWAYS;
            // The first entry reuses msg as the last logger left it. The second dumps the options
            // and leaves msg holding that dump.
            KLogMessage kLogMsg = new KLogMessage(sourceClass: sourceClass,
            method: optionsMethod, message: msg, level: optionsLevel, eventType: optionsEventType);
            klog.writeOneLog(kLogMsg, cloudLogTarget);
            msg = opt.ToString();
            kLogMsg = new KLogMessage(sourceClass: sourceClass,
            method: optionsMethod, message: msg, level: optionsLevel, eventType: optionsEventType);
            klog.writeOneLog(kLogMsg, cloudLogTarget);
        }

        /// <summary>
        /// Check if a string matches a wildcard pattern (supports * and ?).
        /// </summary>
        private bool MatchesWildcard(string input, string pattern)
        {
            // Convert wildcard pattern to regex: escape regex chars, then convert wildcards
            string regexPattern = "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
                .Replace(@"\*", ".*")
                .Replace(@"\?", ".") + "$";
            // The whole name must match, ignoring case: pattern 0_*.sql becomes ^0_.*\.sql$, which
            // matches 0_Init.SQL but not x0_Init.sql.
            return System.Text.RegularExpressions.Regex.IsMatch(input, regexPattern,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        #endregion
        #endregion
    }
}
