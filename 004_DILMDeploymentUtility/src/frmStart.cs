using System;
using System.Windows.Forms;

namespace DILMDeploymentUtility
{
    /// <summary>
    /// The splash screen shown while frmMain loads (IsSplash true) and the About box (IsSplash
    /// false): product, version, copyright, company and the DilmSuiteDB registration status.
    /// </summary>
    public partial class frmStart : Form
    {
        public frmStart()
        {
            InitializeComponent();
        }

        public string Product { get { return lblProduct.Text; } set { lblProduct.Text = value; } }
        public string Version { get { return lblVersion.Text; } set { lblVersion.Text = value; } }
        public string Copyright { get { return lblCopyright.Text; } set { lblCopyright.Text = value; } }
        public new string CompanyName { get { return lblCompany.Text; } set { lblCompany.Text = value; } }
        public string Status { get { return lblStatus.Text; } set { lblStatus.Text = value; } }

        /// <summary>
        /// The splash has no border or button and shows the splash banner; the About box is a
        /// dialog with an OK button and the smaller banner.
        /// </summary>
        public bool IsSplash
        {
            get { return !btnOK.Visible; }
            set
            {
                btnOK.Visible = !value;
                FormBorderStyle = value ? FormBorderStyle.None : FormBorderStyle.FixedDialog;
                StartPosition = value ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                picBanner.Image = value ? Properties.Resources.ddu_SplashBanner : Properties.Resources.DUBanner;
                if (!value)
                {
                    Text = "About " + Application.ProductName;
                }
            }
        }
    }
}
