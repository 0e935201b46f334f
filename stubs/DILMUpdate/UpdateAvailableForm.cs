// Stand-in for the maker's DILMUpdate dialog: shows the installed and the newest version, whether the update
// is required, and the download link (handed to the desktop); OK closes it.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using DILMUpdate.Models;

namespace DILMUpdate.UI
{
    public class UpdateAvailableForm : Form
    {
        public UpdateAvailableForm(UpdateInfo updateInfo, string currentVersion, Guid registrationGuid)
        {
            Text = "Update Available";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(380, 160);

            bool mandatory = updateInfo != null && updateInfo.IsMandatory;
            Controls.Add(new Label
            {
                Text = mandatory ? "A required update of " + DILMUpdateConfig.ApplicationName + " is available." : "A newer version of " + DILMUpdateConfig.ApplicationName + " is available.",
                Font = new Font(Font, FontStyle.Bold),
                Location = new Point(12, 12),
                Size = new Size(356, 20)
            });
            Controls.Add(new Label { Text = "Installed version: " + currentVersion, Location = new Point(12, 40), Size = new Size(356, 18) });
            Controls.Add(new Label { Text = "Newest version: " + (updateInfo != null ? updateInfo.LatestVersion : ""), Location = new Point(12, 60), Size = new Size(356, 18) });

            string downloadUrl = updateInfo != null ? updateInfo.DownloadUrl : null;
            if (!string.IsNullOrEmpty(downloadUrl))
            {
                LinkLabel link = new LinkLabel { Text = downloadUrl, Location = new Point(12, 88), Size = new Size(356, 18), AutoEllipsis = true };
                link.LinkClicked += (s, e) => OpenDownload(downloadUrl);
                Controls.Add(link);
            }

            Button btnOK = new Button { Text = "OK", Location = new Point(293, 125), Width = 75, DialogResult = DialogResult.OK };
            Controls.Add(btnOK);
            AcceptButton = btnOK;
            CancelButton = btnOK;
        }

        private static void OpenDownload(string url)
        {
            try
            {
                Process.Start(url);
            }
            catch (Exception)
            {
                // No browser: the link stays on screen to copy by hand.
            }
        }
    }
}
