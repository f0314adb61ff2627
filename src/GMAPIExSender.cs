/*
 * Sends mail through a native extended MAPI session, using the recipient and option settings
 * inherited from GAbstractSender. SendMimeMail checks the message length and opens a session only
 * when none is open. It then sends either a signed message, as one .p7m attachment, or a common
 * message with body and attachments. It journals the outcome and closes any session it opened
 * itself. Connect and Disconnect let a caller keep one session open across several sends.
 */
using System;
using System.IO;
using System.Collections;
using Telvovio.General;
using Telvovio.Localization;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Sends mail through MAPI EXTENDED.
    /// </summary>
    public sealed class GMAPIExSender : GAbstractSender, IGSender, IGSenderConfig, IDisposable 
    {
        private static readonly IGLogger LOG = GLogManager.CurrentClassLogger();

        /// <summary>
        /// Starts without a session; Connect or the first send creates one.
        /// </summary>
        public GMAPIExSender(IGSessionInfo sessionInfo) : base(sessionInfo) {}

        /// <summary>
        /// Non-null while connected; SendMimeMail_Internal tests it to decide whether to open and
        /// close a session itself.
        /// </summary>
        GMS02Session moSession = null;
        /// <summary>
        /// Recreated on each Connect that opens a session, so it always carries the current
        /// session's handle after that point.
        /// </summary>
        GMS02Sender moSender = null;

        public override string MailProfile {
            // Profile names are normalized through PrepareProfile before being stored in the base.
            set { base.MailProfile = GMailSupportClass.PrepareProfile(value); }
        }

        public override string ToString() {
            return GetType().Name;
        }

        public override bool AddBracketsToRecipAddress {
            set { ; }
        }

        /// <summary>
        /// Raw MIME text cannot be sent through this sender; the call always throws 24201020.
        /// </summary>
        public void SendMimeMail(string MailData) {
            LOG.Debug((GLogString)"GMAPIExSender - SendMimeMail(string MailData) - Method not supported !!!!");
            throw new Telvovio.General.GException(24201020);
        }

        /// <summary>
        /// Both outcomes are journaled: success with an empty note, failure with the exception,
        /// which is then rethrown unchanged.
        /// </summary>
        public void SendMimeMail(GMimeBuilder builder) {
            try {
                SendMimeMail_Internal(builder);
                JournalOk("");
            } catch (Exception exErr) {
                JournalError(exErr);
                throw;
            }
        }

        void SendMimeMail_Internal(GMimeBuilder builder) {
            LOG.Debug((GLogString)"GMAPIExSender - SendMimeMail");
            // Messages longer than MaxMailLength are rejected with 24201021 before any session is
            // opened.
            if (!GCommon.IsMailLenOK(MaxMailLength, builder))
                throw new Telvovio.General.GException(24201021);

            // A session opened here is closed here, also when sending throws. A session opened
            // earlier by the caller through Connect is left open.
            bool SessionConnected = false;
            if (moSession == null) {
                SessionConnected = true;
                Connect();
            }

            try {
                if (builder.IsSigned)                       // Cripted mail
                    SendSignedMail(builder);
                else                                        // Common mail
                    SendMail(builder);
            } finally {
                if (SessionConnected == true)
                    Disconnect();
            }
        }

        /// <summary>
        /// Joins the entries with ';' and returns empty for a null array. For example,
        /// {"a@x","b@y"} gives "a@x;b@y". An empty first entry adds no separator, so {"","b@y"}
        /// gives "b@y".
        /// </summary>
        private string GenerateAdrSet(string[] ToAddress) {
            var TmpAdr = "";
            if (ToAddress != null)
                for (int i = 0; ToAddress.Length > i; i++) {
                    if (TmpAdr.Length > 0) TmpAdr += ';';
                    TmpAdr += ToAddress[i];
                }
            return TmpAdr;
        }

        /// <summary>
        /// GetTempFileName creates a file. The data is written to that name plus namepart, for
        /// example "tmp12.tmp" becomes "tmp12.tmp.p7m", and the original empty file is removed. The
        /// caller owns the returned file.
        /// </summary>
        string DataToTempFile(byte[] sData, string namepart) {
            string File1Name = Path.GetTempFileName();
            string File2 = File1Name + namepart;

            using (FileStream fsf = File.Open(File2, FileMode.OpenOrCreate)) {
                fsf.Write(sData, 0, sData.Length);
            }
            File.Delete(File1Name);
            return File2;
        }

        /// <summary>
        /// Sends the first MIME part's bytes as a single .p7m attachment with an empty body and
        /// class "IPM.NOTE.SMIME". The temp file is deleted even when sending throws. Settings is 1
        /// when SaveToSndFolder is set, and 0 otherwise.
        /// </summary>
        private void SendSignedMail(GMimeBuilder builder) {
            string ToAdress = GenerateAdrSet(ToAddress);
            string ToNames = GenerateAdrSet(ToNamess);
            string CcAdress = GenerateAdrSet(CcAddress);
            string CcNames = GenerateAdrSet(CcNamess);
            string BccAdress = GenerateAdrSet(BCcAddress);
            string BccNames = GenerateAdrSet(BCcNamess);
            GPart mp = builder.MimePartSet[0];
            string FilePath = DataToTempFile(mp.Data, ".p7m");
            try {
                moSender.SendMail((SaveToSndFolder ? 1u : 0u), FromAddress, FromName, ToAdress, ToNames, CcAdress, CcNames, BccAdress, BccNames,
                    builder.MailHeaders.Subject, "", "IPM.NOTE.SMIME", new String[] { FilePath });
            } finally {
                GCommon.DeleteTempFile(FilePath);
            }
        }

        private void SendMail(GMimeBuilder builder) {
            LOG.Debug((GLogString)"GMAPIExSender - SendMail - private method");
            string ToAdress = GenerateAdrSet(ToAddress);
            string ToNames = GenerateAdrSet(ToNamess);
            string CcAdress = GenerateAdrSet(CcAddress);
            string CcNames = GenerateAdrSet(CcNamess);
            string BccAdress = GenerateAdrSet(BCcAddress);
            string BccNames = GenerateAdrSet(BCcNamess);
            
            ArrayList aFileNames = new ArrayList();
            ArrayList aTemporaryFiles = new ArrayList();
            string[] _strFileNames = null;
            string pcMessage = "";
            // Fills pcMessage with the body text and returns the attachment paths. Files listed in
            // aTemporaryFiles are removed after the send, whether it succeeds or not.
            _strFileNames = GCommon.PrepareAttacheAndBodyForMAPI(builder, ref pcMessage, ref aFileNames, ref aTemporaryFiles);
            try {
                moSender.SendMail((SaveToSndFolder ? 1u : 0u), FromAddress, FromName, ToAdress, ToNames, CcAdress, CcNames, BccAdress, BccNames,
                    builder.MailHeaders.Subject, pcMessage, "IPM.Note", _strFileNames);
            } finally {
                GCommon.DeleteTemporaryFiles(aTemporaryFiles);
            }
        }

        /// <summary>
        /// Opens a session only when none exists, with the dialog flag and parent window from the
        /// base settings, and builds a sender on its handle.
        /// </summary>
        public void Connect() {
            LOG.Debug((GLogString)"GMAPIExSender - Connect ");
            if (moSession == null) {
                moSession = new GMS02Session("", MailProfile, ServerName, User, Pass, UseDialog, ParentWndHandle);
                moSender = new GMS02Sender(moSession);
            }
        }

        /// <summary>
        /// Closes and drops the session. The next Connect creates a new session and sender.
        /// </summary>
        public void Disconnect() {
            LOG.Debug((GLogString)"GMAPIExSender - Disconnect");
            if (moSession != null) {
                moSession.Disconnect();
                moSession.Dispose();
                moSession = null;
            }
        }

        public void Dispose() {
            LOG.Debug((GLogString)"GMAPIExSender - Dispose");
            Disconnect();
        }
    }
}
