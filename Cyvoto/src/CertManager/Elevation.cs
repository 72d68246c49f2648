/*
 * Decides whether this process has administrator rights. When it does not, it starts or adopts an
 * elevated helper process that other code reaches over a local named pipe. The helper's Process is
 * kept in one static field shared by IsElevatedProcessRunning and both launch methods. A launch
 * counts as done once the helper sets a named manual-reset event, after which ElevationChanged is
 * raised. ServiceHelper and ExecuteElevated are the two routes by which calls reach the helper.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Security.Principal;
using System.IO;
using Cyvoto.ServiceModel;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Diagnostics.Contracts;

namespace Cyvoto.CertManager
{
    public static class Elevation
    {
        public static event EventHandler ElevationChanged;
        static void OnElevationChanged()
        {
            // Raised with a null sender, and only after a helper started by this process has
            // signalled. It is not raised when an existing helper is reused or adopted.
            if (ElevationChanged != null)
            {
                ElevationChanged(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Computed on the first read and kept for the life of the process, so a later change in
        /// rights is not seen.
        /// </summary>
        static bool? _IsElevated = null;
        public static bool IsElevated
        {
            get
            {
                if (!_IsElevated.HasValue)
                {
                    var identity = WindowsIdentity.GetCurrent();
                    var principal = new WindowsPrincipal(identity);
                    // Under UAC, a non-elevated token of an administrator fails this role check,
                    // so true means the process actually runs elevated.
                    _IsElevated = principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
                return _IsElevated.Value;
            }
        }

        static Process ElevatedProcess = null;

        public static bool IsElevatedProcessRunning
        {
            get
            {
                if (ElevatedProcess == null) return false;
                try
                {
                    // GetProcessById throws when no process has that id, and that exception
                    // becomes false below.
                    var p = Process.GetProcessById(ElevatedProcess.Id);
                    if (p != null) return true;
                }
                catch (Exception) { }
                return false;
            }
        }

        public static bool EnsureElevatedProcess()
        {
            try
            {
                if (IsElevatedProcessRunning)
                {
                    return true;
                }

                var current = Process.GetCurrentProcess();
                var processname = current.ProcessName;

                int currentPid = current.Id;
                // Any other process with the same name and no main window is taken to be the
                // helper. The first match is adopted without waiting on the event.
                var ps = Process.GetProcessesByName(processname).Where(
                    p => p.Id != currentPid && p.MainWindowHandle == IntPtr.Zero
                    ).ToArray();
                if (ps.Length > 0)
                {
                    ElevatedProcess = ps.First();
                    return true;
                }

                // Created before the launch. Being named and manual-reset, it stays set if it is
                // signalled before the first wait begins.
                EventWaitHandle mre = new EventWaitHandle(false, EventResetMode.ManualReset, "Obnelio-ElevationHost-Started");

                // The helper is this same entry assembly relaunched; the runas verb requests
                // elevation.
                var fileName = Assembly.GetEntryAssembly().CodeBase;
                ElevatedProcess = Process.Start(new ProcessStartInfo(fileName)
                {
                    Verb = "runas",
                    Arguments = "server"
                });
                // Waits until the helper sets the event, and gives up if the helper exits first.
                while (!mre.WaitOne(100))
                {
                    if (ElevatedProcess.HasExited) return false;
                }
                OnElevationChanged();

                return true;
            }
            catch (Exception)
            {
                // Any failure returns false, such as Process.Start throwing when the elevation
                // prompt is declined.
                return false;
            }
        }

        [Obsolete]
        public static bool EnsureElevatedProcess2()
        {
            try
            {
                if (IsElevatedProcessRunning)
                {
                    return true;
                }
                EventWaitHandle mre = new EventWaitHandle(false, EventResetMode.ManualReset, "Obnelio-ElevationHost-Started");

                var exepath = @"ElevationHost.exe";
                // Writes the embedded host into the temp directory and starts that file instead of
                // relaunching the entry assembly.
                exepath = ExtractHostOnDisk(exepath);
                ElevatedProcess = Process.Start(new ProcessStartInfo(exepath)
                {
                    Verb = "runas"
                });
                while (!mre.WaitOne(100))
                {
                    if (ElevatedProcess.HasExited) return false;
                }
                OnElevationChanged();

                return true;
            }
            catch (Exception ) { }
            return false;
        }

        static string ExtractHostOnDisk(string HostFilename)
        {
            var outpath = Path.Combine(Path.GetTempPath(), HostFilename);
            byte[] content = null;
            var asm = Assembly.GetEntryAssembly();
            string embeddedresource = "DeployManager.Embedded." + HostFilename;
            using (var st = asm.GetManifestResourceStream(embeddedresource))
            {
                content = new byte[st.Length];
                // The whole resource is read in a single Read call, and a short read throws.
                if (st.Read(content, 0, (int)st.Length) != st.Length)
                {
                    throw new Exception("Cannot read");
                }
            }
            // Overwrites any existing file of the same name.
            File.WriteAllBytes(outpath, content);
            return outpath;
        }

        static WCFClientSide<IAdministrativeActions> _service;
        public static WCFClientSide<IAdministrativeActions> ServiceHelper
        {

            get
            {
                // One client is created on first access and shared by every caller, including
                // IIS7UtilWrapper.
                if (_service == null)
                {
                    _service = new WCFClientSide<IAdministrativeActions>(true);
                    _service.Address = new Uri("net.pipe://localhost/ElevationHost");
                }
                return _service;
            }
        }

        [Obsolete]
        public static object ExecuteElevated(string MethodName, params object[] pars)
        {
            EnsureElevatedProcess();
            object result = null;
            try
            {
                NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
                EndpointAddress address = new EndpointAddress("net.pipe://localhost/ElevationHost");
                IAdministrativeActions channel = null;
                // Disposing the factory at the end of the using block also closes the channel made
                // from it, so each call opens a new connection.
                using (ChannelFactory<IAdministrativeActions> factory = new ChannelFactory<IAdministrativeActions>(binding, address))
                {
                    channel = factory.CreateChannel();

                    Type type = typeof(IAdministrativeActions);
                    // The method is looked up by name on the interface, and pars must match its
                    // parameters in order and type. A missing name or a failed call is written to
                    // the console and null is returned.
                    var methodInvoker = type.GetMethod(MethodName);

                    result = methodInvoker.Invoke(channel, pars);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            return result;
        }

    }
}
