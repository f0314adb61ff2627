/*
 * Checks the MIME the library builds by parsing the GenerateContent text with MimeText,
 * independently of the library's decoder. It also covers saving a mail to a file instead of
 * sending it, building a mail from a parameter set, and the HTML report page. TempFile and
 * BuildMail are shared with the other test classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Telvovio.General;
using Xunit;

namespace Telvovio.Support.Mail.Tests
{
    public class MimeBuildTests
    {
        private const string Subject = "Příliš žluťoučký kůň";

        /// <summary>
        /// Each call creates its own GUID directory, so the same file name can be used many times
        /// and keeps its exact name, which the tests assert as the attachment name. WriteAllText
        /// writes the content as UTF-8.
        /// </summary>
        internal static string TempFile(string name, string content)
        {
            string dir = Path.Combine(Path.GetTempPath(), "gmail-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, name);
            File.WriteAllText(file, content);
            return file;
        }

        /// <summary>
        /// One sender, one named recipient and one Cc address with an empty display name, plus a
        /// plain body, an HTML body and one attachment.
        /// </summary>
        internal static GMimeBuilder BuildMail(string attachment)
        {
            var addresses = new GAddressList();
            addresses.AddFromAddress("Adam Odesílatel", "adam@example.cz");
            addresses.AddToAddress("Běta Příjemce", "beta@example.cz");
            addresses.AddCcAddress("", "cyril@example.cz");
            return GMimeBuildSupport.BuildMail(addresses, Subject, "Text ěščř", "<p>HTML ěščř</p>", new[] { attachment });
        }

        [Fact]
        public void BuildMail_GivesMixedMailWithAlternativeBodiesAndAttachment()
        {
            string attachment = TempFile("příloha.txt", "attachment content");

            string mime = BuildMail(attachment).GenerateContent(true);

            var (headers, body) = MimeText.SplitHead(mime);
            // The subject is written encoded and has to decode back to the original text.
            Assert.Equal(Subject, GCommon.DecodeString(MimeText.Header(headers, "Subject"), true));
            Assert.Contains("beta@example.cz", MimeText.Header(headers, "To"));
            // The Cc address with an empty name is written as the bare address.
            Assert.Equal("cyril@example.cz", MimeText.Header(headers, "Cc"));
            string contentType = MimeText.Header(headers, "Content-Type");
            Assert.StartsWith("multipart/mixed;", contentType);
            // multipart/mixed holds two parts: first the alternative bodies, then the attachment.
            var parts = MimeText.Parts(body, MimeText.Parameter(contentType, "boundary"));
            Assert.Equal(2, parts.Count);

            var (altHeaders, altBody) = MimeText.SplitHead(parts[0]);
            string altType = MimeText.Header(altHeaders, "Content-Type");
            Assert.StartsWith("multipart/alternative;", altType);
            var bodies = MimeText.Parts(altBody, MimeText.Parameter(altType, "boundary"));
            Assert.Equal(2, bodies.Count);
            // The plain text comes before the HTML.
            Assert.StartsWith("text/plain", MimeText.Header(MimeText.SplitHead(bodies[0]).Headers, "Content-Type"));
            Assert.Equal("Text ěščř", MimeText.Text(bodies[0]));
            Assert.StartsWith("text/html", MimeText.Header(MimeText.SplitHead(bodies[1]).Headers, "Content-Type"));
            Assert.Equal("<p>HTML ěščř</p>", MimeText.Text(bodies[1]));

            var (attHeaders, attBody) = MimeText.SplitHead(parts[1]);
            Assert.Equal("base64", MimeText.Header(attHeaders, "Content-Transfer-Encoding"));
            string disposition = MimeText.Header(attHeaders, "Content-Disposition");
            Assert.StartsWith("attachment;", disposition);
            // The filename parameter has to decode back to the non-ASCII file name.
            Assert.Equal("příloha.txt", GCommon.DecodeString(MimeText.Parameter(disposition, "filename"), false));
            Assert.Equal("attachment content", Encoding.ASCII.GetString(Convert.FromBase64String(attBody.Trim())));

            var from = new GAddressList();
            from.AddFromAddress("", "adam@example.cz");
            // HTML only: an empty plain body and a null file array. The cast picks the array
            // overload for null. The test then only requires some part to carry the HTML.
            var htmlOnly = new GMimeDecoder(GMimeBuildSupport.BuildMail(from, Subject, "", "<p>HTML</p>", (string[])null).GenerateContent(true));
            Assert.Contains(htmlOnly.MailParts.Cast<GPart>(), p => p.StringData == "<p>HTML</p>");
        }

        [Fact]
        public void SendMail_WithSaveToFile_WritesTheMailAndRefusesToOverwrite()
        {
            // The target already holds "old", so both the allowed overwrite and the refused one
            // act on an existing file.
            string target = TempFile("mail.eml", "old");
            var saveParams = new GDnpParamsClass();
            saveParams.AddParam(GPrm.C_SAV_SAVETOFOLE, "1");
            saveParams.AddParam(GPrm.C_SAV_DESTFILENAME, target);
            saveParams.AddParam(GPrm.C_SAV_CANOVERWITE, "1");
            GMimeBuilder mime = BuildMail(TempFile("a.txt", "x"));
            // The .invalid top-level domain is reserved and never resolves.
            var config = new GMailSenderConfig(GMailSenderConfig.SenderTypeEnum.SMTP) { Server = "mail.invalid" };

            GMailSender.SendMail(mime, config, null, new GMimeToFileConfig(saveParams), new GStandaloneSessionInfo());

            string saved = File.ReadAllText(target);
            Assert.StartsWith("MIME-Version: 1.0\r\n", saved);
            Assert.Contains("Content-Type: multipart/mixed;", saved);

            // Adding the same key again with "0" is expected to replace the earlier "1", so this
            // time the save is refused.
            saveParams.AddParam(GPrm.C_SAV_CANOVERWITE, "0");
            var ex = Assert.Throws<Exception>(() => GMailSender.SendMail(mime, config, null, new GMimeToFileConfig(saveParams), new GStandaloneSessionInfo()));
            Assert.Equal("Destination file already exists", ex.Message);
            // The refused save leaves the file exactly as the first save wrote it.
            Assert.Equal(saved, File.ReadAllText(target));
        }

        [Fact]
        public void BuildMailDnp_TakesAddressesSubjectBodyAndEveryAttachment()
        {
            var dnp = new GDnpParamsClass();
            dnp.AddParam(GPrm.C_SND_FROM_ADR, "adam@example.cz");
            dnp.AddParam(GPrm.C_SND_TO_ADRS, "beta@example.cz;cyril@example.cz");
            // Addresses and names are paired by position after splitting on semicolons, so To[1]
            // gets "Cyril".
            dnp.AddParam(GPrm.C_SND_TO_NAMES, "Běta;Cyril");
            dnp.AddParam(GPrm.C_SND_SUBJECT, Subject);
            dnp.AddParam(GPrm.C_SND_BODY, "Body text");
            dnp.AddParam(GPrm.C_SND_ATTACHEMENT, TempFile("first.txt", "1"));
            // The same key added twice gives two attachments, in order.
            dnp.AddParam(GPrm.C_SND_ATTACHEMENT, TempFile("second.txt", "2"));

            GMimeBuilder mime = GMimeBuildSupport.BuildMailDnp(dnp);

            Assert.Equal("adam@example.cz", mime.MailHeaders.From.Address);
            Assert.Equal(2, mime.MailHeaders.To.Count);
            Assert.Equal("Cyril", mime.MailHeaders.To[1].Name);
            Assert.Equal("cyril@example.cz", mime.MailHeaders.To[1].Address);
            // Three parts: the body followed by the two attachments.
            Assert.Equal(3, mime.Count);
            Assert.Equal("Body text", mime.MimePartSet[0].StringData);
            Assert.Equal(new[] { "first.txt", "second.txt" }, new[] { mime.MimePartSet[1].PartName, mime.MimePartSet[2].PartName });
            // The non-ASCII name "Běta" forces an encoded word into the To header.
            Assert.Contains("To: =?", mime.GenerateContent(true));
        }

        [Fact]
        public void MsgHtml_BuildsTheReportAndTheMessagePage()
        {
            // Takes four dictionaries. An attachment may map to null, and a section may be empty.
            string html = GMsgHtmlClass.GetHtmlContent(
                new Dictionary<string, string> { { "From", "A <a@x.cz>" } },
                new Dictionary<string, string> { { "a.txt", null } },
                new Dictionary<string, string>(),
                new Dictionary<string, string> { { "text/plain", "one" }, { "text/html", "two" } });

            Assert.StartsWith("<!DOCTYPE HTML", html);
            // Header values are HTML-escaped.
            Assert.Contains("A &lt;a@x.cz&gt;", html);
            Assert.True(html.IndexOf("Zpráva") < html.IndexOf("Přílohy") && html.IndexOf("Zabezpečení") < html.IndexOf("Textové oddíly"));
            // A row of horizontal rules separates one text section from the next.
            Assert.Contains("one</td></tr><tr><td><hr/></td><td><hr/></td></tr><tr><td class=\"styleHdrName\">text/html", html);
            Assert.EndsWith("</table></body></html>", html);

            // Message puts the given text into a table cell.
            Assert.Contains("<td>Hotovo</td>", GMsgHtmlClass.Message("Hotovo"));
        }
    }
}
