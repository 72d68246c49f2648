/*
 * Runs CertificateWrapper and Certificate against a certificate that really sits in
 * CurrentUser\My. xUnit creates a new instance for each test, so every test gets its own freshly
 * built certificate. Dispose removes it again by thumbprint, which is also safe after a test has
 * already taken it out.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Cyvoto.CertManager;
using Xunit;

namespace Cyvoto.Tests
{
    /// <summary>
    /// A self-signed certificate is put into CurrentUser\My with X509Store itself, since setting
    /// a friendly name (InstallCertificate) is refused by Mono, and taken out afterwards.
    /// </summary>
    public class CertificateStoreTests : IDisposable
    {
        readonly X509Certificate2 _certificate;

        public CertificateStoreTests()
        {
            // A random common name keeps the subjects of separate runs apart, even when an earlier
            // run left its certificate behind.
            var blob = new CertificateBuilder().CreateSelfSignCertificatePfx(
                "CN=store-test-" + Guid.NewGuid().ToString("N"), DateTime.Today, DateTime.Today.AddYears(1));
            // PersistKeySet keeps the private key in its container once the certificate is in the
            // store, rather than tying its lifetime to this object.
            _certificate = new X509Certificate2(blob, (string)null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(_certificate);
            }
        }

        public void Dispose()
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                // validOnly is false so the untrusted self-signed certificate is still found.
                // Every match is removed, and no match, as after the removal test, removes
                // nothing.
                foreach (var certificate in store.Certificates.Find(X509FindType.FindByThumbprint, _certificate.Thumbprint, false))
                {
                    store.Remove(certificate);
                }
            }
        }

        [Fact]
        public void GetAllCertificatesByStoreListsTheInstalledCertificate()
        {
            var certificates = CertificateWrapper.GetAllCertificatesByStore(StoreName.My, StoreLocation.CurrentUser);

            Assert.Contains(certificates.Cast<X509Certificate2>(), c => c.Thumbprint == _certificate.Thumbprint);
        }

        [Fact]
        public void GetCertificateReturnsAUsableCertificateOrNull()
        {
            var found = Certificate.GetCertificate(StoreName.My, StoreLocation.CurrentUser, X509FindType.FindByThumbprint, _certificate.Thumbprint);
            // A well-formed thumbprint that matches nothing, for which GetCertificate must return
            // null rather than throw.
            var missing = Certificate.GetCertificate(StoreName.My, StoreLocation.CurrentUser, X509FindType.FindByThumbprint, new string('0', 40));

            Assert.Equal(_certificate.Subject, found.Subject);
            Assert.Equal(_certificate.Thumbprint, found.Thumbprint);
            Assert.Null(missing);
        }

        [Fact]
        public void RemoveCertificateByThumbrintTakesItOutOfTheStore()
        {
            // After this the certificate is gone, so Dispose finds nothing to remove.
            CertificateWrapper.RemoveCertificateByThumbrint(_certificate.Thumbprint, StoreName.My, StoreLocation.CurrentUser);

            Assert.Null(Certificate.GetCertificate(StoreName.My, StoreLocation.CurrentUser, X509FindType.FindByThumbprint, _certificate.Thumbprint));
        }

        [Fact]
        public void VerifyOfASelfSignedCertificateFailsWithTheChainDump()
        {
            string dump;
            // NoCheck skips revocation lookups. The chain still fails because the self-signed root
            // is not trusted, and the dump must say so and name the issuer.
            var valid = CertificateWrapper.Verify(_certificate, X509RevocationMode.NoCheck, X509RevocationFlag.EntireChain,
                TimeSpan.FromSeconds(1), X509VerificationFlags.NoFlag, DateTime.Now, out dump);

            Assert.False(valid);
            Assert.Contains("[Error] ChainStatus", dump);
            Assert.Contains("Chain Information", dump);
            Assert.Contains("Element issuer name: " + _certificate.Issuer, dump);
        }

        [Fact]
        public void GetCertificateDetailsDescribesTheCertificate()
        {
            var details = Certificate.GetCertificateDetails(_certificate);

            // Each field in the details text ends with a CRLF, which the asserts include.
            Assert.Contains("Subject: " + _certificate.Subject + "\r\n", details);
            Assert.Contains("Thumbprint: " + _certificate.Thumbprint + "\r\n", details);
            Assert.Contains("Certificate to XML String: <RSAKeyValue>", details);
        }
    }
}
