using Telvovio.General;

using System.Linq;
using SBHTTPSClient;
using SBX509;
using SBCertValidator;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Podpora validace certifikátů v SecureBlackbox - neplatný certifikát se zaloguje i s důvodem.
    /// </summary>
    sealed class SBBSupport
    {
        /// <summary>
        /// incializuje event validace certifikátu u SBB - aby se v logu objevil důvod.
        /// </summary>
        /// <param name="module">IMAP/SMTP atp ...</param>
        /// <returns></returns>
        public static TSBCertificateValidateEvent SBB_OnCertificateValidate(string module, IGLogger logger)
        {
            // The handler only logs. It never changes Validity or Reason, so the decision
            // SecureBlackbox has already made stands.
            return (object Sender, TElX509Certificate X509Certificate, ref TSBCertificateValidity Validity, ref int Reason) =>
            {
                { //info kde se validuje (URL)
                    // "???" stays in the log for senders that are not HTTPS clients, for example
                    // other modules.
                    var authUrl = "???";
                    if (Sender is TElHTTPSClient c)
                    {
                        authUrl = c.RemoteHost;
                    }
                    logger.Info(@"SBB_OnCertificateValidate[{module}] url:{authUrl}, cert: {X509Certificate} is: {Validity}", module, authUrl, X509Certificate, Validity);
                }

                // A second validation runs only for certificates that did not come back as cvOk,
                // so valid ones add no extra work.
                bool validated = (Validity == TSBCertificateValidity.cvOk);
                if (!validated)
                {   //pokusit se namapovat důvod chyby
                    ValidateCertificate(X509Certificate, logger);
                }
            };
        }
        /// <summary>
        /// Na certifikátu vyvolá validaci pro zjištění důvodu, proč nebyl platný.
        /// </summary>
        /// <param name="x509Certificate"></param>
        /// <param name="logger"></param>
        static void ValidateCertificate(TElX509Certificate x509Certificate, IGLogger logger)
        {
            // A separate validator with its own logger. Its validity and reason results are
            // discarded, and only its log lines are used.
            var validator = new TElX509CertificateValidator
            {
                Logger = new TElX509CertificateValidatorLogger()
            };
            var validity = TSBCertificateValidity.cvInvalid;
            var reason = 0;
            validator.Validate(x509Certificate, ref validity, ref reason);
            //má log s důvody validace ...
            foreach (string logLine in validator.Logger.Log.Cast<string>())
            {
                // Every line from the validator's log is written as a warning.
                logger.Warn(logLine);
            }
        }
    }
}
