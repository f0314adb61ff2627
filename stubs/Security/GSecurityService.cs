// Replacement of the maker's library Telvovio.Security.Service (signing, verifying, decrypting and the
// certificate store), handed on to .NET's CMS (System.Security.Cryptography.Pkcs) and certificate
// stores. The temporaries store is a folder of PFX files (without password) named by the environment
// variable TELVOVIO_CERT_TEMP_DIR (default <temp>/telvovio-certs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.Security.Service
{
    public static class GSecServiceCommon
    {
        /// <summary>Values line up with GHashAlgEnum and GNetCommon.HashAlg.</summary>
        public enum HashAlgEnum
        {
            None = 0,
            Sha1 = 1,
            Sha256 = 2,
            Sha384 = 3,
            Sha512 = 4
        }

        /// <summary>Initialises SecureBlackbox; SMTP clients are refused before this.</summary>
        public static void SbbInitialiseForMail() => SBSMTPClient.TElSMTPClient.Initialised = true;

        private static readonly string[] DigestOids = { "1.3.14.3.2.26", "1.3.14.3.2.26", "2.16.840.1.101.3.4.2.1", "2.16.840.1.101.3.4.2.2", "2.16.840.1.101.3.4.2.3" };

        /// <summary>The digest of the value (None gives SHA-1, the micalg the library writes for it).</summary>
        internal static Oid DigestOid(int hashAlg) => new Oid(DigestOids[hashAlg >= 0 && hashAlg < DigestOids.Length ? hashAlg : 0]);

        internal static HashAlgEnum FromDigestOid(string oid)
        {
            int i = Array.IndexOf(DigestOids, oid, 1);
            return i < 0 ? HashAlgEnum.None : (HashAlgEnum)i;
        }
    }

    public sealed class GCertificate
    {
        internal GCertificate(X509Certificate2 certificate)
        {
            Certificate = certificate;
        }

        internal X509Certificate2 Certificate { get; }

        public string SubjectEMail => Certificate.GetNameInfo(X509NameType.EmailName, false) ?? string.Empty;
        public bool HasPrivateKey => Certificate.HasPrivateKey;
        public string SerialNumber => Certificate.SerialNumber;
        public string Subject => Certificate.Subject;
        public string Issuer => Certificate.Issuer;
        public string Thumbprint => Certificate.Thumbprint;
        public DateTime NotBefore => Certificate.NotBefore;
        public DateTime NotAfter => Certificate.NotAfter;

        public override string ToString() => Subject;
    }

    public sealed class GTimeStampInfo
    {
    }

    public sealed class GCertStore
    {
        /// <summary>Values line up with GCertStoreStorageAccessType.</summary>
        public enum StorageAccessType
        {
            Read = 0,
            Temporaries = 1
        }

        /// <summary>Values line up with GCertStoreIdEnum.</summary>
        public enum StoreIdEnum
        {
            Unknown = 0,
            MyStore = 1
        }

        private static X509Certificate2[] MyStore()
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates.Cast<X509Certificate2>().ToArray();
        }

        /// <summary>The certificate, then the certificates of its chain up to the root.</summary>
        private static GCertificate[] Chain(X509Certificate2 certificate, bool withChain)
        {
            if (certificate == null)
                return null;
            if (!withChain)
                return new[] { new GCertificate(certificate) };
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.Build(certificate);
            var result = new List<GCertificate> { new GCertificate(certificate) };
            result.AddRange(chain.ChainElements.Cast<X509ChainElement>().Skip(1).Select(e => new GCertificate(e.Certificate)));
            return result.ToArray();
        }

        /// <summary>The chain of the certificate of the current user's My store whose serial number is the ID; null when none is.</summary>
        public GCertificate[] GetCertChainById(string certId, bool withChain) =>
            Chain(MyStore().FirstOrDefault(c => string.Equals(c.SerialNumber, certId.Trim(), StringComparison.OrdinalIgnoreCase)), withChain);

        /// <summary>The chain of the certificate of the current user's My store with the thumbprint; null when none has it.</summary>
        public GCertificate[] GetCertChainByTPrint(string thumbprint, bool withChain) =>
            Chain(MyStore().FirstOrDefault(c => string.Equals(c.Thumbprint, thumbprint.Replace(" ", "").Trim(), StringComparison.OrdinalIgnoreCase)), withChain);

        /// <summary>The certificates of the current user's My store, or of the temporaries folder.</summary>
        public GCertificate[] GetAllCertFromStore(GCertStoreStorageAccessType access, GCertStoreIdEnum storeId)
        {
            if (access != GCertStoreStorageAccessType.Temporaries)
                return MyStore().Select(c => new GCertificate(c)).ToArray();
            string folder = Environment.GetEnvironmentVariable("TELVOVIO_CERT_TEMP_DIR") ?? Path.Combine(Path.GetTempPath(), "telvovio-certs");
            return (Directory.Exists(folder) ? Directory.GetFiles(folder, "*.pfx") : new string[0])
                .Select(f => new GCertificate(X509CertificateLoader.LoadPkcs12FromFile(f, null))).ToArray();
        }
    }

    public sealed class GSignature
    {
        /// <summary>
        /// S/MIME signature: a detached signature (envelope false) or a signed envelope that holds
        /// the data (envelope true), both DER-encoded CMS.
        /// </summary>
        public void SignSMIMEData(byte[] data, GCertificate[] chain, DateTime signingTime, bool envelope, GHashAlgEnum hashAlg, object options,
            out byte[] signedData, out int error, out string status)
        {
            Sign(data, chain, signingTime, envelope, hashAlg, options, out signedData, out error, out status);
        }

        /// <summary>The same CMS signature as SignSMIMEData.</summary>
        public void Sign(byte[] data, GCertificate[] chain, DateTime signingTime, bool envelope, GHashAlgEnum hashAlg, object options,
            out byte[] signedData, out int error, out string status)
        {
            try
            {
                var cms = new SignedCms(new ContentInfo(data), !envelope);
                var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, chain[0].Certificate)
                {
                    DigestAlgorithm = GSecServiceCommon.DigestOid((int)hashAlg),
                    IncludeOption = X509IncludeOption.EndCertOnly,
                };
                signer.Certificates.AddRange(chain.Skip(1).Select(c => c.Certificate).ToArray());
                signer.SignedAttributes.Add(new Pkcs9SigningTime(signingTime));
                cms.ComputeSignature(signer, true);
                signedData = cms.Encode();
                error = 0;
                status = string.Empty;
            }
            catch (Exception ex)
            {
                signedData = null;
                error = 1;
                status = ex.Message;
            }
        }

        /// <summary>
        /// Checks a detached signature against its data, or opens a signed envelope when no signature
        /// is given; errorNum 8203 means the message is encrypted.
        /// </summary>
        public bool Verify(byte[] data, byte[] signature, bool checkAll, bool returnAllCerts, out byte[] content, out GCertificate[] certificates,
            out GTimeStampInfo[] timeStamps, out GSecServiceCommon.HashAlgEnum hashAlg, out DateTime signingTime, out int errorNum)
        {
            content = null;
            certificates = null;
            timeStamps = new GTimeStampInfo[0];
            hashAlg = GSecServiceCommon.HashAlgEnum.None;
            signingTime = DateTime.MinValue;
            errorNum = 0;
            try
            {
                if (signature == null && ContentInfo.GetContentType(data).Value == "1.2.840.113549.1.7.3")
                {
                    errorNum = 8203;
                    return false;
                }
                SignedCms cms = signature == null ? new SignedCms() : new SignedCms(new ContentInfo(data), true);
                cms.Decode(signature ?? data);
                SignerInfo signer = cms.SignerInfos[0];
                hashAlg = GSecServiceCommon.FromDigestOid(signer.DigestAlgorithm.Value);
                signingTime = signer.SignedAttributes.Cast<CryptographicAttributeObject>().SelectMany(a => a.Values.Cast<AsnEncodedData>())
                    .OfType<Pkcs9SigningTime>().Select(t => t.SigningTime).FirstOrDefault();
                var signers = cms.SignerInfos.Cast<SignerInfo>().Select(s => s.Certificate).Where(c => c != null);
                certificates = (returnAllCerts ? signers.Concat(cms.Certificates.Cast<X509Certificate2>()).DistinctBy(c => c.Thumbprint) : signers)
                    .Select(c => new GCertificate(c)).ToArray();
                content = cms.ContentInfo.Content;
                cms.CheckSignature(true);
                return true;
            }
            catch (CryptographicException)
            {
                errorNum = errorNum == 0 ? 1 : errorNum;
                return false;
            }
        }
    }

    public static class GNetCommon
    {
        /// <summary>Values line up with GHashAlgEnum and GSecServiceCommon.HashAlgEnum.</summary>
        public enum HashAlg
        {
            None = 0,
            SHA1 = 1,
            SHA256 = 2,
            SHA384 = 3,
            SHA512 = 4
        }

        public static HashAlg GetAlgFomSbb(GHashAlgEnum hashAlg) => (HashAlg)hashAlg;
    }

    /// <summary>A certificate of the current user's My store named by its thumbprint, else by its ID (serial number).</summary>
    public sealed class GNetCertificate
    {
        public GNetCertificate(object store, object password, string fingerprint, string certId, object file)
        {
            var certStore = new GCertStore();
            Chain = !string.IsNullOrWhiteSpace(fingerprint) ? certStore.GetCertChainByTPrint(fingerprint, true)
                : !string.IsNullOrWhiteSpace(certId) ? certStore.GetCertChainById(certId, true) : null;
        }

        internal GCertificate[] Chain { get; }
    }

    public static class GNetSign
    {
        /// <summary>A detached (or enveloping) CMS signature of the data; null when the certificate is not there.</summary>
        public static byte[] CreateSignature(GNetCertificate certificate, byte[] data, DateTime signingTime, GNetCommon.HashAlg hashAlg, bool detached, bool includeChain)
        {
            if (certificate.Chain == null)
                return null;
            GCertificate[] chain = includeChain ? certificate.Chain : certificate.Chain.Take(1).ToArray();
            new GSignature().Sign(data, chain, signingTime, !detached, (GHashAlgEnum)hashAlg, null, out byte[] signature, out _, out _);
            return signature;
        }
    }

    public sealed class GCrypSupport
    {
        public GCrypSupport(object options)
        {
        }

        /// <summary>Opens an encrypted (enveloped CMS) message with the certificate's private key.</summary>
        public bool Decrypt(byte[] data, GCertificate certificate, out byte[] decrypted, out int errorNum, out string errorText)
        {
            try
            {
                var cms = new EnvelopedCms();
                cms.Decode(data);
                cms.Decrypt(new X509Certificate2Collection(certificate.Certificate));
                decrypted = cms.ContentInfo.Content;
                errorNum = 0;
                errorText = string.Empty;
                return true;
            }
            catch (CryptographicException ex)
            {
                decrypted = null;
                errorNum = 1;
                errorText = ex.Message;
                return false;
            }
        }
    }

    public enum GCertificateValidity
    {
        VALID,
        INVALID
    }

    public sealed class GCertificateInfoDTO
    {
        public GCertificateInfoDTO(GCertificate certificate)
        {
            Certificate = certificate;
        }

        public GCertificate Certificate { get; }
    }

    public sealed class GVerifyCertConfig
    {
        public X509RevocationFlag RevocationFlag { get; private set; }
        public X509RevocationMode RevocationMode { get; private set; }

        public void SetDotNet(X509RevocationFlag flag, X509RevocationMode mode)
        {
            RevocationFlag = flag;
            RevocationMode = mode;
        }
    }

    public sealed class GCertificateValidationResult
    {
        public GCertificateValidity Validity { get; set; }
        public X509ChainStatusFlags InvalidityReason { get; set; }
        public string ReasonText { get; set; }
    }

    public sealed class GCertificateValidator
    {
        /// <summary>Builds the certificate's chain with the revocation settings; VALID, or the reasons and their text.</summary>
        public GCertificateValidationResult VerifyByPKI(GCertificateInfoDTO certificate, DateTime time, GVerifyCertConfig config)
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = config.RevocationMode;
            chain.ChainPolicy.RevocationFlag = config.RevocationFlag;
            chain.ChainPolicy.VerificationTime = time;
            bool valid = chain.Build(certificate.Certificate.Certificate);
            return new GCertificateValidationResult
            {
                Validity = valid ? GCertificateValidity.VALID : GCertificateValidity.INVALID,
                InvalidityReason = chain.ChainStatus.Aggregate(X509ChainStatusFlags.NoError, (r, s) => r | s.Status),
                ReasonText = string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation.Trim())),
            };
        }
    }
}
