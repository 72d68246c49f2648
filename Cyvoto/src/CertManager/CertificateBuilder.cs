using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace Cyvoto.CertManager
{
    /// <summary>
    /// Creates self-signed certificates with an RSA 2048 key and a SHA-256 signature, returned as
    /// PKCS#12 blobs that hold the private key.
    /// </summary>
    public class CertificateBuilder
    {
        const int KeyStrength = 2048;
        const string SignatureAlgorithm = "SHA256WITHRSA";

        public CertificateBuilder()
        {
            SubjectAlternativeNames = new List<Tuple<string, AlternateNameType>>();
        }

        /// <summary>
        /// Names added to the subject alternative name extension, in this order; none means no
        /// extension.
        /// </summary>
        public List<Tuple<string, AlternateNameType>> SubjectAlternativeNames { get; private set; }

        /// <summary>
        /// Without a password the blob is saved with an empty one, which loads with a null password.
        /// </summary>
        public byte[] CreateSelfSignCertificatePfx(string x500Name, DateTime start, DateTime end)
        {
            return CreateSelfSignCertificatePfx(x500Name, start, end, string.Empty);
        }

        public byte[] CreateSelfSignCertificatePfx(string x500Name, DateTime start, DateTime end, string password)
        {
            var random = new SecureRandom();
            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(random, KeyStrength));
            AsymmetricCipherKeyPair keys = keyGenerator.GenerateKeyPair();

            // The name is encoded as X500DistinguishedName encodes it, so Subject reads back as
            // typed.
            var name = X509Name.GetInstance(Asn1Object.FromByteArray(new X500DistinguishedName(x500Name).RawData));

            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(long.MaxValue), random));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(start.ToUniversalTime());
            generator.SetNotAfter(end.ToUniversalTime());
            generator.SetPublicKey(keys.Public);
            if (SubjectAlternativeNames.Count > 0)
            {
                // AlternateNameType holds the CERT_ALT_NAME codes, one more than the GeneralName tags.
                var names = SubjectAlternativeNames.Select(san => new GeneralName((int)san.Item2 - 1, san.Item1)).ToArray();
                generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(names));
            }
            var certificate = generator.Generate(new Asn1SignatureFactory(SignatureAlgorithm, keys.Private, random));

            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry(x500Name, new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
            using (var stream = new MemoryStream())
            {
                store.Save(stream, password.ToCharArray(), random);
                return stream.ToArray();
            }
        }
    }
}
