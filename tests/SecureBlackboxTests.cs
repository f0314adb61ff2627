/*
 * Integration tests that send mail through GMailSender and read mail through GReceiveSupport
 * against the loopback SMTP and POP3 servers, then check what those servers recorded. The
 * constructor registers the configuration and OAuth objects in GComponentCatalog, so system
 * parameters such as the TLS steps and the XOAuth host and port are read from systemConfiguration,
 * and tokens come from oauth. Being in the Host services collection, these tests do not run in
 * parallel with other tests of that collection. Verbs reduces each recorded command to its first
 * word, so arguments need no exact matching.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SBSMTPClient;
using SBSocketClient;
using Telvovio.General;
using Xunit;

namespace Telvovio.Support.Mail.Tests
{
    /// <summary>SecureBlackbox SMTP, XOAuth SMTP and POP3 with OAuth; these tests register the host's services.</summary>
    [Collection("Host services")]
    public class SecureBlackboxTests
    {
        /// <summary>
        /// One session object is shared by all tests and passed to each send call.
        /// </summary>
        private static readonly IGSessionInfo Session = new GStandaloneSessionInfo();
        private readonly GSystemConfigurationStandIn systemConfiguration = new GSystemConfigurationStandIn();
        private readonly GOAuthStandIn oauth = new GOAuthStandIn();

        public SecureBlackboxTests()
        {
            // xUnit creates a new instance for each test, so every test registers its own fresh
            // configuration and OAuth objects here before it runs.
            GComponentCatalog.Register<IGSystemConfiguration>(systemConfiguration);
            GComponentCatalog.Register<IGOAuthRuntime>(oauth);
            GComponentCatalog.Register<IGOAuthTokenProviderFactory>(oauth);
        }

        /// <summary>
        /// Every config uses profile1, the profile the OAuth tests take tokens for, and the
        /// server's own user and password, so authentication succeeds unless a test changes them.
        /// </summary>
        private static GMailSenderConfig Config(TestSmtpServer server, GMailSenderConfig.SenderTypeEnum type = GMailSenderConfig.SenderTypeEnum.SecureBlackBoxSMTP) =>
            new GMailSenderConfig(type, "profile1") { Server = "localhost", Port = server.Port, User = server.User, Password = server.Password };

        private static GMimeBuilder Mail(bool withTo = true)
        {
            var addresses = new GAddressList();
            addresses.AddFromAddress("", "adam@example.cz");
            if (withTo) addresses.AddToAddress("", "beta@example.cz");
            addresses.AddCcAddress("", "cyril@example.cz");
            addresses.AddBccAddress("", "dana@example.cz");
            // From, Cc and Bcc are always set; withTo false leaves out only the To address, which
            // the send path refuses.
            return GMimeBuildSupport.BuildMail(addresses, "SBB", "Text", "", (string[])null);
        }

        /// <summary>
        /// QUIT is filtered out so the expected sequences end with the commands of the mail
        /// transaction.
        /// </summary>
        private static string[] Verbs(TestSmtpServer server) => server.Commands.Select(c => c.Split(' ')[0]).Where(v => v != "QUIT").ToArray();

        [Fact]
        public void SecureBlackbox_SendsPlainWithAuthAndOverTlsFromTheFirstByte()
        {
            using (var server = new TestSmtpServer())
            {
                GMimeBuilder mime = Mail();
                GMailSender.SendMail(mime, Config(server), null, Session);

                var mail = Assert.Single(server.Mails);
                // The Bcc address is in the envelope (RCPT) together with To and Cc, and the data
                // must equal the builder's generated content exactly.
                Assert.Equal(new[] { "<beta@example.cz>", "<cyril@example.cz>", "<dana@example.cz>" }, mail.Recipients);
                Assert.Equal(mime.GenerateContent(true), mail.Data);
                // The two Base64 lines after AUTH are the client's answers to the server's LOGIN
                // prompts, which shows the LOGIN mechanism was chosen.
                Assert.Equal(new[] { "EHLO", "AUTH", "dXNlcg==", "c2VjcmV0", "MAIL", "RCPT", "RCPT", "RCPT", "DATA" }, Verbs(server));
            }
            // A certificate from an authority that nobody trusts: SBBSupport logs the reasons and it is refused.
            var untrusted = TestCertificates.Issue("CN=localhost", null, true, TestCertificates.CreateAuthority("CN=Untrusted CA"));
            // With ImplicitTls the server starts TLS at the first byte; the client's handshake
            // fails because the chain ends at an authority missing from the root store, and no
            // mail is stored.
            using (var server = new TestSmtpServer { ImplicitTls = untrusted })
            {
                GMailSenderConfig config = Config(server);
                config.UseSMTPSSL = true;
                Assert.Throws<System.Security.Authentication.AuthenticationException>(() => GMailSender.SendMail(Mail(), config, null, Session));
                Assert.Empty(server.Mails);
            }
        }

        [Fact]
        public void SecureBlackbox_FollowsTheTlsSteps()
        {
            // Each case sets gin_gms_tlsstep, or leaves it unset, and checks the command order:
            // with no setting, or with a list written with mixed case, spaces, empty items and an
            // unknown step, STARTTLS and a second EHLO come before AUTH, while "none,login" leaves
            // out both TLS and AUTH.
            foreach (var (steps, expected) in new[]
            {
                (null, new[] { "EHLO", "STARTTLS", "EHLO", "AUTH", "dXNlcg==", "c2VjcmV0", "MAIL" }),
                (" Start_TLS ,, LOGIN,unknown", new[] { "EHLO", "STARTTLS", "EHLO", "AUTH", "dXNlcg==", "c2VjcmV0", "MAIL" }),
                ("none,login", new[] { "EHLO", "MAIL" }),
            })
            {
                if (steps != null)
                    systemConfiguration.SetSystemParameter("gin_gms_tlsstep", steps);
                // StartTlsCertificate makes the server offer STARTTLS in its EHLO reply on
                // connections not yet under TLS.
                using var server = new TestSmtpServer { StartTlsCertificate = TestCertificates.Server };
                GMailSenderConfig config = Config(server);
                config.UseSMTPTLS = true;
                GMailSender.SendMail(Mail(), config, null, Session);
                Assert.Equal(expected, Verbs(server).Take(expected.Length));
                Assert.Single(server.Mails);
            }

            // Without UseSMTPTLS the client sends no STARTTLS, even though the server offers it
            // and the steps name start_tls.
            using (var server = new TestSmtpServer { StartTlsCertificate = TestCertificates.Server })
            {
                systemConfiguration.SetSystemParameter("gin_gms_tlsstep", "start_tls,login");
                GMailSender.SendMail(Mail(), Config(server), null, Session);
                Assert.DoesNotContain("STARTTLS", Verbs(server));
            }
        }

        [Fact]
        public void SecureBlackbox_RefusesMailsWithoutToAndUnreachableServers()
        {
            using (var server = new TestSmtpServer())
            {
                // The missing To is caught before any mail is stored, with a plain Exception and a
                // fixed message.
                var ex = Assert.Throws<Exception>(() => GMailSender.SendMail(Mail(false), Config(server), null, Session));
                Assert.Equal("No recipient address", ex.Message);
                Assert.Empty(server.Mails);

                GMailSenderConfig wrongPassword = Config(server);
                wrongPassword.Password = "other";
                // A wrong password gets a 535 reply, which surfaces as EElSMTPError.
                Assert.Throws<EElSMTPError>(() => GMailSender.SendMail(Mail(), wrongPassword, null, Session));
            }

            // Binding to port 0 and stopping at once gives a loopback port with no listener, so
            // the connection attempt is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var config = new GMailSenderConfig(GMailSenderConfig.SenderTypeEnum.SecureBlackBoxSMTP) { Server = "127.0.0.1", Port = port };
            var error = Assert.Throws<EElSocketClientError>(() => GMailSender.SendMail(Mail(), config, null, Session));
            Assert.Equal((int)SocketError.ConnectionRefused, error.ErrorCode);
        }

        [Fact]
        public void XOAuthSmtp_LogsInWithTheTokenAndInvalidatesARefusedOne()
        {
            // The server accepts XOAUTH2 only with the token oauth currently holds for profile1.
            using var server = new TestSmtpServer { ImplicitTls = TestCertificates.Server, Token = oauth.Token("profile1") };
            // For the XOAuth sender type the host and port come from these system parameters, and
            // config.Server is set to an invalid name so that using it would fail the test.
            systemConfiguration.SetSystemParameter("gin_gms_xoauth_smtp_server", "localhost");
            systemConfiguration.SetSystemParameter("gin_gms_xoauth_smtp_port", server.Port.ToString());
            var config = Config(server, GMailSenderConfig.SenderTypeEnum.XOAuth_Microsoft_Device);
            config.Server = "ignored.invalid";

            GMailSender.SendMail(Mail(), config, null, Session);

            Assert.Single(server.Mails);
            string auth = server.Commands.Single(c => c.StartsWith("AUTH"));
            Assert.Equal("AUTH XOAUTH2 " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user=user\u0001auth=Bearer " + server.Token + "\u0001\u0001")), auth);

            // Once the server's token changes, the old token is refused; the send throws and oauth
            // must then hold a different token for the profile, which shows the refused one was
            // invalidated.
            server.Token = "revoked";
            string refused = oauth.Token("profile1");
            Assert.Throws<EElSMTPError>(() => GMailSender.SendMail(Mail(), config, null, Session));
            Assert.NotEqual(refused, oauth.Token("profile1"));
        }

        [Fact]
        public void Pop3OAuth_AuthenticatesWithXOAuth2AndReadsTheMailbox()
        {
            // The POP3 OAuth receiver also takes host and port from system parameters, and its
            // first command must be AUTH XOAUTH2 with no USER or PASS before it.
            using var server = new TestPop3Server { ImplicitTls = TestCertificates.Server, Token = oauth.Token("profile1") };
            server.Add("u1", DecoderTests.UUMail);
            systemConfiguration.SetSystemParameter("gin_gms_xoauth_pop3_server", "localhost");
            systemConfiguration.SetSystemParameter("gin_gms_xoauth_pop3_port", server.Port.ToString());
            using IGReceiver receiver = GReceiveSupport.CreateReceiver(GReceiveSupport.ReceverTypeEnum.POP3_OAuth, "ignored.invalid", 0, server.User, "", "", false, false, "profile1");

            receiver.Connect();

            Assert.Equal("AUTH XOAUTH2", server.Commands[0]);
            Assert.Equal(1, receiver.Count);
            Assert.Equal("UU", receiver[0].MailHeaders.Subject);
        }
    }
}
