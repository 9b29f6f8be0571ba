// Part of the working replacement of the maker's socket-server library: server certificates made with BouncyCastle.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace AsyncSocketHandlerLib.Handlers
{
    /// <summary>
    /// Creates and checks the server certificates of the handlers.
    /// </summary>
    internal static class CertificateBuilder
    {
        /// <summary>
        /// Creates a server certificate with a new RSA key, signed by the certificate authority of
        /// the given .pfx file when there is one, else self-signed.
        /// </summary>
        /// <returns>The certificate, its key and the authority's certificate as PKCS#12 bytes with an empty password.</returns>
        internal static byte[] CreateServerCertificate(string name, string hostName, IList<string> names, KeyPurposeID[] keyPurposes, string certificateAuthorityName, string certificateAuthorityCertificatePath)
        {
            var random = new SecureRandom();
            var keyPairGenerator = new RsaKeyPairGenerator();
            keyPairGenerator.Init(new KeyGenerationParameters(random, 2048));
            var keyPair = keyPairGenerator.GenerateKeyPair();

            LoadCertificateAuthority(certificateAuthorityCertificatePath, out var authorityCertificate, out var authorityKey);

            var subject = new X509Name(
                new List<DerObjectIdentifier> { X509Name.CN, X509Name.O, X509Name.OU },
                new List<string> { hostName, string.IsNullOrEmpty(certificateAuthorityName) ? name : certificateAuthorityName, name });
            var notBefore = DateTime.UtcNow.AddDays(-1);
            var notAfter = notBefore.AddYears(2);
            if (authorityCertificate != null && authorityCertificate.NotAfter.ToUniversalTime() < notAfter)
            {
                notAfter = authorityCertificate.NotAfter.ToUniversalTime();
            }

            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(long.MaxValue), random));
            generator.SetSubjectDN(subject);
            generator.SetIssuerDN(authorityCertificate?.SubjectDN ?? subject);
            generator.SetNotBefore(notBefore);
            generator.SetNotAfter(notAfter);
            generator.SetPublicKey(keyPair.Public);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment));
            if (keyPurposes != null && keyPurposes.Length > 0)
            {
                generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(keyPurposes));
            }

            var alternativeNames = names.Select(n => IPAddress.TryParse(n, out _) ? new GeneralName(GeneralName.IPAddress, n) : new GeneralName(GeneralName.DnsName, n)).ToArray();
            generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(alternativeNames));
            generator.AddExtension(X509Extensions.SubjectKeyIdentifier, false, X509ExtensionUtilities.CreateSubjectKeyIdentifier(keyPair.Public));
            if (authorityCertificate != null)
            {
                generator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, X509ExtensionUtilities.CreateAuthorityKeyIdentifier(authorityCertificate));
            }

            var signingKey = authorityKey ?? keyPair.Private;
            var algorithm = signingKey is ECPrivateKeyParameters ? "SHA256WITHECDSA" : "SHA256WITHRSA";
            var certificate = generator.Generate(new Asn1SignatureFactory(algorithm, signingKey, random));

            var chain = new List<X509CertificateEntry> { new X509CertificateEntry(certificate) };
            if (authorityCertificate != null)
            {
                chain.Add(new X509CertificateEntry(authorityCertificate));
            }

            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry(name, new AsymmetricKeyEntry(keyPair.Private), chain.ToArray());
            using (var stream = new MemoryStream())
            {
                store.Save(stream, new char[0], random);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Tells whether a stored server certificate can still be used: it has its key, is valid
        /// for at least another day, was signed by the current certificate authority (when there
        /// is one) and names every wanted name.
        /// </summary>
        internal static bool IsUsable(X509Certificate2 certificate, X509Certificate2 certificateAuthority, IList<string> names)
        {
            var now = DateTime.Now;
            if (!certificate.HasPrivateKey || now < certificate.NotBefore || now > certificate.NotAfter.AddDays(-1))
            {
                return false;
            }

            var parser = new X509CertificateParser();
            var parsed = parser.ReadCertificate(certificate.RawData);
            if (certificateAuthority != null)
            {
                try
                {
                    parsed.Verify(parser.ReadCertificate(certificateAuthority.RawData).GetPublicKey());
                }
                catch (Exception)
                {
                    return false;
                }
            }

            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var alternativeNames = parsed.GetSubjectAlternativeNames();
            if (alternativeNames != null)
            {
                foreach (var entry in alternativeNames)
                {
                    present.Add(Convert.ToString(entry[1]));
                }
            }

            return names.All(present.Contains);
        }

        private static void LoadCertificateAuthority(string path, out BcCertificate certificate, out AsymmetricKeyParameter key)
        {
            certificate = null;
            key = null;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }

            var store = new Pkcs12StoreBuilder().Build();
            using (var stream = File.OpenRead(path))
            {
                store.Load(stream, new char[0]);
            }

            foreach (var alias in store.Aliases)
            {
                if (store.IsKeyEntry(alias))
                {
                    key = store.GetKey(alias).Key;
                    certificate = store.GetCertificate(alias).Certificate;
                    return;
                }
            }
        }
    }
}
