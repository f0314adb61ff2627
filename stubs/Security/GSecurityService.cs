// Replacement of the maker's library Telvovio.Security.Service (signing, verifying, decrypting and the
// certificate store).
using System;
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
    }

    public sealed class GCertificate
    {
        public string SubjectEMail { get; }
        public bool HasPrivateKey { get; }
        public string SerialNumber { get; }
        public string Subject { get; }
        public string Issuer { get; }
        public string Thumbprint { get; }
        public DateTime NotBefore { get; }
        public DateTime NotAfter { get; }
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

        public GCertificate[] GetCertChainById(string certId, bool withChain) => throw new NotImplementedException("issue 9");

        public GCertificate[] GetCertChainByTPrint(string thumbprint, bool withChain) => throw new NotImplementedException("issue 9");

        public GCertificate[] GetAllCertFromStore(GCertStoreStorageAccessType access, GCertStoreIdEnum storeId) => throw new NotImplementedException("issue 9");
    }

    public sealed class GSignature
    {
        public void SignSMIMEData(byte[] data, GCertificate[] chain, DateTime signingTime, bool envelope, GHashAlgEnum hashAlg, object options,
            out byte[] signedData, out int error, out string status) => throw new NotImplementedException("issue 9");

        public void Sign(byte[] data, GCertificate[] chain, DateTime signingTime, bool envelope, GHashAlgEnum hashAlg, object options,
            out byte[] signedData, out int error, out string status) => throw new NotImplementedException("issue 9");

        public bool Verify(byte[] data, byte[] signature, bool checkAll, bool returnAllCerts, out byte[] content, out GCertificate[] certificates,
            out GTimeStampInfo[] timeStamps, out GSecServiceCommon.HashAlgEnum hashAlg, out DateTime signingTime, out int errorNum) => throw new NotImplementedException("issue 9");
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

    public sealed class GNetCertificate
    {
        public GNetCertificate(object store, object password, string fingerprint, string certId, object file)
        {
            Fingerprint = fingerprint;
            CertId = certId;
        }

        public string Fingerprint { get; }
        public string CertId { get; }
    }

    public static class GNetSign
    {
        public static byte[] CreateSignature(GNetCertificate certificate, byte[] data, DateTime signingTime, GNetCommon.HashAlg hashAlg, bool detached, bool includeChain)
            => throw new NotImplementedException("issue 9");
    }

    public sealed class GCrypSupport
    {
        public GCrypSupport(object options)
        {
        }

        public bool Decrypt(byte[] data, GCertificate certificate, out byte[] decrypted, out int errorNum, out string errorText)
            => throw new NotImplementedException("issue 9");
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
        public GCertificateValidationResult VerifyByPKI(GCertificateInfoDTO certificate, DateTime time, GVerifyCertConfig config)
            => throw new NotImplementedException("issue 9");
    }
}
