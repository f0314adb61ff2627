/*
 * Holds the MIME headers of one mail part (Content-Type with its parameters,
 * Content-Transfer-Encoding, Content-Disposition with a filename, and Content-ID) and converts
 * them in both directions. The SetAs methods fill the fields with a fixed combination for a common
 * part kind, and the Generate methods turn the fields into header lines that end in CRLF, with
 * parameters folded onto tab-indented lines. The Decode methods parse incoming header values back
 * into the same fields. BoundaryBegin and BoundaryEnd build delimiter lines from the stored
 * boundary. Each header kind keeps an enum and a matching text, and the enum property setters keep
 * the text in step.
 */
using System;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Parts headers for Mail parts
    /// </summary>
    public class GPartHeaders : Telvovio.General.IGObject
    {
        /// <summary>
        /// Each header kind is held twice: an enum (mo...) and its text (ms...String). The enum
        /// property setters rebuild the text, and the Decode methods then overwrite it with the
        /// text as it appeared in the incoming header.
        /// </summary>
        GCommon.ContentTypeEnum moContentType = GCommon.ContentTypeEnum.NoContentType;
        string msContentString = "";
        string msContentTypeName = "";
        string msContentTypeCharset = "";
        /// <summary>
        /// The "type" parameter is filled only by DecodeContentType, and copied or cleared by
        /// LoadFrom and Clear; no SetAs preset writes it and GenerateContentTypeString never emits
        /// it.
        /// </summary>
        string msContentTypeType = "";
        string msContentTypeProtocol = "";
        string msContentTypeMicalg = "";
        /// <summary>
        /// Stored without the leading "--"; BoundaryBegin and BoundaryEnd add the dashes.
        /// </summary>
        string msContentTypeBoundary = "";

        //Content Transfer Encoding
        GCommon.ContentTransferEncodingEnum moContentTransferEncoding = GCommon.ContentTransferEncodingEnum.NoEncoding;
        /// <summary>
        /// Kept in step by the ContentTransferEncoding setter, or set to the raw header token by
        /// DecodeTransferEncoding.
        /// </summary>
        string msContentTransferEncodingString = "";

        //Content Disposition
        GCommon.ContentDispositionEnum moContentDisposition = GCommon.ContentDispositionEnum.NoDisposition;
        string msContentDispositionString = "";
        /// <summary>
        /// Holds the filename in the encoded form produced by the ContentDispositionAttachName
        /// setter, or the literal written by SetAsSignature; the getter decodes it on the way out.
        /// </summary>
        string msContentDispositionAttachName = "";

        //Content ID
        string msContentID = "";

        /// <summary>
        /// Constructor
        /// </summary>
        public GPartHeaders()
        {
        }

        /// <summary>
        /// Set headers as common attach
        /// </summary>
        /// <param name="SourceFileName">Source File name</param>
        public void SetAsCommonAttach(string SourceFileName, string ContentTypeName)
        {
            // Going through the ContentType property refreshes ContentString, while the transfer
            // encoding and disposition below are assigned to their fields directly, so their
            // string mirrors keep their previous text.
            ContentType = GCommon.ContentTypeEnum.application_octet_stream;
            msContentTypeName = ContentTypeName;
            msContentTypeCharset = "";
            msContentTypeProtocol = "";
            msContentTypeMicalg = "";
            msContentTypeBoundary = "";

            moContentTransferEncoding = GCommon.ContentTransferEncodingEnum.Base64;
            moContentDisposition = GCommon.ContentDispositionEnum.attachment;
            // SourceFileName is decoded here, and the property setter decodes and then re-encodes
            // it, so the field ends up holding the encoded form.
            ContentDispositionAttachName = GCommon.DecodeString(SourceFileName, false, false);
        }

        /// <summary>
        /// Set headers as common text body
        /// </summary>
        public void SetAsCommonText(string encoding)
        {
            // An existing text/html type is kept; any other type, including none, becomes
            // text/plain.
            if (ContentType != GCommon.ContentTypeEnum.text_html)
                ContentType = GCommon.ContentTypeEnum.text_plain;

            msContentTypeName = "";

            // A null, empty or whitespace-only encoding falls back to Encoding.Unicode.WebName,
            // which is "utf-16" in .NET.
            if (encoding == null || encoding.Trim().Length == 0)
                msContentTypeCharset = System.Text.Encoding.Unicode.WebName;
            else
                msContentTypeCharset = encoding;

            msContentTypeProtocol = "";
            msContentTypeMicalg = "";
            msContentTypeBoundary = "";

            // Quoted-printable is kept if already chosen; every other value, including NoEncoding,
            // becomes Base64.
            if (moContentTransferEncoding != GCommon.ContentTransferEncodingEnum.QPrintable)
                moContentTransferEncoding = GCommon.ContentTransferEncodingEnum.Base64;

            // A text body carries no disposition, so GenerateContentDispositionString returns ""
            // for it.
            moContentDisposition = GCommon.ContentDispositionEnum.NoDisposition;
            msContentDispositionAttachName = "";
        }

        /// <summary>
        /// Set headers as signature
        /// </summary>
        public void SetAsSignature()
        {
            // The fixed name "smime.p7s" is used for both the name and the filename. The filename
            // is written straight into the field, bypassing the setter's decode and encode.
            ContentType = GCommon.ContentTypeEnum.application_x_pkcs7_signature;
            msContentTypeName = "smime.p7s";
            msContentTypeCharset = "";
            msContentTypeProtocol = "";
            msContentTypeMicalg = "";
            msContentTypeBoundary = "";

            moContentTransferEncoding = GCommon.ContentTransferEncodingEnum.Base64;
            moContentDisposition = GCommon.ContentDispositionEnum.attachment;
            msContentDispositionAttachName = "smime.p7s";
        }

        /// <summary>
        /// Set headers as multi-part alternative
        /// </summary>
        public void SetAsAlter()
        {
            ContentType = GCommon.ContentTypeEnum.multipart_alternative;
            msContentTypeName = "";
            msContentTypeCharset = "";
            msContentTypeProtocol = "";
            msContentTypeMicalg = "";
            // CreateBoundary gets a different prefix for each container kind ("Alternative_",
            // "Mixed_", "Signed_"). Its result is what GenerateContentTypeString, BoundaryBegin
            // and BoundaryEnd emit for this part.
            msContentTypeBoundary = GCommon.CreateBoundary("Alternative_");


            moContentTransferEncoding = GCommon.ContentTransferEncodingEnum.NoEncoding;
            moContentDisposition = GCommon.ContentDispositionEnum.NoDisposition;
            msContentDispositionAttachName = "";
        }

        /// <summary>
        /// Set headers as SignedData
        /// </summary>
        public void SetAsSigedData()
        {
            // With NoContentType, NoEncoding and NoDisposition, the Content-Type, encoding and
            // disposition Generate methods all return "", so only a Content-ID that is already set
            // would still be emitted.
            ContentType = GCommon.ContentTypeEnum.NoContentType;
            msContentTypeName = "";
            msContentTypeCharset = "";
            msContentTypeProtocol = "";
            msContentTypeMicalg = "";
            msContentTypeBoundary = "";

            moContentTransferEncoding = GCommon.ContentTransferEncodingEnum.NoEncoding;
            moContentDisposition = GCommon.ContentDispositionEnum.NoDisposition;
            msContentDispositionAttachName = "";
        }

        /// <summary>
        /// Set multi-part/Mixed 
        /// </summary>
        public void SetAsMultipartMixed()
        {
            ContentType = GCommon.ContentTypeEnum.multipart_mixed;
            msContentTypeName = "";
            msContentTypeCharset = "";
            msContentTypeProtocol = "";
            msContentTypeMicalg = "";
            msContentTypeBoundary = GCommon.CreateBoundary("Mixed_");

            moContentTransferEncoding = GCommon.ContentTransferEncodingEnum.NoEncoding;
            moContentDisposition = GCommon.ContentDispositionEnum.NoDisposition;
            msContentDispositionAttachName = "";
        }

        /// <summary>
        /// Set multi-part/Signed 
        /// </summary>
        public void SetAsMultipartSigned(string SHAAlg)
        {
            ContentType = GCommon.ContentTypeEnum.multipart_signed;
            msContentTypeName = "";
            msContentTypeCharset = "";
            // The protocol is fixed, and micalg is taken from SHAAlg as given.
            // GenerateContentTypeString writes micalg without quotes.
            msContentTypeProtocol = "application/x-pkcs7-signature";
            msContentTypeMicalg = SHAAlg;
            msContentTypeBoundary = GCommon.CreateBoundary("Signed_");

            moContentTransferEncoding = GCommon.ContentTransferEncodingEnum.NoEncoding;
            moContentDisposition = GCommon.ContentDispositionEnum.NoDisposition;
            msContentDispositionAttachName = "";
        }

        /// <summary>
        /// Generates Content-Type in headers
        /// </summary>
        /// <param name="addboundary">Generate boundary too?</param>
        /// <returns>Content-Type</returns>
        public string GenerateContentTypeString(bool addboundary = true)
        {
            // Builds the type line and then one parameter per folded line. For example, text/plain
            // with charset "utf-8" yields the type string from GetContentTypeString followed by
            // ";\r\n\tcharset=\"utf-8\"\r\n".
            string retVal = "";

            if (moContentType != GCommon.ContentTypeEnum.NoContentType)
            {
                retVal = GCommon.GetContentTypeString(moContentType, "Content-Type: ");

                if (GCommon.IsNotNull(msContentTypeName))
                {
                    // The separator is added only when something precedes it, so a parameter never
                    // starts the value with ";".
                    if (GCommon.IsNotNull(retVal))
                        retVal += ";\r\n";

                    // Only the name goes through EncodeString. Charset, protocol and boundary are
                    // quoted as stored, and micalg is left unquoted.
                    retVal += "\tname=\"" + GCommon.EncodeString(msContentTypeName, null) + "\"";
                }

                if (GCommon.IsNotNull(msContentTypeCharset))
                {
                    if (GCommon.IsNotNull(retVal))
                        retVal += ";\r\n";
                    retVal += "\tcharset=\"" + msContentTypeCharset + "\"";
                }

                if (GCommon.IsNotNull(msContentTypeProtocol))
                {
                    if (GCommon.IsNotNull(retVal))
                        retVal += ";\r\n";
                    retVal += "\tprotocol=\"" + msContentTypeProtocol + "\"";
                }

                if (GCommon.IsNotNull(msContentTypeMicalg))
                {
                    if (GCommon.IsNotNull(retVal))
                        retVal += ";\r\n";
                    retVal += "\tmicalg=" + msContentTypeMicalg;
                }

                // Passing addboundary false drops the boundary even when one is set.
                if (addboundary && GCommon.IsNotNull(msContentTypeBoundary))
                {
                    if (GCommon.IsNotNull(retVal))
                        retVal += ";\r\n";
                    retVal += "\tboundary=\"" + msContentTypeBoundary + "\"";
                }
            }

            // The closing CRLF is added only to a non-empty result, so callers can concatenate all
            // the Generate results without producing blank lines.
            if (GCommon.IsNotNull(retVal))
                retVal += "\r\n";

            return retVal;
        }

        /// <summary>
        /// Generates Content tranfer encoding in headers
        /// </summary>
        /// <returns>Content-Transfer-Encoding</returns>
        public string GenerateContentEncodingString()
        {
            string retVal = "";

            // NoEncoding produces no header at all, not an empty one.
            if (moContentTransferEncoding != GCommon.ContentTransferEncodingEnum.NoEncoding)
                retVal = GCommon.GetContentTransferEncodingString(moContentTransferEncoding, "Content-Transfer-Encoding: ");

            if (GCommon.IsNotNull(retVal))
                retVal += "\r\n";

            return retVal;
        }

        /// <summary>
        /// Generates Disposition in headers
        /// </summary>
        /// <returns>Content-Disposition</returns>
        public string GenerateContentDispositionString()
        {
            string retVal = "";

            if (moContentDisposition != GCommon.ContentDispositionEnum.NoDisposition)
            {
                retVal = GCommon.GetContentDispositionString(moContentDisposition, "Content-Disposition: ");

                // The filename is written as stored, which is already encoded by the property
                // setter, so it is not encoded again here.
                if (GCommon.IsNotNull(msContentDispositionAttachName))
                {
                    if (GCommon.IsNotNull(retVal))
                        retVal += ";\r\n";

                    retVal += "\tfilename=\"" + msContentDispositionAttachName + "\"";
                }
            }

            if (GCommon.IsNotNull(retVal))
                retVal += "\r\n";

            return retVal;
        }

        /// <summary>
        /// Generates Content-ID in headers
        /// </summary>
        /// <returns>Content-ID</returns>
        public string GenerateContentIDString()
        {
            // A null or whitespace-only ID yields "". The ID is emitted verbatim, so any angle
            // brackets must already be part of it.
            return msContentID != null && msContentID.Trim().Length > 0 ? "Content-ID: " + msContentID + "\r\n" : "";
        }

        /// <summary>
        /// Generate boundary for header
        /// </summary>
        /// <param name="StartEOL">Is EOL on start?</param>
        /// <param name="StopEOL">Is EOL on end?</param>
        /// <returns>Boundary text</returns>
        public string BoundaryBegin(bool StartEOL, bool StopEOL = true)
        {
            // Surrounding spaces and double quotes are stripped first. For example, a stored
            // "\"abc\"" becomes "--abc", and with both flags true it becomes "\r\n--abc\r\n". An
            // empty boundary returns "" whatever the flags are.
            string retVal = msContentTypeBoundary.Trim();
            retVal = retVal.Trim(new char[] { '"' });
            if (GCommon.IsNotNull(retVal))
            {
                retVal = "--" + retVal;

                if (StartEOL) retVal = "\r\n" + retVal;
                if (StopEOL) retVal += "\r\n";
            }

            return retVal;
        }

        /// <summary>
        /// Generate end boundary
        /// </summary>
        /// <param name="StartEOL">Is EOL on start?</param>
        /// <param name="StopEOL">Is EOL on end?</param>
        /// <returns>Boundary text</returns>
        public string BoundaryEnd(bool StartEOL = false, bool StopEOL = true)
        {
            // Uses the stored boundary unchanged, without the space and quote trimming that
            // BoundaryBegin does. For example, "abc" gives "--abc--\r\n" with the default flags.
            string retVal = msContentTypeBoundary;
            if (GCommon.IsNotNull(retVal))
            {
                retVal = "--" + retVal + "--";

                if (StartEOL) retVal = "\r\n" + retVal;
                if (StopEOL) retVal += "\r\n";
            }

            return retVal;
        }


        /// <summary>
        /// Splits a header value at ';' characters that lie outside double quotes. For example,
        /// attachment; filename="a;b.txt" gives "attachment" and " filename=\"a;b.txt\"". Leading
        /// spaces and the quote characters stay in each segment.
        /// </summary>
        private string[] SplitStr(string srcStr)
        {
            string[] arr = new string[0];
            string ActComp = "";
            bool isEndLiter = true;
            foreach (char cAtom in srcStr)
            {

                if (cAtom == '"')
                {
                    // Every quote flips the inside/outside state, so an unbalanced quote keeps the
                    // rest of the value as one segment.
                    isEndLiter = !isEndLiter;
                }
                if (cAtom == ';' && isEndLiter)
                {

                    // Empty segments, as from ";;" or a trailing ';', are dropped.
                    if (ActComp.Length > 0)
                    {
                        Array.Resize<string>(ref arr, arr.Length + 1);
                        arr[arr.Length - 1] = ActComp;
                    }
                    ActComp = "";
                }
                else
                {
                    ActComp += cAtom.ToString();
                }

            }
            // The text after the last separator is flushed here; an empty input returns an empty
            // array.
            if (ActComp.Length > 0)
            {
                Array.Resize<string>(ref arr, arr.Length + 1);
                arr[arr.Length - 1] = ActComp;
            }
            return arr;
        }

        /// <summary>
        /// Decode Content-Type
        /// </summary>
        /// <param name="ContentTypeValue">Value of Content-Type</param>
        /// <param name="noException">No exception</param>
        public void DecodeContentType(string ContentTypeValue, bool noException = false)
        {
            // A null value throws from the foreach in SplitStr. Parameters that are absent from
            // the value leave their fields with their previous contents.
            string cc = "";

            string vl = "";
            string vlname = "";
            string[] ccs = SplitStr(ContentTypeValue);
            if (ccs.Length > 0)
            {
                // The setter fills ContentString from the enum first, and the next line then
                // replaces it with the trimmed original text, so ContentString keeps the header's
                // own spelling.
                ContentType = GCommon.GetContentTypeEnum(ccs[0]);
                msContentString = ccs[0];
                if (msContentString != null)
                {
                    msContentString = msContentString.Trim();
                }
            }
            for (int i = 1; i < ccs.Length; i++)
            {
                // CutStr splits the segment at "=" into the key (vl) and the value (vlname). The
                // key is trimmed and upper-cased, so matching ignores case, and unknown keys are
                // ignored.
                GCommon.CutStr(ccs[i], "=", ref vl, ref vlname);
                cc = vl.Trim().ToUpper();
                if (cc == "CHARSET")
                {
                    ContentTypeCharset = GCommon.TrimHeader(vlname);
                }
                else if (cc == "PROTOCOL")
                {
                    ContentTypeProtocol = GCommon.TrimHeader(vlname);
                }
                else if (cc == "MICALG")
                {
                    ContentTypeMicalg = GCommon.TrimHeader(vlname);
                }
                else if (cc == "BOUNDARY")
                {
                    ContentTypeBoundary = GCommon.TrimHeader(vlname);
                }
                else if (cc == "TYPE")
                {
                    msContentTypeType = GCommon.TrimHeader(vlname);
                }
                else if (cc == "NAME")
                {
                    string tmpvlnm = GCommon.TrimHeader(vlname);
                    // Only the name is passed through DecodeString, with noException forwarded to
                    // it.
                    msContentTypeName = GCommon.DecodeString(tmpvlnm.Trim(), false, noException);
                }
            }
        }

        /// <summary>
        /// Decode Content Transfer Encoding 
        /// </summary>
        /// <param name="ContentEncodingValue">Value of Content-Transfer-Encoding</param>
        public void DecodeTransferEncoding(string ContentEncodingValue)
        {
            // This is a plain split on ';' that does not respect quotes. Only the first token is
            // used, and any parameters are ignored.
            string[] ccs = ContentEncodingValue.Split(";".ToCharArray());
            if (ccs.Length > 0)
            {
                // The setter's generated text is overwritten on the next line by the raw trimmed
                // token.
                ContentTransferEncoding = GCommon.GetContentTransferEncodingEnum(ccs[0]);
                msContentTransferEncodingString = ccs[0].Trim();
            }
        }

        /// <summary>
        /// Decode Content Disposition
        /// </summary>
        /// <param name="ContentDispositionValue">Vaulue of Content-Disposition</param>
        public void DecodeContentDisposition(string ContentDispositionValue)
        {
            string cc = "";
            string vl = "";
            // A ';' inside a quoted filename does not split it.
            string[] ccs = SplitStr(ContentDispositionValue);
            if (ccs.Length > 0)
            {
                ContentDisposition = GCommon.GetContentDispositionEnum(ccs[0]);
                msContentDispositionString = ccs[0].Trim();
            }

            for (int i = 1; i < ccs.Length; i++)
            {
                // Here the key lands in cc and the value in vl. Only FILENAME is recognised, and
                // the match ignores case.
                GCommon.CutStr(ccs[i], "=", ref cc, ref vl);
                if (cc.Trim().ToUpper() == "FILENAME")
                {
                    // Going through the setter means the stored name ends up in encoded form.
                    ContentDispositionAttachName = GCommon.TrimHeader(vl);
                }
            }
        }

        /// <summary>
        /// ContentType in extended value
        /// </summary>
        public GCommon.ContentTypeEnum ContentType
        {
            get { return moContentType; }
            set
            {
                moContentType = value;
                // Sets ContentString from the enum with an empty prefix. The
                // ContentTransferEncoding and ContentDisposition setters below do the same for
                // their own strings.
                msContentString = GCommon.GetContentTypeString(moContentType, "");
            }
        }

        /// <summary>
        /// ContentType in string value
        /// </summary>
        public string ContentString
        {
            get { return msContentString; }
            set { msContentString = value; }
        }

        /// <summary>
        /// Content-Type: name property
        /// </summary>
        public string ContentTypeName
        {
            get { return msContentTypeName; }
            set { msContentTypeName = value; }
        }

        /// <summary>
        /// Content-Type: charset property
        /// </summary>
        public string ContentTypeCharset
        {
            get { return msContentTypeCharset; }
            set { msContentTypeCharset = value; }
        }

        /// <summary>
        /// Content-Type: protocol property
        /// </summary>
        public string ContentTypeProtocol
        {
            get { return msContentTypeProtocol; }
            set { msContentTypeProtocol = value; }
        }

        /// <summary>
        /// Content-Type: micalg property
        /// </summary>
        public string ContentTypeMicalg
        {
            get { return msContentTypeMicalg; }
            set { msContentTypeMicalg = value; }
        }

        /// <summary>
        /// Content-Type: type property
        /// </summary>
        public string ContentTypeType
        {
            get { return msContentTypeType; }
            set { msContentTypeType = value; }
        }

        /// <summary>
        /// Content-Transfer-Encoding value
        /// </summary>
        public GCommon.ContentTransferEncodingEnum ContentTransferEncoding
        {
            get { return moContentTransferEncoding; }
            set
            {
                moContentTransferEncoding = value;
                msContentTransferEncodingString = GCommon.GetContentTransferEncodingString(moContentTransferEncoding, "");
            }
        }

        /// <summary>
        /// Content-Transfer-Encoding in string value
        /// </summary>
        public string ContentTransferEncodingString
        {
            get { return msContentTransferEncodingString; }
            set { msContentTransferEncodingString = value; }
        }

        /// <summary>
        /// Content Disposition in enum value
        /// </summary>
        public GCommon.ContentDispositionEnum ContentDisposition
        {
            get { return moContentDisposition; }
            set
            {
                moContentDisposition = value;
                msContentDispositionString = GCommon.GetContentDispositionString(moContentDisposition, "");
            }
        }

        /// <summary>
        /// Content Disposition in string value
        /// </summary>
        public string ContentDispositionString
        {
            get { return msContentDispositionString; }
            set { msContentDispositionString = value; }
        }

        /// <summary>
        /// Content-Disposition; filename attribute
        /// </summary>
        public string ContentDispositionAttachName
        {
            get
            {
                // Returns "" while there is no disposition, even if a name is stored. Otherwise it
                // returns the decoded name.
                if (moContentDisposition != GCommon.ContentDispositionEnum.NoDisposition)
                    return GCommon.DecodeString(msContentDispositionAttachName, false, false);
                else
                    return "";
            }
            set
            {
                // The value is decoded first and then encoded, so both plain and already-encoded
                // input end up stored in one encoded form.
                msContentDispositionAttachName = GCommon.EncodeString(GCommon.DecodeString(value, false, false), null);
            }
        }

        /// <summary>
        /// Content-ID value
        /// </summary>
        public string ContentID
        {
            get { return msContentID; }
            set { msContentID = value; }
        }

        /// <summary>
        /// Content-Type: bundary
        /// </summary>
        public string ContentTypeBoundary
        {
            get { return msContentTypeBoundary; }
            set { msContentTypeBoundary = value; }
        }

        /// <summary>
        /// Clears headers datat
        /// </summary>
        public void Clear()
        {
            // Restores every field to its initial value. Unlike the SetAs presets, it also clears
            // ContentID and the string mirrors.
            moContentType = GCommon.ContentTypeEnum.NoContentType;
            msContentString = "";
            msContentTypeName = "";
            msContentTypeCharset = "";
            msContentTypeType = "";
            msContentTypeProtocol = "";
            msContentTypeMicalg = "";
            msContentTypeBoundary = "";

            moContentTransferEncoding = GCommon.ContentTransferEncodingEnum.NoEncoding;
            msContentTransferEncodingString = "";

            moContentDisposition = GCommon.ContentDispositionEnum.NoDisposition;
            msContentDispositionString = "";
            msContentDispositionAttachName = "";

            msContentID = "";
        }

        /// <summary>
        /// Loads headers data form another Headers
        /// </summary>
        /// <param name="source"></param>
        public void LoadFrom(GPartHeaders source)
        {
            // Copies fields directly rather than through the setters, so the string mirrors come
            // over unchanged. A null source throws.
            moContentType = source.ContentType;
            msContentString = source.ContentString;
            msContentTypeName = source.ContentTypeName;
            msContentTypeCharset = source.ContentTypeCharset;
            msContentTypeType = source.ContentTypeType;
            msContentTypeProtocol = source.ContentTypeProtocol;
            msContentTypeMicalg = source.ContentTypeMicalg;
            msContentTypeBoundary = source.ContentTypeBoundary;

            moContentTransferEncoding = source.ContentTransferEncoding;
            msContentTransferEncodingString = source.ContentTransferEncodingString;

            moContentDisposition = source.ContentDisposition;
            msContentDispositionString = source.ContentDispositionString;
            // Reads the private field rather than the property, so the encoded name is copied as
            // is, without the getter's decoding or its NoDisposition rule.
            msContentDispositionAttachName = source.msContentDispositionAttachName;

            msContentID = source.ContentID;
        }
    }
}
