/*
 * Base class for mail senders. The constructor gets a journal writer from the component catalog
 * and creates a mail journal ID from the session. Derived senders then report each send result
 * through JournalOk and JournalError. If any step of that setup throws, both journal fields stay
 * null and the failure is only logged, so later journal calls write log entries but no journal
 * records. Public properties carry the server, credential and recipient settings that subclasses
 * read when sending.
 */
using System;
using Telvovio.General;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.Support.Mail
{

    public abstract class GAbstractSender
    {

        #region ***   members   ***
        private static readonly IGLogger Logger = GLogManager.CurrentClassLogger();

        protected readonly IGExternalLogicJournalID JournalID;
        private readonly IGExternalLogicJournalWriter JournalWriter;
        /// <summary>
        /// Set by derived classes. The SMTP sender copies it from its config and uses it to pick
        /// the OAuth token provider and profile.
        /// </summary>
        protected GString IxsOap;
        #endregion

        #region ***   construction   ***
        protected GAbstractSender(IGSessionInfo sessionInfo)
        {
            // The null check is inside the try, so a null session does not escape the constructor:
            // the exception is caught, logged, and the object is built without a journal.
            try
            {
                if (sessionInfo == null)
                {
                    throw new GArgumentException(24200056, GResources.GetResourceText(24201038));
                }
                // A standalone session is not rejected; it only produces a warning, and journal
                // setup still runs.
                var standalone = sessionInfo as GStandaloneSessionInfo;
                if (standalone != null)
                {
                    Logger.Warn("Je použit standalone způsob inicializace mail knihovny - není zaručena plná funkcionalita.");
                }
                JournalWriter = GComponentCatalog.Mediate<IGExternalLogicJournalWriter>(false);
                JournalID = JournalWriter.CreateMailJournalID(sessionInfo);
            }
            catch (Exception ex)
            {
                // Both fields are reset because the writer may already be set when
                // CreateMailJournalID throws; leaving JournalWriter null makes JournalError and
                // JournalOk skip the journal.
                JournalWriter = null;
                JournalID = null;
                Logger.Error(ex, $"Modul pravděpodobně volá [{GetType().Name}] z klienta!");
            }
        }
        #endregion

        #region ***   private and protected   ***
        /// <summary>
        /// vysledek_ext is passed to the journal as the external result code. The SMTP sender
        /// passes the socket error code, or 0 for other failures.
        /// </summary>
        protected void JournalError(Exception ex, int vysledek_ext = 0)
        {
            Logger.Error(ex, $"Chyba při odesílání mailu - vysledek_ext={vysledek_ext}");
            JournalWriter?.Error(JournalID, vysledek_ext, ex.ToString());
        }
        /// <summary>
        /// The SMTP sender passes the server's last reply as the status.
        /// </summary>
        protected void JournalOk(string status = "")
        {
            JournalWriter?.OK(JournalID, 0, status);
        }
        #endregion

        #region ***   properties    ***
        public string ServerName { get; set; }
        public int ServerPort { get; set; }
        public string User { get; set; }
        public string Pass { get; set; }
        public virtual string MailProfile { get; set; }
        public string LocalMachineName { get; set; }
        public bool HeloErrorDisable { get; set; }
        public bool UseSMTPSSL { get; set; }
        public bool UseSMTPTLS { get; set; }

        public string FromName { get; set; }
        public string FromAddress { get; set; }
        public string[] ToAddress { get; set; }
        public string[] ToNamess { get; set; }
        public string[] CcAddress { get; set; }
        public string[] CcNamess { get; set; }
        public string[] BCcAddress { get; set; }
        public string[] BCcNamess { get; set; }

        public uint UseDialog { get; set; }
        public IntPtr ParentWndHandle { get; set; }
        public bool SaveToSndFolder { get; set; }
        public int MaxMailLength { get; set; }
        public virtual bool AddBracketsToRecipAddress { get; set; }

        #endregion

        #region ***   public   ***
        /// <summary>
        /// ToAddress and ToNamess are replaced only when the builder has at least one To entry;
        /// otherwise they keep their current values, which may be null. Both arrays are parallel by
        /// index, so the second To entry lands at index 1 in each.
        /// </summary>
        public void FillEmptyRecipients(GMimeBuilder builder)
        {
            if (builder.MailHeaders.To.Count > 0)
            {
                ToAddress = new string[builder.MailHeaders.To.Count];
                ToNamess = new string[builder.MailHeaders.To.Count];
                for (int i = 0; i < builder.MailHeaders.To.Count; i++)
                {
                    ToAddress[i] = builder.MailHeaders.To[i].Address;
                    ToNamess[i] = builder.MailHeaders.To[i].Name;
                }
            }
        }
        #endregion
    }
}
