using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Reflection;
using DeployManager.Views;
using Cyvoto.CertManager;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using DeployManager.Helpers;
using DeployManager.ViewModels;

namespace DeployManager
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {

        private void OnStartup(object sender, StartupEventArgs e)
        {
            // The crash handler is attached before any window is created so startup failures are
            // also shown.
            CrashTrap();

            // "server" is the elevated helper started by Elevation: it shows no window and ends
            // with its parent. It serves on a pool thread, since WCF would post every call to
            // this dispatcher, which is blocked while the helper runs.
            if (e.Args.Length > 0 && e.Args[0] == "server")
            {
                Task.Run(() => ServerMode.Run()).Wait();
                Shutdown();
                return;
            }

            MainView view = new MainView() { DataContext = new MainViewModel() };
            view.Show();
        }

        private void CrashTrap()
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }

        /// <summary>
        /// Runs on whichever thread threw; the dialog shows version, OS, time and the full chain of
        /// inner exceptions.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            StringBuilder sb = new StringBuilder();
            string version = GetVersion();
            sb.Append("DeployManager version: " + version + "\r\n");

            string OsInfo = GetOSInfo();
            sb.Append(OsInfo + "\r\n");
            DateTime when = DateTime.Now;

            sb.Append("Error occurred: " + when.ToLongDateString() + " at " + when.ToShortTimeString() + "\r\n");
            sb.Append("\r\n");

            // Non-Exception objects contribute no text to the report.
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                sb.Append(ex.ToString());
                while (ex.InnerException != null)
                {
                    sb.Append("\r\n\r\nInner:\r\n");
                    ex = ex.InnerException;
                    sb.Append(ex.ToString());
                }
            }

            string error = sb.ToString();

            // A window needs an STA thread, which the thread that threw may not be, so the dialog
            // gets one of its own.
            Thread thread = new Thread(() =>
            {
                FatalError dlg = new FatalError();
                FatalErrorViewModel fatalErrorViewModel = new FatalErrorViewModel(dlg);
                fatalErrorViewModel.ErrorInfo = error;
                dlg.DataContext = fatalErrorViewModel;
                dlg.ShowDialog();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
        }

        private string GetOSInfo()
        {
            return System.Environment.OSVersion.ToString();
        }

        internal static string GetVersion()
        {
            Assembly assem = Assembly.GetExecutingAssembly();
            System.Reflection.AssemblyName assemName = assem.GetName();
            string version = assemName.Version.ToString();
            // A specific build number gets a release label appended; others show the bare version.
            switch (version)
            {
                case "1.0.0.108":
                    return version + " [alpha 8]";
                default:
                    return version;
            }
        }
    }
}
