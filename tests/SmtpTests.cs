/*
 * Tests the SMTP sender against TestSmtpServer, which records each command line in Commands and
 * each accepted mail's sender, recipients and data in Mails. Config points a GMailSenderConfig at
 * the server, with or without its credentials, and Mail builds one message with To, Cc and Bcc
 * recipients. The tests cover authentication, the different sender factories, configuration from
 * parameters, implicit TLS, STARTTLS, size and recipient refusals, greeting fallbacks and
 * dot-stuffing.
 */
using System;
using System.Linq;
using System.Net.Mail;
using Telvovio.General;
using Xunit;

namespace Telvovio.Support.Mail.Tests
{
    public class SmtpTests
    {
        private static readonly IGSessionInfo Session = new GStandaloneSessionInfo();

        private static GMimeBuilder Mail()
        {
            var addresses = new GAddressList();
            addresses.AddFromAddress("Adam", "adam@example.cz");
            addresses.AddToAddress("Běta", "beta@example.cz");
            addresses.AddCcAddress("", "cyril@example.cz");
            addresses.AddBccAddress("", "dana@example.cz");
            return GMimeBuildSupport.BuildMail(addresses, "Předmět", "Text", "<b>HTML</b>", (string[])null);
        }

        /// <summary>
        /// Without credentials, User and Password are empty strings, which the greeting test uses
        /// to send without AUTH.
        /// </summary>
        private static GMailSenderConfig Config(TestSmtpServer server, bool credentials = true) =>
            new GMailSenderConfig(GMailSenderConfig.SenderTypeEnum.SMTP)
            {
                Server = "localhost",
                Port = server.Port,
                User = credentials ? server.User : "",
                Password = credentials ? server.Password : "",
            };

        [Fact]
        public void SendMail_AuthenticatesAndDeliversToEveryRecipient()
        {
            using var server = new TestSmtpServer();
            GMimeBuilder mime = Mail();

            GMailSender.SendMail(mime, Config(server), null, Session);

            // The first two commands are compared as sent; the next two are the AUTH LOGIN
            // replies, which travel base64-encoded and are decoded before they are compared with
            // the server's user and password.
            Assert.Equal(new[] { "EHLO", "AUTH LOGIN", server.User, server.Password }, server.Commands.Take(4).Select((c, i) => i < 2 ? c : System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(c))));
            var mail = Assert.Single(server.Mails);
            Assert.Equal("<adam@example.cz>", mail.From);
            // Envelope recipients come in To, Cc, Bcc order, so the blind copy is delivered too.
            Assert.Equal(new[] { "<beta@example.cz>", "<cyril@example.cz>", "<dana@example.cz>" }, mail.Recipients);
            // The wire data equals the generated content plus one CRLF.
            Assert.Equal(mime.GenerateContent(true) + "\r\n", mail.Data);
        }

        [Fact]
        public void Senders_FromEveryFactorySendOverSmtp()
        {
            using var server = new TestSmtpServer();
            using (IGSender sender = GMailSender.CreateSender(Config(server), Mail(), Session))
                sender.SendMimeMail(Mail());
            // The configurator overrides the recipients, so only eva is in the envelope even
            // though Mail() lists three addresses.
            using (IGSender sender = GMailSender.CreateClientSender(Config(server), c => c.ToAddress = new[] { "eva@example.cz" }, Session))
            {
                sender.FromAddress = "adam@example.cz";
                sender.SendMimeMail(Mail());
            }
            var info = new TestMailInfo { Method = Telvovio.General.GCommon.SendMailMethod.SMTP, Server = "localhost", Port = server.Port, From = new MailAddress("adam@example.cz"), User = server.User, Password = server.Password };
            info.To.Add("filip@example.cz");
            using (IGSender sender = GMailSender.CreateClientSender(info, IntPtr.Zero, Session))
                sender.SendMimeMail(Mail());
            using (IGSender sender = GSendSupport.CreateSender(info, IntPtr.Zero, Session))
                sender.SendMimeMail("Subject: raw\r\n\r\nraw text");

            Assert.Equal(4, server.Mails.Count);
            Assert.Equal(3, server.Mails[0].Recipients.Count);
            Assert.Equal(new[] { "<eva@example.cz>" }, server.Mails[1].Recipients);
            // Recipients taken from TestMailInfo are recorded without angle brackets, unlike those
            // from the other paths.
            Assert.Equal(new[] { "filip@example.cz" }, server.Mails[2].Recipients);
            // A raw string is sent as given, with a CRLF appended.
            Assert.Equal("Subject: raw\r\n\r\nraw text\r\n", server.Mails[3].Data);
        }

