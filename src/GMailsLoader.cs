/*
 * Loads every message of a connected receiver into a GDSMailSet. Each message gets one mail row
 * built from its headers and decoded MIME, plus one part row for each decoded part. Part content
 * is included only on request. After the parts are scanned, the mail row is updated with the
 * attachment count and a ';'-joined list of attachment names.
 */
using System;
using Telvovio.General;
using Telvovio.Localization;

namespace Telvovio.Support.Mail
{
    public class GMailsLoader
    {

           /// <summary>
           /// Throws for a null receiver, and for a receiver that is not connected, before anything
           /// is read.
           /// </summary>
           public static GDSMailSet GetMailSet(IGReceiver receiver, bool AddPartsContent) {
            if (receiver == null)
                throw new GArgumentNullException(24200049, 24201001);
            if (!receiver.Connected)
                throw new GException(24200050, 24201002);

            GDSMailSet dsmail = new GDSMailSet();
            GDSMailSet.GMailTableRow mailRow = null;
            GMailHeaders messheader;
            GMimeDecoder decoder;
            GPart partr;

            int icnt = 0;
            string strData;
            string attaches = string.Empty;
            string mailid = string.Empty;

            // receiver.Count is re-read on each pass, and each message is fetched twice: once for
            // headers, once as a decoded message.
            for (int i = 0; i < receiver.Count; i++) {
                messheader = receiver.MailHeaders(i);
                decoder = receiver[i];
                // The hash column is the Base64 of the MessageID's ASCII bytes. For example,
                // "<a@b>" gives "PGFAYj4=".
                mailid = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(messheader.MessageID));

                mailRow = dsmail.GMailTable.AddGMailTableRow(
                    i,                                      // index
                    mailid,                                 // hash
                    messheader.Subject,                     //  Subject
                    messheader.Date,                        //  Date
                    messheader.From.Name,                   //  FromName
                    messheader.From.Address,                //  FromAddress
                    BuildNamesList(messheader.To, ";"),     //  ToNames
                    BuildAddressList(messheader.To, ";"),     // ToAddressss
                    BuildNamesList(messheader.CC, ";"),     // CcNames
                    BuildAddressList(messheader.CC, ";"),     // CcAddresss
                    BuildNamesList(messheader.BCC, ";"),    // BccNames
                    BuildAddressList(messheader.BCC, ";"),    // BccAddresss
                    decoder.MailSignature.MailSignatureType == GMailSignature.MailSignatureTypeEnum.SignedMail,     // IsSignedMail
                    decoder.IsSinglepartMimeMail,           // IsSinglepartMimeMail
                    decoder.IsMultipartMimeMail,            // IsMultipartMimeMail
                    decoder.IsUUMail,                       // IsUUMail,
                    decoder.MailSignature.MailSignatureType == GMailSignature.MailSignatureTypeEnum.SignedEnvelope, // IsSignedEnvelope
                    GetUIDL(receiver, i),                   // UIDL
                    0,                                      // AttacheCount
                    string.Empty,                           // AttacheNames
                    messheader.MessageID                    // MessageID
                    );
                // The row was added with count 0 and no names; both are rebuilt from the parts and
                // written back after the loop.
                icnt = 0;
                attaches = string.Empty;
                for (int j = 0; j < decoder.MailParts.Count; j++) {
                    partr = decoder.MailParts[j];
                    strData = string.Empty;
                    // Part data is Base64-encoded only when AddPartsContent is set and the part
                    // has bytes; otherwise the Data column is empty.
                    if (AddPartsContent && partr.Data != null && partr.Data.Length > 0)
                        strData = Convert.ToBase64String(partr.Data);

                    dsmail.GMailPartTable.AddGMailPartTableRow(
                      i,                                                                            // Id_mail
                      j,                                                                            // Index
                      partr.PartHeaders.ContentString,                                              // Name
                      partr.PartHeaders.ContentTypeName,                                            // ContentType
                      partr.PartHeaders.ContentTypeCharset,                                         // ContentTypeCharset
                      partr.PartHeaders.ContentTypeProtocol,                                        // ContentTypeProtocol
                      partr.PartHeaders.ContentTypeMicalg,                                          // ContentTypeMicalg
                      partr.PartHeaders.ContentTypeType,                                            // ContentTypeType
                      partr.PartHeaders.ContentTransferEncoding.ToString(),                         // ContentTransferEncoding
                      partr.PartHeaders.ContentDispositionString,                                   // ContentDispositionString
                      partr.PartHeaders.ContentDispositionAttachName,                               // ContentDispositionAttachName
                      partr.PartHeaders.ContentTypeBoundary,                                        // Boundary
                      partr.PartType.ToString(),
                      partr.ParentPart,                                                             // ParentPart
                      partr.IsMultiPart,                                                            // IsMultiPart
                      partr.IsText,                                                                 // IsText
                      partr.IsAttachment,                                                           // IsAttachment
                      partr.IsInline,                                                               // IsInline
                      partr.PartName,                                                               // PartName
                      strData);                                                                     // Data
                    // Attachment names are joined with ';'. For example, two attachments "a.pdf"
                    // and "b.txt" give count 2 and "a.pdf;b.txt".
                    if (partr.IsAttachment) {
                        icnt++;
                        if (attaches.Length > 0)
                            attaches += ';';
                        attaches += partr.PartHeaders.ContentDispositionAttachName;
                    }
                }
                mailRow.AttacheCount = icnt;
                mailRow.AttacheNames = attaches;
            }
            return dsmail;
        }

        /// <summary>
        /// The UIDL column is always filled with an empty string.
        /// </summary>
        static string GetUIDL(IGReceiver receiver, int icnt) {
            return string.Empty;
        }

        /// <summary>
        /// Joins every entry's Name with separator. A separator is added only when text has already
        /// been collected, so with names "", "Bob" the result is "Bob".
        /// </summary>
        static string BuildNamesList(GAddressList alist, string separator) {
            string tmp = string.Empty;
            for (int i = 0; i < alist.Count; i++) {
                if (tmp.Length > 0) tmp += separator;
                tmp += alist[i].Name;
            }
            return tmp;
        }

        /// <summary>
        /// Same joining rule as BuildNamesList, applied to each entry's Address. For example, "a@x"
        /// and "b@y" with ";" give "a@x;b@y".
        /// </summary>
        static string BuildAddressList(GAddressList alist, string separator) {
            string tmp = string.Empty;
            for (int i = 0; i < alist.Count; i++) {
                if (tmp.Length > 0) tmp += separator;
                tmp += alist[i].Address;
            }
            return tmp;
        }

    }
}
