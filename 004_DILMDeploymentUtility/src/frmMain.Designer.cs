namespace DILMDeploymentUtility
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using ALog;
    using DILMLicense;

    partial class frmMain
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.GroupBox gbSettings;
        private System.Windows.Forms.Button btnLoadPACFile;
        private System.Windows.Forms.TextBox txtPACFile;
        private System.Windows.Forms.Label lblPACFileFolder;
        private System.Windows.Forms.OpenFileDialog openPACFileDialog;
        private System.Windows.Forms.GroupBox gbContents;
        private System.Windows.Forms.ImageList ilPAC;
        private System.Windows.Forms.TreeView tvFiles;
        private System.Windows.Forms.TextBox txtStatus;
        private System.Windows.Forms.Button btnExecute;
        private System.Windows.Forms.TextBox txtServer;
        private System.Windows.Forms.TextBox txtDatabase;
        private System.Windows.Forms.Label lblDatabase;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button btnTestConnection;
        private System.Windows.Forms.ContextMenuStrip contextMenuFile;
        private System.Windows.Forms.ToolStripMenuItem contextMenuFileOpen;
        private System.Windows.Forms.MenuStrip menuMain;
        private System.Windows.Forms.ToolStripMenuItem menuMainFile;
        private System.Windows.Forms.ToolStripMenuItem menuMainFileOpen;
        private System.Windows.Forms.ToolStripMenuItem menuMainHelp;
        private System.Windows.Forms.ToolStripMenuItem menuMainHelpViewLog;
        private System.Windows.Forms.ToolStripMenuItem menuMainHelpAbout;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem menuMainHelpCheckForUpdates;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripMenuItem menuMainHelpReportABug;
        private System.Windows.Forms.ToolStripMenuItem menuMainHelpRequestAFeature;
        private System.Windows.Forms.ToolStripMenuItem menuMainHelpDILMSuite;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem menuMainHelpStartNewLog;
        private FolderBrowserDialog openPACFolderDialog;
        private ToolStripMenuItem viewToolStripMenuItem;
        private ToolStripMenuItem optionsToolStripMenuItem;
        private SaveFileDialog saveFileDialog;
        private StatusStrip frmMainStatusStrip;
        private ToolStripStatusLabel lblProductVersion;
        private ToolStripStatusLabel lblDILMSuiteConnectedStatus;

        #region Notifications and Updates

        private DILMNotification.NotificationBadge notificationBadge;
        private ToolStripControlHost notificationBadgeHost;
        private DILMNotification.NotificationChecker notificationChecker;
        private DILMNotification.NotificationPanel notificationPanel;
        private bool notificationPanelVisible = false;

        private DILMUpdate.Services.UpdateChecker updateChecker;
        private DILMUpdate.UI.UpdateAvailableForm currentUpdateDialog;

        #endregion

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Initialize the components in this Form.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.gbSettings = new System.Windows.Forms.GroupBox();
            this.btnTestConnection = new System.Windows.Forms.Button();
            this.txtDatabase = new System.Windows.Forms.TextBox();
            this.lblDatabase = new System.Windows.Forms.Label();
            this.txtServer = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.btnLoadPACFile = new System.Windows.Forms.Button();
            this.txtPACFile = new System.Windows.Forms.TextBox();
            this.lblPACFileFolder = new System.Windows.Forms.Label();
            this.openPACFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.gbContents = new System.Windows.Forms.GroupBox();
            this.tvFiles = new System.Windows.Forms.TreeView();
            this.ilPAC = new System.Windows.Forms.ImageList(this.components);
            this.txtStatus = new System.Windows.Forms.TextBox();
            this.btnExecute = new System.Windows.Forms.Button();
            this.contextMenuFile = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.contextMenuFileOpen = new System.Windows.Forms.ToolStripMenuItem();
            this.menuMain = new System.Windows.Forms.MenuStrip();
            this.menuMainFile = new System.Windows.Forms.ToolStripMenuItem();
            this.menuMainFileOpen = new System.Windows.Forms.ToolStripMenuItem();
            this.viewToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.optionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuMainHelp = new System.Windows.Forms.ToolStripMenuItem();
            this.menuMainHelpAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.menuMainHelpCheckForUpdates = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.menuMainHelpReportABug = new System.Windows.Forms.ToolStripMenuItem();
            this.menuMainHelpRequestAFeature = new System.Windows.Forms.ToolStripMenuItem();
            this.menuMainHelpDILMSuite = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.menuMainHelpViewLog = new System.Windows.Forms.ToolStripMenuItem();
            this.menuMainHelpStartNewLog = new System.Windows.Forms.ToolStripMenuItem();
            this.openPACFolderDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.frmMainStatusStrip = new System.Windows.Forms.StatusStrip();
            this.gbSettings.SuspendLayout();
            this.gbContents.SuspendLayout();
            this.contextMenuFile.SuspendLayout();
            this.menuMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbSettings
            // 
            this.gbSettings.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.gbSettings.Controls.Add(this.btnTestConnection);
            this.gbSettings.Controls.Add(this.txtDatabase);
            this.gbSettings.Controls.Add(this.lblDatabase);
            this.gbSettings.Controls.Add(this.txtServer);
            this.gbSettings.Controls.Add(this.label3);
            this.gbSettings.Controls.Add(this.btnLoadPACFile);
            this.gbSettings.Controls.Add(this.txtPACFile);
            this.gbSettings.Controls.Add(this.lblPACFileFolder);
            this.gbSettings.Location = new System.Drawing.Point(16, 33);
            this.gbSettings.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.gbSettings.Name = "gbSettings";
            this.gbSettings.Padding = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.gbSettings.Size = new System.Drawing.Size(1033, 89);
            this.gbSettings.TabIndex = 0;
            this.gbSettings.TabStop = false;
            this.gbSettings.Text = "Settings";
            // 
            // btnTestConnection
            // 
            this.btnTestConnection.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnTestConnection.Location = new System.Drawing.Point(964, 20);
            this.btnTestConnection.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.btnTestConnection.Name = "btnTestConnection";
            this.btnTestConnection.Size = new System.Drawing.Size(61, 27);
            this.btnTestConnection.TabIndex = 4;
            this.btnTestConnection.Text = "Test";
            this.btnTestConnection.UseVisualStyleBackColor = true;
            this.btnTestConnection.Click += new System.EventHandler(this.btnTestConnection_Click);
            // 
            // txtDatabase
            // 
            this.txtDatabase.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtDatabase.Location = new System.Drawing.Point(763, 53);
            this.txtDatabase.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.txtDatabase.Name = "txtDatabase";
            this.txtDatabase.Size = new System.Drawing.Size(261, 22);
            this.txtDatabase.TabIndex = 6;
            // 
            // lblDatabase
            // 
            this.lblDatabase.AutoSize = true;
            this.lblDatabase.Location = new System.Drawing.Point(685, 57);
            this.lblDatabase.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblDatabase.Name = "lblDatabase";
            this.lblDatabase.Size = new System.Drawing.Size(70, 16);
            this.lblDatabase.TabIndex = 5;
            this.lblDatabase.Text = "Database:";
            this.lblDatabase.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // txtServer
            // 
            this.txtServer.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtServer.Location = new System.Drawing.Point(763, 21);
            this.txtServer.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.txtServer.Name = "txtServer";
            this.txtServer.Size = new System.Drawing.Size(199, 22);
            this.txtServer.TabIndex = 3;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(661, 25);
            this.label3.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(93, 16);
            this.label3.TabIndex = 3;
            this.label3.Text = "Target Server:";
            this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // btnLoadPACFile
            // 
            this.btnLoadPACFile.Location = new System.Drawing.Point(596, 20);
            this.btnLoadPACFile.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.btnLoadPACFile.Name = "btnLoadPACFile";
            this.btnLoadPACFile.Size = new System.Drawing.Size(61, 27);
            this.btnLoadPACFile.TabIndex = 1;
            this.btnLoadPACFile.Text = "...";
            this.btnLoadPACFile.UseVisualStyleBackColor = true;
            this.btnLoadPACFile.Click += new System.EventHandler(this.btnLoadPACFile_Click);
            // 
            // txtPACFile
            // 
            this.txtPACFile.Location = new System.Drawing.Point(43, 21);
            this.txtPACFile.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.txtPACFile.Name = "txtPACFile";
            this.txtPACFile.Size = new System.Drawing.Size(552, 22);
            this.txtPACFile.TabIndex = 0;
            // 
            // lblPACFileFolder
            // 
            this.lblPACFileFolder.Location = new System.Drawing.Point(7, 25);
            this.lblPACFileFolder.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblPACFileFolder.Name = "lblPACFileFolder";
            this.lblPACFileFolder.Size = new System.Drawing.Size(35, 16);
            this.lblPACFileFolder.TabIndex = 0;
            this.lblPACFileFolder.Text = "File:";
            this.lblPACFileFolder.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // openPACFileDialog
            // 
            this.openPACFileDialog.FileName = "openFileDialog1";
            // 
            // gbContents
            // 
            this.gbContents.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.gbContents.Controls.Add(this.tvFiles);
            this.gbContents.Location = new System.Drawing.Point(16, 129);
            this.gbContents.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.gbContents.Name = "gbContents";
            this.gbContents.Padding = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.gbContents.Size = new System.Drawing.Size(1033, 375);
            this.gbContents.TabIndex = 1;
            this.gbContents.TabStop = false;
            this.gbContents.Text = "Contents";
            // 
            // tvFiles
            // 
            this.tvFiles.CheckBoxes = true;
            this.tvFiles.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tvFiles.Location = new System.Drawing.Point(4, 19);
            this.tvFiles.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.tvFiles.Name = "tvFiles";
            this.tvFiles.Size = new System.Drawing.Size(1025, 352);
            this.tvFiles.TabIndex = 7;
            this.tvFiles.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.tvFiles_AfterCheck);
            this.tvFiles.MouseDown += new MouseEventHandler(this.tvFiles_MouseDown);
            // 
            // ilPAC
            // 
            this.ilPAC.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
            this.ilPAC.ImageSize = new System.Drawing.Size(16,16);
            this.ilPAC.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // txtStatus
            // 
            this.txtStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtStatus.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtStatus.Location = new System.Drawing.Point(21, 508);
            this.txtStatus.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.txtStatus.Multiline = true;
            this.txtStatus.Name = "txtStatus";
            this.txtStatus.ReadOnly = true;
            this.txtStatus.Size = new System.Drawing.Size(823, 63);
            this.txtStatus.TabIndex = 2;
            this.txtStatus.TabStop = false;
            // 
            // btnExecute
            // 
            this.btnExecute.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnExecute.Location = new System.Drawing.Point(851, 524);
            this.btnExecute.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.btnExecute.Name = "btnExecute";
            this.btnExecute.Size = new System.Drawing.Size(195, 28);
            this.btnExecute.TabIndex = 8;
            this.btnExecute.Text = "Execute";
            this.btnExecute.UseVisualStyleBackColor = true;
            // 
            // contextMenuFile
            // 
            this.contextMenuFile.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.contextMenuFile.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.contextMenuFileOpen});
            this.contextMenuFile.Name = "contextMenuCompare";
            this.contextMenuFile.Size = new System.Drawing.Size(124, 28);
            // 
            // contextMenuFileOpen
            // 
            this.contextMenuFileOpen.Name = "contextMenuFileOpen";
            this.contextMenuFileOpen.Size = new System.Drawing.Size(123, 24);
            this.contextMenuFileOpen.Text = "Open...";
            this.contextMenuFileOpen.Click += new System.EventHandler(this.contextMenuFileOpen_Click);
            // 
            // menuMain
            // 
            this.menuMain.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.menuMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuMainFile,
            this.viewToolStripMenuItem, 
            this.menuMainHelp});
            this.menuMain.Location = new System.Drawing.Point(0, 0);
            this.menuMain.Name = "menuMain";
            this.menuMain.Size = new System.Drawing.Size(1067, 28);
            this.menuMain.TabIndex = 4;
            this.menuMain.Text = "menuMain";
            // 
            // menuMainFile
            // 
            this.menuMainFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuMainFileOpen});
            this.menuMainFile.Name = "menuMainFile";
            this.menuMainFile.Size = new System.Drawing.Size(46, 24);
            this.menuMainFile.Text = "File";
            // 
            // menuMainFileOpen
            // 
            this.menuMainFileOpen.Name = "menuMainFileOpen";
            this.menuMainFileOpen.Size = new System.Drawing.Size(128, 26);
            this.menuMainFileOpen.Text = "Open";
            this.menuMainFileOpen.Click += new System.EventHandler(this.menuMainFileOpen_Click);
            // 
            // viewToolStripMenuItem
            // 
            this.viewToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.optionsToolStripMenuItem});
            this.viewToolStripMenuItem.Name = "viewToolStripMenuItem";
            this.viewToolStripMenuItem.Size = new System.Drawing.Size(55, 24);
            this.viewToolStripMenuItem.Text = "View";
            // 
            // optionsToolStripMenuItem
            // 
            this.optionsToolStripMenuItem.Name = "optionsToolStripMenuItem";
            this.optionsToolStripMenuItem.Size = new System.Drawing.Size(153, 26);
            this.optionsToolStripMenuItem.Text = "Options...";
            this.optionsToolStripMenuItem.Click += new System.EventHandler(this.menuMainViewOptions_Click);
            // 
            // menuMainHelp
            // 
            this.menuMainHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuMainHelpAbout,
            this.toolStripSeparator1,
            this.menuMainHelpCheckForUpdates,
            this.toolStripSeparator3,
            this.menuMainHelpReportABug,
            this.menuMainHelpRequestAFeature,
            this.menuMainHelpDILMSuite,
            this.toolStripSeparator2,
            this.menuMainHelpViewLog,
            this.menuMainHelpStartNewLog});
            this.menuMainHelp.Name = "menuMainHelp";
            this.menuMainHelp.Size = new System.Drawing.Size(55, 24);
            this.menuMainHelp.Text = "Help";
            // 
            // menuMainHelpAbout
            // 
            this.menuMainHelpAbout.Name = "menuMainHelpAbout";
            this.menuMainHelpAbout.Size = new System.Drawing.Size(222, 26);
            this.menuMainHelpAbout.Text = "About...";
            this.menuMainHelpAbout.Click += new System.EventHandler(this.menuMainHelpAbout_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(219, 6);
            // 
            // menuMainHelpCheckForUpdates
            // 
            this.menuMainHelpCheckForUpdates.Name = "menuMainHelpCheckForUpdates";
            this.menuMainHelpCheckForUpdates.Size = new System.Drawing.Size(222, 26);
            this.menuMainHelpCheckForUpdates.Text = "Check for Updates...";
            this.menuMainHelpCheckForUpdates.Click += new System.EventHandler(this.CheckForUpdatesMenuItem_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(219, 6);
            // 
            // menuMainHelpReportABug
            // 
            this.menuMainHelpReportABug.Name = "menuMainHelpReportABug";
            this.menuMainHelpReportABug.Size = new System.Drawing.Size(222, 26);
            this.menuMainHelpReportABug.Text = "Report a Bug...";
            this.menuMainHelpReportABug.Click += new System.EventHandler(this.menuMainHelpReportABug_Click);
            // 
            // menuMainHelpRequestAFeature
            // 
            this.menuMainHelpRequestAFeature.Name = "menuMainHelpRequestAFeature";
            this.menuMainHelpRequestAFeature.Size = new System.Drawing.Size(222, 26);
            this.menuMainHelpRequestAFeature.Text = "Request a Feature...";
            this.menuMainHelpRequestAFeature.Click += new System.EventHandler(this.menuMainHelpRequestAFeature_Click);
            // 
            // menuMainHelpDILMSuite
            // 
            this.menuMainHelpDILMSuite.Name = "menuMainHelpDILMSuite";
            this.menuMainHelpDILMSuite.Size = new System.Drawing.Size(222, 26);
            this.menuMainHelpDILMSuite.Text = "suite-vendor.example...";
            this.menuMainHelpDILMSuite.Click += new System.EventHandler(this.menuMainHelpDILMSuite_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(219, 6);
            // 
            // menuMainHelpViewLog
            // 
            this.menuMainHelpViewLog.Name = "menuMainHelpViewLog";
            this.menuMainHelpViewLog.Size = new System.Drawing.Size(222, 26);
            this.menuMainHelpViewLog.Text = "View Log...";
            this.menuMainHelpViewLog.Click += new System.EventHandler(this.viewLogToolStripMenuItem_Click);
            // 
            // menuMainHelpStartNewLog
            // 
            this.menuMainHelpStartNewLog.Name = "menuMainHelpStartNewLog";
            this.menuMainHelpStartNewLog.Size = new System.Drawing.Size(222, 26);
            this.menuMainHelpStartNewLog.Text = "Start New Log...";
            this.menuMainHelpStartNewLog.Click += new System.EventHandler(this.menuMainHelpStartNewLog_Click);
            // 
            // frmMainStatusStrip
            // 
            this.frmMainStatusStrip.BackColor = System.Drawing.SystemColors.Control;
            this.frmMainStatusStrip.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.frmMainStatusStrip.Location = new System.Drawing.Point(0, 559);
            this.frmMainStatusStrip.Name = "frmMainStatusStrip";
            this.frmMainStatusStrip.Padding = new System.Windows.Forms.Padding(1, 0, 17, 0);
            this.frmMainStatusStrip.Size = new System.Drawing.Size(1067, 22);
            this.frmMainStatusStrip.TabIndex = 9;
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1067, 581);
            this.Controls.Add(this.frmMainStatusStrip);
            this.Controls.Add(this.menuMain);
            this.Controls.Add(this.btnExecute);
            this.Controls.Add(this.txtStatus);
            this.Controls.Add(this.gbContents);
            this.Controls.Add(this.gbSettings);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuMain;
            this.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.Name = "frmMain";
            this.Text = "DILM Deployment Utility";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmMain_Closing);
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.gbSettings.ResumeLayout(false);
            this.gbSettings.PerformLayout();
            this.gbContents.ResumeLayout(false);
            this.contextMenuFile.ResumeLayout(false);
            this.menuMain.ResumeLayout(false);
            this.menuMain.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void InitializeStatusStrip()
        {
            lblProductVersion = new ToolStripStatusLabel
            {
                Name = "lblProductVersion",
                Text = Application.ProductName + " v" + Application.ProductVersion,
                BorderSides = ToolStripStatusLabelBorderSides.Right
            };

            lblDILMSuiteConnectedStatus = new ToolStripStatusLabel
            {
                Name = "lblDILMSuiteConnectedStatus",
                Text = "DilmSuiteDB: " + dilmSuiteDbConnectionStatus,
                BorderSides = ToolStripStatusLabelBorderSides.Right
            };

            var lblSpring = new ToolStripStatusLabel
            {
                Spring = true,
                Text = ""
            };

            // Notification badge host (right side)
            notificationBadge = new DILMNotification.NotificationBadge();
            notificationBadge.BadgeClicked += NotificationBadge_Clicked;
            notificationBadgeHost = new ToolStripControlHost(notificationBadge)
            {
                Name = "notificationBadgeHost",
                AutoSize = false,
                Size = new Size(28, 20),
                Margin = new Padding(5, 0, 5, 0),
                Alignment = ToolStripItemAlignment.Right
            };

            frmMainStatusStrip.Items.AddRange(new ToolStripItem[]
                            {
                lblProductVersion,
                lblDILMSuiteConnectedStatus,
                lblSpring,
                notificationBadgeHost
            });

            // Create notification panel (floating, hidden by default)
            notificationPanel = new DILMNotification.NotificationPanel();
            notificationPanel.Size = new Size(320, 350);
            notificationPanel.Visible = false;
            notificationPanel.NotificationDismissed += NotificationPanel_NotificationDismissed;
            notificationPanel.NotificationMarkedAsRead += NotificationPanel_NotificationMarkedAsRead;
            notificationPanel.ActionClicked += NotificationPanel_ActionClicked;
            this.Controls.Add(notificationPanel);
            notificationPanel.BringToFront();
        }

        public void UpdateStatusBar(string statusLabel, string userName, string dateLabelText, string dilmSuiteConnectedStatus = "Not Connected", DateTime? expirationDate = null)
        {
            lblProductVersion.Text = Application.ProductName + " v" + Application.ProductVersion;
            lblDILMSuiteConnectedStatus.Text = dilmSuiteConnectedStatus;
        }

        /// <summary>
        /// Starts the notification checker for NotificationBadge updates.
        /// </summary>
        private void StartNotificationChecker()
        {
            if (!productRegistrationGuid.HasValue)
            {
                return;
            }

            try
            {
                notificationChecker = new DILMNotification.NotificationChecker(
                    dilmSuiteProductName,
                    Application.ProductVersion,
                    productRegistrationGuid.Value);

                notificationChecker.NotificationsChecked += NotificationChecker_NotificationsChecked;
                notificationChecker.NewNotificationsAvailable += NotificationChecker_NewNotifications;
                notificationChecker.CheckError += NotificationChecker_CheckError;
                notificationChecker.Start(true);
            }
            catch (Exception)
            {
                // Notification check error - silently handled to not interfere with app startup
            }
        }

        /// <summary>
        /// Handles completed notification checks.
        /// </summary>
        private void NotificationChecker_NotificationsChecked(object sender, DILMNotification.NotificationEventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => NotificationChecker_NotificationsChecked(sender, e)));
                return;
            }

            // Update the notification badge with the received notifications
            notificationBadge.UpdateFromNotifications(e.ActiveNotifications);
        }

        /// <summary>
        /// Handles new notifications available.
        /// </summary>
        private void NotificationChecker_NewNotifications(object sender, DILMNotification.NotificationEventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => NotificationChecker_NewNotifications(sender, e)));
                return;
            }

            // Update the notification badge with the received notifications
            notificationBadge.UpdateFromNotifications(e.ActiveNotifications);
        }

        /// <summary>
        /// Handles check errors silently.
        /// </summary>
        private void NotificationChecker_CheckError(object sender, DILMNotification.NotificationEventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => NotificationChecker_CheckError(sender, e)));
                return;
            }

            // Silently handle errors - badge stays in current state
        }

        /// <summary>
        /// Toggles the notification panel visibility.
        /// </summary>
        private void NotificationBadge_Clicked(object sender, EventArgs e)
        {
            if (notificationPanel == null)
                return;

            if (notificationPanelVisible)
            {
                notificationPanel.Visible = false;
                notificationPanelVisible = false;
            }
            else
            {
                // Position panel above and right-aligned with the badge control
                Point badgeScreenPos = notificationBadge.PointToScreen(Point.Empty);
                Point formScreenPos = this.PointToScreen(Point.Empty);

                int panelX = badgeScreenPos.X - formScreenPos.X - notificationPanel.Width + notificationBadge.Width;
                int panelY = badgeScreenPos.Y - formScreenPos.Y - notificationPanel.Height;

                if (panelX < 0) panelX = 0; // keep within form
                if (panelY < 0) panelY = 0; // keep within form

                notificationPanel.Location = new Point(panelX, panelY);

                if (notificationChecker != null)
                {
                    notificationPanel.SetNotifications(notificationChecker.LastActiveNotifications);
                }

                notificationPanel.Visible = true;
                notificationPanel.BringToFront();
                notificationPanelVisible = true;
            }
        }

        /// <summary>
        /// Handles notification dismissal from the panel.
        /// </summary>
        private void NotificationPanel_NotificationDismissed(object sender, DILMNotification.Notification notification)
        {
            if (notificationChecker != null)
            {
                notificationChecker.DismissNotification(notification);
                notificationBadge.UpdateFromNotifications(notificationChecker.LastActiveNotifications);
            }

            if (!notificationPanel.HasNotifications)
            {
                notificationPanel.Visible = false;
                notificationPanelVisible = false;
            }
        }

        /// <summary>
        /// Handles marking a notification as read in the panel.
        /// </summary>
        private void NotificationPanel_NotificationMarkedAsRead(object sender, DILMNotification.Notification notification)
        {
            if (notificationChecker != null)
            {
                notificationBadge.UpdateFromNotifications(notificationChecker.LastActiveNotifications);
            }
        }

        /// <summary>
        /// Handles notification action button clicks (e.g., check for updates).
        /// </summary>
        private void NotificationPanel_ActionClicked(object sender, DILMNotification.Notification notification)
        {
            if (notification != null && !string.IsNullOrEmpty(notification.ActionUrl) &&
                notification.ActionUrl.StartsWith("dilmupdate://", StringComparison.OrdinalIgnoreCase))
            {
                notificationPanel.Visible = false;
                notificationPanelVisible = false;
                CheckForUpdatesMenuItem_Click(sender, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Starts the update checker to periodically check for application updates.
        /// </summary>
        private void StartUpdateChecker()
        {
            if (!productRegistrationGuid.HasValue)
            {
                return;
            }

            try
            {
                DILMUpdate.DILMUpdateConfig.Initialize(cfg =>
                {
                    cfg.WithApplicationName(dilmSuiteProductName);
                    cfg.WithConnectionString(DILMNotification.DILMNotificationConfig.ConnectionString);
                });

                updateChecker = new DILMUpdate.Services.UpdateChecker(
                    dilmSuiteProductName,
                    Application.ProductVersion,
                    productRegistrationGuid.Value);

                updateChecker.UpdateAvailable += UpdateChecker_UpdateAvailable;
                updateChecker.MandatoryUpdateRequired += UpdateChecker_MandatoryUpdateRequired;
                updateChecker.CheckError += UpdateChecker_CheckError;
                updateChecker.Start(true);
            }
            catch (Exception)
            {
                // Update check error - silently handled to not interfere with app startup
            }
        }

        private void UpdateChecker_UpdateAvailable(object sender, DILMUpdate.Services.UpdateEventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => UpdateChecker_UpdateAvailable(sender, e)));
                return;
            }

            ShowUpdateAvailableDialog(e.Result.UpdateInfo, false);
        }

        private void UpdateChecker_MandatoryUpdateRequired(object sender, DILMUpdate.Services.UpdateEventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => UpdateChecker_MandatoryUpdateRequired(sender, e)));
                return;
            }

            ShowUpdateAvailableDialog(e.Result.UpdateInfo, true);
        }

        private void UpdateChecker_CheckError(object sender, DILMUpdate.Services.UpdateEventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => UpdateChecker_CheckError(sender, e)));
                return;
            }
        }

        private void ShowUpdateAvailableDialog(DILMUpdate.Models.UpdateInfo updateInfo, bool modal)
        {
            if (currentUpdateDialog != null && !currentUpdateDialog.IsDisposed && currentUpdateDialog.Visible)
            {
                currentUpdateDialog.BringToFront();
                currentUpdateDialog.Activate();
                return;
            }

            var dialog = new DILMUpdate.UI.UpdateAvailableForm(
                updateInfo,
                Application.ProductVersion,
                productRegistrationGuid ?? Guid.Empty);

            if (modal)
            {
                using (dialog)
                {
                    dialog.ShowDialog(this);
                }
            }
            else
            {
                currentUpdateDialog = dialog;
                dialog.FormClosed += (s, e) => currentUpdateDialog = null;
                dialog.Show(this);
            }
        }

        private async void CheckForUpdatesMenuItem_Click(object sender, EventArgs e)
        {
            if (updateChecker == null)
            {
                string message = "Update checking is not available.";
                if (!productRegistrationGuid.HasValue)
                {
                    message += "\n\nProduct registration did not complete. Please check your license and database connectivity.";
                }
                else
                {
                    message += "\n\nThe update service failed to initialize. Please check the application log for details.";
                }
                CenteredMessageBox.Show(this, message,
                    "Updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            this.Cursor = Cursors.WaitCursor;

            try
            {
                var result = await updateChecker.CheckNowAsync();

                if (result.Status == DILMUpdate.Models.UpdateCheckStatus.NoUpdateAvailable)
                {
                    CenteredMessageBox.Show(this,
                        "You are running the latest version (" + Application.ProductVersion + ").",
                        "No Updates Available", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else if (result.HasUpdate)
                {
                    ShowUpdateAvailableDialog(result.UpdateInfo, result.UpdateInfo.IsMandatory);
                }
                else if (!result.Success)
                {
                    CenteredMessageBox.Show(this,
                        "Unable to check for updates: " + result.ErrorMessage,
                        "Update Check Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }


        private async Task configureAPIcredentials()
        {

            DILMLicenseConfig.Initialize(dilmSuiteProductName, dilmSuiteApplicationEncryptionSalt);
            string hardcodedCredentialsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DILMSuiteRESTApiCredentials.enc");
            apiCredential = AppCredentialStore.LoadFromFile(hardcodedCredentialsPath);
            if (apiCredential != null)
            {
                manager = new WooCommerceSubscriptionManager(apiCredential.SiteUrl, apiCredential.ConsumerKey, apiCredential.ConsumerSecret);

                int orderId = Properties.Settings.Default.OrderId;
                string orderEmail = Properties.Settings.Default.OrderEmail;
                if (orderId > 0 && !string.IsNullOrEmpty(orderEmail))
                {
                    try
                    {
                        SubscriptionLookupResult subscriptionResult = await manager.GetSubscriptionByParentOrderAndEmailAsync(orderId, orderEmail, dilmSuiteProductName);

                        // The result returns null if the subscription is invalid/inactive
                        subscription = subscriptionResult?.Subscription;

                        string statusLabel = subscription != null ? "Subscription Details" : "Subscription Unavailable";
                        string dilmSuiteConnectedStatus = subscription != null ? subscription.Status : "Not Connected";
                        string userName = subscription != null ? Properties.Settings.Default.OrderName : "";

                        if (subscription != null)
                        {
                            // Calculate expiration date if possible
                            DateTime? expirationDate = subscription.ScheduleNextPayment;
                            if (!expirationDate.HasValue)
                            {
                                int num = subscription.BillingInterval ?? 1;
                                if (subscription.BillingPeriod == "month")
                                    expirationDate = subscription.ScheduleStart?.AddMonths(num);
                                if (subscription.BillingPeriod == "year")
                                    expirationDate = subscription.ScheduleStart?.AddYears(num);
                            }

                            // Final fallback using NextPaymentDate string
                            if (expirationDate == null && !string.IsNullOrEmpty(subscription.NextPaymentDate)
                                && DateTime.TryParse(subscription.NextPaymentDate, out var parsedDate))
                            {
                                expirationDate = parsedDate;
                            }

                            string expirationLabel = "Expires: ";

                            if (expirationDate != null && expirationDate < DateTime.Now)
                            {
                                btnTestConnection.Enabled = false;
                                btnLoadPACFile.Enabled = false;
                                btnExecute.Enabled = false;
                                expirationLabel = "Expired: ";
                            }

                            UpdateStatusBar(statusLabel, userName, expirationLabel, dilmSuiteConnectedStatus, expirationDate);

                            if (dilmSuiteConnectedStatus == "active")
                            {
                                btnTestConnection.Enabled = true;
                                btnLoadPACFile.Enabled = true;
                                btnExecute.Enabled = true;

                                txtStatus.Text = System.Windows.Forms.Application.ProductName + ": Ready.";
                                txtStatus.SelectionLength = 0;
                            }
                            else
                            {
                                // Subscription exists but not active (expired, on-hold, pending, cancelled, etc.)
                                disableAppFunctionality();
                                txtStatus.Text = System.Windows.Forms.Application.ProductName + ": Application is running in limited mode. Use View > Subscription to configure your subscription information.";
                                txtStatus.SelectionLength = 0;
                            }
                        }
                        else
                        {
                            // No subscription found for the given order ID, email address, or product permission
                            txtStatus.Text = System.Windows.Forms.Application.ProductName + ": Application is running in limited mode. Use View > Subscription to configure your subscription information.";
                            UpdateStatusBar("No Subscription Found", "", "", "status: None");
                            disableAppFunctionality();
                            txtStatus.SelectionLength = 0;
                        }
                    }
                    catch (HttpRequestException httpEx)
                    {
                        // HTTP-level error (network timeout, 4xx, 5xx from the subscription server)
                        klog.writeOneLog(new KLogMessage(sourceClass, "configureAPIcredentials", "HTTP error checking subscription: " + httpEx.Message, KLogMessage.LevelType.Warning, KLogMessage.EventType.Entrance), cloudLogTarget);
                        disableAppFunctionality();
                        UpdateStatusBar("Subscription Unavailable", "", "", "Not Connected");
                        txtStatus.Text = "Unable to reach the subscription service. Please check your internet connection and try again.";
                        txtStatus.SelectionLength = 0;
                    }
                    catch (WooCommerceApiException wooEx)
                    {
                        // Subscription API error
                        klog.writeOneLog(new KLogMessage(sourceClass, "configureAPIcredentials", "WooCommerce API error checking subscription: " + wooEx.Message, KLogMessage.LevelType.Warning, KLogMessage.EventType.Entrance), cloudLogTarget);
                        disableAppFunctionality();
                        UpdateStatusBar("Subscription Unavailable", "", "", "Not Connected");
                        txtStatus.Text = "Subscription service returned an error. Please try again later or contact support if the problem persists.";
                        txtStatus.SelectionLength = 0;
                    }
                    catch (Exception ex)
                    {
                        // Unexpected error
                        klog.writeOneLog(new KLogMessage(sourceClass, "configureAPIcredentials", "Unexpected error checking subscription: " + ex.Message, KLogMessage.LevelType.Warning, KLogMessage.EventType.Entrance), cloudLogTarget);
                        disableAppFunctionality();
                        UpdateStatusBar("Subscription Unavailable", "", "", "Not Connected");
                        txtStatus.Text = "Unable to check subscription status: " + ex.Message;
                        txtStatus.SelectionLength = 0;
                    }
                }
                else
                {
                    // No order ID or email configured → limited mode
                    txtStatus.Text = System.Windows.Forms.Application.ProductName + ": Application is running in limited mode. Use View > Subscription to configure your subscription information.";
                    UpdateStatusBar("No Subscription", "", "", "Not Connected");
                    disableAppFunctionality();
                    txtStatus.SelectionLength = 0;
                }
            }
            else
            {
                disableAppFunctionality();
                txtStatus.Text = System.Windows.Forms.Application.ProductName + ": Application is running in limited mode. Use View > Subscription to configure your subscription information.";
                txtStatus.SelectionLength = 0;
            }
        }


        /// <summary>
        /// Displays the subscription form and saves the entered subscription information.
        /// </summary>
        /// <param name="manager"></param>
        /// <param name="orderId"></param>
        /// <param name="orderEmail"></param>
        /// <returns>The order name</returns>
        private async Task<string> displaySubscriptionForm(WooCommerceSubscriptionManager manager, int orderId, string orderEmail)
        {
            SubscriptionForm subscriptionForm = new SubscriptionForm
            {
                OrderId = orderId,
                OrderEmail = orderEmail,
                Subscription = subscription,
                LookupProductName = dilmSuiteProductName,
                FormIcon = this.Icon  // Pass the application's icon from the designer
            };
            subscriptionForm.StartPosition = FormStartPosition.CenterParent;
            DialogResult result = subscriptionForm.ShowDialog(this);

            if (result == DialogResult.OK)
            {
                // Always save whatever was entered, even invalid data (user can fix later via Manage Account)
                Properties.Settings.Default.OrderId = subscriptionForm.OrderId;
                Properties.Settings.Default.OrderEmail = subscriptionForm.OrderEmail;
                Properties.Settings.Default.OrderName = subscriptionForm.OrderName;
                Properties.Settings.Default.OrderExpirationDate = subscriptionForm.OrderExpirationDate;
                Properties.Settings.Default.SubscriptionStatus = subscriptionForm.SubscriptionStatus;
                Properties.Settings.Default.Save();

                // Update registration GUID if it was retrieved from database
                if (subscriptionForm.ProductRegistrationGuid.HasValue)
                {
                    productRegistrationGuid = subscriptionForm.ProductRegistrationGuid;
                }

                // Show busy cursor during connection check
                this.Cursor = Cursors.WaitCursor;
                this.Update();

                try
                {
                    // Attempt to connect with new credentials - handles all potential exceptions
                    await configureAPIcredentials();
                }
                catch (Exception ex)
                {
                    // Unexpected - credentials may still be saved correctly
                    CenteredMessageBox.Show(
                        this,
                        "Subscription settings were saved, but the subscription status could not be refreshed.\n\n"
                        + "Error: " + ex.Message + "\n\n"
                        + "Please use View > Subscription to retry.",
                        "Subscription Refresh",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }

                // Restore cursor
                this.Cursor = Cursors.Default;
                this.Update();
            }
            return subscriptionForm.OrderName;
        }

        /// <summary>
        /// Disable all app features except Change Subscription in View, About in Help, Exit Menu
        /// </summary>
        private void disableAppFunctionality()
        {
            btnTestConnection.Enabled = false;
            btnLoadPACFile.Enabled = false;
            btnExecute.Enabled = false;

            // Disable the entire settings group
            gbSettings.Enabled = false;
            gbContents.Enabled = false;

            txtStatus.Text = "Application is running in limited mode. Use View > Subscription to configure your subscription information.";
            txtStatus.SelectionLength = 0; // Deselect any text
        }

        private async Task<bool> checkProductRegistrationAsync()
        {
            if (subscription == null || subscription.Id <= 0)
            {
                return true; // No subscription context, skip registration
            }

            try
            {
                var registrationResult = await ProductRegistrationTracker.CheckAndRegister(
                    subscription,
                    dilmSuiteProductName);

                if (registrationResult.NeedsManagement)
                {
                    // Platform limit reached - need to manage existing registrations
                    using (var manageForm = new ManageRegistrationsForm(
                        dilmSuiteProductName,
                        subscription.ParentId ?? 0,
                        subscription.Billing != null ? subscription.Billing.Email : "",
                        this.Icon))
                    {
                        var dialogResult = manageForm.ShowDialog(this);

                        if (dialogResult == DialogResult.OK && manageForm.RegistrationsModified)
                        {
                            // User deleted a registration, retry registration
                            registrationResult = await ProductRegistrationTracker.CheckAndRegister(
                                subscription,
                                dilmSuiteProductName);

                            if (!registrationResult.Success)
                            {
                                CenteredMessageBox.Show(
                                    this,
                                    "Registration failed: " + registrationResult.Message + "\n\n" +
                                    "The application will run in limited mode.",
                                    "Registration Error",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning);
                                return false;
                            }
                        }
                        else
                        {
                            CenteredMessageBox.Show(
                                this,
                                "Product registration is required to use this application.\n\n" +
                                "The application will run in limited mode.",
                                "Registration Required",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                            return false;
                        }
                    }
                }

                if (registrationResult.Success)
                {
                    // Update registration GUID if returned
                    if (registrationResult.ProductRegistrationGuid.HasValue)
                    {
                        productRegistrationGuid = registrationResult.ProductRegistrationGuid;
                    }

                    return true;
                }
                else
                {
                    // Registration failed - log details and show user message
                    klog.writeOneLog(new KLogMessage(sourceClass, "checkProductRegistrationAsync",
                        $"Product registration failed - Status: {registrationResult.Status}, Message: {registrationResult.Message}",
                        KLogMessage.LevelType.Warning, KLogMessage.EventType.Entrance), cloudLogTarget);

                    string statusText = registrationResult.Status == RegistrationStatus.DatabaseError
                        ? "Database Error"
                        : registrationResult.Status.ToString();

                    string errorMessage = $"Product registration could not be completed.\n\n" +
                        $"Status: {statusText}\n" +
                        $"Details: {registrationResult.Message}\n\n" +
                        $"The application will run in limited mode.\n\n" +
                        $"If this problem persists, please check:\n" +
                        $"• Database connectivity to dilmSuiteDb\n" +
                        $"• Your subscription status at suite-vendor.example";

                    CenteredMessageBox.Show(
                        this,
                        errorMessage,
                        "Registration Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    return false;
                }
            }
            catch (Exception ex)
            {
                // Critical exception - log full details
                klog.writeOneLog(new KLogMessage(sourceClass, "checkProductRegistrationAsync",
                    $"Registration check exception: {ex.Message}",
                    KLogMessage.LevelType.Warning, KLogMessage.EventType.Entrance), cloudLogTarget);

                string errorMessage = $"An error occurred during product registration.\n\n" +
                    $"Error: {ex.Message}\n\n" +
                    $"The application will continue, but some features may be unavailable.";

                CenteredMessageBox.Show(
                    this,
                    errorMessage,
                    "Registration Warning",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                // Allow login to proceed even if registration check has some issues
                return true;
            }
        }

        private async void subscriptionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                int orderId = Properties.Settings.Default.OrderId;
                string orderEmail = Properties.Settings.Default.OrderEmail;
                await displaySubscriptionForm(manager, orderId, orderEmail);
                txtStatus.SelectionLength = 0;
            }
            catch (Exception ex)
            {
                // Show unexpected errors (configureAPIcredentials already handles most errors)
                CenteredMessageBox.Show(this,
                    "An unexpected error occurred:\n\n" + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }

        }
    }
}
