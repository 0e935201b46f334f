namespace DILMDeploymentUtility
{
    partial class frmOptions
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmOptions));
            this.btnSave = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.gbLogOptions = new System.Windows.Forms.GroupBox();
            this.chkLogToTheCloud = new System.Windows.Forms.CheckBox();
            this.cmbLogFileRetentionDays = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.cmbLogDepth = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.txtResultsFolderPath = new System.Windows.Forms.TextBox();
            this.btnBrowseResultsFolder = new System.Windows.Forms.Button();
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.btnLoadOptions = new System.Windows.Forms.Button();
            this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.txtResultsBaseFileName = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.browseFolderDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.chkStoreQueryResults = new System.Windows.Forms.CheckBox();
            this.lblSkipFileMask = new System.Windows.Forms.Label();
            this.txtSkipFileMask = new System.Windows.Forms.TextBox();
            this.gbAdminFolder = new System.Windows.Forms.GroupBox();
            this.btnBrowseAdminFolder = new System.Windows.Forms.Button();
            this.txtAdminFolder = new System.Windows.Forms.TextBox();
            this.lblAdminFolder = new System.Windows.Forms.Label();
            this.btnOK = new System.Windows.Forms.Button();
            this.gbAdminFolder.SuspendLayout();
            this.gbLogOptions.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnSave
            // 
            this.btnSave.Location = new System.Drawing.Point(178, 231);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(75, 23);
            this.btnSave.TabIndex = 9;
            this.btnSave.Text = "Save";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(340, 231);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 11;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // gbLogOptions
            // 
            this.gbLogOptions.Controls.Add(this.chkLogToTheCloud);
            this.gbLogOptions.Controls.Add(this.cmbLogFileRetentionDays);
            this.gbLogOptions.Controls.Add(this.label2);
            this.gbLogOptions.Controls.Add(this.cmbLogDepth);
            this.gbLogOptions.Controls.Add(this.label1);
            this.gbLogOptions.Location = new System.Drawing.Point(2, 2);
            this.gbLogOptions.Name = "gbLogOptions";
            this.gbLogOptions.Size = new System.Drawing.Size(420, 59);
            this.gbLogOptions.TabIndex = 5;
            this.gbLogOptions.TabStop = false;
            this.gbLogOptions.Text = "Logging Options";
            // 
            // chkLogToTheCloud
            // 
            this.chkLogToTheCloud.AutoSize = true;
            this.chkLogToTheCloud.Location = new System.Drawing.Point(26, 39);
            this.chkLogToTheCloud.Margin = new System.Windows.Forms.Padding(2);
            this.chkLogToTheCloud.Name = "chkLogToTheCloud";
            this.chkLogToTheCloud.Size = new System.Drawing.Size(103, 17);
            this.chkLogToTheCloud.TabIndex = 3;
            this.chkLogToTheCloud.Text = "Log to the cloud";
            this.chkLogToTheCloud.UseVisualStyleBackColor = true;
            this.chkLogToTheCloud.Visible = false;
            // 
            // cmbLogFileRetentionDays
            // 
            this.cmbLogFileRetentionDays.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbLogFileRetentionDays.FormattingEnabled = true;
            this.cmbLogFileRetentionDays.Items.AddRange(new object[] {
            "7",
            "15",
            "30",
            "90",
            "180",
            "360"});
            this.cmbLogFileRetentionDays.Location = new System.Drawing.Point(361, 12);
            this.cmbLogFileRetentionDays.Name = "cmbLogFileRetentionDays";
            this.cmbLogFileRetentionDays.Size = new System.Drawing.Size(52, 21);
            this.cmbLogFileRetentionDays.TabIndex = 2;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(240, 15);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(123, 13);
            this.label2.TabIndex = 99;
            this.label2.Text = "Log File Retention Days:";
            // 
            // cmbLogDepth
            // 
            this.cmbLogDepth.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbLogDepth.FormattingEnabled = true;
            this.cmbLogDepth.Items.AddRange(new object[] {
            "Light",
            "Medium",
            "Heavy",
            "Extreme"});
            this.cmbLogDepth.Location = new System.Drawing.Point(127, 12);
            this.cmbLogDepth.Name = "cmbLogDepth";
            this.cmbLogDepth.Size = new System.Drawing.Size(106, 21);
            this.cmbLogDepth.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(69, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(60, 13);
            this.label1.TabIndex = 99;
            this.label1.Text = "Log Depth:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(9, 95);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(102, 13);
            this.label3.TabIndex = 21;
            this.label3.Text = "Results Folder Path:";
            // 
            // txtResultsFolderPath
            // 
            this.txtResultsFolderPath.Location = new System.Drawing.Point(110, 92);
            this.txtResultsFolderPath.Name = "txtResultsFolderPath";
            this.txtResultsFolderPath.Size = new System.Drawing.Size(279, 20);
            this.txtResultsFolderPath.TabIndex = 5;
            // 
            // btnBrowseResultsFolder
            // 
            this.btnBrowseResultsFolder.Location = new System.Drawing.Point(389, 91);
            this.btnBrowseResultsFolder.Name = "btnBrowseResultsFolder";
            this.btnBrowseResultsFolder.Size = new System.Drawing.Size(26, 22);
            this.btnBrowseResultsFolder.TabIndex = 6;
            this.btnBrowseResultsFolder.Text = "...";
            this.btnBrowseResultsFolder.UseVisualStyleBackColor = true;
            this.btnBrowseResultsFolder.Click += new System.EventHandler(this.btnBrowseResultsFolder_Click);
            // 
            // btnLoadOptions
            // 
            this.btnLoadOptions.Location = new System.Drawing.Point(97, 231);
            this.btnLoadOptions.Name = "btnLoadOptions";
            this.btnLoadOptions.Size = new System.Drawing.Size(75, 23);
            this.btnLoadOptions.TabIndex = 8;
            this.btnLoadOptions.Text = "Load";
            this.btnLoadOptions.UseVisualStyleBackColor = true;
            this.btnLoadOptions.Click += new System.EventHandler(this.btnLoad_Click);
            // 
            // txtResultsBaseFileName
            // 
            this.txtResultsBaseFileName.Location = new System.Drawing.Point(130, 118);
            this.txtResultsBaseFileName.Name = "txtResultsBaseFileName";
            this.txtResultsBaseFileName.Size = new System.Drawing.Size(285, 20);
            this.txtResultsBaseFileName.TabIndex = 7;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(9, 121);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(122, 13);
            this.label4.TabIndex = 24;
            this.label4.Text = "Results Base File Name:";
            // 
            // chkStoreQueryResults
            // 
            this.chkStoreQueryResults.AutoSize = true;
            this.chkStoreQueryResults.Checked = true;
            this.chkStoreQueryResults.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkStoreQueryResults.Location = new System.Drawing.Point(13, 68);
            this.chkStoreQueryResults.Name = "chkStoreQueryResults";
            this.chkStoreQueryResults.Size = new System.Drawing.Size(120, 17);
            this.chkStoreQueryResults.TabIndex = 4;
            this.chkStoreQueryResults.Text = "Store Query Results";
            this.chkStoreQueryResults.UseVisualStyleBackColor = true;
            // 
            // lblSkipFileMask
            // 
            this.lblSkipFileMask.AutoSize = true;
            this.lblSkipFileMask.Location = new System.Drawing.Point(9, 147);
            this.lblSkipFileMask.Name = "lblSkipFileMask";
            this.lblSkipFileMask.Size = new System.Drawing.Size(80, 13);
            this.lblSkipFileMask.TabIndex = 99;
            this.lblSkipFileMask.Text = "Skip File Mask:";
            // 
            // txtSkipFileMask
            // 
            this.txtSkipFileMask.Location = new System.Drawing.Point(110, 144);
            this.txtSkipFileMask.Name = "txtSkipFileMask";
            this.txtSkipFileMask.Size = new System.Drawing.Size(305, 20);
            this.txtSkipFileMask.TabIndex = 15;
            // 
            // gbAdminFolder
            // 
            this.gbAdminFolder.Controls.Add(this.btnBrowseAdminFolder);
            this.gbAdminFolder.Controls.Add(this.txtAdminFolder);
            this.gbAdminFolder.Controls.Add(this.lblAdminFolder);
            this.gbAdminFolder.Location = new System.Drawing.Point(2, 170);
            this.gbAdminFolder.Name = "gbAdminFolder";
            this.gbAdminFolder.Size = new System.Drawing.Size(420, 55);
            this.gbAdminFolder.TabIndex = 12;
            this.gbAdminFolder.TabStop = false;
            this.gbAdminFolder.Text = "Admin Folder";
            // 
            // btnBrowseAdminFolder
            // 
            this.btnBrowseAdminFolder.Location = new System.Drawing.Point(389, 19);
            this.btnBrowseAdminFolder.Name = "btnBrowseAdminFolder";
            this.btnBrowseAdminFolder.Size = new System.Drawing.Size(26, 22);
            this.btnBrowseAdminFolder.TabIndex = 14;
            this.btnBrowseAdminFolder.Text = "...";
            this.btnBrowseAdminFolder.UseVisualStyleBackColor = true;
            this.btnBrowseAdminFolder.Click += new System.EventHandler(this.btnBrowseAdminFolder_Click);
            // 
            // txtAdminFolder
            // 
            this.txtAdminFolder.Location = new System.Drawing.Point(95, 19);
            this.txtAdminFolder.Name = "txtAdminFolder";
            this.txtAdminFolder.Size = new System.Drawing.Size(290, 20);
            this.txtAdminFolder.TabIndex = 13;
            // 
            // lblAdminFolder
            // 
            this.lblAdminFolder.AutoSize = true;
            this.lblAdminFolder.Location = new System.Drawing.Point(9, 22);
            this.lblAdminFolder.Name = "lblAdminFolder";
            this.lblAdminFolder.Size = new System.Drawing.Size(73, 13);
            this.lblAdminFolder.TabIndex = 99;
            this.lblAdminFolder.Text = "Admin Folder:";
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(259, 231);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 10;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // frmOptions
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(436, 266);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.txtSkipFileMask);
            this.Controls.Add(this.lblSkipFileMask);
            this.Controls.Add(this.chkStoreQueryResults);
            this.Controls.Add(this.txtResultsBaseFileName);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.btnLoadOptions);
            this.Controls.Add(this.btnBrowseResultsFolder);
            this.Controls.Add(this.txtResultsFolderPath);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.gbAdminFolder);
            this.Controls.Add(this.gbLogOptions);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnSave);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmOptions";
            this.Text = "DILM Deployment Utility Options";
            this.Load += new System.EventHandler(this.frmOptions_Load);
            this.gbAdminFolder.ResumeLayout(false);
            this.gbAdminFolder.PerformLayout();
            this.gbLogOptions.ResumeLayout(false);
            this.gbLogOptions.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.GroupBox gbLogOptions;
        private System.Windows.Forms.ComboBox cmbLogFileRetentionDays;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox cmbLogDepth;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.CheckBox chkLogToTheCloud;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox txtResultsFolderPath;
        private System.Windows.Forms.Button btnBrowseResultsFolder;
        private System.Windows.Forms.OpenFileDialog openFileDialog;
        private System.Windows.Forms.Button btnLoadOptions;
        private System.Windows.Forms.SaveFileDialog saveFileDialog;
        private System.Windows.Forms.TextBox txtResultsBaseFileName;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.FolderBrowserDialog browseFolderDialog;
        private System.Windows.Forms.CheckBox chkStoreQueryResults;
        private System.Windows.Forms.GroupBox gbAdminFolder;
        private System.Windows.Forms.Button btnBrowseAdminFolder;
        private System.Windows.Forms.TextBox txtAdminFolder;
        private System.Windows.Forms.Label lblAdminFolder;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Label lblSkipFileMask;
        private System.Windows.Forms.TextBox txtSkipFileMask;
    }
}
