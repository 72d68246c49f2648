/*
 * Exposes certificate installation and removal, certificate file lookup, file permissions, SSL
 * certificate settings and user and group management as WCF service operations, and gives callers
 * a static entry point that can route the certificate operations through that service.
 * AdministrativeActions is the service side: each operation forwards to Certificate,
 * IIS7UtilWrapper or UsersAndGroupsInterop and turns any exception into a FaultException that
 * carries only the message. CertificateWrapper is the caller side: when Elevation.IsElevated is
 * false it sends the call through Elevation.ServiceHelper, and otherwise it calls Certificate
 * directly with the same arguments. Members in its "Available directly" region never take the
 * service route.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using Cyvoto.CertManager;

namespace Cyvoto.CertManager
{
    /// <summary>
    /// The contract namespace must be identical in the service host and in every client, or WCF
    /// will not match incoming messages to these operations.
    /// </summary>
    [ServiceContract(Namespace = "http://wcfmanager.example/WCFManager")]
    public interface IAdministrativeActions
    {
        /// <summary>
        /// Password may be null, because CertificateWrapper's overload without a password sends
        /// null through this operation.
        /// </summary>
        [OperationContract]
        X509Certificate2 InstallCertificate(byte[] CertificateBlob, string Password, string friendlyName, X509KeyStorageFlags Flags, StoreName name , StoreLocation location  );

        [OperationContract]
        void RemoveCertificateByThumbrint (string thumbprint,  StoreName name , StoreLocation location);

        [OperationContract]
        bool AddFileSecurity (FileInfo file, string account);

        [OperationContract]
        void RemoveFileSecurity (FileInfo file, string account  );

        [OperationContract]
        void SetSslCert(byte[] hash);

        [OperationContract]
        void DeleteSslCert( byte [] hash );



        /// <summary>
        /// value is typed object, so WCF must be able to serialize whatever runtime type is passed
        /// for it over the binding in use.
        /// </summary>
        [OperationContract]
        FileInfo GetCertificateFileInfo(StoreName name, StoreLocation location, X509FindType findType, object value);

        [OperationContract]
        UsersAndGroupsInterop.USER_INFO_1[] GetAllUsers (string serverName);

        [OperationContract]
        UsersAndGroupsInterop.GROUP_INFO_1[] GetAllGroups(bool isGlobal, string serverName);
        
        [OperationContract]
        string[] GetUsersInGroup (bool isGlobal,  string serverName, string groupName);

        [OperationContract]
        void CreateGroup (bool isGlobal, string serverName, string groupName, string comment);

        /// <summary>
        /// The argument order here is userName then groupName, but RemoveMemberFromGroup takes
        /// groupName then userName, so each call site must follow its own signature.
        /// </summary>
        [OperationContract]
        void AddMemberToGroup (bool isGlobal, string serverName, string userName, string groupName );

        /// <summary>
        /// Note the reversed order compared with AddMemberToGroup: groupName comes before userName.
        /// </summary>
        [OperationContract]
        void RemoveMemberFromGroup(bool isGlobal, string serverName, string groupName, string userName);


        [OperationContract]
        string GetFullName(string servername, string netName);
    }

    /// <summary>
    /// Every method is a thin try/catch around one static call, so validation and null handling
    /// come from the callee. Throwing FaultException(ex.Message) sends only the text to the client,
    /// while the exception type, inner exceptions and stack trace stay on the server.
    /// </summary>
    public class AdministrativeActions : IAdministrativeActions
    {
        public X509Certificate2 InstallCertificate(byte[] CertificateBlob, string Password, string friendlyName, X509KeyStorageFlags Flags, StoreName name, StoreLocation location)
        {
            try
            {
                return Certificate.InstallCertificate(CertificateBlob, Password, friendlyName, Flags, name, location);
            }
            catch (Exception ex)
            {

                // Converting to FaultException means the client gets the message, which by WCF's
                // default it would not receive for an unconverted exception.
                throw new FaultException(ex.Message);
            }
        }

        public void RemoveCertificateByThumbrint(string thumbprint, StoreName name, StoreLocation location)
        {
            try
            {
                Certificate.RemoveCertificateByThumbrint (thumbprint, name, location);
            }
            catch (Exception ex)
            {
                throw new FaultException (ex.Message);
            }
        }

        public bool AddFileSecurity(FileInfo file, string account)
        {
            try
            {
                return Certificate.AddFileSecurity(file, account);
            }  
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
        }

        public void RemoveFileSecurity(FileInfo file, string account)
        {
            try
            {
                Certificate.RemoveFileSecurity(file, account);
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
        }

        public void SetSslCert(byte[] hash)
        {
            try
            {
                // SSL calls go to IIS7UtilWrapper rather than Certificate, and the hash bytes are
                // passed on unchanged.
                IIS7UtilWrapper.SetSslCert(hash);
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
        }

        public void DeleteSslCert(byte[] hash)
        {
            try
            {
                IIS7UtilWrapper.DeleteSslCert(hash);
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
        }

        public FileInfo GetCertificateFileInfo(StoreName name, StoreLocation location, X509FindType findType, object value)
        {
            try
            {
                return Certificate.GetCertificateFileInfo(name, location, findType, value);
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
        }


        public UsersAndGroupsInterop.USER_INFO_1[] GetAllUsers(string serverName)
        {
            try
            {
                // serverName is passed straight to the interop layer, so what a null or empty name
                // targets is decided there.
                return UsersAndGroupsInterop.GetAllUsers(serverName);
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
        }

        public UsersAndGroupsInterop.GROUP_INFO_1[] GetAllGroups(bool isGlobal, string serverName)
        {
            try
            {
                return UsersAndGroupsInterop.GetAllGroups(isGlobal, serverName);
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
        }

        public string [] GetUsersInGroup(bool isGlobal,  string serverName, string groupName)
        {
            try
            {
                return UsersAndGroupsInterop.GetUsersInGroup(isGlobal, serverName, groupName);
            }
            catch (Exception ex)
            {

                throw new FaultException(ex.Message);
            }
        }

        public void CreateGroup(bool isGlobal, string serverName, string groupName, string comment)
        {
            try
            {
                UsersAndGroupsInterop.CreateGroup(isGlobal, serverName, groupName, comment);
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
        }

        public void AddMemberToGroup(bool isGlobal, string serverName, string userName, string groupName)
        {
            try
            {
                UsersAndGroupsInterop.AddMemberToGroup(isGlobal, serverName, userName, groupName);
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
        }

        public void RemoveMemberFromGroup(bool isGlobal, string serverName, string groupName, string userName)
        {
            try
            {
                UsersAndGroupsInterop.RemoveMemberFromGroup(isGlobal, serverName, groupName, userName);
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
        }

        public string GetFullName(string servername, string netName)
        {
            try
            {
                return UsersAndGroupsInterop.GetFullName(servername, netName);
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
        }
    }

    /// <summary>
    /// The privileged operations (install, remove, file-info lookup, file permission changes) check
    /// Elevation.IsElevated on every call, so the same call site works from both an elevated and a
    /// normal process.
    /// </summary>
    public static class CertificateWrapper
    {
        public static X509Certificate2 InstallCertificate(byte[] CertificateBlob, string friendlyName, X509KeyStorageFlags Flags, StoreName name , StoreLocation location  )
        {
            // Delegating with a null Password sends the password-less case through the same
            // elevation check and, when needed, the same service operation.
            return InstallCertificate(CertificateBlob, null, friendlyName, Flags, name, location );
        }

        public static X509Certificate2 InstallCertificate(byte[] CertificateBlob, string Password, string friendlyName, X509KeyStorageFlags Flags, StoreName name , StoreLocation location  )
        {
            // When not elevated, the work is handed to Elevation.ServiceHelper, and the lambda
            // calls the same-named operation on the object it receives.
            if (!Elevation.IsElevated)
            {
                X509Certificate2 res = null;

                // The result leaves the lambda only through the captured local res, so if the
                // lambda never ran, null is returned. There is no catch here, so anything
                // InvokeRethrow throws reaches the caller.
                Elevation.ServiceHelper.InvokeRethrow(s => res = s.InstallCertificate(CertificateBlob, Password, friendlyName, Flags, name, location));

                return res;
            }
            else
            {
                // In-process exceptions keep their original type, whereas on the service route
                // AdministrativeActions turns them into FaultException. Callers that catch
                // specific exception types see different behaviour depending on elevation.
                return Certificate.InstallCertificate(CertificateBlob, Password, friendlyName, Flags, name, location);
            }
        }

        public static void RemoveCertificateByThumbrint (string thumbprint, StoreName name , StoreLocation location  )
        {
            if (!Elevation.IsElevated)
            {
                Elevation.ServiceHelper.InvokeRethrow(s=> s.RemoveCertificateByThumbrint(thumbprint, name, location));
            } 
            else
            {
                Certificate.RemoveCertificateByThumbrint(thumbprint, name, location);
            }
        }

        public static FileInfo GetCertificateFileInfo(StoreName name, StoreLocation location, X509FindType findType, object value)
        {
            if (!Elevation.IsElevated)
            {
                FileInfo res = null;
                // This uses the same capture pattern as InstallCertificate: res stays null unless
                // the lambda runs.
                Elevation.ServiceHelper.InvokeRethrow(s => res = s.GetCertificateFileInfo(name, location, findType, value));
                return res;
            }
            else
            {
                return Certificate.GetCertificateFileInfo(name, location, findType, value);
            }
        }

        public static bool AddFileSecurity(FileInfo file, string account)
        {
            if (!Elevation.IsElevated)
            {
                bool res = false;
                // res starts as false, so false is returned both when the service reports false
                // and when the lambda never ran.
                Elevation.ServiceHelper.InvokeRethrow(s => res = s.AddFileSecurity(file, account));
                return res;
            }
            else
            {
                return Certificate.AddFileSecurity(file, account);
            }
        }

        public static void RemoveFileSecurity(FileInfo file, string account)
        {
            if (!Elevation.IsElevated)
            {
                Elevation.ServiceHelper.InvokeRethrow(s => s.RemoveFileSecurity(file, account));
            }
            else
            {
                Certificate.RemoveFileSecurity(file, account);
            }
        }

        #region Available directly

        /// <summary>
        /// The members in this region never consult Elevation and always run in the current process
        /// with the caller's own rights.
        /// </summary>
        public static string GetWCFIdentityString(X509Certificate2 cert)
        {
            return Certificate.GetWCFIdentityString(cert);
        }
 
        public static void DisposeCertificates(System.Collections.Generic.IEnumerable<X509Certificate2> certificates)
        {
            Certificate.DisposeCertificates(certificates);
        }

        public static bool Verify(X509Certificate2 certificate, X509RevocationMode mode, X509RevocationFlag revocationFlag, TimeSpan retrievalTimeout, X509VerificationFlags verificationFlags, DateTime verificationTime, out string Dump)
        {
            return Certificate.Verify(certificate, mode, revocationFlag, retrievalTimeout, verificationFlags, verificationTime, out Dump);
        }

        public static X509Certificate2Collection GetAllCertificatesByStore(StoreName name, StoreLocation location)
        {
            return Certificate.GetAllCertificatesByStore(name, location);
        }

        public static void ShowUI (X509Certificate2 certificate, IntPtr hWndParent)
        {
            Certificate.ShowUI (certificate, hWndParent);
        }

        public static void ShowUI (X509Certificate2 certificate)
        {
            // IntPtr.Zero passes no owner window handle to the UI call.
            Certificate.ShowUI (certificate, IntPtr.Zero);
        }

        #endregion
    }
} 
