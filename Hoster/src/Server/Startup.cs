using Microsoft.Owin;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Http;
using CorsOptions = Microsoft.Owin.Cors.CorsOptions;
using Hoster.Properties;
using Hoster.Server.Controller;
using Owin;

namespace Hoster.Server
{
    /// <summary>
    /// OWIN startup object that owns the shared list of open controls; both the host-disposing
    /// callback and Dispose release every control's COM object.
    /// </summary>
    public class Startup : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private bool _disposed;

        /// <summary>
        /// This same list instance is stored under "controls" in the config properties, so
        /// controllers and the cleanup code below see the same entries.
        /// </summary>
        public List<AxControl> controls;
        private HttpConfiguration _config;

        public void Configuration(IAppBuilder app)
        {
            _config = new HttpConfiguration();
            _config.Routes.MapHttpRoute(
                name: "DefaultWebApi",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

            // Share the controls list across the entire WebAPI lifecycle
            controls = new List<AxControl>();

            // Add the controls list in the global properties collection
            _config.Properties.TryAdd("controls", controls);

            // Maximum number of documents open on the server at the same time
            int maxControlCount = Settings.Default.MaxAxControlCount;

            // Add a reference to maxControlCount
            _config.Properties.TryAdd("maxControlCount", maxControlCount);

            // Number of minutes a session can be valid
            int sessionTimeoutMinutes = Settings.Default.SessionTimeoutMinutes;

            // Add a reference to sessionTimeoutMinutes
            _config.Properties.TryAdd("sessionTimeoutMinutes", sessionTimeoutMinutes);

            // This is application cors enabling, only for desktop so allow all
            app.UseCors(CorsOptions.AllowAll);

            // Registered after UseCors so the CORS middleware sees each request, preflight
            // included, before Web API does.
            app.UseWebApi(_config);

            // Handle app disposal - do NOT remove
            var context = new OwinContext(app.Properties);

            // Gives the default token when the host supplies no "host.OnAppDisposing" entry; that
            // equals CancellationToken.None, so no callback is registered.
            CancellationToken token = context.Get<CancellationToken>("host.OnAppDisposing");

            if (token != CancellationToken.None)
            {
                token.Register(() =>
                {
                    foreach (AxControl control in controls)
                    {
                        // As in Dispose, one failing control does not stop the rest from being
                        // released.
                        try
                        {
                            control.Control.CleanUp();
                            // CleanUp must come first, because after the final release the wrapper can
                            // no longer be called.
                            Marshal.FinalReleaseComObject(control.Control);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex);
                        }
                    }

                    _config.Dispose();
                });
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _config.Dispose();
                }

                foreach (AxControl control in controls)
                {
                    // Each control has its own try/catch, so one failing control does not stop the
                    // rest from being released.
                    try
                    {
                        Logger.Debug("Cleaning up control, ProcessID:{0}", control.Control.ProcessID);
                        control.Control.CleanUp();
                        Marshal.FinalReleaseComObject(control.Control);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }

                _disposed = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Startup()
        {
            // The finalizer passes false, so _config is left alone while the controls are still
            // released.
            Dispose(false);
        }
    }
}
