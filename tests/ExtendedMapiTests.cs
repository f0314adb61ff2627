/*
 * Drives the ExMapi mail path from end to end against a TestMapiStore, which keeps one folder per
 * profile under TestMapiStore.Root. Each test builds a fresh store with two profiles that share
 * one password. It sends through GMailSender, a client sender, a GMS02Sender or a parameter set,
 * then reads the recipient profile back through a receiver. The checks cover headers, bodies,
 * attachments, MAPI flags, deletion by index and by message ID, decoding of a signed attachment,
 * the address book, a wrong password and the MaxSize limit. The static Session and the Config,
 * Mail and Inbox helpers are shared by all three tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using Telvovio.General;
using Xunit;

namespace Telvovio.Support.Mail.Tests
{
    public class ExtendedMapiTests
    {
        private static readonly IGSessionInfo Session = new GStandaloneSessionInfo();

        /// <summary>
        /// The password must equal the one passed to AddProfile, because the session test shows
        /// that a wrong password fails on connect.
        /// </summary>
        private static GMailSenderConfig Config(string profile) =>
            new GMailSenderConfig(GMailSenderConfig.SenderTypeEnum.ExMapi) { MapiProfile = profile, Password = "secret" };

        /// <summary>
        /// Passes null in the slot between the recipient and the subject of SimpleMapiTests.Mail.
        /// </summary>
        private static GMimeBuilder Mail(string from, string to, string subject, params string[] files) =>
            SimpleMapiTests.Mail(from, to, null, subject, files);

        /// <summary>
        /// For ExMapi only the password and the profile are filled in, and the server, port and
        /// user arguments are left empty.
        /// </summary>
        private static IGReceiver Inbox(string profile) =>
            GReceiveSupport.CreateReceiver(GReceiveSupport.ReceverTypeEnum.ExMapi, "", 0, "", "secret", profile, false, false);

        [Fact]
        public void ExMapi_SendsWithAttachmentsAndTheRecipientReadsSavesAndDeletes()
        {
            // Disposing the store at the end of the method ends its lifetime together with the
            // test.
            using var store = new TestMapiStore();
            string a = store.AddProfile("secret"), b = store.AddProfile("secret");
            string first = MimeBuildTests.TempFile("first.txt", "první"), second = MimeBuildTests.TempFile("second.txt", "druhá");

            GMailSender.SendMail(Mail(a, b, "Dvě přílohy", first, second), Config(a), null, Session);
            // The client path takes its settings from TestMailInfo, not from GMailSenderConfig, so
            // From and To are given as the store addresses of the two profiles.
            var info = new TestMailInfo { Method = Telvovio.General.GCommon.SendMailMethod.ExMapi, Profile = a, From = new MailAddress(TestMapiStore.Address(a)), Password = "secret" };
            info.To.Add(TestMapiStore.Address(b));
            using (IGSender sender = GMailSender.CreateClientSender(info, IntPtr.Zero, Session))
                sender.SendMimeMail(Mail(a, b, "Klient"));

            using (IGReceiver inbox = Inbox(b))
            {
                inbox.Connect();
                // Two mails arrive, and the checks below show they come in send order: index 0 is
                // the mail with attachments and index 1 is "Klient".
                Assert.Equal(2, inbox.Count);
                GMailHeaders headers = inbox.MailHeaders(0);
                // Comparing one tuple reports the name, address and subject together when any of
                // them differs.
                Assert.Equal(("Odesílatel", TestMapiStore.Address(a), "Dvě přílohy"), (headers.From.Name, headers.From.Address, headers.Subject));
                Assert.Equal(TestMapiStore.Address(b), headers.To[0].Address);
                // The date only has to fall within two minutes of now, which leaves room for the
                // time the test takes to run.
                Assert.True(Math.Abs((DateTime.Now - headers.Date).TotalMinutes) < 2);

                GMimeDecoder mail = inbox[0];
                Assert.Equal("Tělo Dvě přílohy", mail.MailParts[0].StringData);
                // The flags must equal the has-attachment flag exactly, so any other flag set on
                // the message fails this check.
                Assert.Equal((int)GMS02MessageFlags.MSGFLAG_HASATTACH, mail.MAPIFlags);
                // The attachments follow the body at indexes 1 and 2, in the order the files were
                // passed to Mail.
                Assert.Equal(new[] { "first.txt", "second.txt" }, new[] { mail.MailParts[1].PartName, mail.MailParts[2].PartName });
                // A GUID file name keeps saved files from different runs apart.
                string saved = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
                mail.MailParts[2].SaveToFile(saved);
                Assert.Equal("druhá", File.ReadAllText(saved));

                // The ID is read before deleting index 0. After that deletion index 0 throws
                // rather than the later mail moving down, so the second mail is then deleted by
                // ID.
                string messageId = inbox.MailHeaders(1).MessageID;
                Assert.Equal("Klient", inbox.MailHeaders(1).Subject);
                Assert.True(inbox.Delete(0));
                var gone = Assert.Throws<Exception>(() => inbox[0]);
                Assert.StartsWith("MAPI error 2: ", gone.Message);
                Assert.True(inbox.Delete(messageId));
            }

            // Described by parameters, with a copy kept in the sent items.
            var send = new GDnpParamsClass();
            send.AddParam(GPrm.C_COM_MAIL_INTERFACE, "EXMAPI");
            send.AddParam(GPrm.C_COM_PPROFILE, a);
            send.AddParam(GPrm.C_COM_PASS, "secret");
            send.AddParam(GPrm.C_COM_SAVETOSNTFLDR, "1");
            GMailSender.SendMail(Mail(a, b, "Kopie"), new GMailSenderConfig(send), null, Session);
            // The sent folder of the sending profile must hold exactly one entry, the copy asked
            // for by C_COM_SAVETOSNTFLDR.
            Assert.Single(Directory.GetFileSystemEntries(Path.Combine(TestMapiStore.Root, a, "sent")));

            var dnp = new GDnpParamsClass();
            // Interface "3" selects the ExMapi receiver, and C_COM_SERVER carries the profile
            // name. Only "Kopie" is left, because both earlier mails were deleted.
            dnp.AddParam(GPrm.C_COM_MAIL_INTERFACE, "3");
            dnp.AddParam(GPrm.C_COM_SERVER, b);
            dnp.AddParam(GPrm.C_COM_PASS, "secret");
            using (IGReceiver inbox = GReceiverParams.CreateReceiver(dnp))
            {
                inbox.Connect();
                Assert.Equal(1, inbox.Count);
            }
        }

        /// <summary>
        /// Sends an S/MIME text as the only attachment of a message whose content class marks it as
        /// multipart-signed, then checks that the receiver opens it as signed MIME.
        /// </summary>
        [Fact]
        public void SignedMessage_DecodesTheSignedMimeOfItsFirstAttachment()
        {
            using var store = new TestMapiStore();
            string a = store.AddProfile("secret"), b = store.AddProfile("secret");
            var signed = new GMimeBuilder(true, "SHA256", false);
            var content = new GPart(GCommon.PartType.signeddata);
            // The signed content carries its own MIME headers, and the decoder is expected to
            // return only its text.
            content.AddString("Content-Type: text/plain; charset=utf-8\r\n\r\nPodepsaný text\r\n", "utf-8");
            signed.AddPart(content);
            var signature = new GPart(GCommon.PartType.signature);
            // These three bytes must come back unchanged as the Data of the signature part.
            signature.AddData(new byte[] { 1, 2, 3 });
            signed.AddPart(signature);
            string eml = MimeBuildTests.TempFile("smime.eml", "");
            // The generated MIME is written as UTF-8 into a file, and that file becomes the single
            // attachment of the MAPI message.
            File.WriteAllBytes(eml, Encoding.UTF8.GetBytes(signed.GenerateContent(true)));
            using (var session = new GMS02Session("", a, "", "", "secret", 0, IntPtr.Zero))
                new GMS02Sender(session).SendMail(0, TestMapiStore.Address(a), "A", TestMapiStore.Address(b), "B", "", "", "", "", "Podepsaná", "",
                    GEMapiToMime.C_CONTENT_CLASS_MULTIPARTSIGNED, new[] { eml });

            using IGReceiver inbox = Inbox(b);
            inbox.Connect();
            GMimeDecoder mail = inbox[0];

            Assert.Equal("Podepsaná", mail.MailHeaders.Subject);
            Assert.True(mail.IsMultipartMimeMail);
            // The decoded mail has a body part first, followed by the signed data and the
            // signature taken from the attachment.
            Assert.Equal(new[] { GCommon.PartType.body, GCommon.PartType.signeddata, GCommon.PartType.signature }, mail.MailParts.Cast<GPart>().Select(p => p.PartType));
            Assert.Equal("Podepsaný text", mail.MailParts[1].StringData);
            Assert.Equal(new byte[] { 1, 2, 3 }, mail.MailParts[2].Data);
            Assert.True(mail.MailSignature.IsSignedMail);
        }

        /// <summary>
        /// Covers what a GMS02Session itself does, and the size limit applied before delivery.
        /// </summary>
        [Fact]
        public void Session_AddressBookWrongPasswordAndMaxMailLength()
        {
            using var store = new TestMapiStore();
            string a = store.AddProfile("secret"), b = store.AddProfile("secret");
            using (var session = new GMS02Session("", a, "", "", "secret", 0, IntPtr.Zero))
            {
                Assert.True(session.ShowAdrBook("Adresy", out string email, out string type, out string smtp));
                // For the profile in this store, the address book returns the profile's own
                // address with type "SMTP" as both the email and the SMTP address.
                Assert.Equal((TestMapiStore.Address(a), "SMTP", TestMapiStore.Address(a)), (email, type, smtp));
            }
            // A wrong password already fails in the constructor, with a fixed message.
            var ex = Assert.Throws<Exception>(() => new GMS02Session("", a, "", "", "wrong", 0, IntPtr.Zero));
            Assert.Equal("Cannot connect to the MAPI session", ex.Message);

            GMailSenderConfig small = Config(a);
            small.MaxSize = 1000;
            // A 2000-character attachment is over the MaxSize of 1000, so SendMail throws
            // GException.
            Assert.Throws<GException>(() => GMailSender.SendMail(Mail(a, b, "large", MimeBuildTests.TempFile("big.txt", new string('x', 2000))), small, null, Session));
            // Nothing is delivered, so the recipient's inbox folder is never created.
            Assert.False(Directory.Exists(Path.Combine(TestMapiStore.Root, b, "inbox")));
        }
    }
}
