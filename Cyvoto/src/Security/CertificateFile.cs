using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace Cyvoto.Security
{
    /// <summary>
    /// Finds where the private key of a certificate is kept on disk: the key container's file in
    /// the machine key folder or in the current user's key folder.
    /// </summary>
    public static class CertificateFile
    {
        /// <summary>
        /// The key file is named after the key container's unique name; throws when the
        /// certificate has no key held by the RSA crypto service provider.
        /// </summary>
        public static string GetKeyFileName(X509Certificate2 certificate)
        {
            var key = certificate.PrivateKey as RSACryptoServiceProvider;
            if (key == null)
            {
                throw new InvalidOperationException("The certificate has no private key file");
            }
            return key.CspKeyContainerInfo.UniqueKeyContainerName;
        }

        /// <summary>
        /// The machine key folder when the file is there, else the current user's key folder,
        /// whether or not the file exists in it.
        /// </summary>
        public static string GetKeyFileDirectory(string keyFileName)
        {
            var machineKeys = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Microsoft", "Crypto", "RSA", "MachineKeys");
            if (File.Exists(Path.Combine(machineKeys, keyFileName)))
            {
                return machineKeys;
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Crypto", "RSA", WindowsIdentity.GetCurrent().User.Value);
        }
    }
}
