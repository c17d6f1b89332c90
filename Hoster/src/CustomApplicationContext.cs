/*
 * Hosts the app as a tray icon with no main window. It builds the NotifyIcon, creates the
 * AppManager with the restart flag, and rebuilds the menu each time it opens, adding Exit last.
 * Exit runs AppManager.CleanUp and then ends the message loop, hiding the icon first.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using NLog;


namespace Hoster
{
    public class CustomApplicationContext : ApplicationContext
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly string IconFileName = "JALRAREN_ORIGINAL.ico";
        private static readonly string DefaultTooltip = "JALRAREN Translator";

        private readonly AppManager appManager;

        private IContainer components;
        private NotifyIcon notifyIcon;

        public CustomApplicationContext()
        {
            InitializeContext();
            // The parameterless constructor treats the start as not being a restart.
            appManager = new AppManager(notifyIcon, false, false);
        }

        public CustomApplicationContext(bool restarted)
        {
            InitializeContext();
            appManager = new AppManager(notifyIcon, false, restarted);
        }

        private void ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            e.Cancel = false;
            // BuildContextMenu clears the menu first, so Exit is appended only once per opening.
            appManager.BuildContextMenu(notifyIcon.ContextMenuStrip);

            notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            notifyIcon.ContextMenuStrip.Items.Add(appManager.ToolStripMenuItemWithHandler("&Exit",
                exitItem_Click));
        }

        private void notifyIcon_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // A left click opens the same menu as a right click by invoking NotifyIcon's
                // non-public ShowContextMenu through reflection.
                typeof(NotifyIcon).GetMethod("ShowContextMenu",
                    BindingFlags.Instance | BindingFlags.NonPublic).Invoke(notifyIcon, null);
            }
        }

        private void InitializeContext()
        {
            components = new Container();
            // The icon file name is resolved against the current directory; if the file is
            // missing, the Icon constructor throws and the context cannot be built.
            notifyIcon = new NotifyIcon(components)
            {
                ContextMenuStrip = new ContextMenuStrip(),
                Icon = new Icon(IconFileName),
                Text = DefaultTooltip,
                Visible = true
            };

            notifyIcon.ContextMenuStrip.Opening += ContextMenuStrip_Opening;
            notifyIcon.MouseUp += notifyIcon_MouseUp;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                // Disposing the container also disposes the NotifyIcon registered with it.
                components.Dispose();
            }
        }

        protected void exitItem_Click(object sender, EventArgs e)
        {
            try
            {
                appManager.CleanUp();
            }
            finally
            {
                // Runs even if CleanUp throws, so Exit always ends the app.
                ExitThread();
            }
        }

        protected override void ExitThreadCore()
        {
            // Hiding the icon before the loop ends removes it from the tray at once.
            notifyIcon.Visible = false;
            base.ExitThreadCore();
        }
    }
}
