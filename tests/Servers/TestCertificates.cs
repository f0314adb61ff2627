using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Telvovio.Support.Mail.Tests
{
    /// <summary>
    /// A certificate authority made for the tests, trusted through the current user's root store
    /// while the tests run, and certificates that it issues.
    /// </summary>
    internal static class TestCertificates
    {
        /// <summary>
        /// Lazy creation means the root store is changed only when a test first needs the authority
        /// or the server certificate, and only once per process.
        /// </summary>
        private static readonly Lazy<X509Certificate2> LazyAuthority = new Lazy<X509Certificate2>(CreateTrustedAuthority);
        private static readonly Lazy<X509Certificate2> LazyServer = new Lazy<X509Certificate2>(() => Issue("CN=localhost", null, true));

        /// <summary>The trusted test authority.</summary>
        public static X509Certificate2 Authority => LazyAuthority.Value;

        /// <summary>A server certificate for localhost and 127.0.0.1.</summary>
        public static X509Certificate2 Server => LazyServer.Value;

        /// <summary>A new certificate authority, trusted by nobody.</summary>
        public static X509Certificate2 CreateAuthority(string name)
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest(name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the certificate as a CA in a critical basic-constraints extension; the path
            // length is not limited (false), so the 0 is ignored.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            // Validity starts a day back so small clock differences cannot make it not yet valid.
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        }

        private static X509Certificate2 CreateTrustedAuthority()
        {
            // The random suffix gives each run's authority a distinct name in the store.
            X509Certificate2 authority = CreateAuthority("CN=Telvovio Mail Test CA " + Guid.NewGuid().ToString("N"));
            // Only the public part goes into the store; the private key stays in memory to sign
            // certificates.
            var publicOnly = X509CertificateLoader.LoadCertificate(authority.RawData);
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(publicOnly);
            }
            // The same instance is removed at process exit, so the trust lasts only while the
            // tests run.
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Remove(publicOnly);
            };
            return authority;
        }

        /// <summary>A certificate issued by the authority (or by issuer), with its private key.</summary>
        public static X509Certificate2 Issue(string subject, string email, bool server, X509Certificate2 issuer = null)
        {
            // Without an issuer, the trusted authority is used and is created on first use.
            issuer ??= Authority;
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            if (server)
            {
                names.AddDnsName("localhost");
                names.AddIpAddress(IPAddress.Loopback);
                // 1.3.6.1.5.5.7.3.1 is the server-authentication usage, and 1.3.6.1.5.5.7.3.4
                // below is e-mail protection.
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            }
            else
            {
                names.AddEmailAddress(email);
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.4") }, false));
            }
            request.CertificateExtensions.Add(names.Build());
            // CreateFromCertificate reads the issuer's subject key identifier, which
            // CreateAuthority adds.
            request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(issuer, true, false));
            byte[] serial = new byte[8];
            RandomNumberGenerator.Fill(serial);
            // Clearing the top bit keeps the serial a positive DER integer.
            serial[0] &= 0x7F;
            using X509Certificate2 issued = request.Create(issuer, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddMonths(6), serial);
            // CopyWithPrivateKey attaches the key, and the PFX round trip gives a certificate
            // whose key no longer depends on the RSA object disposed at the end of the method.
            return X509CertificateLoader.LoadPkcs12(issued.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
        }
    }
}
