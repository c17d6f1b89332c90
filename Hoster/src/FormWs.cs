using System;
using System.Windows.Forms;
using Hoster.Properties;
using Hoster.Server;
using Microsoft.Owin.Hosting;

namespace Hoster
{
    /// <summary>
    /// Hidden form that hosts the local web server; it is never shown.
    /// </summary>
    public class FormWs : Form
    {
        public Startup startup;
        private IDisposable server;

        public void StartServer()
        {
            startup = new Startup();
            server = WebApp.Start(Settings.Default.ServerUrl, startup.Configuration);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && server != null)
            {
                server.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
