using System.Drawing;
using System.Windows.Forms;

namespace Hoster
{
    /// <summary>
    /// Shows the program's name and version.
    /// </summary>
    public class FormAbout : Form
    {
        public FormAbout()
        {
            Text = "About";
            // Sized for two auto-sized labels placed 24 pixels apart, at y 12 and 36.
            ClientSize = new Size(300, 66);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Controls.Add(new Label { AutoSize = true, Location = new Point(12, 12), Text = Application.ProductName });
            Controls.Add(new Label { AutoSize = true, Location = new Point(12, 36), Text = "Version: " + Application.ProductVersion });
        }
    }
}
