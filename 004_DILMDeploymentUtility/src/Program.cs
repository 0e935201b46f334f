using System;
using System.Windows.Forms;

namespace DILMDeploymentUtility
{
    static class Program
    {
        /// <summary>
        /// The program's start: frmMain reads the file to open from the command line itself.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain());
        }
    }
}
