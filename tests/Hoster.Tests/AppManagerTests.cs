using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using Hoster.Processor;
using Hoster.Properties;
using Hoster.Server;
using Hoster.Server.Controller;
using Xunit;

namespace Hoster.Tests
{
    public class AppManagerTests
    {
        [Fact]
        public void Start_KillsLeftoverControl_ServesWebApiWithCors_AndCleansUpOnDispose()
        {
            // /bin/sleep is copied under the name EWFAxe and given 30 seconds, so only a kill by
            // Start can end it within the 5-second wait below.
            var leftover = Process.Start(TestSupport.NewExecutable("EWFAxe", File.ReadAllBytes("/bin/sleep")), "30");

            var appManager = TestSupport.StartAppManager();
            try
            {
                Assert.True(leftover.WaitForExit(5000));

                using (var client = new HttpClient())
                {
                    // The path matches no controller, so Web API's own 404 text proves that the
                    // request reached it. The Origin header checks that CORS answers with that
                    // origin.
                    var request = new HttpRequestMessage(HttpMethod.Get, Settings.Default.ServerUrl + "api/nothing/here");
                    request.Headers.Add("Origin", "http://client.test");
                    // Synchronous: the forms installed a WinForms context on this thread, with no loop to resume an await.
                    var response = client.SendAsync(request).Result;

                    Assert.Equal(404, (int)response.StatusCode);
                    Assert.Contains("No HTTP resource was found", response.Content.ReadAsStringAsync().Result);
                    Assert.Equal("http://client.test", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
                }

                var control = new RecordingControl();
                // The control goes straight into the list, so that Dispose has one to clean up.
                appManager.formWs.startup.controls.Add(new AxControl { Control = control, LastPing = DateTime.Now });
                // The double is no COM object, so the callback's FinalReleaseComObject throws after CleanUp.
                Record.Exception(() => appManager.formWs.Dispose());
                Assert.True(control.CleanedUp);
            }
            finally
            {
                appManager.formWs.Dispose();
            }
        }

        [Fact]
        public void RestartItem_StartsAppCommanderWithThisProcessId()
        {
            var folder = TestSupport.FolderWithRecorder("AppCommander.exe");
            var appManager = TestSupport.StartAppManager();
            try
            {
                // The restart starts AppCommander.exe from the current directory, so the recorder
                // in this folder stands in for it.
                Environment.CurrentDirectory = folder;
                TestSupport.ClickMenuItem(appManager, "&Restart");

                // AppCommander gets the process id so that it can wait for this process to end
                // before starting Hoster again.
                Assert.Equal("/restart " + Process.GetCurrentProcess().Id, TestSupport.WaitForRecordedArgs(folder));
            }
            finally
            {
                appManager.formWs.Dispose();
            }
        }

        [Fact]
        public void CheckVersionAndAboutItems_ShowTheirFormsOnce()
        {
            var updateUrl = Settings.Default.UpdateUrl;
            // Settings.Default is shared by every test, so the old url is put back in finally.
            Settings.Default["UpdateUrl"] = TestSupport.UpdateUrl;
            using (new UpdateServer())
            {
                var appManager = TestSupport.StartAppManager();
                try
                {
                    // On a thread with no synchronization context, as InitTaskTimer runs them.
                    var fetching = new Thread(() =>
                    {
                        appManager.SetVersion();
                        appManager.SetDownloadUrl();
                    });
                    fetching.Start();
                    fetching.Join();

                    TestSupport.ClickMenuItem(appManager, "&Check Version");
                    // Clicked twice: the second click must reuse the same form rather than open
                    // another, as Single below checks.
                    TestSupport.ClickMenuItem(appManager, "&Check Version");

                    var formVersion = Application.OpenForms.OfType<FormVersion>().Single();
                    Assert.Same(appManager.formVersion, formVersion);
                    Assert.True(formVersion.Visible);
                    var shown = formVersion.Controls.Cast<Control>().Select(control => control.Text).ToList();
                    Assert.Contains("Latest version: 2.0.1", shown);
                    Assert.Contains("Download: http://localhost/setup.exe", shown);

                    TestSupport.ClickMenuItem(appManager, "&About");
                    Assert.True(Application.OpenForms.OfType<FormAbout>().Single().Visible);
                }
                finally
                {
                    appManager.CleanUp();
                    appManager.formWs.Dispose();
                    Settings.Default["UpdateUrl"] = updateUrl;
                }
            }
        }

        [Fact]
        public void EstimatePass_DisposesOnlyExpiredControls()
        {
            // Without its constructor, whose own first pass on a pool thread would race this one over the list.
            var appManager = (AppManager)FormatterServices.GetUninitializedObject(typeof(AppManager));
            appManager.formWs = new FormWs { startup = new Startup { controls = new List<AxControl>() } };
            var expired = new RecordingControl();
            var fresh = new RecordingControl();
            var controls = appManager.formWs.startup.controls;
            // One minute past the session timeout, so this pass must drop it, while fresh has just
            // pinged.
            controls.Add(new AxControl { Control = expired, LastPing = DateTime.Now.AddMinutes(-Settings.Default.SessionTimeoutMinutes - 1) });
            controls.Add(new AxControl { Control = fresh, LastPing = DateTime.Now });

            new EstimateProcessor { AppManager = appManager }.Process().Wait();

            // Only the fresh entry is left in the list.
            Assert.Same(fresh, controls.Single().Control);
            Assert.True(expired.CleanedUp);
            Assert.False(fresh.CleanedUp);
        }
    }
}
