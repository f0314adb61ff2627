using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Decodes a received mail into its headers, parts and signature. Multipart mails give their
    /// parts and the parts of every nested multipart part, each child pointing at its container by
    /// ParentPart; signed mails are verified and enveloped ones opened through MailSignature.
    /// </summary>
    public class GMimeDecoder
    {
        /// <summary>A uuencoded block: "begin mode name", the encoded lines, "end".</summary>
        private static readonly Regex UUBlock = new Regex(@"^begin [0-7]{3,4} ([^\r\n]+)\r?\n(.*?)^end[ \t]*\r?$\n?", RegexOptions.Multiline | RegexOptions.Singleline);

        private readonly GMailHeaders moMailHeaders = new GMailHeaders();
        private readonly GPartList moMailParts = new GPartList(null);
        private readonly GMailSignature moMailSignature = new GMailSignature();
        private GHeadersList moHeadersSet = new GHeadersList();
        private string msSourceHeaders = string.Empty;

        /// <summary>An empty decoder that a receiver fills.</summary>
        public GMimeDecoder()
        {
        }

        public GMimeDecoder(byte[] mail)
        {
            DecodeMime(mail);
        }

        public GMimeDecoder(string mail) : this(Encoding.Latin1.GetBytes(mail))
        {
        }

        /// <summary>
        /// Decodes a raw mail into this decoder; its parts follow the parts already held. A mail
        /// without an empty line after its headers is all headers.
        /// </summary>
        public void DecodeMime(byte[] mail)
        {
            GArrays.Split(mail, "\r\n\r\n", out byte[] headers, out byte[] body);
            msSourceHeaders = GArrays.BytesToAscii(headers);
            GCommon.HeadersListFromString(msSourceHeaders, ref moHeadersSet);
            GMailHeaders mailHeaders = moMailHeaders;
            GCommon.HeadersFromHeadersList(ref moHeadersSet, ref mailHeaders, true);
            DecodeEntity(moHeadersSet, body);
        }

        private void DecodeEntity(GHeadersList headers, byte[] body)
        {
            var partHeaders = new GPartHeaders();
            GCommon.DecodeHeadersList(ref headers, ref partHeaders, true);
            int first = moMailParts.Count;
            if (GCommon.StrBeginIs("multipart/", partHeaders.ContentString))
            {
                IsMultipartMimeMail = true;
                bool signed = partHeaders.ContentType == GCommon.ContentTypeEnum.multipart_signed;
                moMailParts.DecodeMultipartMessage(partHeaders, body, -1, signed);
                // The list grows while it is walked, so nested multiparts are decoded too.
                for (int i = first; i < moMailParts.Count; i++)
                {
                    if (moMailParts[i].IsMultiPart)
                        moMailParts.DecodeMultipartPart(i);
                }
                if (signed && moMailParts.Count > first + 1)
                    moMailSignature.VerifySignature(moMailParts[first].SourceData, moMailParts[first + 1].Data);
            }
            else if (partHeaders.ContentType == GCommon.ContentTypeEnum.application_pkcs7_mime
                || partHeaders.ContentType == GCommon.ContentTypeEnum.application_x_pkcs7_mime)
            {
                var envelope = new GPart();
                envelope.DecodeSimpleBody(body, partHeaders);
                GSingleAddress recipient = moMailHeaders.To[0];
                moMailSignature.VerifyOrEncodeEnvelope(envelope.Data, recipient == null ? "" : recipient.Address);
                GArrays.Split(moMailSignature.OriginalEnvelopedData, "\r\n\r\n", out byte[] innerHeaders, out byte[] innerBody);
                var innerList = new GHeadersList();
                GCommon.HeadersListFromString(GArrays.BytesToAscii(innerHeaders), ref innerList);
                DecodeEntity(innerList, innerBody);
            }
            else
            {
                // RFC 2045: a body without Content-Type is plain text.
                if (GCommon.IsNull(partHeaders.ContentString))
                    partHeaders.ContentType = GCommon.ContentTypeEnum.text_plain;
                if (headers.Get(GCommon.CONTENT_TYPE).Length == 0 && DecodeUU(partHeaders, body))
                    return;
                IsSinglepartMimeMail = true;
                moMailParts.DecodeSimpleBody(partHeaders, body);
            }
        }

        /// <summary>The text of a mail without MIME headers becomes its body and each uuencoded block an attachment.</summary>
        private bool DecodeUU(GPartHeaders partHeaders, byte[] body)
        {
            string text = GArrays.BytesToAscii(body);
            MatchCollection blocks = UUBlock.Matches(text);
            if (blocks.Count == 0)
                return false;
            IsUUMail = true;
            moMailParts.DecodeSimpleBody(partHeaders, Encoding.Latin1.GetBytes(UUBlock.Replace(text, "")));
            foreach (Match block in blocks)
                moMailParts.DecodeUUData(block.Groups[2].Value, block.Groups[1].Value.Trim());
            return true;
        }

        public GMailHeaders MailHeaders => moMailHeaders;
        public GPartList MailParts => moMailParts;
        public GMailSignature MailSignature => moMailSignature;
        /// <summary>The headers of the mail as read.</summary>
        public GHeadersList HeadersSet => moHeadersSet;
        /// <summary>The raw header block of the mail.</summary>
        public string SourceHeaders => msSourceHeaders;
        public string UIDL { get; set; } = string.Empty;
        public int MAPIFlags { get; set; }
        public bool IsSinglepartMimeMail { get; private set; }
        public bool IsMultipartMimeMail { get; private set; }
        public bool IsUUMail { get; private set; }
    }
}
