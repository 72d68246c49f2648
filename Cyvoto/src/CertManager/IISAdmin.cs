/*
 * Loads the IIS management assembly Microsoft.Web.Administration by its strong name through
 * reflection, then creates its ServerManager. One shared instance caches the loaded assembly.
 * Callers get null, not an exception, when the process is not elevated and no elevated process is
 * running, or when loading fails.
 */
using System;
using System.Reflection;

namespace Cyvoto.CertManager
{
    internal sealed class IISAdmin
    {
        public enum ProcessModelIdentityType
        {
            LocalSystem,
            LocalService,
            NetworkService,
            SpecificUser,
            ApplicationPoolIdentity
        }

        private static readonly string MicrosoftWebAdministration = "Microsoft.Web.Administration, Version=7.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35";
        private Assembly _IISAdminAssembly;
        private Type _ServerManagerType;

        private static IISAdmin _Instance;

        private IISAdmin()
        {
        }

        public static IISAdmin Instance
        {
            get
            {
                // The instance is created on first access and reused after that.
                if (_Instance == null) { _Instance = new IISAdmin(); }
                return _Instance;
            }
        }

        private Assembly GetIISAdminAssembly()
        {
            // Once the assembly has loaded, it is kept for the life of the instance, so the
            // elevation check only runs until the first successful load. A failed load is not
            // remembered and is tried again on the next call.
            if (_IISAdminAssembly != null) { return _IISAdminAssembly; }
            try
            {
                if (!Elevation.IsElevated && !Elevation.IsElevatedProcessRunning) { return null; }

                AssemblyName assemblyName = new AssemblyName(MicrosoftWebAdministration);
                _IISAdminAssembly = Assembly.Load(assemblyName);
                _ServerManagerType = _IISAdminAssembly.GetType("Microsoft.Web.Administration.ServerManager");

                return _IISAdminAssembly;
            }
            catch (Exception)
            {
            }
            return null;
        }
        
        public object GetServerManager()
        {
            try
            {
                Assembly iisadmin = GetIISAdminAssembly();
                if (iisadmin == null) { return null; }

                Type serverMgrType = iisadmin.GetType("Microsoft.Web.Administration.ServerManager");
                // The result is returned as object because the type is only known at run time.
                // Null stands for every failure above.
                return Activator.CreateInstance(serverMgrType);
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
