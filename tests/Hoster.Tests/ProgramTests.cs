using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Hoster.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void ExitItem_ClosesFormsHidesIconAndEndsTheMessageLoop()
        {
            // Other tests move the current directory, so it is reset before the context starts.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var context = new CustomApplicationContext();
            var notifyIcon = (NotifyIcon)PrivateField(context, "notifyIcon");
            var threadExited = false;
            context.ThreadExit += (sender, e) => threadExited = true;
            // A form that the app does not own checks that Exit closes every open form.
            var openForm = new FormAbout();
            openForm.Show();
            try
            {
                // Opening the menu adds Exit to what AppManager builds.
                notifyIcon.ContextMenuStrip.Show();
                notifyIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == "&Exit").PerformClick();

                Assert.True(threadExited);
                Assert.False(notifyIcon.Visible);
                Assert.True(openForm.IsDisposed);
            }
            finally
            {
                ((AppManager)PrivateField(context, "appManager")).formWs.Dispose();
            }
        }

        private static object PrivateField(CustomApplicationContext context, string name)
        {
            return typeof(CustomApplicationContext).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(context);
        }

        [Fact]
        public void AppCommander_WaitsForTheProcessThenStartsHosterWithRestart()
        {
            var folder = TestSupport.FolderWithRecorder("CDXHoster.exe");
            // This process ends by itself after one second. AppCommander must block until it has
            // exited, which HasExited checks right after the call.
            var ending = Process.Start("sleep", "1");
            Environment.CurrentDirectory = folder;
            try
            {
                // Runs AppCommander's entry point in this process with the arguments that Restart
                // passes.
                Assembly.Load("AppCommander").EntryPoint.Invoke(null,
                    new object[] { new[] { "/restart", ending.Id.ToString() } });

                Assert.True(ending.HasExited);
                Assert.Equal("/restart", TestSupport.WaitForRecordedArgs(folder));
            }
            finally
            {
                // The current directory is process-wide, so it is put back for the other tests.
                Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            }
        }
    }
}
