using System;
using System.Diagnostics;
using System.Threading;
using Cyvoto.CertManager;
using Cyvoto.ServiceModel;

namespace DeployManager.Helpers
{
    /// <summary>
    /// The elevated helper mode: serves administrative actions over a named pipe for as long as the
    /// process that launched it is alive.
    /// </summary>
    public static class ServerMode
    {
        /// <summary>
        /// Exceptions are only traced, so the helper exits quietly; if the ready event does not
        /// exist, OpenExisting throws and it never listens.
        /// </summary>
        public static void Run()
        {
            try
            {
                // Get our parent process, we'll lifetime-link to it
                var parentProcess = GetParentProcess();

                // Open the ready event we'll signal once we're serving
                var ready = EventWaitHandle.OpenExisting("Obnelio-ElevationHost-Started");

                // Begin listening on WCF, signalling the event when we're ready
                Listen(parentProcess, ready);
            }
            catch (Exception exception)
            {
                Trace.WriteLine("DeployManager> Exiting server mode with an exception:");
                Trace.WriteLine(exception.ToString());
            }
        }

        private static Process GetParentProcess()
        {   // Find out what the parent process id is, then return the process object.
            int parentPid = ProcessHelper.GetParentProcess(Process.GetCurrentProcess().Id);
            return Process.GetProcessById(parentPid);
        }

        /// <summary>
        /// The ready event is set only after Listen returns, so a client waiting on it does not
        /// connect before the pipe is open. Leaving the using block when the parent exits closes
        /// the server.
        /// </summary>
        private static void Listen(Process parentProcess, EventWaitHandle ready)
        {
            try
            {
                using (var server = new WCFServerSide(typeof(IAdministrativeActions), typeof(AdministrativeActions), true))
                {
                    server.Listen
                        (new Uri("net.pipe://localhost/ElevationHost"),
                         new Uri("net.pipe://localhost/ElevationHost"));

                    // OK I'm about to listen to incoming requests
                    ready.Set();

                    // And wait until the parent process exits
                    parentProcess.WaitForExit();
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine(exception.ToString());
            }
        }
    }
}
