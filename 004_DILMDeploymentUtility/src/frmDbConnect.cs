using System;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;

namespace DILMDeploymentUtility
{
    /// <summary>
    /// Asks for the SQL login of an Azure SQL server (names ending in .database.windows.net).
    /// OK opens the connection; a failure is shown and the dialog stays open.
    /// </summary>
    public partial class frmDbConnect : Form
    {
        public frmDbConnect()
        {
            InitializeComponent();
        }

        /// <summary>The server name (the caller passes the Server box).</summary>
        public string DatabaseName { get { return txtServerName.Text; } set { txtServerName.Text = value; } }
        public string UserName { get { return txtUserName.Text; } }
        public string Password { get { return txtPassword.Text; } }
        public string ConnectionString { get; private set; }
        public SqlConnection Connection { get; private set; }

        private void btnOK_Click(object sender, EventArgs e)
        {
            ConnectionString =
                $"Data Source=\"{txtServerName.Text}\";" +
                $"Initial Catalog={txtDatabase.Text};" +
                "Persist Security Info=True;" +
                "User ID=" + txtUserName.Text + ";Password=" + txtPassword.Text + ";" +
                "MultipleActiveResultSets=True;" +
                "Application Name=DILM Deployment Utility;" +
                "Connect Timeout=90;";
            try
            {
                Connection = new SqlConnection(ConnectionString);
                Connection.Open();
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                Connection = null;
                CenteredMessageBox.Show(this, ex.Message, "Connection Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
