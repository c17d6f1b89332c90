using EWFAxe;
using NLog;
using System;
using System.Runtime.InteropServices;

namespace Hoster.Server.Controller
{
    /// <summary>
    /// Pairs one COM control with the client id, last ping time and process id it belongs to.
    /// </summary>
    public class AxControl : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public AxControl()
        {
        }

        public string ClientId { get; set; }
        public IO Control { get; set; }
        public DateTime LastPing { get; set; }
        public int ProcessId { get; set; }

        // Implement IDisposable.
        // Do not make this method virtual.
        // A derived class should not be able to override this method.
        public void Dispose()
        {
            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to    
            // take this object off the finalization queue 
            // and prevent finalization code for this object    
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        // Dispose(bool disposing) executes in two distinct scenarios.    
        // If disposing equals true, the method has been called directly    
        // or indirectly by a user's code. Managed and unmanaged resources    
        // can be disposed.    
        // If disposing equals false, the method has been called by the     
        // runtime from inside the finalizer and you should not reference     
        // other objects. Only unmanaged resources can be disposed.    
        protected virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose calls CleanUp; a finalizer pass just releases the COM
            // reference.
            if (disposing)
            {
                // Dispose managed resources.
                try
                {
                    // Errors here are logged and swallowed, so the COM reference below is still
                    // released.
                    Control.CleanUp();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            // Call the appropriate methods to clean up    
            // unmanaged resources here.    
            // If disposing is false,    
            // only the following code is executed.    
            if (Control != null)
            {
                try
                {
                    // Drops every reference the wrapper holds, so Control cannot be called again
                    // afterwards; a control that was never assigned is skipped by the null check.
                    Marshal.FinalReleaseComObject(Control);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
        }

        // Use C# destructor syntax for finalization code.    
        // This destructor will run only if the Dispose method    
        // does not get called.    
        // It gives your base class the opportunity to finalize.    
        // Do not provide destructors in types derived from this class.    
        ~AxControl()
        {
            // Do not re-create Dispose clean-up code here.    
            // Calling Dispose(false) is optimal for readability and maintainability.    
            Dispose(false);
        }
    }
}
