using System;
using System.Text;

using Telvovio.Security.Service;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Metody, které se nad bufferem s podpisovými daty vykonávají
    /// </summary>
    public class GMailSignature
    {
        /// <summary>
        /// NotSigned is also used for an envelope that turned out to be encrypted, not signed. See
        /// VerifyOrEncodeEnvelope.
        /// </summary>
        public enum MailSignatureTypeEnum { NotSigned = 0, SignedMail = 1, SignedEnvelope = 2 };

        /// <summary>
        /// Resets the verification results to their defaults. It runs first in both verify methods,
        /// so a previous call's results never mix with the next one. It does not touch
        /// ReturnAllCerts, the encryption flag, the decryption certificate or the signature date.
        /// </summary>
        public void Initialise()
        {
            moMailSignatureType = MailSignatureTypeEnum.NotSigned;
            moCertificates = null;
            moHashAlgorithm = default(GSecServiceCommon.HashAlgEnum);
            mbVerifyStatus = false;
            msVerifyStatusText = string.Empty;
            msDecodedEnvelopeString = string.Empty;
            moOriginalEnvelopedData = null;
        }


        /// <summary>
        /// ověří soulad podpisu s daty mailové zprávy.
        /// </summary>
        /// <param name="SignedData">podepsaná data v binárním tvaru</param>
        /// <param name="Signature">digitální podpis v binárním tvaru</param>
        public void VerifySignature(Byte[] SignedData, Byte[] Signature)
        {
            Initialise();

            // The type is set before verification, so it stays SignedMail even when verification
            // fails. Check VerifyStatus for the outcome.
            moMailSignatureType = MailSignatureTypeEnum.SignedMail;

            mbVerifyStatus = GMailSign.VerifySignature(SignedData, Signature, mbReturnAllCerts, out moSignatureDate,
                out moCertificates, out moHashAlgorithm, out msVerifyStatusText);


        }
        /// <summary>
        /// zkontroluje soulad mezi datovou částí a digitálním podpisem pro podepsané envelope zprávy
        /// </summary>
        /// <param name="SignedEnvelope">podepsaná obálka v binárním tvaru</param>
        /// <param name="RecipientAddress">adresa příjemce</param>
        public void VerifyOrEncodeEnvelope(Byte[] SignedEnvelope, string RecipientAddress)
        {
            Initialise();
            string Msg = "";
            // Snapshot of the encryption flag taken before the call. The call receives
            // mbIsCriptedMail by ref and may change it; the check below compares against this
            // snapshot.
            bool Crypt = mbIsCriptedMail;
            int ErrCount = 0;

            moMailSignatureType = MailSignatureTypeEnum.SignedEnvelope;

            // The encryption flag and the decryption certificate go in by ref. Their values from a
            // previous call are therefore passed in again, since Initialise leaves them unchanged.
            mbVerifyStatus = GMailSign.VerifyOrEncryptEnvelope(SignedEnvelope, mbReturnAllCerts, RecipientAddress, out moSignatureDate,
                out moHashAlgorithm, out moCertificates, out moOriginalEnvelopedData, out ErrCount, out Msg, ref mbIsCriptedMail,
                ref moDecriptCert);

            // On failure this throws with the message from the call. VerifyStatusText stays empty
            // on this path.
            if (!mbVerifyStatus)
            {
                throw new Exception(Msg);
            }

            // When the call switched the encryption flag from off to on, the envelope counts as
            // encrypted, not signed. MailSignatureType drops to NotSigned and IsSignedMail becomes
            // false.
            if (mbIsCriptedMail && !Crypt)
            {
                moMailSignatureType = MailSignatureTypeEnum.NotSigned;
            }

            // ASCII decoding turns every byte above 127 into '?'. OriginalEnvelopedData keeps the
            // exact bytes. The call must supply the enveloped data, because GetString throws on
            // null.
            msDecodedEnvelopeString = Encoding.ASCII.GetString(moOriginalEnvelopedData);
        }

        /// <summary>
        /// typ podpisu zprávy
        /// </summary>
        public MailSignatureTypeEnum MailSignatureType { get => moMailSignatureType; }

        /// <summary>
        /// seznam certifikátů nebo null v případě, že nebylo nalezeno nic
        /// </summary>
        public GCertificate[] Certificates { get => moCertificates; }

        /// <summary>
        /// používaný hash algoritmus; bez ověření je ve výchozí hodnotě
        /// </summary>

        public GSecServiceCommon.HashAlgEnum HashAlgorithm { get => moHashAlgorithm; }
        /// <summary>
        /// kontroluje, zda zpráva digitálně podepsána byla
        /// </summary>
        public bool IsSignedMail
        {
            // True for both signature kinds. NotSigned is the only value that gives false.
            get => moMailSignatureType == MailSignatureTypeEnum.SignedEnvelope || moMailSignatureType == MailSignatureTypeEnum.SignedMail;
        }
        /// <summary>
        /// výsledek ověření podpisu true|false
        /// </summary>
        public bool VerifyStatus { get => mbVerifyStatus; }
        /// <summary>
        /// textová odpověď ověření, kde v případě mbVerifyStatus = false, je důvod chyby
        /// </summary>
        public string VerifyStatusText { get => msVerifyStatusText; }
        /// <summary>
        /// datum podepsání
        /// </summary>
        public DateTime SignatureDate { get => moSignatureDate; }
        /// <summary>
        /// originální text zakódované zprávy v ASCII
        /// </summary>
        public string DecodedEnvelopeString { get => msDecodedEnvelopeString; }
        /// <summary>
        /// originální data zakódované zprávy
        /// </summary>
        public byte[] OriginalEnvelopedData { get => moOriginalEnvelopedData; }
        /// <summary>
        /// příznak, zda je mail šifrován
        /// </summary>
        public bool IsCriptedMail { get => mbIsCriptedMail; }
        /// <summary>
        /// certifikát, kterým byla obálka dešifrována
        /// </summary>
        public GCertificate DecriptCert { get => moDecriptCert; }
        /// <summary>
        /// příznak, zda se má vracet úplný seznam certifikátů
        /// </summary>
        public bool ReturnAllCerts { get => mbReturnAllCerts; set => mbReturnAllCerts = value; }


        #region Konstruktory


        public GMailSignature()
        {
            Initialise();
        }

        #endregion

        private bool mbIsCriptedMail;
        private GCertificate moDecriptCert;
        private MailSignatureTypeEnum moMailSignatureType = MailSignatureTypeEnum.NotSigned;
        private GCertificate[] moCertificates;
        /// <summary>
        /// DateTime.MinValue stands for "no signature date known yet".
        /// </summary>
        private DateTime moSignatureDate = DateTime.MinValue;
        GSecServiceCommon.HashAlgEnum moHashAlgorithm = default(GSecServiceCommon.HashAlgEnum);
        private bool mbVerifyStatus = false;
        private string msVerifyStatusText = string.Empty;
        private string msDecodedEnvelopeString = string.Empty;
        private byte[] moOriginalEnvelopedData;
        private bool mbReturnAllCerts;
    }
}