        [Fact]
        public void SendMail_DescribedByParameters()
        {
            using var server = new TestSmtpServer();
            var dnp = new GDnpParamsClass();
            dnp.AddParam(GPrm.C_COM_MAIL_INTERFACE, "SMTP");
            dnp.AddParam(GPrm.C_COM_SERVER, "127.0.0.1");
            dnp.AddParam(GPrm.C_COM_PORT, server.Port.ToString());
            dnp.AddParam(GPrm.C_COM_USER, server.User);
            dnp.AddParam(GPrm.C_COM_PASS, server.Password);
            dnp.AddParam(GPrm.C_SND_FROM_ADR, "adam@example.cz");
            dnp.AddParam(GPrm.C_SND_TO_ADRS, "beta@example.cz");
            dnp.AddParam(GPrm.C_SND_SUBJECT, "Parametry");
            dnp.AddParam(GPrm.C_SND_BODY, "Tělo");

            // Server, port, credentials, addresses, subject and body all come from the one
            // parameter set.
            GMailSender.SendMail(GMimeBuildSupport.BuildMailDnp(dnp), new GMailSenderConfig(dnp), new GMailSignatureConfig(dnp), Session);

            var decoded = new GMimeDecoder(Assert.Single(server.Mails).Data);
            Assert.Equal("Parametry", decoded.MailHeaders.Subject);
            Assert.Equal("Tělo", decoded.MailParts[0].StringData);
        }

        [Fact]
        public void SendMail_OverTlsFromTheFirstByte()
        {
            using var server = new TestSmtpServer { ImplicitTls = TestCertificates.Server };
            GMailSenderConfig config = Config(server);
            // The server speaks TLS from the moment of connection, so the sender must begin with a
            // TLS handshake.
            config.UseSMTPSSL = true;

            GMailSender.SendMail(Mail(), config, null, Session);

            Assert.Single(server.Mails);
        }

        [Fact]
        public void SendMail_UpgradesWithStartTlsAfterAGreetingOfSeveralLines()
        {
            // STARTTLS is expected whether UseSMTPTLS is false or true, because the server offers
            // it.
            foreach (bool tls in new[] { false, true })
            {
                using var server = new TestSmtpServer { StartTlsCertificate = TestCertificates.Server, MultiLineGreeting = true };
                GMailSenderConfig config = Config(server);
                config.UseSMTPTLS = tls;

                GMailSender.SendMail(Mail(), config, null, Session);

                // After STARTTLS the client greets again with EHLO, as SMTP requires, before it
                // authenticates.
                Assert.Equal(new[] { "EHLO", "STARTTLS", "EHLO", "AUTH LOGIN" }, server.Commands.Take(4));
                Assert.Single(server.Mails);
            }
        }

