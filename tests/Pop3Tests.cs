/*
 * Runs the POP3 receiver against a TestPop3Server on localhost. Server loads three mails with
 * UIDLs u1 to u3: DecoderTests.ClientMail, a mail from MimeBuildTests.BuildMail, and a mail whose
 * lines start with dots. The tests cover lookup by index, message ID and UIDL, raw content,
 * deletion that applies only after reconnecting, MaxCount, the parameter factory, implicit TLS,
 * the GMailsLoader tables, error replies, dropped connections, and inputs that are refused before
 * any command is sent.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Telvovio.Support.Mail.Tests
{
    public class Pop3Tests
    {
        /// <summary>
        /// The lines "." and "..two" have to travel with POP3 dot-stuffing and come back unchanged,
        /// which GetMessageContent(2) checks byte for byte.
        /// </summary>
        private const string DottedMail = "From: tecky@example.cz\r\nSubject: Dots\r\n\r\n.\r\n..two\r\nend\r\n";

        private static TestPop3Server Server(out string builtMail)
        {
            var server = new TestPop3Server();
            builtMail = MimeBuildTests.BuildMail(MimeBuildTests.TempFile("a.txt", "attachment")).GenerateContent(true);
            server.Add("u1", DecoderTests.ClientMail);
            server.Add("u2", builtMail);
            server.Add("u3", DottedMail);
            return server;
        }

        private static IGReceiver Receiver(TestPop3Server server) =>
            GReceiveSupport.CreateReceiver(GReceiveSupport.ReceverTypeEnum.POP3, "localhost", server.Port, server.User, server.Password, "", false, false);

        [Fact]
        public void Pop3_ReadsDecodesSavesAndDeletesMails()
        {
            using TestPop3Server server = Server(out string builtMail);
            using IGReceiver receiver = Receiver(server);
            var pop3 = (GPOP3Receiver)receiver;
            receiver.Connect();

            Assert.Equal(3, receiver.Count);
            Assert.Equal("Příliš žluťoučký kůň", receiver.MailHeaders(0).Subject);
            GMimeDecoder built = receiver[1];
            Assert.Equal("u2", built.UIDL);
            Assert.Equal("Text ěščř", built.MailParts[2].StringData);
            Assert.Equal("u1", receiver["<abc.123@example.cz>"].UIDL);
            // Raw content is compared as Latin-1 bytes, where each character maps to exactly one
            // byte.
            Assert.Equal(Encoding.Latin1.GetBytes(builtMail), pop3.GetMessageContent(1));
            Assert.Equal(Encoding.Latin1.GetBytes(DottedMail), pop3.GetMessageContent(2));
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".eml");
            // Saving writes the raw message to the file and returns its UIDL, its headers and
            // whether it is signed.
            Assert.True(pop3.SavePOP3Message(0, file, out string uidl, out GMailHeaders headers, out bool signed));
            Assert.Equal(("u1", "<abc.123@example.cz>", false), (uidl, headers.MessageID, signed));
            Assert.Equal(DecoderTests.ClientMail, File.ReadAllText(file, Encoding.Latin1));
            Assert.Equal("u3", pop3.GetUidl(2));
            // " U3 " still finds index 2, so IndexByUidl ignores surrounding spaces and case.
            Assert.Equal(2, pop3.IndexByUidl(" U3 "));

            Assert.True(receiver.Delete(1));
            Assert.True(receiver.Delete("<abc.123@example.cz>"));
            Assert.True(pop3.DeleteByUidl("u3"));
            Assert.False(pop3.DeleteByUidl("u9"));
            // Deleting all three messages and failing on the unknown u9 leave the server mailbox
            // at three, so deletions only take effect after Disconnect.
            Assert.Equal(3, server.Mailbox.Count);
            receiver.Disconnect();
            receiver.Connect();
            Assert.Equal(0, receiver.Count);
        }

        [Fact]
        public void Pop3_OtherFactoriesMaxCountAndTls()
        {
            using TestPop3Server server = Server(out _);
            using (IGReceiver receiver = Receiver(server))
            {
                // MaxCount caps Count at 2 even though the server holds three mails.
                receiver.MaxCount = 2;
                receiver.Connect();
                Assert.Equal(2, receiver.Count);
            }

            var dnp = new GDnpParamsClass();
            // Interface "1" selects the POP3 receiver.
            dnp.AddParam(GPrm.C_COM_MAIL_INTERFACE, "1");
            dnp.AddParam(GPrm.C_COM_SERVER, "127.0.0.1");
            dnp.AddParam(GPrm.C_COM_PORT, server.Port.ToString());
            dnp.AddParam(GPrm.C_COM_USER, server.User);
            dnp.AddParam(GPrm.C_COM_PASS, server.Password);
            using (IGReceiver receiver = GReceiverParams.CreateReceiver(dnp))
            {
                receiver.Connect();
                GMimeDecoder mail = receiver[0];
                // ParseReceiveMail copies the UIDL, sender, subject and body of the mail into the
                // C_REC_ parameters.
                dnp.ParseReceiveMail(mail);
                Assert.Equal("u1", dnp.GetParameter(GPrm.C_REC_UIDL, ""));
                Assert.Equal("jan@example.cz", dnp.GetParameter(GPrm.C_REC_FROM_ADR, ""));
                Assert.Equal("Příliš žluťoučký kůň", dnp.GetParameter(GPrm.C_REC_SUBJECT, ""));
                Assert.StartsWith("Dobrý den,", dnp.GetParameter(GPrm.C_REC_BODY, ""));
            }

            // The server speaks TLS from the first byte using the test certificate, and the
            // receiver reads the first mail over that connection.
            using var tlsServer = new TestPop3Server { ImplicitTls = TestCertificates.Server };
            tlsServer.Add("t1", DottedMail);
            using (GPOP3Receiver receiver = GPOP3Receiver.CreatePOP3Receiver("localhost", tlsServer.Port, tlsServer.User, tlsServer.Password, true, 0))
            {
                receiver.Connect();
                Assert.Equal("Dots", receiver[0].MailHeaders.Subject);
            }
        }

        [Fact]
        public void MailsLoader_FillsMailAndPartRows()
        {
            using TestPop3Server server = Server(out _);
            using IGReceiver receiver = Receiver(server);
            receiver.Connect();

            // Fills one row per mail and one row per part.
            GDSMailSet set = GMailsLoader.GetMailSet(receiver, true);

            Assert.Equal(3, set.GMailTable.Rows.Count);
            Assert.Equal(new object[] { "Příliš žluťoučký kůň", "Příliš žluťoučký kůň", "Dots" }, set.GMailTable.Rows.Cast<System.Data.DataRow>().Select(r => r["Subject"]));
            // ClientMail counts zero attachments even though it has an inline part row, so inline
            // parts are not counted as attachments.
            Assert.Equal(new[] { 0, 1, 0 }, set.GMailTable.Rows.Cast<System.Data.DataRow>().Select(r => (int)r["AttacheCount"]));
            Assert.Equal("a.txt", set.GMailTable.Rows[1]["AttacheNames"]);
            // The Hash column holds the Message-ID as ASCII, encoded in base64.
            Assert.Equal(Convert.ToBase64String(Encoding.ASCII.GetBytes("<abc.123@example.cz>")), set.GMailTable.Rows[0]["Hash"]);
            Assert.Equal(9, set.GMailPartTable.Rows.Count);
            var image = set.GMailPartTable.Rows[3];
            // Part row 3 belongs to mail 0, sits at index 3 under parent part 1, and is inline.
            Assert.Equal((0, 3, 1, true), ((int)image["IdMail"], (int)image["Index"], (int)image["ParentPart"], (bool)image["IsInline"]));
            Assert.Equal("iVBORw0KGgoAAAANSUhEUgAAAAE=", image["Data"]);
        }

        [Fact]
        public void Pop3_ServerRepliesAndErrors()
        {
            using TestPop3Server server = Server(out _);
            // LIST replies without a count, and UIDL fails for entry 2. The count still comes out
            // as 3 and index 2 is readable, but reading index 1 raises the UIDL error.
            server.ListWithoutCount = true;
            server.FailingUidl.Add(2);
            using (IGReceiver receiver = Receiver(server))
            {
                receiver.Connect();
                Assert.Equal(3, receiver.Count);
                Assert.Equal("Dots", receiver[2].MailHeaders.Subject);
                var ex = Assert.Throws<Exception>(() => receiver[1]);
                Assert.StartsWith("Wrong message : ERROR : Reply after command UIDL", ex.Message);
            }

            using (IGReceiver receiver = Receiver(server))
            {
                receiver.Pass = "wrong";
                var ex = Assert.Throws<Exception>(receiver.Connect);
                // The exception message includes the server's -ERR reply to PASS.
                Assert.Equal("ERROR : Reply after command PASS [-ERR [AUTH] Authentication failed.]", ex.Message);
            }

            // A connection dropped in the middle of a reply ends the read instead of spinning on it.
            foreach (string drop in new[] { "LIST", "RETR" })
            {
                using TestPop3Server dropping = Server(out _);
                dropping.DropAt = drop;
                using IGReceiver receiver = Receiver(dropping);
                // The read runs on a task, so a hang shows up as a timeout after 15 seconds
                // instead of blocking the run. The drop must surface as an IOException.
                var read = System.Threading.Tasks.Task.Run(() => Record.Exception(() => { receiver.Connect(); _ = receiver[0]; }));
                Assert.True(read.Wait(15000), drop);
                Assert.IsType<IOException>(read.Result);
            }

            server.Commands.Clear();
            // An empty host, a blank user and an empty password each fail at Connect.
            foreach (var (name, user, pass) in new[] { ("", "u", "p"), ("localhost", " ", "p"), ("localhost", "u", "") })
            {
                using IGReceiver receiver = GReceiveSupport.CreateReceiver(GReceiveSupport.ReceverTypeEnum.POP3, name, server.Port, user, pass, "", false, false);
                Assert.Throws<Exception>(receiver.Connect);
            }
            // Not one command reached the server, so all three inputs are refused before
            // connecting.
            Assert.Empty(server.Commands);
        }
    }
}
