using System;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Rozhraní pro sender
    /// </summary>
    public interface IGSender : IGSenderConfig, IDisposable
    {
        /// <summary>
        /// IGSender extends IGSenderConfig, so every sender exposes the full configuration
        /// alongside its connect and send methods.
        /// </summary>
        void Connect();
        void Disconnect();
        /// <summary>
        /// Accepts either finished MIME text or a builder.
        /// </summary>
        void SendMimeMail(string MailData);
        void SendMimeMail(GMimeBuilder builder);
    }

    /// <summary>
    /// Settings shared by SMTP and MAPI client senders. Several members apply to only one kind, as
    /// noted on each. The configure delegate of CreateClientSender receives this interface.
    /// </summary>
    public interface IGSenderConfig
    {
        string ServerName { get; set; }
        int ServerPort { get; set; }
        string MailProfile { get; set; }
        string LocalMachineName { get; set; }
        string FromAddress { get; set; }
        string FromName { get; set; }
        string[] ToAddress { get; set; }
        string[] ToNamess { get; set; }
        string[] CcAddress { get; set; }
        string[] CcNamess { get; set; }
        string[] BCcAddress { get; set; }
        string[] BCcNamess { get; set; }
        string User { get; set; }
        string Pass { get; set; }
        /// <summary>
        /// Volba zobrazení dialogu. Jen pro MAPI klient.
        /// </summary>
        uint UseDialog { get; set; }
        /// <summary>
        /// Handle rodičovského okna. Jen pro MAPI klient.
        /// </summary>
        IntPtr ParentWndHandle { get; set; }
        /// <summary>
        /// Zda pouzivat SMTP over SSL (secure connection). Jen pro SMTP sender (ne MAPI klient).
        /// <see cref="GMailSenderConfig.UseSMTPTLS"/>
        /// </summary>
        bool UseSMTPSSL { set; }
        /// <summary>
        /// Zda pouzivat SMTP over TLS (secure connection). Jen pro SMTP sender (ne MAPI klient).
        /// <see cref="GMailSenderConfig.UseSMTPSSL"/>
        /// </summary>
        bool UseSMTPTLS { set; }
        /// <summary>
        /// Nastavení maximální délky zprávy v bytech. Pro SMTP protokol.
        /// </summary>
        int MaxMailLength { set; }
        /// <summary>
        /// Uchování kopie MIME zprávy ve složce odeslané pošty i po odeslání.
        /// </summary>
        bool SaveToSndFolder { set; }
        /// <summary>
        /// Při sestavování příjemce/odesílatele přidá špičaté závorky kolem emailové adresy.
        /// </summary>
        bool AddBracketsToRecipAddress { set; }
        /// <summary>
        /// Potlačení chyby při odeslání HELO zprávy.
        /// </summary>
        bool HeloErrorDisable { get; set; }
    }
}
