/*
 * Wraps X509Store access for a certificate tool. It reads, finds, installs and removes
 * certificates in a named store, builds text reports, verifies certificate chains, and shows
 * certificates in the system dialogs. It also grants or revokes read access on the file that
 * CertificateFile locates for a certificate. Each store operation opens its own X509Store and
 * closes it in a finally block, so no store handle is shared between calls. The removal and
 * permission helpers go through GetCertificate and GetCertificateFileInfo, and FilePermission does
 * the access-rule work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using Cyvoto.Security;
using System.Security.AccessControl;
using System.Diagnostics;

namespace Cyvoto.CertManager
{
    public class Certificate
    {
        /// <summary>
        /// Helper method to extract all certificates from the certificate stores.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="location"></param>
        /// <returns>List of certificates</returns>
        public static X509Certificate2Collection GetAllCertificatesByStore(StoreName name, StoreLocation location)
        {

            X509Store store = new X509Store(name, location);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                // The collection is returned after the store is closed, so it is a copy that
                // closing does not empty; the caller owns these certificates and can release them
                // with DisposeCertificates.
                return new X509Certificate2Collection(store.Certificates);
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Release all certifcate resources in the collection
        /// </summary>
        /// <param name="certificates"></param>
        public static void DisposeCertificates(IEnumerable<X509Certificate2> certificates)
        {
            if (certificates != null)
            {
                foreach (X509Certificate2 certificate in certificates)
                {
                    // Reset frees the certificate's native handle, so every object passed here is
                    // unusable afterwards, including copies of the reference held elsewhere. A
                    // null collection is simply ignored.
                    certificate.Reset();
                }
            }
        }

        /// <summary>
        /// Helper method to get the certificate from the store
        /// </summary>
        /// <param name="name"></param>
        /// <param name="location"></param>
        /// <param name="findType"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static X509Certificate2 GetCertificate(StoreName name, StoreLocation location, X509FindType findType, Object value)
        {
            X509Store store = new X509Store(name, location);
            X509Certificate2Collection collection = null;
            // found stays null until exactly one match is taken. The finally block compares
            // against it, so when nothing matches, or on a throw, every enumerated certificate is
            // reset.
            X509Certificate2 found = null;
            store.Open(OpenFlags.ReadOnly);
            try
            {
                collection = store.Certificates;
                // The false argument is validOnly, so expired or untrusted certificates match as
                // well.
                var results = collection.Find(findType, value, false);
                // Two or more matches throw rather than pick one, but the finally block still runs
                // first: it resets the certificates and closes the store. Zero matches return null
                // to the caller.
                if (results.Count > 1)
                {
                    throw new Exception("There is more than one certificate with this search");
                }
                else if (results.Count == 0)
                {
                    return null;
                }
                else
                {
                    found = results[0];
                    return found;
                }
            }
            finally
            {
                // Every certificate enumerated from the store is reset but the one being
                // returned, which may be the same object and stays usable for the caller.
                if (collection != null)
                {
                    foreach (X509Certificate2 certificate in collection)
                    {
                        if (!ReferenceEquals(certificate, found))
                        {
                            certificate.Reset();
                        }
                    }
                }
                store.Close();
            }
        }

        /// <summary>
        /// Helper method to get certificate details from an X509Certificate.
        /// </summary>
        /// <param name="certificate">Certificate to be examined</param>
        /// <returns>String that represents the certificate details</returns>
        public static string GetCertificateDetails(X509Certificate2 certificate)
        {
            // Writes one CRLF-terminated "Label: value" line per property. The verbose
            // ToString(true) output spans several lines of its own. The last line serialises only
            // the public key parameters, because ToXmlString is called with false.
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("Subject: {0}\r\n", Normalize(certificate.Subject));
            sb.AppendFormat("Issuer: {0}\r\n", Normalize(certificate.Issuer));
            sb.AppendFormat("Version: {0}\r\n", Normalize(certificate.Version.ToString()));
            sb.AppendFormat("Valid Date: {0}\r\n", Normalize(certificate.NotBefore.ToString()));
            sb.AppendFormat("Expiry Date: {0}\r\n", Normalize(certificate.NotAfter.ToString()));
            sb.AppendFormat("Thumbprint: {0}\r\n", Normalize(certificate.Thumbprint));
            sb.AppendFormat("Serial Number: {0}\r\n", Normalize(certificate.SerialNumber));
            sb.AppendFormat("Friendly Name: {0}\r\n", Normalize(certificate.PublicKey.Oid.FriendlyName));
            sb.AppendFormat("Public Key Format: {0}\r\n", Normalize(certificate.PublicKey.EncodedKeyValue.Format(true)));
            sb.AppendFormat("Raw Data Length: {0}\r\n", Normalize(certificate.RawData.Length.ToString()));
            sb.AppendFormat("Certificate to string: {0}\r\n", Normalize(certificate.ToString(true)));
            sb.AppendFormat("Certificate to XML String: {0}\r\n", Normalize(certificate.PublicKey.Key.ToXmlString(false)));

            return sb.ToString();
        }

        /// <summary>
        /// Returns its input unchanged, so each report value appears exactly as the certificate
        /// gives it. A null value becomes empty text in AppendFormat.
        /// </summary>
        static string Normalize(string str)
        {
            return str;
        }

        /// <summary>
        /// Installs the certificate into the local machine
        /// </summary>
        /// <param name="CertificateBlob"></param>
        public static X509Certificate2 InstallCertificate(byte[] CertificateBlob, string friendlyName, X509KeyStorageFlags Flags, StoreName name, StoreLocation location)
        {
            // Passes a null password, for blobs that need none.
            return InstallCertificate(CertificateBlob, null, friendlyName, Flags, name, location);
        }

        /// <summary>
        /// Installs the certificate into the local machine
        /// </summary>
        /// <param name="location"></param>
        /// <param name="name"></param>
        /// <param name="CertificateBlob"></param>
        /// <returns>Returns the certificate installed</returns>
        public static X509Certificate2 InstallCertificate(byte[] CertificateBlob, string Password, string friendlyName, X509KeyStorageFlags Flags, StoreName name, StoreLocation location)
        {
            X509Store store = new X509Store(name, location);
            try
            {
                store.Open(OpenFlags.ReadWrite);
                // Flags decide how a private key carried in the blob is kept, for example whether
                // it is persisted or exportable.
                X509Certificate2 certificate = new X509Certificate2(CertificateBlob, Password, Flags);
                // FriendlyName is set before Add so that the entry written to the store carries
                // it. The returned object belongs to the caller and stays usable after the store
                // is closed.
                certificate.FriendlyName = friendlyName;
                store.Add(certificate);
                return certificate;
            }
            finally
            {
                store.Close();
            }
        }

        public static void RemoveCertificate(X509Certificate2 certificate, StoreName name, StoreLocation location)
        {
            // Only the thumbprint is used and the certificate is looked up again in the given
            // store, so the object passed in need not come from that store.
            RemoveCertificateByThumbrint(certificate.Thumbprint, name, location);
        }

        public static void RemoveCertificateByThumbrint(string thumbprint, StoreName name, StoreLocation location)
        {
            // GetCertificate closes its own read-only store before this writable one is opened.
            // The instance it returns is the one it left un-reset for this removal.
            var certificate = GetCertificate(name, location, X509FindType.FindByThumbprint, thumbprint);
            X509Store store = new X509Store(name, location);
            try
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(certificate);
            }
            finally
            {
                store.Close();
            }
        }
        /// <summary>
        /// Builds a chain under the caller's revocation and verification policy, evaluated at
        /// verificationTime. Dump receives one "[Error] ChainStatus" entry for each failing status,
        /// followed by the DumpChainInfo report.
        /// </summary>
        public static bool Verify(X509Certificate2 certificate, X509RevocationMode mode, X509RevocationFlag revocationFlag, TimeSpan retrievalTimeout, X509VerificationFlags verificationFlags, DateTime verificationTime, out string Dump)
        {
            X509Chain chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = mode;
            chain.ChainPolicy.RevocationFlag = revocationFlag;
            chain.ChainPolicy.UrlRetrievalTimeout = retrievalTimeout;
            chain.ChainPolicy.VerificationFlags = verificationFlags;
            chain.ChainPolicy.VerificationTime = verificationTime;

            bool bResult = false;
            Dump = String.Empty;
            try
            {
                bResult = chain.Build(certificate);

                foreach (X509ChainStatus chainStatus in chain.ChainStatus)
                {
                    if (chainStatus.Status != X509ChainStatusFlags.NoError)
                    {
                        Dump += String.Format("[Error] ChainStatus {0}: {1}",chainStatus.Status, chainStatus.StatusInformation);
                        // Any status other than NoError forces false even when Build returned
                        // true. For example, with AllowUnknownCertificateAuthority, Build can
                        // succeed while ChainStatus still lists UntrustedRoot.
                        bResult = false;
                    }
                }

            }
            catch (Exception )
            {
                //it will throw if it can't reach service so ignore.
            }

            // Runs whether or not Build threw, so the report always holds the policy and whatever
            // elements were built. After a throw, bResult is still false.
            Dump += DumpChainInfo(chain);

            return bResult;
        }


        /// <summary>
        /// Reports the chain policy and summary counts first, then one block per chain element,
        /// starting with the end certificate and ending with the root.
        /// </summary>
        private static string DumpChainInfo(X509Chain chain)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("Chain Information\r\n");
            sb.AppendFormat("Chain revocation flag: {0}\r\n", chain.ChainPolicy.RevocationFlag);
            sb.AppendFormat("Chain revocation mode: {0}\r\n", chain.ChainPolicy.RevocationMode);
            sb.AppendFormat("Chain verification flag: {0}\r\n", chain.ChainPolicy.VerificationFlags);
            sb.AppendFormat("Chain verification time: {0}\r\n", chain.ChainPolicy.VerificationTime);
            sb.AppendFormat("Chain status length: {0}\r\n", chain.ChainStatus.Length);
            sb.AppendFormat("Chain application policy count: {0}\r\n", chain.ChainPolicy.ApplicationPolicy.Count);
            sb.AppendFormat("Chain certificate policy count: {0}\r\n", chain.ChainPolicy.CertificatePolicy.Count);

            sb.AppendLine();

            sb.AppendFormat("Chain Element Information\r\n");
            sb.AppendFormat("Number of chain elements: {0}\r\n", chain.ChainElements.Count);
            sb.AppendFormat("Chain elements synchronized? {0}\r\n", chain.ChainElements.IsSynchronized);
            sb.AppendLine();

            foreach (X509ChainElement element in chain.ChainElements)
            {
                sb.AppendFormat("Element issuer name: {0}\r\n", element.Certificate.Issuer);
                sb.AppendFormat("Element certificate valid until: {0}\r\n", element.Certificate.NotAfter);
                // Verify() runs a separate validation under the default policy, so this value can
                // differ from the result of the chain built under the caller's policy.
                sb.AppendFormat("Element certificate is valid: {0}\r\n", element.Certificate.Verify());
                sb.AppendFormat("Element error status length: {0}\r\n", element.ChainElementStatus.Length);
                sb.AppendFormat("Element information: {0}\r\n", element.Information);
                sb.AppendFormat("Number of element extensions: {0}\r\n", element.Certificate.Extensions.Count);
                sb.AppendLine();


                // The per-element status lines are written only when the chain has two or more
                // overall status entries. With zero or one entry, only each element's status count
                // appears.
                if (chain.ChainStatus.Length > 1)
                {
                    for (int index = 0; index < element.ChainElementStatus.Length; index++)
                    {
                        sb.AppendFormat("{0}\r\n", element.ChainElementStatus[index].Status);
                        sb.AppendFormat("{0}\r\n", element.ChainElementStatus[index].StatusInformation);
                    }
                }
            }

            return sb.ToString();
        }

        public static void ShowUI(X509Certificate2 certificate, IntPtr hWndParent)
        {
            X509Certificate2UI.DisplayCertificate(certificate, hWndParent);

        }

        public static X509Certificate2 PickCertificateFromListUI(X509Certificate2Collection certificates)
        {
            // Single-selection dialog: cancelling or choosing nothing gives an empty collection
            // and a null result, otherwise the one chosen certificate is returned.
            X509Certificate2Collection collection = X509Certificate2UI.SelectFromCollection(
                certificates, "Select an X509 Certificate", "Choose a certificate to examine.", X509SelectionFlag.SingleSelection);
            if (collection.Count == 0)
            {
                return null;
            }

            return collection[0];
        }

        public static FileInfo GetCertificateFileInfo(StoreName name, StoreLocation location, X509FindType findType, object value)
        {
            // When nothing matches, GetCertificate gives null and that is passed straight on.
            var certificate = GetCertificate(name, location, findType, value);
            return GetCertificateFileInfo(certificate);
        }

        public static FileInfo GetCertificateFileInfo(X509Certificate2 certificate)
        {
            // The directory is derived from the key file name itself. The FileInfo is only a path,
            // and the file need not exist.
            var keyFileName = CertificateFile.GetKeyFileName(certificate);
            var keyFileDirectory = CertificateFile.GetKeyFileDirectory(keyFileName);
            return new FileInfo(Path.Combine(keyFileDirectory, keyFileName));
        }

        /// <summary>
        /// Every grant and removal in this class uses Read with Allow, so RemoveFileSecurity
        /// targets exactly the rule that AddFileSecurity adds.
        /// </summary>
        public static readonly FileSystemRights DefaultPermissionOnCertificates = FileSystemRights.Read;
        static readonly AccessControlType DefaultAccessControlTypeOnCertificates =
            AccessControlType.Allow;

        public static void SetPermission(X509Certificate2 certificate, string account)
        {
            var filename = GetCertificateFileInfo(certificate);
            // The resolved path is traced before the access rules are changed.
            Trace.WriteLine(filename.FullName);
            AddFileSecurity(filename, account);

        }

        public static bool AddFileSecurity(FileInfo file, string account)
        {
            FilePermission.AddFileSecurity(file, account, DefaultPermissionOnCertificates,
              DefaultAccessControlTypeOnCertificates);
            // Reads the rules back, so the result reports whether a Read/Allow rule for the
            // account exists after the change. SetPermission ignores this result.
            return FilePermission.RuleExists(file, account, DefaultPermissionOnCertificates,
              DefaultAccessControlTypeOnCertificates);
        }

        public static void RemovePermission(X509Certificate2 certificate, string account)
        {
            var filename = GetCertificateFileInfo(certificate);
            RemoveFileSecurity(filename, account);
        }

        public static void RemoveFileSecurity(FileInfo file, string account)
        {
            FilePermission.RemoveFileSecurity(file, account, DefaultPermissionOnCertificates,
              DefaultAccessControlTypeOnCertificates);
        }

        private static X509Certificate2 ImportFromBlob(byte[] certBlob)
        {
            X509Certificate2Collection collection = new X509Certificate2Collection();
            collection.Import(certBlob);
            // Only the first certificate of the blob is kept. An import that yields none throws on
            // index 0.
            return collection[0];
        }

        private static string GetEncoded(X509Certificate2 cert)
        {
            // SerializedCert holds the certificate together with whatever store properties the
            // object carries.
            byte[] certData = cert.Export(X509ContentType.SerializedCert);
            return Convert.ToBase64String(certData);
        }

        public static string GetWCFIdentityString(X509Certificate2 cert)
        {
            // Exporting as a plain Cert and re-importing drops the private-key link and store
            // properties such as the friendly name. The serialised string then depends on the
            // certificate alone.
            byte[] certData = cert.Export(X509ContentType.Cert);
            X509Certificate2 newcert = ImportFromBlob(certData);
            return GetEncoded(newcert);
        }
    }
}
