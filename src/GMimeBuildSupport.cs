using System;
using System.IO;

using Telvovio.General;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Pomocná třída pro sestavení zprávy pro odeslání, opakující rutiny.
    /// </summary>
    public static class GMimeBuildSupport
    {
        /// <summary>
        /// Vytvoří základní strukturu MIME zprávy v bufferu GMimeBuilder.
        /// </summary>
        /// <param name="AdressesList">Adresníkový seznam</param>
        /// <param name="subject">Předmět zprávy v "čisté" podobě</param>
        /// <param name="body">Tělo zprávy (text)</param>
        /// <param name="htmlbody">Tělo zprávy v formátu HTML</param>
        /// <param name="attachefiles">Pole souborů včetně cesty, které se následně umístí jako MIME přílohy</param>
        /// <returns>Buffer s MIME-sestavou předmětu, těla a příloh, která se následně odešle</returns>
        public static GMimeBuilder BuildMail(GAddressList AdressesList, string subject, string body, string htmlbody, string[] attachefiles)
        {
            // The overloads chain together. A missing encoding becomes null, then MultipartSigned
            // becomes false, then file paths become parts. All paths end in the private builder.
            return BuildMail(AdressesList, null, subject, body, htmlbody, attachefiles);
        }

        /// <summary>
        /// Vytvoří základní strukturu MIME zprávy v bufferu GMimeBuilder.
        /// </summary>
        /// <param name="AdressesList">Adresníkový seznam</param>
        /// <param name="TextEncoding">Kódování textu v těle a příloh zprávy; při null nebo prázdné hodnotě se
        /// ponechá výchozí kódování.</param>
        /// <param name="subject">Předmět zprávy v "čisté" podobě</param>
        /// <param name="body">Tělo zprávy (text)</param>
        /// <param name="htmlbody">Tělo zprávy v formátu HTML</param>
        /// <param name="attachefiles">Pole souborů včetně cesty, které se následně umístí jako MIME přílohy</param>
        /// <returns>Buffer s MIME-sestavou předmětu, těla a příloh, která se následně odešle</returns>
        public static GMimeBuilder BuildMail(GAddressList AdressesList, string TextEncoding, string subject, string body, string htmlbody, string[] attachefiles)
        {
            return BuildMail(AdressesList, TextEncoding, false, subject, body, htmlbody, attachefiles);
        }

        /// <summary>
        /// Vytvoří základní strukturu MIME zprávy v bufferu GMimeBuilder.
        /// Funkcionalita je identická s BuildMail, navíc lze určit, zda se má sestavit zpráva typu multipart/signed.
        /// </summary>
        /// <param name="AdressesList">Adresníkový seznam</param>
        /// <param name="TextEncoding">Kódování textu v těle a příloh zprávy; při null nebo prázdné hodnotě se
        /// ponechá výchozí kódování.</param>
        /// <param name="MultipartSigned">Příznak, zda se má zpráva sestavit jako multipart/signed.</param>
        /// <param name="subject">Předmět zprávy v "čisté" podobě</param>
        /// <param name="body">Tělo zprávy (text)</param>
        /// <param name="htmlbody">Tělo zprávy v formátu HTML</param>
        /// <param name="attachefiles">Pole souborů včetně cesty, které se následně umístí jako MIME přílohy</param>
        /// <returns>Buffer s MIME-sestavou předmětu, těla a příloh, která se následně odešle</returns>
        public static GMimeBuilder BuildMail(GAddressList AdressesList, string TextEncoding, bool MultipartSigned, string subject, string body, string htmlbody, string[] attachefiles)
        {
            // For a null or empty file list, attaches stays null and the builder adds no
            // attachment parts.
            GPart[] attaches = null;

            if ((attachefiles != null) && (attachefiles.Length > 0))
            {
                int TmpIndex = 0;
                attaches = new GPart[attachefiles.Length];
                foreach (string s in attachefiles)
                {
                    // Files are checked one at a time. A missing file throws without naming the
                    // path, and earlier files in the array may already have been read by AddFile.
                    if (!File.Exists(s))
                    {
                        throw new Exception("Attachement file not found");
                    }
                    FileInfo Finfo = new FileInfo(s);
                    // The part name is the bare file name, without its directory.
                    attaches[TmpIndex] = new GPart(GCommon.PartType.attach, Finfo.Name);
                    // The encoding is applied only when it is not blank. The value itself is
                    // stored untrimmed. The same test is repeated wherever an encoding is set.
                    if ((TextEncoding != null) && (TextEncoding.Trim().Length > 0))
                    {
                        attaches[TmpIndex].SourceEncoding = TextEncoding;
                    }
                    attaches[TmpIndex].AddFile(s);
                    TmpIndex++;
                }
            }
            // Passing a GPart[] selects the private overload, not this string[] one, so the call
            // does not recurse.
            return BuildMail(AdressesList, TextEncoding, MultipartSigned, subject, body, htmlbody, attaches);
        }

        /// <summary>
        /// Vytvoří základní strukturu MIME zprávy v bufferu GMimeBuilder.
        /// </summary>
        /// <param name="AdressesList">Adresníkový seznam</param>
        /// <param name="subject">Předmět zprávy v "čisté" podobě</param>
        /// <param name="body">Tělo zprávy (text)</param>
        /// <param name="htmlbody">Tělo zprávy v formátu HTML</param>
        /// <param name="attaches">Pole připravených příloh, které se následně umístí jako MIME přílohy</param>
        /// <returns>Buffer s MIME-sestavou předmětu, těla a příloh, která se následně odešle</returns>
        public static GMimeBuilder BuildMail(GAddressList AdressesList, string subject, string body, string htmlbody, GPart[] attaches)
        {
            return BuildMail(AdressesList, null, subject, body, htmlbody, attaches);
        }

        /// <summary>
        /// Vytvoří základní strukturu MIME zprávy v bufferu GMimeBuilder.
        /// </summary>
        /// <param name="AdressesList">Adresníkový seznam</param>
        /// <param name="TextEncoding">Kódování textu v těle zprávy; při null nebo prázdné hodnotě se
        /// ponechá výchozí kódování.</param>
        /// <param name="subject">Předmět zprávy v "čisté" podobě</param>
        /// <param name="body">Tělo zprávy (text)</param>
        /// <param name="htmlbody">Tělo zprávy v formátu HTML</param>
        /// <param name="attaches">Pole připravených příloh, které se následně umístí jako MIME přílohy</param>
        /// <returns>Buffer s MIME-sestavou předmětu, těla a příloh, která se následně odešle</returns>
        public static GMimeBuilder BuildMail(GAddressList AdressesList, string TextEncoding, string subject, string body, string htmlbody, GPart[] attaches)
        {
            return BuildMail(AdressesList, TextEncoding, false, subject, body, htmlbody, attaches);
        }

        /// <summary>
        /// Vytvoří základní strukturu MIME zprávy v bufferu GMimeBuilder.
        /// </summary>
        /// <param name="AdressesList">Adresníkový seznam</param>
        /// <param name="TextEncoding">Kódování textu v těle zprávy; při null nebo prázdné hodnotě se
        /// ponechá výchozí kódování.</param>
        /// <param name="MultiparSigned">Příznak, zda se má zpráva sestavit jako multipart/signed.</param>
        /// <param name="subject">Předmět zprávy v "čisté" podobě</param>
        /// <param name="body">Tělo zprávy (text)</param>
        /// <param name="htmlbody">Tělo zprávy v formátu HTML</param>
        /// <param name="attaches">Pole připravených příloh, které se následně umístí jako MIME přílohy</param>
        /// <returns>Buffer s MIME-sestavou předmětu, těla a příloh, která se následně odešle</returns>
        private static GMimeBuilder BuildMail(GAddressList AdressesList, string TextEncoding, bool MultiparSigned, string subject,
            string body, string htmlbody, GPart[] attaches)
        {
            // The first argument carries the multipart/signed choice. Headers are filled in after
            // construction.
            GMimeBuilder msg = new GMimeBuilder(MultiparSigned, "", false);
            // From and ReplyTo take only the first matching address, while To, CC and BCC take all
            // of them. AdressesList must not be null.
            msg.MailHeaders.From = AdressesList.GetFirstAddressByUssage(GSingleAddress.AddressUssageEnum.From);
            msg.MailHeaders.To = AdressesList.GetAddressByUssage(GSingleAddress.AddressUssageEnum.To);
            msg.MailHeaders.CC = AdressesList.GetAddressByUssage(GSingleAddress.AddressUssageEnum.Cc);
            msg.MailHeaders.BCC = AdressesList.GetAddressByUssage(GSingleAddress.AddressUssageEnum.Bcc);
            msg.MailHeaders.ReplyTo = AdressesList.GetFirstAddressByUssage(GSingleAddress.AddressUssageEnum.ReplyTo);
            // The date is the local time at build time, not send time.
            msg.MailHeaders.Date = DateTime.Now;
            msg.MailHeaders.Subject = subject;
            // Null bodies become empty strings, so the Length checks below cannot throw.
            if (body == null)
            {
                body = "";
            }
            if (htmlbody == null)
            {
                htmlbody = "";
            }
            // HTML takes precedence. When it is present, the plain body serves only as its text
            // alternative. When both bodies are empty, no body part is added and the message holds
            // only the attachments.
            if (htmlbody.Length > 0)
            {
                GPart htmlpart = CreateHtmlMailPart(htmlbody, body);
                if ((TextEncoding != null) && (TextEncoding.Trim().Length > 0))
                {
                    htmlpart.SourceEncoding = TextEncoding;
                }
                msg.AddPart(htmlpart);
            }
            else if (body.Length > 0)
            {
                // A plain-text body part is created only when there is no HTML body.
                GPart bodypart = new GPart(GCommon.PartType.body);
                if ((TextEncoding != null) && (TextEncoding.Trim().Length > 0))
                {
                    bodypart.SourceEncoding = TextEncoding;
                }
                bodypart.AddString(body);
                msg.AddPart(bodypart);
            }
            // Attachments are added after the body, in array order.
            if ((attaches != null) && (attaches.Length > 0))
            {
                for (int i = 0; i < attaches.Length; i++)
                {
                    msg.AddPart(attaches[i]);
                }
            }
            return msg;
        }

        /// <summary>
        /// Sestaví digitálně podepsanou mailovou zprávu typu Multipart/Signed
        /// </summary>
        /// <param name="AdressesList">Seznam adres z MIME hlavičky (from, to a další)</param>
        /// <param name="podepsanaData">Data, která byla podepsána, jako ASCII text</param>
        /// <param name="podpisMailu">PKCS7 podpis v base64 kódování</param>
        /// <param name="subject">Předmět zprávy</param>
        /// <param name="maildate">Datum zprávy</param>
        /// <returns>Zpráva nezakódovaná, která je typu MULTIPART/SIGNED</returns>
        [Obsolete("Kde se pouziva BuildSignedMail() ?")]
        public static GMimeBuilder BuildSignedMail(GAddressList AdressesList, string podepsanaData, string podpisMailu, string subject, DateTime maildate)
        {
            // Built as multipart/signed. Unlike BuildMail, the third argument is true here.
            GMimeBuilder msg = new GMimeBuilder(true, "", true);

            GPart data = new GPart(GCommon.PartType.signeddata);
            // ASCII encoding replaces every non-ASCII character with '?'. The text must therefore
            // be pure ASCII for these bytes to equal the data that was signed.
            data.AddData(System.Text.Encoding.ASCII.GetBytes(podepsanaData));
            msg.AddPart(data);

            GPart sign = new GPart(GCommon.PartType.signature);
            // The signature must be valid base64, otherwise Convert throws FormatException.
            sign.AddData(Convert.FromBase64String(podpisMailu));
            msg.AddPart(sign);

            msg.MailHeaders.From = AdressesList.GetFirstAddressByUssage(GSingleAddress.AddressUssageEnum.From);
            msg.MailHeaders.To = AdressesList.GetAddressByUssage(GSingleAddress.AddressUssageEnum.To);
            msg.MailHeaders.CC = AdressesList.GetAddressByUssage(GSingleAddress.AddressUssageEnum.Cc);
            msg.MailHeaders.BCC = AdressesList.GetAddressByUssage(GSingleAddress.AddressUssageEnum.Bcc);
            msg.MailHeaders.ReplyTo = AdressesList.GetFirstAddressByUssage(GSingleAddress.AddressUssageEnum.ReplyTo);
            msg.MailHeaders.Subject = subject;
            // The date comes from the caller here, whereas BuildMail uses the current time.
            msg.MailHeaders.Date = maildate;
            return msg;
        }


        /// <summary>
        /// Pomocná metoda vytvoří MIME-zprávu s obsahem položek z GDnpParamsClass. Tato metoda by neměla být
        /// obecně publikována a je jen pro interní použití v tomto balíčku.
        /// </summary>
        /// <param name="GDnpParamsClass">Třída nesoucí položky pro MIME-zprávu.</param>
        /// <returns>MIME-zprávu se všemi potřebnými náležitostmi od odesílatele po přílohu.</returns>
        public static GMimeBuilder BuildMailDnp(GDnpParamsClass GDnpParamsClass)
        {
            // Missing parameters default to empty strings. With both bodies empty, the message
            // gets no body part.
            return BuildMail(GDnpParamsClass.GetAdressesList(), GDnpParamsClass.GetParameter("C_SND_SUBJECT", ""),
                GDnpParamsClass.GetParameter("C_SND_BODY", ""), GDnpParamsClass.GetParameter("C_SND_HTMLBODY", ""), GDnpParamsClass.AttachesArray);
        }


        /// <summary>
        /// Vytvoření MIME části, která není přílohou a obsahuje tělo v HTML i v plain textu jako vzájemné alternativy.
        /// </summary>
        /// <param name="HtmlString">HTML zprávy</param>
        /// <param name="AlternativeText">Alternativní text pro klienty bez podpory HTML.</param>
        /// <returns>MIME MULTIPART/alternative, kde je HTML i plain text</returns>
        public static GPart CreateHtmlMailPart(string HtmlString, string AlternativeText)
        {
            // Plain text goes first and HTML last. In multipart/alternative the last part is the
            // preferred one, so clients that support HTML show HTML. Both parts use base64, so any
            // characters and line lengths survive transport.
            GPart AlternativePart = new GPart(GCommon.PartType.body);
            AlternativePart.PartHeaders.ContentType = GCommon.ContentTypeEnum.text_plain;
            AlternativePart.PartHeaders.ContentTransferEncoding = GCommon.ContentTransferEncodingEnum.Base64;
            AlternativePart.AddString(AlternativeText);
            GPart HTMLPart1 = new GPart(GCommon.PartType.body);
            HTMLPart1.PartHeaders.ContentType = GCommon.ContentTypeEnum.text_html;
            HTMLPart1.PartHeaders.ContentTransferEncoding = GCommon.ContentTransferEncodingEnum.Base64;
            HTMLPart1.AddString(HtmlString);

            // An untyped container whose only role is to hold the two alternatives.
            GPart AltPart = new GPart();
            AltPart.AddAlternativeParts(new GPart[] { AlternativePart, HTMLPart1 });
            return AltPart;

        }



    }
}
