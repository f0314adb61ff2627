using System;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Decodes a received mail into its headers, parts and signature.
    /// </summary>
    public class GMimeDecoder
    {
        public GMimeDecoder() => throw new NotImplementedException("issue 3");

        public GMimeDecoder(byte[] mail) => throw new NotImplementedException("issue 3");

        public GMimeDecoder(string mail) => throw new NotImplementedException("issue 3");

        public void DecodeMime(byte[] mail) => throw new NotImplementedException("issue 3");

        public GMailHeaders MailHeaders { get; }
        public GPartList MailParts { get; }
        public GMailSignature MailSignature { get; }
        public GHeadersList HeadersSet { get; }
        public string SourceHeaders { get; }
        public string UIDL { get; set; }
        public int MAPIFlags { get; set; }
        public bool IsSinglepartMimeMail { get; }
        public bool IsMultipartMimeMail { get; }
        public bool IsUUMail { get; }
    }
}
