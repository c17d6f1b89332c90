using System;
using System.Drawing;
using System.Windows.Forms;

namespace Hoster
{
    /// <summary>
    /// Shows this program's version beside the latest version and its download link.
    /// </summary>
    public class FormVersion : Form
    {
        private readonly Label labelVersion = new Label { AutoSize = true, Location = new Point(12, 12) };
        private readonly Label labelLatestVersion = new Label { AutoSize = true, Location = new Point(12, 36) };
        private readonly Label labelDownloadUrl = new Label { AutoSize = true, Location = new Point(12, 60) };

        public FormVersion()
        {
            Text = "Version";
            ClientSize = new Size(360, 90);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Controls.AddRange(new Control[] { labelVersion, labelLatestVersion, labelDownloadUrl });
        }

        public string LatestVersion { get; set; }
        public string DownloadUrl { get; set; }

        /// <summary>
        /// The labels are filled here rather than in the constructor, so LatestVersion and
        /// DownloadUrl must be set before the form is first shown. Later changes do not reach the
        /// labels, and a null value shows only the label's prefix.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            labelVersion.Text = "Version: " + Application.ProductVersion;
            labelLatestVersion.Text = "Latest version: " + LatestVersion;
            labelDownloadUrl.Text = "Download: " + DownloadUrl;
            base.OnLoad(e);
        }
    }
}
