/*
 * Unit tests for the mail library's text rules: address headers and address lists, encoded words,
 * quoted-printable, and reading and writing dates. Each fact calls static helpers or small objects
 * directly, with no server and no shared state, so the facts can run in any order.
 */
using System;
using System.Text;
using Xunit;

namespace Telvovio.Support.Mail.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Wraps text as a UTF-8 Base64 encoded word (=?utf-8?B?...?=), the form header decoders
        /// meet in received mail, so tests can use readable text instead of hard-coded Base64.
        /// </summary>
        private static string B64(string text) => "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "?=";

        [Fact]
        public void Addresses_AreParsedFromHeadersAndParameters()
        {
            var named = new GSingleAddress();
            // The spaces around the value and the quotes around the display name are expected to
            // be dropped, leaving only the name and the bare address.
            named.SetAddressString(" \"Jan Novák\" <jan@example.cz> ");
            Assert.Equal(("Jan Novák", "jan@example.cz"), (named.Name, named.Address));

            var encoded = new GSingleAddress();
            encoded.SetAddressString(B64("Řehoř") + " <rehor@example.cz>");
            Assert.Equal(("Řehoř", "rehor@example.cz"), (encoded.Name, encoded.Address));

            var bare = new GSingleAddress();
            bare.SetAddressString("bare@example.cz");
            // Without angle brackets the whole string is taken as the address, and the name is the
            // empty string rather than null.
            Assert.Equal(("", "bare@example.cz"), (bare.Name, bare.Address));

            var list = new GAddressList();
            list.SetAddressString("A <a@example.cz>, b@example.cz");
            Assert.Equal(2, list.Count);
            // The expected text shows how a list is written: the prefix once, names passed through
            // GCommon.EncodeString, entries joined by a comma, CRLF and a tab (a folded header),
            // and the given terminator only after the last entry.
            Assert.Equal("To: " + GCommon.EncodeString("A") + " <a@example.cz>,\r\n\tb@example.cz\r\n", list.GetAddressString("To: ", "\r\n"));
            // An empty list yields the empty string, without even the prefix or the terminator.
            Assert.Equal("", new GAddressList().GetAddressString("To: ", "\r\n"));

            list.SetAdrSet("x@example.cz,y@example.cz", "X", ',');
            Assert.Equal(0, list.Count);

            var dnp = new GDnpParamsClass();
            // Addresses and names come from separate parameters that are split by the configured
            // separator and paired by position, so the second address, which has no name, gets the
            // empty string as its name.
            dnp.AddParam(GPrm.C_COM_ADR_SEPARATOR, ",");
            dnp.AddParam(GPrm.C_SND_CC_ADRS, "c1@example.cz,c2@example.cz");
            dnp.AddParam(GPrm.C_SND_CC_NAMES, "C1");
            var fromParams = dnp.GetAdressesList().GetAddressByUssage(GSingleAddress.AddressUssageEnum.Cc);
            Assert.Equal(new[] { "C1", "" }, new[] { fromParams[0].Name, fromParams[1].Name });
            Assert.Equal("c2@example.cz", fromParams[1].Address);
        }

        [Fact]
        public void EncodedWords_DecodeInTheirCharsetAndEncodeBack()
        {
            // A Q-encoded word must be decoded in its own charset (ISO-8859-2 here), with '_'
            // standing for a space.
            Assert.Equal("Příliš žluťoučký", GCommon.DecodeString("=?iso-8859-2?Q?P=F8=EDli=B9_=BElu=BBou=E8k=FD?=", true));
            // Two encoded words separated by CRLF and a space, as in a folded header, are joined
            // with that whitespace dropped, while the space inside the second word is kept.
            Assert.Equal("kůň běží", GCommon.DecodeString(B64("kůň") + "\r\n " + B64(" běží"), true));
            // Plain text before an encoded word is kept as it is, and text with no encoded word
            // comes back unchanged.
            Assert.Equal("Re: kůň", GCommon.DecodeString("Re: " + B64("kůň"), true));
            Assert.Equal("plain text", GCommon.DecodeString("plain text", true));

            // Encoding with an explicit charset must produce a B encoded word in that charset that
            // decodes back to the same text.
            string encoded = GCommon.EncodeString("Žluťoučký", "iso-8859-2");
            Assert.StartsWith("=?iso-8859-2?B?", encoded);
            Assert.Equal("Žluťoučký", GCommon.DecodeString(encoded, false));

            // A malformed Base64 payload throws FormatException, while the third argument set to
            // true makes the same input return an error marker followed by the raw payload
            // instead.
            Assert.Throws<FormatException>(() => GCommon.DecodeString("=?utf-8?B?a8Wvx?=", false));
            Assert.Equal(" ***ERROR DECODE BASE64*** a8Wvx", GCommon.DecodeString("=?utf-8?B?a8Wvx?=", false, true));
        }

        [Fact]
        public void QuotedPrintable_DecodesEscapesAndSoftBreaksAndEncodesNonAscii()
        {
            // An escape (=3D) decodes to its byte, and '=' at the end of a line, CRLF included, is
            // a soft break that disappears and joins the two lines.
            Assert.Equal("a=bc", Encoding.ASCII.GetString(GQPrintable.DecodeToBuff("a=3Db=\r\nc", false)));
            // With the second argument true, '_' decodes to a space while the escaped =5F still
            // yields an underscore, as in Q-encoded words.
            Assert.Equal("a b_c", Encoding.ASCII.GetString(GQPrintable.DecodeToBuff("a_b=5Fc", true)));
            Assert.Equal("Příliš", GQPrintable.DecodeTostr("P=F8=EDli=B9", "iso-8859-2", false));
            // An unknown charset name does not throw; the escaped bytes come out as '?' in the
            // result.
            Assert.Equal("P??li?", GQPrintable.DecodeTostr("P=F8=EDli=B9", "no-such-charset", false));

            // Encode escapes non-ASCII characters with the given escape sign and lowercase hex of
            // the byte, and the round trip of "a=b" shows a literal '=' is written in a form the
            // decoder reads back as '='.
            Assert.Equal("caf=e9 ok", GQPrintable.Encode("café ok", "="));
            Assert.Equal("a=b", Encoding.ASCII.GetString(GQPrintable.DecodeToBuff(GQPrintable.Encode("a=b", "="), false)));
            Assert.Equal("caf%e9", GQPrintable.Encode("café", "%"));
        }

        [Fact]
        public void Dates_AreReadFromMailAndDatabaseFormsAndWrittenInGmt()
        {
            // The dotted form puts the day first, so 09.08 is 9 August.
            Assert.Equal(new DateTime(2014, 8, 9, 18, 48, 21), GCommon.GetDate("09.08.2014 18:48:21"));

            var utc = new DateTime(2014, 8, 9, 18, 48, 21, DateTimeKind.Utc);
            // A mail date without a zone offset is taken as UTC, while one with an offset is
            // converted to local time: 20:48:21 +0200 is 18:48:21 UTC, and the zone comment in
            // parentheses is ignored.
            Assert.Equal(utc, GCommon.GetDate("Sat, 09 Aug 2014 18:48:21"));
            Assert.Equal(utc.ToLocalTime(), GCommon.GetDate("Sat, 09 Aug 2014 18:48:21 +0000"));
            Assert.Equal(utc.ToLocalTime(), GCommon.GetDate("Sat, 09 Aug 2014 20:48:21 +0200 (CEST)"));
            // The month name is matched without regard to case, and the digits after the point are
            // taken as a millisecond count, so .5 adds 5 ms.
            Assert.Equal(utc.AddMilliseconds(5), GCommon.GetDate("Sat, 09 aug 2014 18:48:21.5"));

            // Empty, out-of-range (day 32) and free-text input all yield DateTime.MinValue instead
            // of throwing.
            Assert.Equal(DateTime.MinValue, GCommon.GetDate(""));
            Assert.Equal(DateTime.MinValue, GCommon.GetDate("Sat, 32 Aug 2014 18:48:21"));
            Assert.Equal(DateTime.MinValue, GCommon.GetDate("yesterday"));

            var headers = new GMailHeaders { Date = utc };
            // The Date header is written in RFC 1123 style with the day unpadded and the zone as
            // GMT.
            Assert.Contains("Date: Sat, 9 Aug 2014 18:48:21 GMT\r\n", headers.GetAllHeadersString());
        }
    }
}
