/*
 * Builds PFX blobs with CertificateBuilder and loads them back through X509Certificate2 to check
 * what the builder writes. The first test covers the key, the self-issued subject, validity, key
 * size, alternative names and a password the blob is bound to. The second covers a blob with no
 * password and no alternative names.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Cyvoto.CertManager;
using Org.BouncyCastle.X509;
using Xunit;

namespace Cyvoto.Tests
{
    public class CertificateBuilderTests
    {
        /// <summary>
        /// These are whole local days. The builder stores them in UTC, and X509Certificate2 reports
        /// NotBefore and NotAfter in local time, so both compare equal again.
        /// </summary>
        static readonly DateTime Start = new DateTime(2026, 3, 14);
        static readonly DateTime End = new DateTime(2028, 3, 14);

        [Fact]
        public void PfxWithPasswordHoldsKeySubjectValidityAndAlternativeNames()
        {
            var builder = new CertificateBuilder();
            builder.SubjectAlternativeNames.Add(Tuple.Create("host.example", AlternateNameType.DnsName));
            builder.SubjectAlternativeNames.Add(Tuple.Create("admin@host.example", AlternateNameType.Rfc822Name));
            builder.SubjectAlternativeNames.Add(Tuple.Create("https://host.example/", AlternateNameType.Url));

            var blob = builder.CreateSelfSignCertificatePfx("CN=host.example, O=Example", Start, End, "secret");
            // Exportable only lets the key be exported; the asserts below read just the public
            // parts.
            var certificate = new X509Certificate2(blob, "secret", X509KeyStorageFlags.Exportable);

            Assert.True(certificate.HasPrivateKey);
            Assert.Equal("CN=host.example, O=Example", certificate.Subject);
            Assert.Equal(certificate.Subject, certificate.Issuer);
            Assert.Equal(Start, certificate.NotBefore);
            Assert.Equal(End, certificate.NotAfter);
            Assert.Equal(2048, certificate.PublicKey.Key.KeySize);
            // BouncyCastle gives each name as a pair of GeneralName tag and value. The pairs are
            // joined with a space to compare against the order in which they were added.
            var san = new X509CertificateParser().ReadCertificate(certificate.RawData).GetSubjectAlternativeNames()
                .Select(n => n[0] + " " + n[1]);
            // The builder subtracts one from AlternateNameType, so a DnsName code of 3 becomes tag
            // 2 (dNSName), Rfc822Name becomes 1 and Url becomes 6 (uniformResourceIdentifier).
            Assert.Equal(new[] { "2 host.example", "1 admin@host.example", "6 https://host.example/" }, san);

            // ThrowsAny accepts any CryptographicException subclass, so the test does not depend
            // on which one the platform raises for a wrong password.
            Assert.ThrowsAny<CryptographicException>(() => new X509Certificate2(blob, "wrong", X509KeyStorageFlags.Exportable));
        }

        [Fact]
        public void PfxWithoutPasswordLoadsWithNullPasswordAndHasNoAlternativeNames()
        {
            var blob = new CertificateBuilder().CreateSelfSignCertificatePfx("CN=nopassword.example", Start, End);
            // The builder saved this blob with an empty password, and it must open with null.
            var certificate = new X509Certificate2(blob, (string)null, X509KeyStorageFlags.Exportable);

            Assert.True(certificate.HasPrivateKey);
            Assert.Equal("CN=nopassword.example", certificate.Subject);
            Assert.DoesNotContain(certificate.Extensions.Cast<X509Extension>(), e => e.Oid.Value == "2.5.29.17");
        }
    }
}
