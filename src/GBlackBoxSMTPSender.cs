/*
 * Sends prepared MIME text over SMTP with an SBB TElSMTPClient. Connect either builds an OAuth
 * connection with an XOAUTH2 access token, or builds a plain client from the base-class
 * properties, opens it and runs the login steps listed in the gin_gms_tlsstep system parameter.
 * SendMimeMail(GMimeBuilder) renders the message and fills the To list when none is set. It then
 * hands off to SendMimeMail(string), which connects on demand, merges To, Cc and Bcc into one
 * envelope list and sends the bytes. The SmtpClient field is the shared connection. On failure,
 * the error is journaled, Disconnect closes the client and the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

using Telvovio.General;
using Telvovio.Security.Service;
using SBBaseClasses;
using SBCmdSSLClient;
using SBConstants;
using SBSimpleSSL;
using SBSMTPClient;
using SBSocketClient;
using SBSSLClient;
using SBSSLCommon;
using SBStringList;
using SBUtils;

namespace Telvovio.Support.Mail
{

    public sealed class GBlackBoxSMTPSender : GAbstractSender, IGSender, IGSenderConfig, IDisposable
    {
        private static readonly IGLogger Logger = GLogManager.CurrentClassLogger();
        private readonly GMailSenderConfig Cfg;
        /// <summary>
        /// Null while not connected; Disconnect resets it to null, and IsConnected treats null or
        /// disposed as disconnected.
        /// </summary>
        private TElSMTPClient SmtpClient;

        public override string ToString()
        {
            return GetType().Name;
        }

        /// <summary>
        /// These properties resolve the service from the component catalog on every access, not
        /// once.
        /// </summary>
        private static IGSystemConfiguration SystemConfiguration { get { return GComponentCatalog.Mediate<IGSystemConfiguration>(false); } }
        private static IGOAuthRuntime OAuthRuntime { get { return GComponentCatalog.Mediate<IGOAuthRuntime>(false); } }
        private static IGOAuthTokenProviderFactory TokenProviderFactory { get { return GComponentCatalog.Mediate<IGOAuthTokenProviderFactory>(false); } }
        /// <summary>
        /// Comma-separated list of post-open steps, read on every access. The default issues STARTTLS
        /// first and then logs in, so the credentials go over TLS.
        /// </summary>
        private static string gin_gms_tlsstep { get { return SystemConfiguration.GetSystemParameter("gin_gms_tlsstep", "start_tls,login"); } }

        #region ***   construction   ***

        public GBlackBoxSMTPSender(GMailSenderConfig cfg, IGSessionInfo sessionInfo)
            : base(sessionInfo)
        {
            // IxsOap is copied here so ConnectOAuth can select the token provider and OAuth
            // profile.
            Cfg = cfg;
            IxsOap = cfg.IxsOap;
            GSecServiceCommon.SbbInitialiseForMail();
        }

        #endregion

        public void Connect()
        {
            Logger.Debug("SBB-SMTP [Connect]");
            // Closing first means a repeated Connect replaces any previous client instead of
            // leaving it open.
            Disconnect();
            try
            {
                PrintConnectionInfo();

                // The OAuth path returns early. ConnectOAuth sets its own server, port and SSL
                // mode, so ServerName, ServerPort, UseSMTPSSL, UseSMTPTLS and gin_gms_tlsstep have
                // no effect here.
                if (GMailSenderCore.IsXOAuthType(Cfg))
                {
                    Logger.Warn("SBB-SMTP.OAuth support requested: [{provider}] - consider GraphAPI", Cfg.SenderType);
                    SmtpClient = ConnectOAuth();
                    return;
                }
                SmtpClient = new TElSMTPClient() { Username = User, Password = Pass };
                SmtpClient.Address = ServerName;
                SmtpClient.Port = ServerPort;
                SmtpClient.UseSSL = UseSMTPSSL;
                SmtpClient.Versions = 56;
                SmtpClient.AllowAuthentication = true;


                // When both flags are set, SSL wins and sbsmSSL is used. TLS alone selects
                // explicit TLS, and the start_tls login step then issues STARTTLS. The certificate
                // and TLS event handlers are attached only in these two cases.
                if (UseSMTPSSL || UseSMTPTLS)
                {
                    SmtpClient.SSLMode = UseSMTPSSL ? SBSSLCommon.TSBSSLMode.sbsmSSL : SBSSLCommon.TSBSSLMode.sbsmTLSExplicit;
                    SmtpClient.OnCertificateValidate += SBBSupport.SBB_OnCertificateValidate("SBB-SMTP", Logger);
                    SmtpClient.OnTLSEstablished += sender => Logger.Debug("SBB-SMTP.OnTLSEstablished");
                }
                else
                {
                    Logger.Warn("SMTP is used using an insecure protocol. Security risk.");
                }


                var sw = Stopwatch.StartNew();
                SmtpClient.Open();
                sw.Stop();
                Logger.Debug("  - Call (smtpClient.Open)[{Secs}]s - {LastReply}", sw.Elapsed.TotalSeconds, SmtpClient.LastReply);


                // Login steps run only after Open succeeds. With the default "start_tls,login" and
                // UseSMTPTLS true, STARTTLS comes before authentication.
                ExecuteLoginSteps();
            }
            catch (EElSocketClientError err)
            {
                Logger.Error(err, "SBB EElSocketClientError");
                // The socket's own error code is recorded as the external result in the journal.
                JournalError(err, err.ErrorCode);
                Disconnect();
                // 2806101643: Ubytek navaznosti chyby "SBB EElSocketClientError"
                //
                //   Log puvodnich chyb napr.:
                // 2806101642.d:Error [73]: BaseSocket::Connect(): The following error occurred (78): This operation timed out.
                // 2806101642.d:Information [73]: Connected to port 587 SMTP server 127.0.0.1.
                // 2806101642.d:Error [73]: SBB Exception -> 
                //   System.TypeInitializationException: EElSocketClientError: ::Open():100049 
                //   The SSL session has timed out during connection establishment.
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SBB Exception");
                JournalError(ex, 0);
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Print all "relevant" connection parameters.
        /// </summary>
        private void PrintConnectionInfo()
        {
            Logger.Debug("SBB-SMTP.Username = {User}", User ?? "<NULL>");
            Logger.Debug("SBB-SMTP.Password = {Pass}", (Pass == null) ? "<NULL>" : "len:" + Pass.Length);
            Logger.Debug("SBB-SMTP.Address = {ServerName}", ServerName ?? "<NULL>");
            Logger.Debug("SBB-SMTP.Port = {ServerPort}", ServerPort);
            Logger.Debug("SBB-SMTP.gin_gms_tlsstep = {gin_gms_tlsstep}", gin_gms_tlsstep);
            Logger.Debug("SBB-SMTP.UseSSL = {UseSMTPSSL}", UseSMTPSSL);
            Logger.Debug("SBB-SMTP.UseTSL = {UseSMTPTLS}", UseSMTPTLS);
            Logger.Debug("SBB-SMTP.LocalMachineName = {LocalMachineName}", LocalMachineName ?? "<NULL>");
            Logger.Debug("SBB-SMTP.XOAuth = {IsXOAuth}", Cfg.IsXOAuth ? "Yes" : "No");
            Logger.Debug("SBB-SMTP.GServicePointManager48 = {SecurityProtocol}", GServicePointManager48.SecurityProtocol);
        }

        /// <summary>
        /// Steps run in the order listed. "none" stops at once and skips all later steps, and
        /// unknown names are ignored. For example, "login" alone authenticates without STARTTLS,
        /// and "start_tls" with UseSMTPTLS false only logs a warning and moves on to the next step.
        /// </summary>
        private void ExecuteLoginSteps()
        {
            // gin_gms_tlsstep = start_tls,login
            foreach (string smtpStep in GetSmtpTlsLoginSteps())
            {
                switch (smtpStep)
                {
                    case "none":
                        Logger.Debug("  - gin_gms_tlsstep.(none)");
                        return;
                    case "login":
                        Logger.Debug("  - gin_gms_tlsstep.(login)");
                        SmtpClient.Login();
                        break;
                    case "start_tls":
                        if (UseSMTPTLS)
                        {
                            SmtpClient.StartTLS();
                            Logger.Debug("  - gin_gms_tlsstep.(start_tls)");
                        }
                        else
                        {
                            Logger.Warn("  - gin_gms_tlsstep.(start_tls) UseSMTPTLS=FALSE!");
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// RemoveEmptyEntries runs before Trim, so " Start_TLS , LOGIN," yields start_tls and
        /// login. An entry made only of spaces, as in "login, ,none", becomes an empty string that
        /// ExecuteLoginSteps ignores.
        /// </summary>
        IEnumerable<string> GetSmtpTlsLoginSteps()
        {
            return gin_gms_tlsstep.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(smtpStep => smtpStep.Trim()).Select(smtpStep => smtpStep.ToLower());
        }

        /// <summary>
        /// Order: negotiate the token, resolve host and port from the profile, open the connection,
        /// select XOAUTH2 with priority 1000, issue STARTTLS, then log in with the token as the
        /// password. An SMTP error at login invalidates the token in the token storage before
        /// rethrowing, and Connect's catch then journals the error.
        /// </summary>
        private TElSMTPClient ConnectOAuth()
        {
            var tokenProvider = TokenProviderFactory.CreateByProfile(OAuthService.MailSMTP, IxsOap);
            OAuthTokenSecret accessToken = tokenProvider.NegotiateAccessToken();
            Logger.Debug("Got valid access token: [{accessToken}]", accessToken);

            var serverAddressAndPort = GetServerAddressAndPort(OAuthRuntime.LoadProfile(IxsOap));

            var smtp = new TElSMTPClient
            {
                SSLMode = SBSSLCommon.TSBSSLMode.sbsmSSL,
                Address = serverAddressAndPort.Item1,
                Port = serverAddressAndPort.Item2,
                UseSSL = true,
                Username = Cfg.User,
                Password = accessToken.Secret,
            };
            smtp.OnCertificateValidate += SBBSupport.SBB_OnCertificateValidate("XOAuth-HTTPClient.SMTP(SMTP)", Logger);
            smtp.Open();
            smtp.set_SASLMechanism("XOAUTH2", true);
            smtp.set_SASLMechanismPriorities("XOAUTH2", 1000);
            smtp.StartTLS();
            try
            {
                smtp.Login();
            }
            catch (EElSMTPError ex)
            {
                Logger.Error(ex, "Cannot connect ");
                OAuthRuntime.TokenStorage.InvalidateToken(accessToken);
                throw;
            }

            return smtp;
        }

        /// <summary>
        /// Only the Microsoft provider is handled; any other provider throws
        /// NotImplementedException. The port goes through int.Parse, so a non-numeric parameter
        /// throws FormatException.
        /// </summary>
        private Tuple<string, int> GetServerAddressAndPort(IGOAuthProfile config)
        {
            if (config.ServiceProvider == OAuthServiceProvider.Microsoft)
            {
                // The host and port are system parameters that default to Microsoft's server.
                return new Tuple<string, int>(SystemConfiguration.GetSystemParameter("gin_gms_xoauth_smtp_server", "smtp.office365.com"),
                    int.Parse(SystemConfiguration.GetSystemParameter("gin_gms_xoauth_smtp_port", "587")));
            }

            throw new NotImplementedException(String.Format("XOAuth mail for: {0} is not implemented", config.ServiceProvider));
        }

        /// <summary>
        /// Errors from Close or Dispose are logged and not rethrown, so callers that disconnect
        /// inside a catch block still rethrow their original exception.
        /// </summary>
        public void Disconnect()
        {
            Logger.Debug("SBB-SMTP [Disconnect]");
            if (IsConnected())
            {
                Logger.Debug("    IsConnected = true");
                try
                {
                    Logger.Debug("    Call : Close, Dispose and set to null");
                    SmtpClient.Close(false);
                    SmtpClient.Dispose();
                    SmtpClient = null;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "SBB-Disconnect error: ");
                }
            }
            else
            {
                Logger.Debug("    IsConnected = false");
            }
        }

        /// <summary>
        /// The message is rendered before recipients are checked. Only To is taken from the
        /// builder, and only when ToAddress is null or empty; Cc and Bcc stay as set.
        /// </summary>
        public void SendMimeMail(GMimeBuilder builder)
        {
            Logger.Debug("SBB-SMTP [SendMimeMail(GMimeBuilder builder)]");
            string mailAsText = builder.GenerateContent(true);
            if (ToAddress == null)
            {
                FillEmptyRecipients(builder);
            }
            else if (ToAddress.Length == 0)
            {
                FillEmptyRecipients(builder);
            }
            SendMimeMail(mailAsText);
        }

        /// <summary>
        /// A message with only Cc or Bcc recipients is rejected, because the empty check runs
        /// before Cc and Bcc are added to the envelope list.
        /// </summary>
        public void SendMimeMail(string MailData)
        {
            Logger.Debug("SBB-SMTP [SendMimeMail(string MailData)]");
            if (!IsConnected())
            {
                Logger.Debug("    - IsConnected = false - then call Connect");
                Connect();
            }
            else
            {
                Logger.Debug("    - IsConnected = true");
            }
            try
            {
                // TO, CC, BCC
                Logger.Debug("    - Fill address : TO + CC + BCC");
                TElStringList taddress = new TElStringList();
                if (ToAddress != null && ToAddress.Length > 0)
                {
                    foreach (string toaddr in ToAddress)
                    {
                        taddress.Add(toaddr);
                        Logger.Debug("    - Fill address TO: " + toaddr);
                    }
                }
                if (taddress.Count == 0)
                {
                    Logger.Debug("    - No recipient address - raise exception");
                    // The exception is thrown inside the try, so it is journaled, the connection
                    // is closed and the exception is rethrown like a send failure.
                    throw new Exception("No recipient address");
                }
                if (CcAddress != null && CcAddress.Length > 0)
                {
                    foreach (string ccaddr in CcAddress)
                    {
                        taddress.Add(ccaddr);
                        Logger.Debug("    - Fill address CC: " + ccaddr);
                    }
                }
                if (BCcAddress != null && BCcAddress.Length > 0)
                {
                    foreach (string bccaddr in BCcAddress)
                    {
                        taddress.Add(bccaddr);
                        Logger.Debug("    - Fill address BCC: " + bccaddr);
                    }
                }

                // DATA of MAIL
                Logger.Debug("    - Mail data to buffer");
                // Encoding.ASCII turns every character above 127 into '?', so MailData must
                // already be ASCII text.
                byte[] dataOfMail = Encoding.ASCII.GetBytes(MailData);

                Logger.Debug("****************************************************************");
                Logger.Debug("MailData-MAIL");
                Logger.Debug(MailData);
                Logger.Debug("MailData-MAIL");
                Logger.Debug("****************************************************************");


                Logger.Debug("    - Buffer to MemoryStream");
                using (var buffermailforsmtp = new System.IO.MemoryStream())
                {
                    // odesilani pozuji buffer
                    buffermailforsmtp.Write(dataOfMail, 0, dataOfMail.Length);
                    // Write leaves the position at the end; without rewinding, Send would read
                    // from the end of the stream.
                    buffermailforsmtp.Seek(0, System.IO.SeekOrigin.Begin);

                    Logger.Debug("Call (smtpClient.Send.START)");
                    SmtpClient.Send(FromAddress, taddress, buffermailforsmtp);
                    // The journal records success only after Send returns, with the server's last
                    // reply as the status.
                    JournalOk(SmtpClient.LastReply);
                    Logger.Debug("Call (smtpClient.Send.STOP)");
                }
            }
            catch (Exception ex)
            {
                JournalError(ex, 0);
                Logger.Error(ex, "EXCEPTION : ");
                if (ex.InnerException != null)
                {
                    Logger.Debug("INNEREXCEPTION : " + ex.InnerException.Message);
                }
                // Dropping the client after a failure makes the next send reconnect through the
                // IsConnected check.
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// This checks only that the client object exists and is not disposed; it does not query
        /// the socket.
        /// </summary>
        private bool IsConnected()
        {
            if (SmtpClient == null)
            {
                return false;
            }
            if (SmtpClient.IsDisposed)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        public void Dispose()
        {
            Disconnect();
        }
    }
}
