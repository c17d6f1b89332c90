using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EWFAxe;
using Xunit;

// One thread for every test: Mono's Windows Forms serves its message queue to the thread that first used it.
[assembly: CollectionBehavior(DisableTestParallelization = true, MaxParallelThreads = 1)]

namespace Hoster.Tests
{
    internal static class TestSupport
    {
        public static readonly string UpdateUrl = "http://localhost:9002/";

        /// <summary>Starts the program's manager as CustomApplicationContext does, with the server at ServerUrl.</summary>
        public static AppManager StartAppManager()
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            return new AppManager(new NotifyIcon(), false, false);
        }

        public static void ClickMenuItem(AppManager appManager, string text)
        {
            var menu = new ContextMenuStrip();
            appManager.BuildContextMenu(menu);
            menu.Items.Cast<ToolStripItem>().Single(item => item.Text == text).PerformClick();
        }

        /// <summary>Writes an executable file under the given name into a new folder and returns its path.</summary>
        public static string NewExecutable(string fileName, byte[] content)
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, fileName);
            File.WriteAllBytes(path, content);
            Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        /// <summary>A folder holding a shell script under the given name that writes its arguments to args.txt.</summary>
        public static string FolderWithRecorder(string fileName)
        {
            var script = "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args.txt\"\n";
            return Path.GetDirectoryName(NewExecutable(fileName, Encoding.UTF8.GetBytes(script)));
        }

        public static string WaitForRecordedArgs(string folder)
        {
            var path = Path.Combine(folder, "args.txt");
            for (var i = 0; i < 100 && !File.Exists(path); i++)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(100);
            return File.ReadAllText(path).Trim();
        }
    }

    /// <summary>The update server, answering version.txt and downloadurl.txt with padded values.</summary>
    internal sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public UpdateServer()
        {
            listener.Prefixes.Add(TestSupport.UpdateUrl);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var path = context.Request.Url.AbsolutePath;
                    var body = path == "/version.txt" ? " 2.0.1\r\n" : path == "/downloadurl.txt" ? " http://localhost/setup.exe \n" : null;
                    context.Response.StatusCode = body == null ? 404 : 200;
                    var bytes = Encoding.UTF8.GetBytes(body ?? "");
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>Test double of the setup control that records CleanUp.</summary>
    internal sealed class RecordingControl : IO
    {
        public bool CleanedUp { get; private set; }

        public int ProcessID => 0;

        public void PerformSetup()
        {
        }

        public string GetFormStatus(ref string formName)
        {
            return "LOADED";
        }

        public void CleanUp()
        {
            CleanedUp = true;
        }
    }
}
