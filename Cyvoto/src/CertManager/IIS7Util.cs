using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvoto.CertManager
{
    /// <summary>
    /// IIS 7 settings reached through the ServerManager of Microsoft.Web.Administration, which is
    /// loaded by reflection and used by late binding, so nothing here references it.
    /// </summary>
    internal static class IIS7Util
    {
        const string DefaultWebSite = "Default Web Site";
        const string SslBindingInformation = "*:443:";
        const string SslStoreName = "My";

        /// <summary>
        /// Empty when there is no server manager (no IIS, or not elevated) or when reading the
        /// pools is refused; never throws, as the principal picker calls it outside its try.
        /// </summary>
        public static IEnumerable<string> GetAppPoolsIdentities()
        {
            dynamic serverManager = IISAdmin.Instance.GetServerManager();
            var names = new List<string>();
            if (serverManager == null)
            {
                return names;
            }
            try
            {
                foreach (dynamic pool in serverManager.ApplicationPools)
                {
                    if ((int)pool.ProcessModel.IdentityType == (int)IISAdmin.ProcessModelIdentityType.ApplicationPoolIdentity)
                    {
                        names.Add((string)pool.Name);
                    }
                }
            }
            catch (Exception)
            {
                names.Clear();
            }
            return names;
        }

        /// <summary>
        /// Points the https binding of the default web site at the certificate with this hash in
        /// store My, adding the binding when it is missing.
        /// </summary>
        public static void SetSslCert(byte[] hash)
        {
            dynamic serverManager = GetServerManager();
            dynamic site = serverManager.Sites[DefaultWebSite];
            dynamic binding = null;
            foreach (dynamic b in site.Bindings)
            {
                if (b.Protocol == "https" && b.BindingInformation == SslBindingInformation)
                {
                    binding = b;
                }
            }
            if (binding == null)
            {
                site.Bindings.Add(SslBindingInformation, hash, SslStoreName);
            }
            else
            {
                binding.CertificateHash = hash;
                binding.CertificateStoreName = SslStoreName;
            }
            serverManager.CommitChanges();
        }

        /// <summary>
        /// Removes every https binding that uses the certificate with this hash.
        /// </summary>
        public static void DeleteSslCert(byte[] hash)
        {
            dynamic serverManager = GetServerManager();
            foreach (dynamic site in serverManager.Sites)
            {
                var bindings = new List<dynamic>();
                foreach (dynamic b in site.Bindings)
                {
                    byte[] certificateHash = b.CertificateHash;
                    if (b.Protocol == "https" && certificateHash != null && certificateHash.SequenceEqual(hash))
                    {
                        bindings.Add(b);
                    }
                }
                foreach (dynamic b in bindings)
                {
                    site.Bindings.Remove(b);
                }
            }
            serverManager.CommitChanges();
        }

        static object GetServerManager()
        {
            var serverManager = IISAdmin.Instance.GetServerManager();
            if (serverManager == null)
            {
                throw new InvalidOperationException("IIS is not available");
            }
            return serverManager;
        }
    }
}
