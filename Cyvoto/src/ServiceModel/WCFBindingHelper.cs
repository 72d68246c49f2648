/*
 * Chooses a WCF binding from an address's URI scheme, supporting named pipes, plain HTTP and TCP.
 * Each comes in an unsecured form or a Windows-authenticated form. The address-based overloads and
 * GetBinding(scheme) always ask for the unsecured form; only GetBinding(scheme, isSecure) can
 * request security.
 */
using System;
using System.Net.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Cyvoto.ServiceModel
{
    public static class WCFBindingHelper
    {
        public static Binding GetBindingByAddress(string address)
        {
            return GetBindingByAddress(new Uri(address));
        }

        public static Binding GetBindingByAddress(Uri uri)
        {
            return GetBinding(uri.Scheme);
        }

        public static Binding GetBinding(string scheme)
        {
            return GetBinding(scheme, false);
        }

        public static Binding GetBinding(string scheme, bool isSecure)
        {
            switch (scheme)
            {
                case "net.pipe":
                    return GetNamedPipesBinding(isSecure);

                case "http":
                    return GetHttpBinding(isSecure);

                case "net.tcp":
                    return GetTcpBinding(isSecure);

                default:
                    throw new NotSupportedException();
            }
        }

        private static Binding GetNamedPipesBinding(bool isSecure)
        {
            var binding = new NetNamedPipeBinding();
            if (isSecure)
            {
                // Transport mode with ProtectionLevel None keeps Windows authentication of the
                // pipe caller but neither signs nor encrypts messages.
                binding.Security.Mode = NetNamedPipeSecurityMode.Transport;
                binding.Security.Transport = new NamedPipeTransportSecurity
                {
                    ProtectionLevel = ProtectionLevel.None
                };
            }
            else
            {
                binding.Security.Mode = NetNamedPipeSecurityMode.None;
            }

            return binding;
        }

        private static Binding GetHttpBinding(bool isSecure)
        {
            if (!isSecure)
            {
                return new BasicHttpBinding(BasicHttpSecurityMode.None);
            }

            // TransportCredentialOnly sends Windows credentials over plain HTTP with no SSL, which
            // is how the "http" scheme can carry the secure form.
            return new BasicHttpBinding(BasicHttpSecurityMode.TransportCredentialOnly)
                {Security = {Transport = {ClientCredentialType = HttpClientCredentialType.Windows}}};

        }
        private static Binding GetTcpBinding(bool isSecure)
        {
            if (!isSecure)
            {
                return new NetTcpBinding(SecurityMode.None);
            }
            // The default NetTcpBinding uses transport security with Windows credentials.
            return new NetTcpBinding();
        }
    }
}
