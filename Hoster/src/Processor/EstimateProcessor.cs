using System;
using System.Linq;
using System.Threading.Tasks;
using Hoster.Properties;

namespace Hoster.Processor
{
    /// <summary>
    /// One estimate pass: the documents open in the server's controls whose session has expired
    /// are taken out of the shared list and disposed.
    /// </summary>
    public class EstimateProcessor
    {
        public AppManager AppManager { get; set; }

        public Task Process()
        {
            return Task.Run(() =>
            {
                var controls = AppManager.formWs.startup.controls;
                var expiry = DateTime.Now.AddMinutes(-Settings.Default.SessionTimeoutMinutes);

                foreach (var control in controls.Where(c => c.LastPing < expiry).ToList())
                {
                    controls.Remove(control);
                    control.Dispose();
                }
            });
        }
    }
}
