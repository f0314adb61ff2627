/*
 * Tests for decoding mail: GMimeDecoder reads a mail built by the library, a mail shaped like
 * another program's output, a UU-encoded mail and several edge shapes. Each test checks the
 * decoded headers, the flat MailParts list with its ParentPart links, and the decoded texts and
 * data. It then passes the decoder to GDnpParamsClass.ParseReceiveMail, reads the resulting
 * parameters through Param, and saves attachments to temporary files. The last tests cover the
 * GArrays byte helpers, UU decoding and the joining of continued header lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Telvovio.Support.Mail.Tests
{
    public class DecoderTests
    {
        /// <summary>A mail as another mail program writes it.</summary>
        internal const string ClientMail =
            "Return-Path: <jan@example.cz>\r\n" +
            "Received: from mail.example.cz (mail.example.cz [192.0.2.1])\r\n" +
            "\tby mx.example.cz with ESMTP id 4B2C; Sat, 09 Aug 2014 18:48:21 +0000\r\n" +
            "Message-ID: <abc.123@example.cz>\r\n" +
            "Date: Sat, 09 Aug 2014 18:48:21\r\n" +
            "From: =?UTF-8?B?SmFuIE5vdsOhaw==?= <jan@example.cz>\r\n" +
            "To: Petr <petr@example.cz>,\r\n Eva <eva@example.cz>\r\n" +
            "Cc: karel@example.cz\r\n" +
            "Subject: =?ISO-8859-2?Q?P=F8=EDli=B9_=BElu=BBou=E8k=FD?=\r\n =?ISO-8859-2?Q?_k=F9=F2?=\r\n" +
            "MIME-Version: 1.0\r\n" +
            "Content-Type: multipart/alternative;\r\n boundary=\"------------alt\"\r\n" +
            "\r\n" +
            "This is a multi-part message in MIME format.\r\n" +
            "--------------alt\r\n" +
            "Content-Type: text/plain; charset=ISO-8859-2\r\n" +
            "Content-Transfer-Encoding: quoted-printable\r\n" +
            "\r\n" +
            "Dobr=FD den,\r\ntoto je dlouh=FD =\r\n=F8=E1dek.\r\n" +
            "\r\n" +
            "--------------alt\r\n" +
            "Content-Type: multipart/related;\r\n boundary=\"------------rel\"\r\n" +
            "\r\n" +
            "--------------rel\r\n" +
            "Content-Type: text/html; charset=UTF-8\r\n" +
            "Content-Transfer-Encoding: quoted-printable\r\n" +
            "\r\n" +
            "<p>Dobr=C3=BD den <img src=3D\"cid:dot@example.cz\"></p>\r\n" +
            "\r\n" +
            "--------------rel\r\n" +
            "Content-Type: image/png;\r\n name=\"dot.png\"\r\n" +
            "Content-Transfer-Encoding: base64\r\n" +
            "Content-ID: <dot@example.cz>\r\n" +
            "Content-Disposition: inline;\r\n filename=\"dot.png\"\r\n" +
            "\r\n" +
            "iVBORw0KGgoAAAANSUhEUgAAAAE=\r\n" +
            "--------------rel--\r\n" +
            "\r\n" +
            "--------------alt--\r\n";

        /// <summary>
        /// Plain text followed by one begin/end block; the backquote line is the zero-length line
        /// that closes the data.
        /// </summary>
        internal const string UUMail =
            "From: uu@example.cz\r\n" +
            "To: petr@example.cz\r\n" +
            "Subject: UU\r\n" +
            "\r\n" +
            "Hello, see the file.\r\n" +
            "\r\n" +
            "begin 644 hello.txt\r\n" +
            ")2&5L;&\\@554*\r\n" +
            "`\r\n" +
            "end\r\n";

        /// <summary>
        /// The position selects which value to read when a parameter holds several, for example
        /// attachment names.
        /// </summary>
        private static string Param(GDnpParamsClass dnp, string name, int position = 0) => dnp.GetParameter(name, position, null);

        [Fact]
        public void MailBuiltByTheLibrary_DecodesToItsHeadersTextsAndAttachments()
        {
            // BuildMail supplies the subject, sender, recipients and text/HTML body; two more
            // parts are appended after it.
            GMimeBuilder mime = MimeBuildTests.BuildMail(MimeBuildTests.TempFile("a.bin", "first attachment"));
            var attach = new GPart(GCommon.PartType.attach, "b.txt");
            attach.AddData(Encoding.UTF8.GetBytes("druhá příloha"));
            mime.AddPart(attach);
            var utf8 = new GPart(GCommon.PartType.body, "", "utf-8");
            utf8.AddString("UTF-8 text ☺");
            mime.AddPart(utf8);

            var decoder = new GMimeDecoder(mime.GenerateContent(true));

            Assert.True(decoder.IsMultipartMimeMail);
            Assert.Equal("Příliš žluťoučký kůň", decoder.MailHeaders.Subject);
            Assert.Equal(("Adam Odesílatel", "adam@example.cz"), (decoder.MailHeaders.From.Name, decoder.MailHeaders.From.Address));
            Assert.Equal("cyril@example.cz", decoder.MailHeaders.CC[0].Address);
            var parts = decoder.MailParts.Cast<GPart>().ToList();
            // -1 marks a top-level part. A child holds the index of its container in this flat
            // list, so parts 4 and 5 sit under part 0.
            Assert.Equal(new[] { -1, -1, -1, -1, 0, 0 }, parts.Select(p => p.ParentPart));
            Assert.Equal("Text ěščř", parts[4].StringData);
            Assert.Equal("<p>HTML ěščř</p>", parts[5].StringData);
            Assert.Equal("UTF-8 text ☺", parts[3].StringData);
            Assert.Equal(("a.bin", "first attachment"), (parts[1].PartName, Encoding.ASCII.GetString(parts[1].Data)));

            var dnp = new GDnpParamsClass();
            dnp.ParseReceiveMail(decoder);
            Assert.Equal("adam@example.cz", Param(dnp, GPrm.C_REC_FROM_ADR));
            Assert.Equal("Adam Odesílatel", Param(dnp, GPrm.C_REC_FROM_NAME));
            Assert.Equal("beta@example.cz", Param(dnp, GPrm.C_REC_TO_ADRS));
            Assert.Equal("cyril@example.cz", Param(dnp, GPrm.C_REC_CC_ADRS));
            Assert.Equal("Příliš žluťoučký kůň", Param(dnp, GPrm.C_REC_SUBJECT));
            // The parsed body joins the texts of the body parts with blank lines, in the order the
            // assertion shows, and includes the HTML part's source.
            Assert.Equal("UTF-8 text ☺\r\n\r\nText ěščř\r\n\r\n<p>HTML ěščř</p>", Param(dnp, GPrm.C_REC_BODY));
            // Only the attachments are counted, so index 1 here is b.txt and not part 1 of
            // MailParts.
            Assert.Equal("2", Param(dnp, GPrm.C_REC_ATTACHECOUNT));
            Assert.Equal("b.txt", Param(dnp, GPrm.C_REC_ATTACHENAME, 1));
            string saved = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            // SaveAttache takes the attachment index, the same index used for C_REC_ATTACHENAME.
            Assert.True(dnp.SaveAttache(1, saved));
            Assert.Equal("druhá příloha", File.ReadAllText(saved));
        }

        [Fact]
        public void MailOfAnotherProgram_DecodesQuotedPrintableFoldedHeadersAndInlineImage()
        {
            var decoder = new GMimeDecoder(Encoding.ASCII.GetBytes(ClientMail));

            GMailHeaders headers = decoder.MailHeaders;
            Assert.Equal("Příliš žluťoučký kůň", headers.Subject);
            Assert.Equal(("Jan Novák", "jan@example.cz"), (headers.From.Name, headers.From.Address));
            Assert.Equal(new[] { "petr@example.cz", "eva@example.cz" }, new[] { headers.To[0].Address, headers.To[1].Address });
            Assert.Equal("<abc.123@example.cz>", headers.MessageID);
            // A Date with no zone is expected to come back as UTC.
            Assert.Equal(new DateTime(2014, 8, 9, 18, 48, 21, DateTimeKind.Utc), headers.Date);
            // The host in the Received header's by clause is expected in upper case.
            Assert.Equal("MX.EXAMPLE.CZ", headers.Receives[0].By);
            Assert.StartsWith("Return-Path: <jan@example.cz>\r\n", decoder.SourceHeaders);
            Assert.Contains("boundary", decoder.HeadersSet.Get("Content-Type"));

            var parts = decoder.MailParts.Cast<GPart>().ToList();
            // Reading MailParts a second time must give the same parts, so later reads do not
            // decode the mail again.
            Assert.Equal(parts, decoder.MailParts.Cast<GPart>());
            // The outer multipart/alternative is not a part itself. Its text/plain and its
            // multipart/related container are top-level, and the HTML and the image are children
            // of index 1.
            Assert.Equal(new[] { -1, -1, 1, 1 }, parts.Select(p => p.ParentPart));
            Assert.Equal(GCommon.ContentTypeEnum.text_html, parts[2].PartHeaders.ContentType);
            // The soft line break is removed and the ISO-8859-2 bytes become text; the trailing
            // line break is dropped.
            Assert.Equal("Dobrý den,\r\ntoto je dlouhý řádek.", parts[0].StringData);
            Assert.Equal("<p>Dobrý den <img src=\"cid:dot@example.cz\"></p>", parts[2].StringData);
            Assert.True(parts[3].IsInline);
            Assert.Equal(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAE="), parts[3].Data);

            var dnp = new GDnpParamsClass();
            dnp.ParseReceiveMail(decoder);
            Assert.Equal("petr@example.cz;eva@example.cz", Param(dnp, GPrm.C_REC_TO_ADRS));
            // The inline image is counted as an attachment, so attachment 0 is the image.
            Assert.Equal("1", Param(dnp, GPrm.C_REC_ATTACHECOUNT));
            Assert.Equal("dot.png", Param(dnp, GPrm.C_REC_ATTACHENAME));
            string saved = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            Assert.True(dnp.SaveAttache(0, saved));
            Assert.Equal(parts[3].Data, File.ReadAllBytes(saved));
        }

        [Fact]
        public void UUMail_GivesItsTextAsBodyAndEachBlockAsAttachment()
        {
            var decoder = new GMimeDecoder(UUMail);

            Assert.True(decoder.IsUUMail);
            Assert.False(decoder.IsSinglepartMimeMail);
            // The text before the block becomes the body, and the block becomes an attachment
            // named after the begin line.
            Assert.Equal(2, decoder.MailParts.Count);
            Assert.Equal("Hello, see the file.", decoder.MailParts[0].StringData);
            Assert.Equal("hello.txt", decoder.MailParts[1].PartName);
            Assert.Equal("Hello UU\n", Encoding.ASCII.GetString(decoder.MailParts[1].Data));

            var dnp = new GDnpParamsClass();
            dnp.ParseReceiveMail(decoder);
            Assert.Equal("Hello, see the file.", Param(dnp, GPrm.C_REC_BODY));
            Assert.Equal("hello.txt", Param(dnp, GPrm.C_REC_ATTACHENAME));
        }

        [Fact]
        public void MailShapes_SinglePartHeadersOnlyHeaderlessPartAndDecodeAfterParts()
        {
            // A mail with no Content-Type is treated as a single-part body, and its text is
            // trimmed on both sides.
            var plain = new GMimeDecoder("Subject: Hi\r\n\r\n  Plain body  \r\n");
            Assert.True(plain.IsSinglepartMimeMail);
            Assert.Equal(GCommon.PartType.body, plain.MailParts[0].PartType);
            Assert.Equal("Plain body", plain.MailParts[0].StringData);

            // With no blank line after the headers there is no body, so there are no parts. The
            // tab-continued To line still yields two addresses.
            var headersOnly = new GMimeDecoder("Subject: Only\r\nTo: a@example.cz,\r\n\tb@example.cz\r\n");
            Assert.Equal("Only", headersOnly.MailHeaders.Subject);
            Assert.Equal(2, headersOnly.MailHeaders.To.Count);
            Assert.Equal(0, headersOnly.MailParts.Count);

            string name = GCommon.EncodeString("příloha.txt", null);
            // The part headers sit in the mail headers themselves, so the whole mail is one
            // attachment whose encoded filename is decoded for PartName.
            var attachment = new GMimeDecoder("To: a@example.cz, Bob <b@example.cz>\r\nContent-Type: text/plain\r\nContent-Disposition: attachment; filename=\"" + name + "\"\r\n\r\ntext\r\n");
            Assert.Equal("příloha.txt", attachment.MailParts[0].PartName);
            // Generating the disposition header again writes the name in its encoded form.
            Assert.Contains(name, attachment.MailParts[0].PartHeaders.GenerateContentDispositionString());
            var dnp = new GDnpParamsClass();
            dnp.ParseReceiveMail(attachment);
            // Names are joined with ';'. The address without a display name contributes an empty
            // entry, which gives the leading ';'.
            Assert.Equal(";Bob", Param(dnp, GPrm.C_REC_TO_NAMES));

            // A blank line directly after the boundary means a part with no headers, and its
            // content is still read.
            var headerless = new GMimeDecoder("Content-Type: multipart/mixed; boundary=b\r\n\r\n--b\r\n\r\nno headers here\r\n--b--\r\n");
            Assert.Equal("no headers here", headerless.MailParts[0].StringData);

            // DecodeMime appends to a list that already holds a part. That gives five parts, and
            // every ParentPart is shifted by the one existing entry, so 1 becomes 2.
            var decoder = new GMimeDecoder();
            decoder.MailParts.Add(new GPart(GCommon.PartType.body));
            decoder.DecodeMime(Encoding.ASCII.GetBytes(ClientMail));
            Assert.Equal(5, decoder.MailParts.Count);
            Assert.Equal(2, decoder.MailParts[3].ParentPart);
        }

        [Fact]
        public void Arrays_SplitAndTrimMailBytes()
        {
            byte[] data = Encoding.ASCII.GetBytes("head\r\n\r\nbody\r\n\r\nmore");
            // On success, before holds the bytes up to the first separator, and data is replaced
            // by what follows it.
            Assert.True(GArrays.Split(data, "\r\n\r\n", out byte[] before, out data));
            Assert.Equal("head", GArrays.BytesToAscii(before));
            Assert.Equal("body\r\n\r\nmore", GArrays.BytesToAscii(data));
            // If the separator is not found, Split returns false, after is null and before is the
            // input array itself.
            Assert.False(GArrays.Split(data, "--b", out before, out byte[] after));
            Assert.Null(after);
            Assert.Same(data, before);

            // With no byte given, RTrim drops trailing spaces and CR/LF and keeps leading
            // whitespace.
            Assert.Equal(" \tx", GArrays.BytesToAscii(GArrays.RTrim(Encoding.ASCII.GetBytes(" \tx \r\n"))));
            // RTrim with a byte value removes only a trailing run of that value. Here each run is
            // one byte long: 10 drops the last LF, then 13 drops the last CR, leaving "x\r\n".
            Assert.Equal("x\r\n", GArrays.BytesToAscii(GArrays.RTrim(GArrays.RTrim(Encoding.ASCII.GetBytes("x\r\n\r\n"), 10), 13)));
            byte[] trimmed = Encoding.ASCII.GetBytes("\r\n x \r\n");
            // TrimArr trims both ends in place through the ref argument.
            GArrays.TrimArr(ref trimmed);
            Assert.True(GArrays.Equal(trimmed, "x"));
            // Returns the bytes after the first occurrence of the separator, or null when the
            // separator is absent.
            Assert.Equal("after", GArrays.BytesToAscii(GArrays.DataAfterSeparator(Encoding.ASCII.GetBytes("pre--b\r\nafter"), "--b\r\n", null)));
            Assert.Null(GArrays.DataAfterSeparator(Encoding.ASCII.GetBytes("none"), "--b", null));
        }

        [Fact]
        public void UUDecoding_SkipsBeginAndStopsAtEndOrZeroLengthLine()
        {
            // The expected output is the 50 bytes 0 to 49.
            byte[] all = Enumerable.Range(0, 50).Select(i => (byte)i).ToArray();
            string encoded = "begin 644 x\nM  $\" P0%!@<(\"0H+# T.#Q 1$A,4%187&!D:&QP='A\\@(2(C)\"4F)R@I*BLL\n%+2XO,#$ \n`\nend\nM  $\" P0%!@<(\n";
            // The begin line is skipped, and decoding stops at the zero-length line, so the line
            // after end adds nothing.
            Assert.Equal(all, GCommon.UUDecodeString(encoded));
            // Decoding stops at end, so only the first data line's 45 bytes are returned and the
            // line after end is ignored.
            Assert.Equal(all.Take(45), GCommon.UUDecodeString("M  $\" P0%!@<(\"0H+# T.#Q 1$A,4%187&!D:&QP='A\\@(2(C)\"4F)R@I*BLL\nend\n%+2XO,#$ \n"));
            // Empty input gives an empty array, not null.
            Assert.Empty(GCommon.UUDecodeString(""));
        }

        [Fact]
        public void ContinuedHeaderLines_JoinAndKeepParameters()
        {
            var list = new GHeadersList();
            // Continuation lines join the header before them, so five lines form two headers. The
            // RFC 2231 pieces filename*0 and filename*1 stay inside one parameter list.
            GCommon.HeadersListFromString("Subject: one\r\n two\r\nContent-Disposition: attachment;\r\n filename*0=\"long\";\r\n filename*1=\"name.txt\"\r\n", ref list);

            Assert.Equal(2, list.Count);
            // The lookup ignores case, and a continuation keeps its line break, rewritten as CRLF
            // plus a tab.
            Assert.Equal("one\r\n\ttwo", list.Get("subject").Trim());
            var headers = new GPartHeaders();
            GCommon.DecodeHeadersList(ref list, ref headers);
            // Decoding the list joins the numbered filename pieces in order.
            Assert.Equal("longname.txt", headers.ContentDispositionAttachName);
        }
    }
}
