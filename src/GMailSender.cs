using System;

using Telvovio.General;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Static entry point for sending mail. Every member delegates to GMailSenderCore, apart from
    /// the obsolete overload, which only throws.
    /// </summary>
    public static class GMailSender
    {

        private static readonly IGLogger LOG = GLogManager.CurrentClassLogger();

        /// <summary>
        /// This overload never writes the MIME to a file, because it passes
        /// GMimeToFileConfig.DontSave().
        /// </summary>
        public static void SendMail(GMimeBuilder mime, GMailSenderConfig sendCfg, GMailSignatureConfig signCfg, IGSessionInfo sessionInfo)
        {
            LOG.Debug($"SendMail 1 - SendMail");

            //nastavit default parametru:
            GMailSenderCore.SendMail(mime, sendCfg, signCfg, GMimeToFileConfig.DontSave(), sessionInfo);
     
            LOG.Debug($"SendMail 1 - END");
        }

        [Obsolete("Dne 6.9.2024 ukončena podpora volání. Přejděte na SendMail(mime, sendCfg, signCfg, sessionInfo)")]
        public static void SendMail(GMimeBuilder mime, GMailSenderConfig sendCfg, GMailSignatureConfig signCfg)
        {
            throw new NotSupportedException($"Dne 6.9.2024 ukončena podpora volání. Přejděte na SendMail(mime, sendCfg, signCfg, sessionInfo)");
        }

        public static void SendMail(GMimeBuilder mime, GMailSenderConfig sendCfg, GMailSignatureConfig signCfg, GMimeToFileConfig toFileConfig, IGSessionInfo sessionInfo)
        {
          GMailSenderCore.SendMail(mime, sendCfg, signCfg, toFileConfig, sessionInfo);
        }

        /// <summary>
        /// Vrací zprávu, případně podepsanou podle konfigurace signCfg.
        /// V momentě, kdy je signCfg==null nebo není nastaveno DoSignMail, není mail podepsán.
        /// </summary>
        /// <param name="mime"></param>
        /// <param name="signCfg"></param>
        /// <returns></returns>
        public static GMimeBuilder BuildMail(GMimeBuilder mime, GMailSignatureConfig signCfg)
        {
            // The mail is signed only when a config is given and DoSignMail is set. Otherwise the
            // same builder instance is returned unchanged.
            if (signCfg != null && signCfg.DoSignMail)
            {
                return CreateSmtpSignedMail(mime, signCfg);
            }
            return mime;
        }

        /// <summary>
        /// vytvoří v builderu podepsanou MIME strukturu smtp zprávy podle zadaného konfiguračního objektu.
        /// </summary>
        /// <param name="mime">objekt pro vytvoření MIME struktury zprávy</param>
        /// <param name="signCfg">konfigurace podepisování MIME struktury</param>
        /// <returns>vrací objekt GMimeBuilder s podepsanou zprávou</returns>
        public static GMimeBuilder CreateSmtpSignedMail(GMimeBuilder mime, GMailSignatureConfig signCfg)
        {
            return GMailSenderCore.CreateSmtpSignedMail(mime, signCfg);
        }
        /// <summary>
        /// <b>Doporučeno!</b>Vytvoří sender klienta podle zadané konfigurace <see cref="GMailSenderConfig"/> s možností dodatečné rekonfigurace.
        /// </summary>
        /// <seealso cref="GMailSenderConfig"/>
        /// <param name="config">Konfigurace GMailSenderu. PREFERUJTE TUTO METODU.</param>
        /// <param name="configure">zadaný delegát pro dodatečnou konfiguraci (může být null)</param>
        /// <returns></returns>
        public static IGSender CreateClientSender(GMailSenderConfig config, Action<IGSenderConfig> configure, IGSessionInfo sessionInfo)
        {
            // The configure delegate may be null. It gets the sender's configuration interface for
            // extra settings on top of config.
            return GMailSenderCore.CreateSender(config, configure, sessionInfo);
        }

        /// <summary>
        /// <b>Nedoporučeno - Nestandardní metoda!</b>Vrací sender pro MANUÁLNÍ POŠTOVNÍ KLIENT (MAPI). Není vhodnou metodou pro serverová odesílání e-mailů!
        /// </summary>
        /// <remarks><b>NEDOPORUČUJEME tuto metodu použít pro servisní služby, synchronizační služby a ostatní automatické služby. Doporučujeme
        /// používat CreateClientSender(GMailSenderConfig, ...).</b></remarks>
        /// <param name="mailInfo">Objekt s informacemi pro odeslání zprávy.</param>
        /// <param name="handle">Handle okna aktuální aplikace, ze které se odesílá zpráva.</param>
        /// <returns></returns>
        public static IGSender CreateClientSender(IGMailInfo mailInfo, IntPtr handle, IGSessionInfo sessionInfo)
        {
            // A warning is logged on every call, so MAPI client use shows up in the logs.
            LOG.Warn($"Používáte MAPI-klient-sender.");
            return GMailSenderCore.CreateClientSender(mailInfo, handle, sessionInfo);
        }
		
        /// <summary>
        /// <b>Doporučeno!</b>Vytvoří sender podle zadané konfigurace <see cref="GMailSenderConfig"/>
        /// </summary>
        /// <param name="config">Konfigurace GMailSenderu. PREFERUJTE TUTO METODU.</param>
        /// <param name="mimeBuilder">Objekt pro stavbu MIME.</param>
        /// <returns></returns>
        public static IGSender CreateSender(GMailSenderConfig config, GMimeBuilder mimeBuilder, IGSessionInfo sessionInfo)
        {
            return GMailSenderCore.CreateSender(config, mimeBuilder, sessionInfo);
        }
    }
}
