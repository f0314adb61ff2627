/*
 * Static helpers for MIME mail: they map content-type, transfer-encoding and disposition values to
 * and from header text, build boundaries, write and read RFC 2047 encoded words, parse raw header
 * blocks, parse and format mail dates, and prepare bodies and attachment files for MAPI. Decoding
 * runs from DecodeString through DecodeStringSingleLine, which cuts each line into pieces with
 * GetCodedStringPart and hands each piece to DecodePartOfLine, and from there to B64Decode or
 * GQPrintable. Header text goes through HeadersListFromString into a GHeadersList, then into
 * DecodeHeadersList or HeadersFromHeadersList. Temporary files written by
 * PrepareAttacheAndBodyForMAPI are listed in TempsList, which DeleteTemporaryFiles can remove.
 */
using Telvovio.General;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
namespace Telvovio.Support.Mail
{
  /// <summary>
  /// Holds only static members and nested types; no method here reads or writes instance state, so
  /// none of them needs an instance.
  /// </summary>
  public class GCommon : IGObject
  {
        private static readonly IGLogger LOG = GLogManager.CurrentClassLogger();

        /// <summary>
        /// English three-letter month names in calendar order. Index 0 is January, so both GetMonth
        /// overloads shift by one to work with months 1 to 12.
        /// </summary>
        private static readonly IList<string> MONTHS = new string[] { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

        /// <summary>
        /// Header names in upper case; the Camel_ constants below spell some of the same names in
        /// mixed case. X-Priority and Disposition-Notification-To are in mixed case even in this
        /// group.
        /// </summary>
        public const string HDR_FROM = "FROM";
    public const string HDR_TO = "TO";
    public const string HDR_CC = "CC";
    public const string HDR_REPLYTO = "REPLY-TO";
    public const string HDR_SUBJECT = "SUBJECT";
    public const string HDR_DATE = "DATE";
    public const string HDR_RECEIVED = "RECEIVED";
    public const string HDR_MESSAGE_ID = "MESSAGE-ID";
    public const string HDR_X_TELVOVIO_MAILSOURCE = "X-TELVOVIO-MAILSOURCE";
    public const string HDR_X_PRIORITY = "X-Priority";
    public const string HDR_DISPOSITION_NOTIFICATION_TO = "Disposition-Notification-To";

    public const string Camel_HDR_FROM = "From";
    public const string Camel_HDR_TO = "To";
    public const string Camel_HDR_CC = "Cc";
    public const string Camel_HDR_REPLY_TO = "Reply-To";
    public const string Camel_HDR_SUBJECT = "Subject";
    public const string Camel_HDR_DATE = "Date";

    /// <summary>
    /// EOL is CR LF, the line end of mail text; the header parsing below joins lines with it.
    /// </summary>
    public const char TAB = '\t';
    public const string EOL = "\r\n";
    public const string QTM = "\"";
    public const char SPACE = ' ';
    internal const string COLON = ":";
    public const string SEMICOLON = ";";
    public const string COMMA = ",";
    public const string EQUAL = "=";

    public const string CONTENT_TYPE = "Content-Type";
    public const string CONTENT_TRANSFER_ENCODING = "Content-Transfer-Encoding";
    public const string CONTENT_DISPOSITION = "Content-Disposition";

    public const string C_THISISMUTIPART_INFO = "This is a multi-part message in MIME format";
    public const string C_THISISMIME_INFO = "This message is in MIME format";
    public const string C_GORPODPIS_INFO = "Mail podepsaný službou firmy TELVOVIO";

    public const string C_CRYPTSGN_INFO = "This is a cryptographically signed message in MIME format.";

        /// <summary>
        /// True for any string with at least one character, white space included: " " counts as not
        /// null, while null and "" do not.
        /// </summary>
        public static bool IsNotNull(string s)
        {
            if (s == null)
            {
                return false;
            }
            return s.Length > 0;
        }

        public static bool IsNull(string s)
        {
            return !IsNotNull(s);
        }

        /// <summary>
        /// Returns sPrefix followed by the MIME type text. NoContentType, or any value outside the
        /// switch, gives "" and the prefix is dropped too, so a caller can pass a whole header
        /// start such as "Content-Type: " and get nothing back when there is no type.
        /// </summary>
        public static string GetContentTypeString(ContentTypeEnum CTypeEnum, string sPrefix)
        {
            string Result = "";
            switch (CTypeEnum)
            {
                case ContentTypeEnum.multipart_mixed:
                    Result = "multipart/mixed";
                    break;
                case ContentTypeEnum.multipart_related:
                    Result = "multipart/related";
                    break;
                case ContentTypeEnum.multipart_alternative:
                    Result = "multipart/alternative";
                    break;
                case ContentTypeEnum.multipart_signed:
                    Result = "multipart/signed";
                    break;
                case ContentTypeEnum.text_plain:
                    Result = "text/plain";
                    break;
                case ContentTypeEnum.text_html:
                    Result = "text/html";
                    break;
                case ContentTypeEnum.application_octet_stream:
                    Result = "application/octet-stream";
                    break;
                case ContentTypeEnum.application_x_pkcs7_signature:
                    Result = "application/x-pkcs7-signature";
                    break;
                case ContentTypeEnum.application_pkcs7_signature:
                    Result = "application/pkcs7-signature";
                    break;
                case ContentTypeEnum.application_x_pkcs7_mime:
                    Result = "application/x-pkcs7-mime";
                    break;
                case ContentTypeEnum.application_pkcs7_mime:
                    Result = "application/pkcs7-mime";
                    break;
                case ContentTypeEnum.NoContentType:
                    Result = "";
                    break;
                default:
                    Result = "";
                    break;
            }
            if (Result.Length > 0)
            {
                return sPrefix + Result;
            }
            return "";
        }

        /// <summary>
        /// Inverse of GetContentTypeString, matched after trimming and upper-casing, so " Text/HTML
        /// " gives text_html. The whole string must be the bare type: "text/plain; charset=utf-8"
        /// or an unknown type gives NoContentType, and null throws on Trim.
        /// </summary>
        public static ContentTypeEnum GetContentTypeEnum(string CTypeString)
        {
            string sCON = CTypeString.Trim().ToUpper();
            if (sCON == "MULTIPART/MIXED")
            {
                return ContentTypeEnum.multipart_mixed;
            }
            if (sCON == "MULTIPART/RELATED")
            {
                return ContentTypeEnum.multipart_related;
            }
            if (sCON == "MULTIPART/ALTERNATIVE")
            {
                return ContentTypeEnum.multipart_alternative;
            }
            if (sCON == "MULTIPART/SIGNED")
            {
                return ContentTypeEnum.multipart_signed;
            }
            if (sCON == "TEXT/PLAIN")
            {
                return ContentTypeEnum.text_plain;
            }
            if (sCON == "TEXT/HTML")
            {
                return ContentTypeEnum.text_html;
            }
            if (sCON == "APPLICATION/OCTET-STREAM")
            {
                return ContentTypeEnum.application_octet_stream;
            }
            if (sCON == "APPLICATION/X-PKCS7-SIGNATURE")
            {
                return ContentTypeEnum.application_x_pkcs7_signature;
            }
            if (sCON == "APPLICATION/PKCS7-SIGNATURE")
            {
                return ContentTypeEnum.application_pkcs7_signature;
            }
            if (sCON == "APPLICATION/X-PKCS7-MIME")
            {
                return ContentTypeEnum.application_x_pkcs7_mime;
            }
            if (sCON == "APPLICATION/PKCS7-MIME")
            {
                return ContentTypeEnum.application_pkcs7_mime;
            }
            return ContentTypeEnum.NoContentType;
        }

        /// <summary>
        /// Follows the prefix rule of GetContentTypeString: "base64" or "quoted-printable" after
        /// sPrefix, and "" without the prefix for NoEncoding.
        /// </summary>
        public static string GetContentTransferEncodingString(ContentTransferEncodingEnum EncEnum, string sPrefix)
        {
            string Result = "";
            switch (EncEnum)
            {
                case ContentTransferEncodingEnum.Base64:
                    Result = "base64";
                    break;
                case ContentTransferEncodingEnum.QPrintable:
                    Result = "quoted-printable";
                    break;
                default:
                    Result = "";
                    break;
            }
            if (Result.Length > 0)
            {
                return sPrefix + Result;
            }
            return "";
        }

        /// <summary>
        /// Trimmed and case-insensitive. Only base64 and quoted-printable are recognised, so values
        /// such as 7bit, 8bit or binary all map to NoEncoding.
        /// </summary>
        public static ContentTransferEncodingEnum GetContentTransferEncodingEnum(string EncString)
        {
            string sEN = EncString.Trim().ToUpper();
            if (sEN == "BASE64")
            {
                return ContentTransferEncodingEnum.Base64;
            }
            if (sEN == "QUOTED-PRINTABLE")
            {
                return ContentTransferEncodingEnum.QPrintable;
            }
            return ContentTransferEncodingEnum.NoEncoding;
        }

        /// <summary>
        /// Gives sPrefix plus attachment or inline, or "" without the prefix when there is no
        /// disposition.
        /// </summary>
        public static string GetContentDispositionString(ContentDispositionEnum DispEnum, string sPrefix)
        {
            string Result = "";
            switch (DispEnum)
            {
                case ContentDispositionEnum.attachment:
                    Result = "attachment";
                    break;
                case ContentDispositionEnum.inline:
                    Result = "inline";
                    break;
                case ContentDispositionEnum.NoDisposition:
                    Result = "";
                    break;
                default:
                    Result = "";
                    break;
            }
            if (Result.Length > 0)
            {
                return sPrefix + Result;
            }
            return "";
        }

        /// <summary>
        /// Expects the bare disposition word. Parameters after it, as in "attachment;
        /// filename=a.txt", make every comparison fail and give NoDisposition.
        /// </summary>
        public static ContentDispositionEnum GetContentDispositionEnum(string EncString)
        {
            string sEN = EncString.Trim().ToUpper();
            if (sEN == "ATTACHMENT")
            {
                return ContentDispositionEnum.attachment;
            }
            if (sEN == "INLINE")
            {
                return ContentDispositionEnum.inline;
            }
            return ContentDispositionEnum.NoDisposition;
        }

        /// <summary>
        /// Builds a boundary from "--=", the trimmed prefix (nothing for null) and a fresh GUID in
        /// its hyphenated form, so each call yields a new value. For example, prefix "Part_" gives
        /// "--=Part_" followed by 36 GUID characters.
        /// </summary>
        public static string CreateBoundary(string strPefix)
        {
            return "--=" + (strPefix == null ? "" : strPefix.Trim()) + Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Wraps the whole string in one RFC 2047 encoded word with base64 text and the encoding's
        /// WebName as charset, so "Hi" in utf-8 gives =?utf-8?B?SGk=?=. Without headerEncoding,
        /// Encoding.Default is used; an unknown encoding name makes Encoding.GetEncoding throw.
        /// </summary>
        public static string EncodeString(string sourcStr, string headerEncoding = null)
        {
            Encoding newEncoding = headerEncoding == null ? Encoding.Default : Encoding.GetEncoding(headerEncoding);

            byte[] bytes = newEncoding.GetBytes(sourcStr);

            return "=?" + newEncoding.WebName + "?B?" + Convert.ToBase64String(bytes) + "?=";
        }

        /// <summary>
        /// Given the index just after "=?", skips the "?" that ends the charset and the "?" after
        /// the encoding letter, then returns the index of the closing "?=". It returns -1 if any of
        /// these steps fails. For =?utf-8?B?SGk=?= started at 2, the question marks are at 7 and 9,
        /// and the result is 14.
        /// </summary>
        private static int SearchEndOfPart(string srcstr, int frompos)
        {
            int Result = frompos;
            if (Result > -1)
            {
                Result = srcstr.IndexOf("?", Result);
            }
            if (Result > -1)
            {
                Result = srcstr.IndexOf("?", Result + 1);
            }
            if (Result > -1)
            {
                Result = srcstr.IndexOf("?=", Result + 1);
            }
            return Result;
        }

        /// <summary>
        /// Splits text into its first piece and the rest. A piece is either one encoded word or the
        /// plain text up to the next "=?". Text with no "=?", or an encoded word without its "?=",
        /// becomes a single piece with an empty rest; otherwise the rest starts right after "?=" or
        /// at "=?".
        /// </summary>
        private static void GetCodedStringPart(string src, ref string firstpart, ref string nextparts)
        {
            string trimmedstr = src.Trim();
            int posBegin = -1;
            int posEnd = -1;
            posBegin = trimmedstr.IndexOf("=?");
            if (posBegin >= 0)
            {
                posEnd = SearchEndOfPart(trimmedstr, posBegin + 2);
            }
            // Plain text after an encoded word keeps the white space that separates them.
            string leadingspace = src.Substring(0, src.Length - src.TrimStart().Length);
            if (posBegin == -1)
            {
                firstpart = leadingspace + trimmedstr;
                nextparts = string.Empty;
                return;
            }
            // Here the encoded word's leading white space is not restored, so blanks between two
            // adjacent encoded words vanish. For example, "=?utf-8?B?SGk=?= =?utf-8?B?IQ==?="
            // decodes to "Hi!".
            if (posBegin == 0)
            {
                if (posEnd > 0)
                {
                    // posEnd points at the "?" of the closing "?=", so adding 2 takes the word
                    // through its final "=".
                    firstpart = trimmedstr.Substring(0, posEnd + 2);
                    nextparts = trimmedstr.Substring(posEnd + 2);
                    return;
                }
                firstpart = trimmedstr;
                nextparts = string.Empty;
                return;
            }
            if (posBegin > 0)
            {
                firstpart = leadingspace + trimmedstr.Substring(0, posBegin);
                nextparts = trimmedstr.Substring(posBegin);
            }
        }
        /// <summary>
        /// Decodes one line by peeling pieces off the front with GetCodedStringPart and appending
        /// each decoded piece, until the rest is empty. Each round consumes at least one character,
        /// so the loop ends. For example, "=?utf-8?B?SGk=?= there" splits into "=?utf-8?B?SGk=?="
        /// and " there", giving "Hi there".
        /// </summary>
        private static string DecodeStringSingleLine(string sourcStr, bool replaceLineToSpace, bool noException = false)
        {
            string aResult = string.Empty;
            string strToDecode = sourcStr.Trim();
            string firstpartstr = string.Empty;
            string nextpartstr = string.Empty;
            while (true)
            {
                if (strToDecode.Length == 0)
                {
                    break;
                }
                GetCodedStringPart(strToDecode, ref firstpartstr, ref nextpartstr);
                aResult += DecodePartOfLine(firstpartstr, replaceLineToSpace, noException);
                if (nextpartstr.Length == 0)
                {
                    break;
                }
                strToDecode = nextpartstr;
            }
            return aResult;
        }

        /// <summary>
        /// Decodes one piece from GetCodedStringPart. An encoded word is split into charset and
        /// text, then decoded as quoted-printable through GQPrintable or as base64 through
        /// B64Decode.
        /// </summary>
        private static string DecodePartOfLine(string sourcStr, bool replaceLineToSpace, bool noException = false)
        {
            string trimmedstr = sourcStr.Trim();
            // A piece counts as an encoded word only when, trimmed, it is longer than 8
            // characters, starts with "=?" and ends with "?=". Anything else, plain text included,
            // is returned untrimmed so that its spacing survives.
            bool isEncodedWord = IsNotNull(trimmedstr)
                && trimmedstr.Length > 8
                && trimmedstr[0] == '=' && trimmedstr[1] == '?'
                && trimmedstr[trimmedstr.Length - 1] == '=' && trimmedstr[trimmedstr.Length - 2] == '?';
            if (!isEncodedWord)
            {
                return sourcStr;
            }
            // The markers are searched case-insensitively from index 2; if neither is found, the
            // piece is returned as it is.
            int posBase64 = trimmedstr.ToUpper().IndexOf("?B?", 2);
            int posQPrintable = trimmedstr.ToUpper().IndexOf("?Q?", 2);
            if (posBase64 <= 0 && posQPrintable <= 0)
            {
                return sourcStr;
            }
            bool isQPrintable;
            int posEncoding;
            // The earlier of the two markers is the one that follows the charset, so it decides
            // the encoding.
            if (posBase64 < 0 || (posQPrintable >= 0 && posQPrintable < posBase64))
            {
                posEncoding = posQPrintable;
                isQPrintable = true;
            }
            else
            {
                posEncoding = posBase64;
                isQPrintable = false;
            }
            // For =?utf-8?B?SGk=?= the marker is at 7, so the charset is "utf-8". The encoded text
            // runs from index 10, minus the closing "?=", giving "SGk=".
            string charset = trimmedstr.Substring(2, posEncoding - 2);
            string encodedText = trimmedstr.Substring(posEncoding + 3);
            encodedText = encodedText.Substring(0, encodedText.Length - 2);

            // With noException false, decoding errors reach the caller. With true, a failed
            // quoted-printable decode is replaced by a fixed error text.
            if (isQPrintable)
            {
                if (!noException)
                {
                    return GQPrintable.DecodeTostr(encodedText, charset, replaceLineToSpace);
                }
                try
                {
                    return GQPrintable.DecodeTostr(encodedText, charset, replaceLineToSpace);
                }
                catch
                {
                    return " ***ERROR DECODE QPRINTABLE*** ";
                }
            }

            if (!noException)
            {
                return B64Decode(encodedText, charset);
            }
            // With noException true, base64 text that fails is retried with one "=" appended, then
            // with two, and the result is prefixed by the error text so the reader sees both. For
            // example, "SGk" fails because its length is not a multiple of 4; "SGk=" then
            // succeeds, giving the marker followed by "Hi". If every try fails, the marker is
            // followed by the raw encoded text.
            const string base64Error = " ***ERROR DECODE BASE64*** ";
            try
            {
                return B64Decode(encodedText, charset);
            }
            catch
            {
                try
                {
                    return base64Error + B64Decode(encodedText + "=", charset);
                }
                catch
                {
                    try
                    {
                        return base64Error + B64Decode(encodedText + "==", charset);
                    }
                    catch
                    {
                        return base64Error + encodedText;
                    }
                }
            }
        }

        /// <summary>
        /// Decode a string which may be QPrintable and encoded in separated multipart
        /// </summary>
        /// <param name="sourcStrA">string for decoding</param>
        /// <param name="replaceQPlinetospace">replace Qprintable new line char to null?</param>
        /// <param name="noException">do not throw exception but replace undecoded part with source string</param>
        /// <returns>decoded string</returns>
        public static string DecodeString(string sourcStrA, bool replaceQPlinetospace, bool noException = false)
        {
            // Splits on LF, drops empty lines, decodes each line on its own and joins the results
            // with nothing between them. Every line is trimmed before decoding, so folding white
            // space and any CR disappear. A word split as "=?utf-8?B?SGk=?=" CR LF space
            // "=?utf-8?B?IQ==?=" gives "Hi!", and plain folded text is joined without a space. A
            // null argument throws.
            string sourceString = sourcStrA.TrimStart();
            string decoded = "";
            string[] someStrings = sourceString.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            for (int si = 0; si < someStrings.Length; si++)
            {
                decoded += DecodeStringSingleLine(someStrings[si], replaceQPlinetospace, noException);
            }
            return decoded;
        }
     
        /// <summary>
        /// Pads with leading zeros up to Length and never shortens: (7, 2) gives "07", and (2014,
        /// 2) stays "2014".
        /// </summary>
        public static string FmtNumLen(int inNum, int Length)
        {
            string Result = inNum.ToString();
            while (Result.Length < Length)
            {
                Result = "0" + Result;
            }
            return Result;
        }

        /// <summary>
        /// Month 1 gives "Jan" and 12 gives "Dec". Outside 1 to 12, ElementAtOrDefault yields null,
        /// which becomes "".
        /// </summary>
        public static string GetMonth(int MonthNum)
        {
            return MONTHS.ElementAtOrDefault(MonthNum - 1) ?? "";
        }

        /// <summary>
        /// Matches the three-letter name regardless of case and returns 1 to 12. Any other text,
        /// including full names such as "August", returns 1, so an unknown month is read as January
        /// rather than failing.
        /// </summary>
        public static int GetMonth(string sName)
        {
            int index = MONTHS.Select(m => m.ToUpper()).ToList().IndexOf(sName.ToUpper());
            if (index <= -1)
            {
                return 1;
            }
            return index + 1;
        }

        /// <summary>
        /// Splits at the first separator, but only when it comes after position 0; if it is missing
        /// or first, both outputs are "". For example, "Subject: Hi" with ":" gives "Subject" and "
        /// Hi", keeping the leading space.
        /// </summary>
        public static void CutStr(string source, string separator, ref string sBeginStr, ref string sEndStr)
        {
            int pos = source.IndexOf(separator);
            if (pos > 0)
            {
                sBeginStr = source.Substring(0, pos);
                sEndStr = source.Substring(pos + separator.Length);
            }
            else
            {
                sBeginStr = "";
                sEndStr = "";
            }
        }

        /// <summary>
        /// Formats the value as it stands, with no conversion and no zone suffix. Invariant culture
        /// keeps day and month names in English: "Sat, 09 Aug 2014 18:48:21".
        /// </summary>
        public static string GetDateStringRFC2822(DateTime date)
        {
            return date.ToString("ddd, dd MMM yyyy HH:mm:ss", DateTimeFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// Converts to UTC first (ToUniversalTime treats an unspecified kind as local) and adds
        /// "GMT"; the day has no leading zero. A local 18:48:21 on 9 Aug 2014 at +02:00 gives "Sat,
        /// 9 Aug 2014 16:48:21 GMT".
        /// </summary>
        internal static string GetDateStringGMT(DateTime daDte)
        {
            DateTime daGMT = daDte.ToUniversalTime();
            return daGMT.DayOfWeek.ToString().Substring(0, 3) + ", " + FmtNumLen(daGMT.Day, 1) + " " + GetMonth(daGMT.Month) + " " + FmtNumLen(daGMT.Year, 4) + " " + FmtNumLen(daGMT.Hour, 2) + ":" + FmtNumLen(daGMT.Minute, 2) + ":" + FmtNumLen(daGMT.Second, 2) + " GMT";
        }

        /// <summary>
        /// Reads a zone offset of the form +hhmm or -hhmm into signed minutes and reports its sign:
        /// "+0200" gives 120, "-0130" gives -90, and digits that don't parse count as 0. Text not
        /// starting with + or -, such as "GMT" or "(CEST)", gives 0 and an empty sign, which
        /// GetDate uses to tell offsets from zone names.
        /// </summary>
        private static int GetTimeShift(string tshift, out string sign)
        {
            int result = 0;
            string firstcharts = tshift.Length > 0 ? tshift.Substring(0, 1) : "";
            string hours = tshift.Length > 2 ? tshift.Substring(1, 2) : "";
            string mins = tshift.Length > 4 ? tshift.Substring(3, 2) : "";
            if (firstcharts == "+" || firstcharts == "-")
            {
                sign = firstcharts;
                short iHour = 0;
                short iMin = 0;
                if (!short.TryParse(hours, out iHour))
                {
                    iHour = 0;
                }
                if (!short.TryParse(mins, out iMin))
                {
                    iMin = 0;
                }
                result = firstcharts == "-" ? -(iHour * 60 + iMin) : iHour * 60 + iMin;
            }
            else
            {
                sign = "";
            }
            return result;
        }

        /// <summary>
        /// Matches a day.month.year hour:minute:second date at the start of the text; only that
        /// leading part has to match.
        /// </summary>
        private static readonly Regex DB_DATE = new Regex(@"^(\d+)\.(\d+)\.(\d+)\s+(\d+):(\d+):(\d+)", RegexOptions.Compiled);

        /// <summary>
        /// The groups are day, month, year and then the time, so "09.08.2014 18:48:21" gives 9
        /// August 2014 with an unspecified kind. Out-of-range fields make the DateTime constructor
        /// throw, which GetDate catches. On no match, date is set to the current time and false is
        /// returned, so callers must go by the return value.
        /// </summary>
        private static bool TryParseDbDate(string strDate, out DateTime date)
        {            
            var match = DB_DATE.Match(strDate);
            if (match.Success)
            {
                date = new DateTime(int.Parse(match.Groups[3].Value), int.Parse(match.Groups[2].Value), int.Parse(match.Groups[1].Value), int.Parse(match.Groups[4].Value), int.Parse(match.Groups[5].Value), int.Parse(match.Groups[6].Value));
                return true;
            }

            date = DateTime.Now;
            return false;
        }

        // Sat, 09 Aug 2014 18:48:21 +0200 (CEST)
        public static DateTime GetDate(string StrDate)
        {
            // Returns DateTime.MinValue for "", for text it can't read and for any exception,
            // which is logged. Null ends up here too, because Regex.Match throws on it. The dotted
            // date form is tried first, then the mail form shown above.
            try
            {
                LOG.Debug("GetDate({StrDate})", StrDate ?? "null");
                if (StrDate == "")
                {
                    return DateTime.MinValue;
                }
                DateTime date;
                if (TryParseDbDate(StrDate, out date))
                {
                    return date;
                }

                // The mail form is read by position: weekday, day, month, year, time and an
                // optional zone. A date without the weekday shifts every field, so int.Parse meets
                // the month name and the call ends in the catch.
                string[] sDateTimeShift = StrDate.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (sDateTimeShift.Length >= 5)
                {
                    // The time needs exactly three colon-separated parts, with seconds that may
                    // carry a fraction; any other shape returns MinValue.
                    string[] dtparts = sDateTimeShift[4].Split(new[] { ':' });
                    if (dtparts.Length == 3)
                    {
                        var seconds = ParseSeconds(dtparts[2]);
                        // The clock time is first built as UTC exactly as written. GetMonth turns
                        // an unknown month name into January here.
                        var parsedDate = new DateTime(int.Parse(sDateTimeShift[3]), GetMonth(sDateTimeShift[2]), int.Parse(sDateTimeShift[1]), int.Parse(dtparts[0]), int.Parse(dtparts[1]), seconds.Item1, seconds.Item2, DateTimeKind.Utc);
                        // Take "Sat, 09 Aug 2014 18:48:21 +0200 (CEST)": the shift is 120, so 120
                        // minutes are subtracted, giving 16:48:21 UTC, before the conversion to
                        // local time.
                        if (sDateTimeShift.Length > 5)
                        {
                            string sign;
                            int shift = GetTimeShift(sDateTimeShift[5], out sign);
                            // A zone offset in minutes, or GMT, gives the instant; the time is
                            // returned as local time.
                            if (sign != "" || sDateTimeShift[5] == "GMT")
                            {
                                return TimeZoneInfo.ConvertTimeFromUtc(parsedDate.AddMinutes(-shift), TimeZoneInfo.Local);
                            }
                            // A zone name other than GMT, such as CEST, is not applied; the
                            // written clock time is kept and only relabelled as local.
                            return new DateTime(parsedDate.Ticks, DateTimeKind.Local);
                        }
                        // With no zone field, the time keeps its UTC kind.
                        return parsedDate;
                    }
                }
            }
            catch (Exception l_err)
            {
                LOG.Error(false, l_err, "GetDate");
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Splits the seconds at the dot and uses the digits after it as a whole number of
        /// milliseconds. So "21.5" gives 21 s and 5 ms, and "21.250" gives 250 ms. A fraction above
        /// 999 makes the DateTime constructor in GetDate throw.
        /// </summary>
        private static Tuple<int, int> ParseSeconds(string secondStr)
        {
            var parts = secondStr.Split(new[] { '.' });
            if (parts.Length == 2)
                return new Tuple<int, int>(int.Parse(parts[0]), int.Parse(parts[1]));

            return new Tuple<int, int>(int.Parse(parts[0]), 0);
        }

        /// <summary>
        /// Case-insensitive test that the trimmed sFindIn starts with the trimmed sBegin; a blank
        /// value on either side gives false. For example, ("re:", "  RE: hello") gives true. Null
        /// arguments throw on Trim.
        /// </summary>
        public static bool StrBeginIs(string sBegin, string sFindIn)
        {
            if (IsNull(sBegin.Trim()) || IsNull(sFindIn.Trim()))
            {
                return false;
            }
            if (sBegin.Trim().Length > sFindIn.Trim().Length)
            {
                return false;
            }
            return sFindIn.Trim().Substring(0, sBegin.Trim().Length).ToUpper() == sBegin.Trim().ToUpper();
        }

        /// <summary>
        /// Null or empty input gives "". Invalid base64 throws FormatException here, and B64Decode
        /// relies on that to retry. The bytes are read in the named charset, falling back to ASCII
        /// when the name is unknown or absent; ASCII turns bytes above 127 into "?".
        /// </summary>
        public static string B64Decode_Safe(string pbSrcData, string codePage)
        {
            if (string.IsNullOrEmpty(pbSrcData))
            {
                return string.Empty;
            }
            byte[] data = Convert.FromBase64String(pbSrcData);

            string sresult;
            if (!string.IsNullOrEmpty(codePage))
            {
                try
                {
                    sresult = Encoding.GetEncoding(codePage).GetString(data);
                }
                catch
                {
                    sresult = Encoding.ASCII.GetString(data);
                }
            }
            else
            {
                return Encoding.ASCII.GetString(data);
            }

            return sresult;
        }
     
        /// <summary>
        /// If the first decode throws and the length is not a multiple of 4, a trailing "==" is
        /// removed once and the decode is tried again; a second failure reaches the caller. For
        /// example, "QUJD==" has length 6, so it becomes "QUJD" and decodes to "ABC".
        /// </summary>
        public static string B64Decode(string pbSrcData, string CodePage)
        {
            try
            {
                return B64Decode_Safe(pbSrcData, CodePage);
            }
            catch (Exception)
            {
                // some emails does not use padding for base64, so we remove the trailing '==' if detected
                if (pbSrcData.Length % 4 > 0 && pbSrcData.EndsWith("=="))
                {
                    pbSrcData = pbSrcData.Remove(pbSrcData.Length - 2);
                }
                return B64Decode_Safe(pbSrcData, CodePage);
            }
        }

        /// <summary>
        /// Empty input gives an empty array. Otherwise the text is taken as ASCII bytes and
        /// streamed through UUDecodeStream into memory. The result is copied out with ToArray
        /// before the three streams are disposed.
        /// </summary>
        public static byte[] UUDecodeString(string sInputBuffer)
        {
            if (sInputBuffer == "")
            {
                return new byte[0];
            }
            byte[] bytes = Encoding.ASCII.GetBytes(sInputBuffer);
            using (MemoryStream sourceMemory = new MemoryStream(bytes))
            {
                using (MemoryStream targetMemory = new MemoryStream())
                {
                    using (UUDecodeStream uuDecodeStream = new UUDecodeStream(sourceMemory))
                    {
                        uuDecodeStream.CopyTo(targetMemory);
                        return targetMemory.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Clears PartHeaders, then feeds Content-Type, Content-Transfer-Encoding and
        /// Content-Disposition, in that order, to the matching decoder; an empty value skips its
        /// step. Only the content-type decoder receives noException. The objects passed in are
        /// changed in place and never replaced.
        /// </summary>
        public static void DecodeHeadersList(ref GHeadersList HeadersList, ref GPartHeaders PartHeaders, bool noException = false)
        {
            PartHeaders.Clear();
            string sItem = "";
            try
            {
                sItem = HeadersList.Get(CONTENT_TYPE);
                if (sItem.Length > 0)
                {
                    DebugLn("- method: DecodeHeadersList - DecodeContentType");
                    PartHeaders.DecodeContentType(sItem, noException);
                }
            }
            catch (Exception l_err)
            {
                // A failure is rethrown as a new Exception whose message has the header name
                // appended and whose inner exception is the original. Headers later in the order
                // are then not decoded.
                string sErrString = l_err.Message + " [ položka - " + CONTENT_TYPE + " ]";
                DebugLn("- method: DecodeHeadersList - DecodeContentType - Exception - " + sErrString);
                throw new Exception(sErrString, l_err);
            }
            try
            {
                sItem = HeadersList.Get(CONTENT_TRANSFER_ENCODING);
                if (sItem.Length > 0)
                {
                    DebugLn("- method: DecodeHeadersList - DecodeTransferEncoding");
                    PartHeaders.DecodeTransferEncoding(sItem);
                }
            }
            catch (Exception l_err)
            {
                string sErrString = l_err.Message + " [ položka - " + CONTENT_TRANSFER_ENCODING + " ]";
                DebugLn("- method: DecodeHeadersList - DecodeTransferEncoding - Exception - " + sErrString);
                throw new Exception(sErrString, l_err);
            }
            try
            {
                sItem = HeadersList.Get(CONTENT_DISPOSITION);
                if (sItem.Length > 0)
                {
                    DebugLn("- method: DecodeHeadersList - DecodeContentDisposition");
                    PartHeaders.DecodeContentDisposition(sItem);
                }
            }
            catch (Exception l_err)
            {
                string sErrString = l_err.Message + " [ položka - " + CONTENT_DISPOSITION + " ]";
                LOG.Error(l_err,"-method: DecodeHeadersList - DecodeContentDisposition - Exception - {l_err}", sErrString);
                DebugLn("- method: DecodeHeadersList - DecodeContentDisposition - Exception - " + sErrString);
                throw new Exception(sErrString, l_err);
            }
        }

        /// <summary>
        /// Splits at the first separator, even at position 0, and returns true. Without a
        /// separator, the whole text goes to StrPre, StrAfter becomes "", and the result is true
        /// only if StrPre has non-blank text. For example, ("a=b", "=") gives "a", "b" and true,
        /// while ("  ", "=") gives false.
        /// </summary>
        public static bool SplitString(string sSource, string separator, ref string StrPre, ref string StrAfter)
        {
            int pos = sSource.IndexOf(separator);
            if (pos >= 0)
            {
                StrPre = sSource.Substring(0, pos);
                StrAfter = sSource.Substring(pos + separator.Length);
                return true;
            }
            StrPre = sSource;
            StrAfter = "";
            return StrPre != null && StrPre.Trim().Length > 0;
        }

        /// <summary>
        /// When the separator is missing, false is returned and StrPre keeps whatever value it had.
        /// </summary>
        public static bool SplitStringBegin(string sSource, string separator, ref string StrPre)
        {
            int pos = sSource.IndexOf(separator);
            if (pos >= 0)
            {
                StrPre = sSource.Substring(0, pos);
                return true;
            }
            return false;
        }


        /// <summary>
        /// One indented line that follows a header line. It is either plain folded text (Single) or
        /// one section of an RFC 2231 split parameter such as filename*0=, carrying the parameter
        /// Name, the section number N and the value in Content.
        /// </summary>
        private sealed class LineContent
        {
            internal bool Single = true;

            internal string Content;

            internal int N;

            internal string Name;

            internal char Flag;

            public override string ToString()
            {
                return "[" + (Single ? "single" : "mult") + "] => " + Name + " : " + Content;
            }

            internal static LineContent ParseLine(string line)
            {
                // ContinuationRE requires leading white space, a letter-only name, "*", a section
                // number, an optional "*", "=" and the value. For a tab followed by
                // filename*0*=utf-8''a.txt; the Name is filename and N is 0, and
                // DecodePartialHeader drops the trailing ";".
                var m = ContinuationRE.Match(line);
                if (m.Success)
                {
                    if (m.Groups.Count != 5)
                        return new LineContent() { Single = false, Flag = '-', N = int.Parse(m.Groups[2].Value), Name = m.Groups[1].Value, Content = DecodePartialHeader(m.Groups[3].Value) };
                    return new LineContent() { Single = false, Flag = '*', N = int.Parse(m.Groups[2].Value), Name = m.Groups[1].Value, Content = DecodePartialHeader(m.Groups[4].Value) };
                }

                // Any other line is plain folded text. Its Name stays "", and
                // HeadersListFromString appends it to the header value instead of collecting it.
                return new LineContent() { Single = true, N = 0, Flag = ' ', Content = line.Trim(), Name = "" };
            }
        }

        /// <summary>
        /// Joins the dictionary's values with CR LF in its enumeration order, not sorted by key,
        /// and parses the result as one header block. HeadersListFromString clears HeadersList
        /// first.
        /// </summary>
        private static void HeadersListFromDict(Dictionary<int, string> oAllHeadersD, ref GHeadersList HeadersList)
        {
            string sAllHeaders = "";
            foreach (int key in oAllHeadersD.Keys)
            {
                if (sAllHeaders.Length > 0)
                {
                    sAllHeaders += EOL;
                }
                sAllHeaders += oAllHeadersD[key];
            }
            HeadersListFromString(sAllHeaders, ref HeadersList);
        }



        /// <summary>
        /// Parses a header block into HeadersList, which is cleared first. Splitting on LF leaves a
        /// CR at the end of each piece. A line that does not begin with a space or tab starts a
        /// header through CutStr, and the indented lines below it belong to that header until a
        /// blank line, a new header line or the end. Headers with an empty name or an empty value
        /// are not added.
        /// </summary>
        public static void HeadersListFromString(string sAllHeadersParam, ref GHeadersList HeadersList)
        {
            
            HeadersList.Clear();
            string[] inputstrs = sAllHeadersParam.Split(new[] { '\n' });


            var line = "";
            var content = "";
            int i = 0;

            
            Dictionary<string, string> headerDict = new Dictionary<string, string>();
            while (i < inputstrs.Length)
            {
                CutStr(inputstrs[i], ":", ref line, ref content);
                while (true)
                {
                    i++;
                    // A blank line ends the current header. The outer loop then reads it as a line
                    // with no colon and moves on, so headers after it are still parsed.
                    if (i >= inputstrs.Length || inputstrs[i] == null || inputstrs[i].Trim().Length == 0)
                    {
                        break;
                    }
                    if (inputstrs[i][0] != ' ' && inputstrs[i][0] != '\t')
                    {
                        break;
                    }
                    var parts = LineContent.ParseLine(inputstrs[i]);
                    if (parts.Single)
                    {
                        // Plain folded text is appended as CR LF, a tab and the trimmed line. The
                        // end of the value so far is trimmed first, which also removes the CR left
                        // by the LF split.
                        content = string.Format("{0}{1}{2}{3}", content.TrimEnd(), EOL, '\t', parts.Content);
                    }
                    else if (!headerDict.ContainsKey(parts.Name))
                    {
                        // RFC 2231 sections are collected per parameter name and joined in the
                        // order the lines appear, whatever their section numbers.
                        headerDict[parts.Name] = parts.Content;
                    }
                    else
                    {
                        headerDict[parts.Name] += parts.Content;
                    }
                }
                // Collected parameters are appended straight after the value as name=value pairs.
                // For "attachment;" followed by the lines filename*0="abc"; and
                // filename*1="def.txt", the value gets filename=abcdef.txt.
                if (line.Length > 0 && content.Length > 0)
                {
                    string headerList = CollectContHeaders(headerDict);
                    content += headerList;
                    headerDict.Clear();
                    HeadersList.Add(line, content);
                }         
            }

        }

        /// <summary>
        /// Returns "" for an empty dictionary, otherwise name=value pairs separated by CR LF.
        /// </summary>
        private static string CollectContHeaders(Dictionary<string, string> headers)
        {
            return string.Join(EOL, headers.Keys.Select((name) => { return name + "=" + headers[name]; }));
        }

        /// <summary>
        /// Captures a quoted value that contains no white space, with an optional ";" after it. A
        /// quoted value containing a space doesn't match, so DecodePartialHeader keeps its quotes
        /// and only trims a trailing ";" and CR.
        /// </summary>
        private static readonly Regex PartialHeader = new Regex(@"""(\S+)""(;?)", RegexOptions.Compiled);

        private static readonly Regex ContinuationRE = new Regex(@"^\s+([a-zA-Z]+)\*(\d+)(\*?)=(.*)", RegexOptions.Compiled);

        /// <summary>
        /// For example, "abc"; with its quotes gives abc, and the unquoted utf-8''a.txt; gives
        /// utf-8''a.txt.
        /// </summary>
        private static string DecodePartialHeader(string value)
        {
            var m = PartialHeader.Match(value);
            return m.Success ? m.Groups[1].Value : value.TrimEnd(';', '\r');
        }

        /// <summary>
        /// Passes each entry, in list order, to headers.SetHeader, forwarding noException.
        /// </summary>
        public static void HeadersFromHeadersList(ref GHeadersList list, ref GMailHeaders headers, bool noException = false)
        {
            for (int hi = 0; hi < list.Count; hi++)
            {
                DebugLn("- method: HeadersFromHeadersList - SetHeader - " + list[hi].Name);
                headers.SetHeader(list[hi].Name, list[hi].Value, noException);
            }
        }

        /// <summary>
        /// Parses the block and decodes its content headers with noException false, so any decoding
        /// error reaches the caller, wrapped as in DecodeHeadersList.
        /// </summary>
        public static void DefineHeadersFromString(string sAllHeadersParam, ref GPartHeaders PartHeaders)
        {
            GHeadersList sHeaders = new GHeadersList();
            HeadersListFromString(sAllHeadersParam, ref sHeaders);
            DecodeHeadersList(ref sHeaders, ref PartHeaders, false);
        }

        /// <summary>
        /// Trims white space, then every leading and trailing quote: ' "abc" ' gives abc. White
        /// space inside the quotes stays.
        /// </summary>
        public static string TrimHeader(string sInput)
        {
            return sInput.Trim().Trim('"');
        }

        /// <summary>
        /// Looks up the Windows registry key HKEY_CLASSES_ROOT\MIME\Database\Content Type\ followed
        /// by contenttype, and returns its Extension value. A missing key, an empty or non-string
        /// value, or any exception gives defaultvalue instead.
        /// </summary>
        public static string GetMimeExtensionFromRegistry(string contenttype, string defaultvalue)
        {
            string Result = string.Empty;
            try
            {
                string ext = null;
                using RegistryKey reg = Registry.ClassesRoot.OpenSubKey("MIME\\Database\\Content Type\\" + contenttype);
                if (reg == null)
                {
                    Result = defaultvalue;
                }
                else
                {
                    ext = (string)reg.GetValue("Extension");
                    if (IsNull(ext))
                    {
                        Result = defaultvalue;
                    }
                    else
                    {
                        Result = ext;
                    }
                }
            }
            catch
            {
                Result = defaultvalue;
            }
            return Result;
        }

        internal static string GetContenTypeFromRegistry(string extension)
        {
            // Adds a leading dot when it is missing, so "txt" and ".txt" both open the .txt key. A
            // missing key gives "", a key without a Content Type value gives null, and registry
            // errors are not caught here.
            string sExt = extension.StartsWith(".") ? extension.Trim() : "." + extension.Trim();
            using RegistryKey reg = Registry.ClassesRoot.OpenSubKey(sExt);
            if (reg == null)
            {
                return string.Empty;
            }
            return (string)reg.GetValue("Content Type");
        }

        /// <summary>
        /// Estimates the mail size as AllAttachesLen integer-divided by 2, times 3, plus 7000, and
        /// compares it with the limit; a limit of 0 or less always passes. With AllAttachesLen
        /// 1,000,000 the estimate is 1,507,000, so a limit of 1,500,000 gives false.
        /// </summary>
        internal static bool IsMailLenOK(int MaxMailLen, GMimeBuilder builder)
        {
            bool result = true;
            if (MaxMailLen > 0 && builder.AllAttachesLen / 2 * 3 + 7000 > MaxMailLen)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Collects text for a MAPI send. Body parts, and the body subparts of alternative parts,
        /// are joined in order with a blank line between them, so both texts of an alternative pair
        /// end up in sBody. Attachments without a source file are saved to temporary files, which
        /// are added to TempsList; other part types are skipped. Returns AttachesList as an array,
        /// or null when it is empty. AttachesList is not cleared first, so entries already in it
        /// are returned too.
        /// </summary>
        internal static string[] PrepareAttacheAndBodyForMAPI(GMimeBuilder builder, ref string sBody, ref ArrayList AttachesList, ref ArrayList TempsList)
        {
            sBody = "";
            GPart oPart = null;
            string[] Result = null;
            for (int pi = 0; pi < builder.MimePartSet.Count; pi++)
            {
                oPart = builder.MimePartSet[pi];
                if (oPart.PartType == GCommon.PartType.body)
                {
                    if (sBody.Length > 0)
                    {
                        sBody = sBody + "\r\n\r\n";
                    }
                    sBody = sBody + oPart.StringData;
                }
                else if (oPart.PartType == GCommon.PartType.attach)
                {
                    string sFile = oPart.SourceFileName;
                    if (IsNull(sFile))
                    {
                        string sName = oPart.PartName;
                        // A part name usable as a file name gives a file of that name in a new
                        // temporary folder. Otherwise Path.GetTempFileName creates an empty,
                        // uniquely named file, which SaveToFile then fills.
                        string sTempName = IsNotNull(sName) ? GetTempAttachFileName(sName) : null;
                        if (sTempName != null)
                        {
                            sFile = sTempName;
                            oPart.SaveToFile(sFile);
                            TempsList.Add(sFile);
                        }
                        else
                        {
                            sFile = Path.GetTempFileName();
                            oPart.SaveToFile(sFile);
                            TempsList.Add(sFile);
                        }
                    }
                    AttachesList.Add(sFile);
                }
                else if (oPart.PartType == GCommon.PartType.alternative)
                {
                    for (int i = 0; i < oPart.SubParts.Length; i++)
                    {
                        if (oPart.SubParts[i].PartType == GCommon.PartType.body)
                        {
                            if (sBody.Length > 0)
                            {
                                sBody = sBody + "\r\n\r\n";
                            }
                            sBody = sBody + oPart.SubParts[i].StringData;
                        }
                    }
                }
            }
            if (AttachesList.Count > 0)
            {
                Result = new string[AttachesList.Count];
                for (int ai = 0; ai < AttachesList.Count; ai++)
                {
                    Result[ai] = (string)AttachesList[ai];
                }
            }
            return Result;
        }

        private static string GetTempAttachFileName(string name)
        {
            string fileName = Path.GetFileName(name);
            // Path.GetFileName strips any folders from the part name. A name that is empty, blank
            // or only dots gives null, so the caller falls back to Path.GetTempFileName.
            if (IsNull(fileName) || fileName.Trim().Trim('.').Length == 0)
            {
                return null;
            }
            // Each attachment gets a folder of its own, so attachments of the same name don't
            // overwrite each other.
            return Path.Combine(Directory.CreateTempSubdirectory().FullName, fileName);
        }

        internal static void DeleteTempFile(string Attache)
        {
            // Does nothing for null or for a path that doesn't exist.
            if (Attache != null && File.Exists(Attache))
            {
                File.Delete(Attache);
                // The folder of a named attachment goes with it.
                string folder = Path.GetDirectoryName(Attache);
                // The folder is removed only if it sits directly inside the temp path and is now
                // empty. GetTempPath ends with a separator and GetDirectoryName does not, hence
                // the TrimEnd. A file at temp\x1\report.pdf takes x1 with it. A file from
                // Path.GetTempFileName lies in the temp path itself, whose parent differs, so that
                // folder is kept.
                if (Path.GetDirectoryName(folder) == Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar) && !Directory.EnumerateFileSystemEntries(folder).Any())
                {
                    Directory.Delete(folder);
                }
            }
        }

        /// <summary>
        /// Calls DeleteTempFile for each entry in order. A null list does nothing, and each entry
        /// must be a string or the cast throws.
        /// </summary>
        internal static void DeleteTemporaryFiles(ArrayList AttachSet)
        {
            if (AttachSet != null)
            {
                for (int i = 0; i < AttachSet.Count; i++)
                {
                    DeleteTempFile((string)AttachSet[i]);
                }
            }
        }

        public delegate void GSaveEMapiAttach(int MessagePosition, int AttachPosition, string name);

        /// <summary>
        /// NoContentType stands for an absent or unrecognised type; GetContentTypeString turns it
        /// into "".
        /// </summary>
        public enum ContentTypeEnum
        {
            multipart_mixed,
            multipart_related,
            multipart_alternative,
            multipart_signed,
            text_plain,
            text_html,
            application_octet_stream,
            application_x_pkcs7_signature,
            application_pkcs7_signature,
            application_x_pkcs7_mime,
            application_pkcs7_mime,
            NoContentType
        }

        public enum ContentTransferEncodingEnum
        {
            Base64,
            QPrintable,
            NoEncoding
        }

        public enum ContentDispositionEnum
        {
            attachment,
            inline,
            NoDisposition
        }
        public enum MailPriorityEnum
        {
            notset = 0,
            high = 1,
            normal = 3,
            low = 5
        }
        /// <summary>
        /// PrepareAttacheAndBodyForMAPI acts on body, attach and alternative; parts of the other
        /// kinds are skipped there.
        /// </summary>
        public enum PartType
        {
            body,
            attach,
            signeddata,
            signature,
            alternative,
            unknown
        }
        /// <summary>
        /// Removes quotes, then semicolons, then quotes again, only at the ends. So "a.txt"; with
        /// its quotes first loses the opening quote, then the semicolon, then the closing quote,
        /// leaving a.txt. White space is not trimmed.
        /// </summary>
        public static string GetTrimmedHeader(string value)
        {
            return value.Trim('"').Trim(';').Trim('"');
        }

        /// <summary>
        /// Prefixes the message with the class name, the time on a 12-hour clock without AM/PM plus
        /// milliseconds, and the managed thread id, then logs it at debug level.
        /// </summary>
        private static void DebugLn(string soutput)
        {
            DateTime now = DateTime.Now;
            string soutput2 = "[Telvovio.Support.Mail.GCommon][" + now.ToString("hh:mm:ss") + "-" + now.Millisecond + "][ Thread ID: " + Thread.CurrentThread.ManagedThreadId + "] " + soutput.Trim();
            LOG.Debug(soutput2);
        }


    }
}
