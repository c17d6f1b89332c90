/*
 * Relaunches the hosting executable with "/restart" when the first argument contains "restart",
 * first waiting up to five seconds for the process whose id is the second argument to exit; errors
 * are shown in a message box.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace AppCommander
{
    internal class Program
    {
        /// <summary>
        ///     The main entry point for the application.
        /// </summary>
        private static void Main(string[] args)
        {
            // With no arguments the program exits without doing anything.
            if (args.Length != 0)
            {
                var psi = new ProcessStartInfo();

                try
                {
                    // The case-insensitive substring match accepts "/restart" or "-Restart"; any
                    // other first argument does nothing.
                    if (args[0].ToLower().Contains("restart"))
                    {
                        //get and wait for the other app instance to quit up
                        if (args.Length > 1)
                        {
                            // A non-numeric id throws here and is caught below, so nothing is
                            // restarted.
                            var process = GetProcById(Convert.ToInt32(args[1]));
                            if (process != null)
                            {
                                if (!process.HasExited)
                                {
                                    // If the old instance is still running after 5000 ms, the new
                                    // one starts anyway.
                                    process.WaitForExit(5000);
                                }
                            }
                        }

                        //set up the restart arguments
                        psi.Arguments = "/restart";
                        psi.FileName = "CDXHoster.exe";
                        //and restart it
                        Process.Start(psi);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Could not restart program: " + psi.FileName, MessageBoxButtons.OK,
                        MessageBoxIcon.Hand);
                }
            }
        }

        private static Process GetProcById(int id)
        {
            // Returns null rather than throwing when no running process has this id.
            return Process.GetProcesses().FirstOrDefault(pr => pr.Id == id);
        }
    }
}
