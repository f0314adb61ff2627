/*
 * Tests sending and reading mail through SimpleMapi against a TestMapiStore whose profiles share
 * the password "secret". Config builds the sender settings for a profile, Mail builds a message
 * addressed by profile, and Receiver opens a MAPI receiver for a profile. The first test sends
 * from one profile to others and checks headers, attachments, unread filtering, marking, count
 * limits and deletion on the receiving side. The second checks what the sender refuses and how a
 * wrong receiver password behaves.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Telvovio.General;
using Xunit;

namespace Telvovio.Support.Mail.Tests
{
    public class SimpleMapiTests
    {
        private static readonly IGSessionInfo Session = new GStandaloneSessionInfo();

        private static GMailSenderConfig Config(string profile) =>
            new GMailSenderConfig(GMailSenderConfig.SenderTypeEnum.SimpleMapi) { MapiProfile = profile, Password = "secret" };

        /// <summary>
        /// Each address comes from TestMapiStore.Address for its profile; the body is "Tělo " plus
        /// the subject, and a null cc adds no Cc entry.
        /// </summary>
        internal static GMimeBuilder Mail(string from, string to, string cc, string subject, params string[] files)
        {
            var addresses = new GAddressList();
            addresses.AddFromAddress("Odesílatel", TestMapiStore.Address(from));
            addresses.AddToAddress("Příjemce", TestMapiStore.Address(to));
            if (cc != null) addresses.AddCcAddress("Kopie", TestMapiStore.Address(cc));
            return GMimeBuildSupport.BuildMail(addresses, subject, "Tělo " + subject, "", files);
        }

        private static GSimpleMAPIReceiver Receiver(string profile, bool unreadOnly = false) =>
            (GSimpleMAPIReceiver)GReceiveSupport.CreateReceiver(GReceiveSupport.ReceverTypeEnum.MAPI, "", 0, "", "secret", profile, unreadOnly, false);

        [Fact]
        public void SimpleMapi_SendsToAndCcAndTheRecipientReadsMarksAndDeletes()
        {
            using var store = new TestMapiStore();
            string a = store.AddProfile("secret"), b = store.AddProfile("secret"), c = store.AddProfile("secret"), d = store.AddProfile("secret");
            string first = MimeBuildTests.TempFile("first.txt", "první příloha"), second = MimeBuildTests.TempFile("second.bin", "second");

            GMimeBuilder withBcc = Mail(a, b, c, "Dvě přílohy", first, second);
            // d is added only as a blind copy, and its delivery is checked at the end.
            withBcc.MailHeaders.BCC.Add("Skrytá", TestMapiStore.Address(d));
            GMailSender.SendMail(withBcc, Config(a), null, Session);
            GMailSender.SendMail(Mail(a, b, null, "Druhá"), Config(a), null, Session);

            using (GSimpleMAPIReceiver inbox = Receiver(b))
            {
                inbox.Connect();
                Assert.Equal(2, inbox.Count);
                GMailHeaders headers = inbox.MailHeaders(0);
                Assert.Equal(("Odesílatel", TestMapiStore.Address(a), "Dvě přílohy"), (headers.From.Name, headers.From.Address, headers.Subject));
                Assert.Equal((TestMapiStore.Address(b), "Příjemce"), (headers.To[0].Address, headers.To[0].Name));
                Assert.Equal(TestMapiStore.Address(c), Assert.Single(headers.CC.ToMailAddressCollection()).Address);
                GMimeDecoder mail = inbox[0];
                Assert.Equal("Tělo Dvě přílohy", mail.MailParts[0].StringData);
                Assert.Equal(new[] { "first.txt", "second.bin" }, new[] { mail.MailParts[1].PartName, mail.MailParts[2].PartName });
                string saved = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
                mail.MailParts[1].SaveToFile(saved);
                Assert.Equal("první příloha", File.ReadAllText(saved));
            }
            using (GSimpleMAPIReceiver inbox = Receiver(b, true))
            {
                inbox.Connect();
                // Only the second mail is expected as unread: the first was opened through the
                // indexer in the block above, while the second was not.
                Assert.Equal("Druhá", inbox.MailHeaders(Assert.Single(Enumerable.Range(0, inbox.Count))).Subject);
                inbox.MarkAsReaded(0);
                inbox.Connect();
                Assert.Equal(0, inbox.Count);
            }
            using (GSimpleMAPIReceiver inbox = Receiver(b))
            {
                // MaxCount 1 caps the list at one mail, and 0 lifts the cap, because the next
                // steps need both mails.
                inbox.MaxCount = 1;
                inbox.Connect();
                Assert.Equal(1, inbox.Count);
                inbox.MaxCount = 0;
                inbox.Connect();
                Assert.Equal("Dvě přílohy", inbox[0].MailHeaders.Subject);
                Assert.True(inbox.Delete(0));
                // After Delete(0) and before a new Connect, index 1 still names "Druhá", so
                // deletion does not shift indexes; that mail is also reachable by its MessageID.
                Assert.Equal("Druhá", inbox[inbox.MailHeaders(1).MessageID].MailHeaders.Subject);
                Assert.True(inbox.Delete(inbox.MailHeaders(1).MessageID));
                inbox.Connect();
                Assert.Equal(0, inbox.Count);
            }

            // Attachments of the same name keep their own contents.
            GMimeBuilder sameNames = Mail(a, c, null, "Stejná jména");
            // Both attachments are named same.txt but hold different bytes, and neither may
            // overwrite the other.
            foreach (string text in new[] { "jedna", "dvě" })
            {
                var part = new GPart(GCommon.PartType.attach, "same.txt");
                part.AddData(Encoding.UTF8.GetBytes(text));
                sameNames.AddPart(part);
            }
            GMailSender.SendMail(sameNames, Config(a), null, Session);

            var dnp = new GDnpParamsClass();
            // Interface "2", with the server set to profile c, is expected to make GReceiverParams
            // build a MAPI receiver for that profile.
            dnp.AddParam(GPrm.C_COM_MAIL_INTERFACE, "2");
            dnp.AddParam(GPrm.C_COM_SERVER, c);
            dnp.AddParam(GPrm.C_COM_PASS, "secret");
            using (IGReceiver copy = GReceiverParams.CreateReceiver(dnp))
            {
                copy.Connect();
                // c got the Cc copy first and the same-names mail second.
                Assert.Equal("Dvě přílohy", copy[0].MailHeaders.Subject);
                GMimeDecoder received = copy[1];
                // Each part is saved to its own temp file and read back, and the expected order is
                // the order of AddPart.
                Assert.Equal(new[] { "jedna", "dvě" }, new[] { 1, 2 }.Select(i =>
                {
                    string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
                    received.MailParts[i].SaveToFile(file);
                    return File.ReadAllText(file);
                }));
            }
            using (GSimpleMAPIReceiver blind = Receiver(d))
            {
                blind.Connect();
                Assert.Equal("Dvě přílohy", blind.MailHeaders(0).Subject);
            }
        }

        [Fact]
        public void SimpleMapi_RefusesSignedAndLargeMailsAndWrongPasswords()
        {
            using var store = new TestMapiStore();
            string a = store.AddProfile("secret"), b = store.AddProfile("secret");

            var sign = new GMailSignatureConfig { DoSignMail = true };
            // A signature config alone, with no certificate, is enough for SimpleMapi to refuse
            // the send.
            Assert.Throws<NotSupportedException>(() => GMailSender.SendMail(Mail(a, b, null, "signed"), Config(a), sign, Session));
            GMimeBuilder signedBuilder = Mail(a, b, null, "signed");
            signedBuilder.AddPart(new GPart(GCommon.PartType.signature));
            // A mail that already holds a signature part is refused as well, even with no
            // signature config.
            Assert.Throws<NotSupportedException>(() => GMailSender.SendMail(signedBuilder, Config(a), null, Session));
            GMailSenderConfig small = Config(a);
            small.MaxSize = 1000;
            // The 2000-character attachment alone exceeds MaxSize 1000.
            Assert.Throws<GException>(() => GMailSender.SendMail(Mail(a, b, null, "large", MimeBuildTests.TempFile("big.txt", new string('x', 2000))), small, null, Session));
            GMailSenderConfig wrong = Config(a);
            wrong.Password = "wrong";
            Assert.Throws<Exception>(() => GMailSender.SendMail(Mail(a, b, null, "wrong"), wrong, null, Session));

            using GSimpleMAPIReceiver inbox = Receiver(b);
            inbox.Pass = "wrong";
            // A wrong password does not throw on Connect; it only leaves Connected false.
            inbox.Connect();
            Assert.False(inbox.Connected);
            inbox.Pass = "secret";
            inbox.Connect();
            // After Pass is corrected, the same receiver connects, and b is empty because every
            // send above failed.
            Assert.Equal(0, inbox.Count);
        }
    }
}
