/*
 * Tests Graph API sending and receiving against a tenant folder that the library finds through the
 * TELVOVIO_CLOUD_DIR environment variable. The constructor creates a fresh tenant with two users
 * and a "small" profile, and Dispose clears the variable. Because the variable is process-wide,
 * the class belongs to the "Host services" collection, so xUnit runs it serially with other
 * classes in that collection. Mail always goes from adam to beta and is read back with the Graph
 * receiver or the POP3 factory under profile "default".
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Telvovio.General;
using Xunit;

namespace Telvovio.Support.Mail.Tests
{
    /// <summary>Graph API against the cloud stand-in; the tenant folder is a setting of the process.</summary>
    [Collection("Host services")]
    public class GraphTests : IDisposable
    {
        private static readonly IGSessionInfo Session = new GStandaloneSessionInfo();
        /// <summary>
        /// xUnit creates one instance per test, so each test gets its own empty tenant and mail
        /// counts never carry over between tests.
        /// </summary>
        private readonly string tenant = Path.Combine(Path.GetTempPath(), "gmail-tests", "tenant-" + Guid.NewGuid().ToString("N"));

        public GraphTests()
        {
            Directory.CreateDirectory(Path.Combine(tenant, "profiles"));
            File.WriteAllLines(Path.Combine(tenant, "users.txt"), new[] { "adam@tenant.test;Adam Novák", "beta@tenant.test;Běta" });
            // Profile "small" sets OutlookAttachmentSize to 2000, and the large-mail test sends a
            // 3000-byte file and a 1500-byte file under it.
            File.WriteAllText(Path.Combine(tenant, "profiles", "small.txt"), "OutlookAttachmentSize=2000");
            Environment.SetEnvironmentVariable("TELVOVIO_CLOUD_DIR", tenant);
        }

        /// <summary>
        /// Only the variable is cleared, and the tenant folder stays under the temp path.
        /// </summary>
        public void Dispose() => Environment.SetEnvironmentVariable("TELVOVIO_CLOUD_DIR", null);

        private static GMailSenderConfig Config(string user, string profile = "default") =>
            new GMailSenderConfig(GMailSenderConfig.SenderTypeEnum.Microsoft_GraphApi, profile) { User = user };

        private static GMimeBuilder Mail(params string[] files)
        {
            var addresses = new GAddressList();
            addresses.AddFromAddress("Adam", "adam@tenant.test");
            addresses.AddToAddress("Běta", "beta@tenant.test");
            return GMimeBuildSupport.BuildMail(addresses, "Graph ěščř", "Text ěščř", "<p>HTML</p>", files);
        }

        private static IGReceiver Inbox() =>
            GReceiveSupport.CreateReceiver(GReceiveSupport.ReceverTypeEnum.GraphAPI, "", 0, "beta@tenant.test", "", "", false, false, "default");

        [Fact]
        public void SmallMail_ReachesTheRecipientWholeAndUnknownSendersAreRefused()
        {
            GMailSender.SendMail(Mail(MimeBuildTests.TempFile("a.txt", "attachment")), Config("adam@tenant.test"), null, Session);

            using (IGReceiver inbox = Inbox())
            {
                inbox.Connect();
                // Assert.Single on the index range checks that there is exactly one mail and
                // returns its index.
                GMimeDecoder mail = inbox[Assert.Single(Enumerable.Range(0, inbox.Count))];
                Assert.Equal("Graph ěščř", mail.MailHeaders.Subject);
                var parts = mail.MailParts.Cast<GPart>().ToList();
                Assert.Equal("attachment", System.Text.Encoding.ASCII.GetString(parts.Single(p => p.PartName == "a.txt").Data));
                Assert.Equal("Text ěščř", parts.Single(p => p.PartHeaders.ContentString == "text/plain").StringData);
                Assert.Equal("<p>HTML</p>", parts.Single(p => p.PartHeaders.ContentString == "text/html").StringData);
            }

            // An unknown sender is refused both by SendMail and by Connect on a client sender,
            // while the known sender connects without throwing.
            Assert.ThrowsAny<Exception>(() => GMailSender.SendMail(Mail(), Config("nobody@tenant.test"), null, Session));
            using (IGSender sender = GMailSender.CreateClientSender(Config("nobody@tenant.test"), c => { }, Session))
                Assert.ThrowsAny<Exception>(sender.Connect);
            using (IGSender sender = GMailSender.CreateClientSender(Config("adam@tenant.test"), c => { }, Session))
                sender.Connect();
        }

        [Fact]
        public void LargeMail_SendsBodiesInTheMimeTextAndFilesAsAttachments()
        {
            byte[] first = RandomNumberGenerator.GetBytes(3000), second = RandomNumberGenerator.GetBytes(1500);
            string firstFile = MimeBuildTests.TempFile("first.bin", ""), secondFile = MimeBuildTests.TempFile("second.bin", "");
            File.WriteAllBytes(firstFile, first);
            File.WriteAllBytes(secondFile, second);

            // Sent under profile "small", so the 3000-byte file goes over the attachment size
            // while the 1500-byte file stays under it.
            GMailSender.SendMail(Mail(firstFile, secondFile), Config("adam@tenant.test", "small"), null, Session);

            using IGReceiver inbox = Inbox();
            inbox.Connect();
            var parts = inbox[0].MailParts.Cast<GPart>().ToList();
            // The mail has five parts. The two files are found by name and the two bodies by
            // content type, and both files must come back byte for byte.
            Assert.Equal(5, parts.Count);
            Assert.Equal(first, parts.Single(p => p.PartName == "first.bin").Data);
            Assert.Equal(second, parts.Single(p => p.PartName == "second.bin").Data);
            Assert.Equal("Text ěščř", parts.Single(p => p.PartHeaders.ContentString == "text/plain").StringData);
            Assert.Equal("<p>HTML</p>", parts.Single(p => p.PartHeaders.ContentString == "text/html").StringData);
        }

        [Fact]
        public void Receivers_ListReadAndDeleteTheMailbox()
        {
            for (int i = 0; i < 3; i++)
                GMailSender.SendMail(Mail(), Config("adam@tenant.test"), null, Session);

            using (IGReceiver inbox = Inbox())
            {
                inbox.Connect();
                // Three mails, because this test's tenant started empty.
                Assert.Equal(3, inbox.Count);
                string messageId = inbox.MailHeaders(2).MessageID;
                Assert.True(inbox.Delete(0));
                // After index 0 is deleted, the mail captured at index 2 can still be found by its
                // message ID.
                Assert.Equal(messageId, inbox[messageId].MailHeaders.MessageID);
                Assert.True(inbox.Delete(messageId));
            }
            // The POP3 factory with profile "default" reaches the same Graph mailbox, where one of
            // the three mails is left.
            using (GPOP3Receiver inbox = GPOP3Receiver.CreatePOP3Receiver("", 0, "beta@tenant.test", "", false, 20, "default"))
            {
                inbox.Connect();
                GMimeDecoder mail = Assert.Single(Enumerable.Range(0, inbox.Count).Select(i => inbox[i]));
                Assert.Equal("Graph ěščř", mail.MailHeaders.Subject);
                Assert.True(inbox.Delete(0));
                // Connecting again refreshes the count, which shows that Delete(0) removed the
                // last mail.
                inbox.Connect();
                Assert.Equal(0, inbox.Count);
            }
            // A mailbox user missing from users.txt fails at Connect.
            using (IGReceiver sender = GReceiveSupport.CreateReceiver(GReceiveSupport.ReceverTypeEnum.GraphAPI, "", 0, "nobody@tenant.test", "", "", false, false, "default"))
                Assert.ThrowsAny<Exception>(sender.Connect);
        }
    }
}
