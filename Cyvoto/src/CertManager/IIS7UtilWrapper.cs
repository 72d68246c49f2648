/*
 * Routes SSL certificate binding changes straight to IIS7Util when this process has administrator
 * rights, and otherwise through the elevated helper's ServiceHelper client. Listing application
 * pool identities always runs in this process.
 */
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace Cyvoto.CertManager
{
    public static class IIS7UtilWrapper
    {
        public static void SetSslCert(byte[] hash)
        {
            if (!Elevation.IsElevated)
            {
                // hash is captured by the lambda and sent to the helper unchanged.
                Elevation.ServiceHelper.InvokeRethrow(s => s.SetSslCert(hash));
            }
            else
            {
                IIS7Util.SetSslCert(hash);
            }
        }
        public static void DeleteSslCert(byte[] hash)
        {
            if (!Elevation.IsElevated)
            {
                Elevation.ServiceHelper.InvokeRethrow(s => s.DeleteSslCert(hash));
            }
            else
            {
                IIS7Util.DeleteSslCert(hash);
            }
        }
        public static IEnumerable<string> GetAppPoolsIdentities()
        {
            return IIS7Util.GetAppPoolsIdentities();
        }
    }
}
