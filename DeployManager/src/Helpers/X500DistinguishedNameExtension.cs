using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace DeployManager.Helpers
{
    public static class X500DistinguishedNameExtension
    {
        /// <summary>
        /// Returns the canonical name part of the certificate name. Returns null if there is none.
        /// </summary>
        /// <param name="Name"> Name of the certificate</param>
        /// <returns></returns>
        public static String GetCanonicalName(this X500DistinguishedName Name)
        {
            // Splitting on commas breaks a CN value that itself contains a quoted comma.
            string[] parts = Name.Name.Split(',');
            // Only the first CN= part is returned; the prefix match is case-sensitive.
            var cnparts = from p in parts let t = p.Trim() where t.StartsWith("CN=") select t.Substring(3);
            return cnparts.FirstOrDefault();
        }
    }
}
