// Stand-in for the shore mail API (not part of this repository): the certificate authority it hands
// to vessels.

using System;
using System.IO;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace ShoreStandIn
{
    /// <summary>
    /// Loads the PKCS#12 file of the certificate authority, or creates a self-signed one.
    /// </summary>
    public static class ShoreCertificateAuthority
    {
        /// <summary>
        /// Returns the bytes of the .pfx at <paramref name="path"/>, creating the file first when it
        /// does not exist.
        /// </summary>
        public static byte[] LoadOrCreate(string path)
        {
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, Create("Orilla Shore Stand-in CA"));
            }
            return File.ReadAllBytes(path);
        }

        private static byte[] Create(string name)
        {
            var random = new SecureRandom();
            var keyPairGenerator = new RsaKeyPairGenerator();
            keyPairGenerator.Init(new KeyGenerationParameters(random, 2048));
            var keyPair = keyPairGenerator.GenerateKeyPair();

            var subject = new X509Name("CN=" + name);
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(long.MaxValue), random));
            generator.SetSubjectDN(subject);
            generator.SetIssuerDN(subject);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(10));
            generator.SetPublicKey(keyPair.Public);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign | KeyUsage.DigitalSignature));
            var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", keyPair.Private, random));

            var store = new Pkcs12StoreBuilder().Build();
            var entry = new X509CertificateEntry(certificate);
            store.SetKeyEntry(name, new AsymmetricKeyEntry(keyPair.Private), new[] { entry });
            using (var stream = new MemoryStream())
            {
                store.Save(stream, new char[0], random);
                return stream.ToArray();
            }
        }
    }
}