        [Fact]
        public void SendMail_RefusesLargeMailsAndRefusedRecipients()
        {
            using var server = new TestSmtpServer();
            GMailSenderConfig config = Config(server);
            config.MaxSize = 100;
            // The size check happens before connecting, so the server sees no command at all.
            Assert.Throws<GLargeMailException>(() => GMailSender.SendMail(Mail(), config, null, Session));
            Assert.Empty(server.Commands);

            server.RefusedRecipients.Add("cyril@example.cz");
            var ex = Assert.Throws<GException>(() => GMailSender.SendMail(Mail(), Config(server), null, Session));
            // The error names the refused recipient, and no mail is stored.
            Assert.Contains("<cyril@example.cz>", ex.Message);
            Assert.Empty(server.Mails);

            // The failed transaction drops its connection, so the next send starts a new session.
            using IGSender sender = GMailSender.CreateClientSender(Config(server), c => { c.FromAddress = "a@example.cz"; c.ToAddress = new[] { "cyril@example.cz" }; }, Session);
            Assert.Throws<GException>(() => sender.SendMimeMail("Subject: a\r\n\r\na"));
            server.RefusedRecipients.Clear();
            // Clearing Commands makes the EHLO check below count only the second send.
            server.Commands.Clear();
            sender.SendMimeMail("Subject: b\r\n\r\nb");
            Assert.Contains("EHLO", server.Commands);
        }

        [Fact]
        public void Greeting_FallsBackAfter501AndUsesHeloWithoutAuth()
        {
            string host = System.Net.Dns.GetHostName();
            using (var server = new TestSmtpServer())
            {
                server.RefusedNames.Add("bad.name");
                GMailSenderConfig config = Config(server);
                // Client sets the EHLO name; once the server refuses it, the sender retries with
                // the machine's host name.
                config.Client = "bad.name";
                GMailSender.SendMail(Mail(), config, null, Session);
                Assert.Equal(new[] { "EHLO bad.name", "EHLO " + host, "AUTH LOGIN" }, server.Commands.Take(3));
            }
            using (var server = new TestSmtpServer())
            {
                server.RefusedNames.Add("bad.name");
                // With AUTH PLAIN as the first advertised extension, the sender is expected, after
                // the two skipped commands, to fall back to HELO with each name and go on to MAIL
                // FROM without AUTH.
                server.Extensions[0] = "AUTH PLAIN";
                GMailSenderConfig config = Config(server);
                config.Client = "bad.name";
                GMailSender.SendMail(Mail(), config, null, Session);
                Assert.Equal(new[] { "HELO bad.name", "HELO " + host, "MAIL FROM: <adam@example.cz>" }, server.Commands.Skip(2).Take(3));
            }
            using (var server = new TestSmtpServer())
            {
                // The AUTH=LOGIN form of the extension must still lead to AUTH LOGIN.
                server.Extensions[0] = "AUTH=LOGIN";
                GMailSender.SendMail(Mail(), Config(server), null, Session);
                Assert.Equal(new[] { "EHLO", "AUTH LOGIN" }, server.Commands.Take(2));
            }
            using (var server = new TestSmtpServer())
            {
                server.RefusedNames.Add("");
                server.RefusedNames.Add(host);
                // Both the empty name and the host name are refused; with HeloErrorDisable,
                // Connect still succeeds after a plain HELO, while a send without that option
                // throws GException.
                using (IGSender sender = GMailSender.CreateClientSender(Config(server, false), c => c.HeloErrorDisable = true, Session))
                    sender.Connect();
                Assert.Equal("HELO", server.Commands[0]);
                Assert.Throws<GException>(() => GMailSender.SendMail(Mail(), Config(server, false), null, Session));
            }
        }

        [Fact]
        public void Data_IsDotStuffed()
        {
            using var server = new TestSmtpServer();
            using IGSender sender = GMailSender.CreateClientSender(Config(server, false), c => { c.FromAddress = "a@example.cz"; c.ToAddress = new[] { "b@example.cz" }; }, Session);

            // A line holding only "." would end DATA early, so leading dots are doubled on the
            // wire ("." becomes "..", "..two" becomes "...two") and the server strips one, which
            // gives back the original text.
            sender.SendMimeMail("Subject: dots\r\n\r\n.\r\n..two\r\nend");

            Assert.Equal("Subject: dots\r\n\r\n.\r\n..two\r\nend\r\n", Assert.Single(server.Mails).Data);
        }
    }
}
