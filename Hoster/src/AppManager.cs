/*
 * Runs the tray application's work behind a NotifyIcon. On construction it kills stale processes
 * of a fixed name, starts the server held by a FormWs, and starts a five-minute timer that runs an
 * EstimateProcessor on a pool thread. The tray menu it builds opens version and about windows,
 * creates a COM control for setup, or restarts the app through a separate commander process. While
 * a setup control exists, a 100 ms timer polls its form status and releases the control once the
 * form reports "UNLOADED". CleanUp releases a live control and closes the open forms, and is
 * called before restart and exit.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using EWFAxe;
using Hoster.Util;
using NLog;
using Hoster.Processor;

namespace Hoster
{
    public class AppManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly string IconFileName = "JALRAREN_ORIGINAL.ico";
        private static readonly string NoIconFileName = "JALRAREN_RED.ico";
        private readonly NotifyIcon notifyIcon;
        /// <summary>
        /// COM setup control; null while no setup is running, which is what lets
        /// PerformSetupItem_Click create a new one.
        /// </summary>
        private IO control;
        /// <summary>
        /// Last status read from the control's "LocalSetup" form; CleanUp and timerHandler compare
        /// it against "UNLOADED".
        /// </summary>
        private string controlStatus;

        /// <summary>
        /// Polls the setup control every 100 ms; a new one is created for each setup.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Fires every five minutes to start an estimates run.
        /// </summary>
        private Timer taskTimer;

        public FormWs formWs;
        public FormAbout formAbout;
        public FormVersion formVersion;

        /// <summary>
        /// Filled on background threads by SetVersion and SetDownloadUrl; a FormVersion opened
        /// before those fetches finish receives the empty strings.
        /// </summary>
        private string latestVersion = string.Empty;
        private string downloadUrl = string.Empty;

        public bool Restarted { get; set; }
        public bool IsDecorated { get; private set; }

        public bool EnableStart { get; set; }
        public bool EnableStop { get; set; }

        public AppManager(NotifyIcon notifyIcon, bool isDecorated, bool restarted)
        {
            this.notifyIcon = notifyIcon;
            Restarted = restarted;

            IsDecorated = isDecorated;

            // Kills every process with this name before the server starts, so ones left from an
            // earlier run are not kept alive.
            foreach (var process in Process.GetProcessesByName("EWFAxe"))
            {
                Logger.Debug("Killing control, Process Id:{0}", process.Id);
                process.Kill();
            }

            StartServer();

            EnableStart = false;
            EnableStop = true;

            // The balloon appears only when launched as a restart, with a 1000 ms timeout.
            if (Restarted)
            {
                this.notifyIcon.ShowBalloonTip(1000, "JALRAREN Translator Restart", "Application Successfully Restarted.",
                    ToolTipIcon.Info);
            }

            InitTaskTimer();
        }

        public void BuildContextMenu(ContextMenuStrip contextMenuStrip)
        {
            // The menu is rebuilt on every opening, so it is cleared first to avoid duplicate
            // items.
            contextMenuStrip.Items.Clear();

            var restartMenu = ToolStripMenuItemWithHandler("&Restart", RestartItem_Click);
            var performSetupMenu = ToolStripMenuItemWithHandler("P&erform Setup", PerformSetupItem_Click);
            var versionMenu = ToolStripMenuItemWithHandler("&Check Version", CheckVersionItem_Click);
            var aboutMenu = ToolStripMenuItemWithHandler("&About", AboutServerItem_Click);

            // Menu order is setup, then version and about, then restart; the caller appends Exit
            // after these.
            contextMenuStrip.Items.AddRange(new ToolStripItem[]
            {
                performSetupMenu,
                new ToolStripSeparator(),
                versionMenu,
                aboutMenu,
                new ToolStripSeparator(),
                restartMenu
            });
        }

        private ToolStripMenuItem BuildSubMenu(string project)
        {
            return new ToolStripMenuItem(project);
        }

        private void CheckVersionItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Only one version window at a time: an open one is closed before a new one is
                // built.
                if (formVersion != null)
                {
                    formVersion.Close();
                }

                formVersion = new FormVersion();
                formVersion.LatestVersion = latestVersion;
                formVersion.DownloadUrl = downloadUrl;
                formVersion.StartPosition = FormStartPosition.Manual;
                // Places the window in the bottom-right of the primary working area, e.g. a
                // 1920-wide area and a 400-wide form give Left 1520.
                formVersion.Left = Screen.PrimaryScreen.WorkingArea.Width - formVersion.Width;
                formVersion.Top = Screen.PrimaryScreen.WorkingArea.Bottom - formVersion.Height;

                formVersion.Show();

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, @"Cannot Display Version", MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }

        }

        private void RestartItem_Click(object sender, EventArgs e)
        {
            Process currentProcess = null;

            try
            {
                currentProcess = Process.GetCurrentProcess();

                // Cleanup errors are shown but do not stop the restart: the finally block still
                // launches the commander and exits the UI thread.
                CleanUp();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, @"Error Performing Restart Cleanup.", MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // If GetCurrentProcess threw, no commander is started and the app simply exits.
                if (currentProcess != null)
                {
                    StartAppCommander(currentProcess.Id);
                }

                Application.ExitThread();
            }
        }

        private void StartAppCommander(int processId)
        {
            // Passes the current process id, e.g. "/restart 4242", to AppCommander.exe, started
            // with no visible window.
            var processStartInfo = new ProcessStartInfo
            {
                Arguments = "/restart " + processId,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                FileName = "AppCommander.exe"
            };

            Process.Start(processStartInfo);
        }

        private void PerformSetupItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Only one control at a time; clicks while one exists do nothing.
                if (control == null)
                {
                    timer = new Timer();
                    timer.Interval = 100;
                    timer.Tick += timerHandler;

                    // Creates the COM object registered under this CLSID and uses it through the
                    // IO interface.
                    control = (IO)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("7E5EF99F-E47E-4071-9382-823CD58CEB7B")));
                    control.PerformSetup();

                    // Polling starts only after PerformSetup returns without throwing.
                    timer.Start();
                }
            }
            catch (Exception ex)
            {
                // A failed setup drops the control, so a later setup click creates a new one.
                control = null;
                MessageBox.Show(ex.Message, @"Cannot Perform Setup", MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private void AboutServerItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (formAbout != null)
                {
                    formAbout.Close();
                }

                formAbout = new FormAbout();
                formAbout.StartPosition = FormStartPosition.Manual;
                formAbout.Left = Screen.PrimaryScreen.WorkingArea.Width - formAbout.Width;
                formAbout.Top = Screen.PrimaryScreen.WorkingArea.Bottom - formAbout.Height;

                formAbout.Show();

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, @"Cannot Display About", MessageBoxButtons.OK,
                    MessageBoxIcon.Error);    
            }
        }

        private void StartServer()
        {
            // The FormWs is created once and reused on later calls.
            if (formWs == null)
            {
                formWs = new FormWs();
            }

            formWs.StartServer();
        }

        protected internal void CleanUp()
        {
            try
            {
                if (control != null)
                {
                    var formName = "LocalSetup";
                    // The status is read only when a control exists; a control whose form already
                    // reports "UNLOADED" is skipped here.
                    controlStatus = control.GetFormStatus(ref formName);
                }
                if (control != null && controlStatus != "UNLOADED")
                {
                    control.CleanUp();
                    Marshal.FinalReleaseComObject(control);
                    control = null;
                    timer.Stop();
                }

                // ToList copies the collection first because closing a form removes it from
                // Application.OpenForms during the loop.
                foreach (var frm in Application.OpenForms.Cast<Form>().ToList())
                {
                    frm.Close();
                }
            }
            catch
            {
                // Any exception ends cleanup at that point and drops the control reference.
                control = null;
            }
        }

        private ToolStripMenuItem ToolStripMenuItemWithHandler(string displayText, int enabledCount, int disabledCount,
            EventHandler eventHandler)
        {
            var item = new ToolStripMenuItem(displayText);
            if (eventHandler != null)
            {
                item.Click += eventHandler;
            }
            item.Image = null;
            // Both counts positive gives "2 enabled, 1 disabled"; one positive gives "3 enabled"
            // or "1 disabled"; both zero gives an empty tooltip, which is what the public overload
            // always produces.
            item.ToolTipText = enabledCount > 0 && disabledCount > 0
                ? string.Format("{0} enabled, {1} disabled", enabledCount, disabledCount)
                : (enabledCount > 0 ? string.Format("{0} enabled", enabledCount) : (disabledCount > 0 ? string.Format("{0} disabled", disabledCount) : ""));
            return item;
        }

        public ToolStripMenuItem ToolStripMenuItemWithHandler(string displayText, EventHandler eventHandler)
        {
            // Public so CustomApplicationContext can build its Exit item the same way.
            return ToolStripMenuItemWithHandler(displayText, 0, 0, eventHandler);
        }

        private void timerHandler(object sender, EventArgs e)
        {
            try
            {
                var formName = "LocalSetup";
                // Runs on the UI thread every 100 ms; once the setup form reports "UNLOADED", the
                // control is cleaned up, released from COM and polling stops.
                controlStatus = control.GetFormStatus(ref formName);
                if (control != null && controlStatus == "UNLOADED")
                {
                    control.CleanUp();
                    Marshal.FinalReleaseComObject(control);
                    control = null;
                    timer.Stop();
                }
            }
            catch
            {
                // On any error the control is dropped and polling ends, so a later setup click can
                // start over.
                control = null;
                timer.Stop();
            }
        }

        private void InitTaskTimer()
        {
            //5 minutes
            taskTimer = new Timer
            {
                Interval = (int)new TimeSpan(0, 0, 5, 0).TotalMilliseconds
            };
            taskTimer.Tick += TaskTimer_Handler;

            taskTimer.Start();

            //Initialize estimates.
            TaskTimer_Handler(null, null);

            //Read version in background thread
            Task.Factory.StartNew(() =>
            {
                SetVersion();
            });

            //Read downloadurl in background thread
            Task.Factory.StartNew(() =>
            {
                SetDownloadUrl();
            });
        }

        private void TaskTimer_Handler(object sender, EventArgs e)
        {
            try
            {
                // Each tick starts a new task; a run that lasts longer than five minutes can
                // overlap the next one.
                var task = new Task(ProcessEstimatesTask);

                task.Start();
            }
            catch (Exception ex)
            {
                Logger.Error("Error in tasktimer handler.", ex);
            }
        }

        private void ProcessEstimatesTask()
        {
            try
            {
                var estimateProcessor = new EstimateProcessor()
                {
                    AppManager = this
                };

                //wait, since it should not matter
                estimateProcessor.Process().Wait();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error with Process, Error Number:{0}", 100);
            }
        }

        public void SetVersion()
        {
            var fetch = new RequestHelper();

            // Blocks until the fetch completes; a failed fetch throws from Wait, which this method
            // does not catch, so latestVersion keeps its previous value.
            var task = fetch.FetchVersionAsync();
            task.Wait();

            latestVersion = task.Result;
        }

        public void SetDownloadUrl()
        {
            var fetch = new RequestHelper();

            // Same pattern as SetVersion: on a failed fetch downloadUrl keeps its previous value.
            var task = fetch.FetchDownloadUrlAsync();
            task.Wait();

            downloadUrl = task.Result;
        }
    }
}
