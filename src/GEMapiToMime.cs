/*
 * Converts a native MAPI mail item into the program's header and MIME structures. BuildMime
 * chooses a path from the item's message class. The signed path decodes the first attachment as a
 * full MIME message into the decoder. The common path adds the plain body plus one lazy attachment
 * part for each MAPI attachment, saved later through the supplied callback.
 */
using System;
using Telvovio.General;
using System.IO;

namespace Telvovio.Support.Mail
{
    public class GEMapiToMime
    {
        /// <summary>
        /// Message-class strings. Only the two signed ones are compared in BuildMime, after
        /// upper-casing the item's class.
        /// </summary>
        public const string C_CONTENT_CLASS_CRIPTED = "IPM.Note.SMIME";
        public const string C_CONTENT_CLASS_SIGNED = "IPM.NOTE.SECURE.SIGN";
        public const string C_CONTENT_CLASS_MULTIPARTSIGNED = "IPM.NOTE.SMIME.MULTIPARTSIGNED";
        public const string C_CONTENT_CLASS_SIMPLE = "IPM.Note";

        /// <summary>
        /// Comparison is done on the upper-cased class. For example, "IPM.Note.Secure.Sign" becomes
        /// "IPM.NOTE.SECURE.SIGN" and takes the signed path. "IPM.Note.SMIME" becomes
        /// "IPM.NOTE.SMIME", matches neither signed constant and takes the common path.
        /// </summary>
        public static void BuildMime(int MessageIndex, GMS02MailItem EMapiItem, GCommon.GSaveEMapiAttach SaveEMapiAttach, ref GMimeDecoder MimeDecoder)
        {
            switch (EMapiItem.Class.ToUpper())
            {
                case C_CONTENT_CLASS_SIGNED:
                case C_CONTENT_CLASS_MULTIPARTSIGNED:
                    BuildMimeFromSigned(MessageIndex, EMapiItem, SaveEMapiAttach, ref MimeDecoder);
                    break;
                default:
                    BuildMimeFromCommon(MessageIndex, EMapiItem, SaveEMapiAttach, ref MimeDecoder);
                    break;
            }
        }

        /// <summary>
        /// Fills only From, Subject, Date, To, CC and MessageID. To and CC come from
        /// comma-separated address and name strings, and BCC is left as it is.
        /// </summary>
        public static void ReadEMapiHeaders(GMS02MailItem EMapiItem, ref GMailHeaders MailHeaders)
        {
            MailHeaders.From.Address = EMapiItem.SenderAddress;
            MailHeaders.From.Name = EMapiItem.SenderName;
            MailHeaders.Subject = EMapiItem.Subject;
            MailHeaders.Date = EMapiItem.DateReceived;
            MailHeaders.To.SetAdrSet(EMapiItem.ToAddress, EMapiItem.ToName, ',');
            MailHeaders.CC.SetAdrSet(EMapiItem.CCAddress, EMapiItem.CCName, ',');
            MailHeaders.MessageID = EMapiItem.MessageID;
        }

        #region PRIVATES

        /// <summary>
        /// Attachment parts carry no data yet. Each records the message index, the attachment
        /// position and the callback, so its content is written only when something asks for it.
        /// </summary>
        static void BuildMimeFromCommon(int MessageIndex, GMS02MailItem EMapiItem, GCommon.GSaveEMapiAttach SaveEMapiAttach, ref GMimeDecoder MimeDecoder)
        {
            MimeDecoder.MailHeaders.From.Address = EMapiItem.SenderAddress;
            MimeDecoder.MailHeaders.From.Name = EMapiItem.SenderName;
            MimeDecoder.MailHeaders.Subject = EMapiItem.Subject;
            MimeDecoder.MailHeaders.Date = EMapiItem.DateReceived;
            MimeDecoder.MailHeaders.To.SetAdrSet(EMapiItem.ToAddress, EMapiItem.ToName, ',');
            MimeDecoder.MailHeaders.CC.SetAdrSet(EMapiItem.CCAddress, EMapiItem.CCName, ',');
            MimeDecoder.MailHeaders.MessageID = EMapiItem.MessageID;
            // Body
            GPart mp;
            GPart bodyPart = new GPart(GCommon.PartType.body);
            bodyPart.AddString(EMapiItem.Body);
            MimeDecoder.MailParts.Add(bodyPart);
            // Attaches
            if (EMapiItem.AttachCount > 0)
            {
                for (int i = 0; i < EMapiItem.AttachCount; i++)
                {
                    mp = new GPart(GCommon.PartType.attach, EMapiItem.GetAttachName(i));
                    mp.DefineEMapiAttach(EMapiItem.GetAttachName(i), MessageIndex, i, SaveEMapiAttach);
                    MimeDecoder.MailParts.Add(mp);
                }
            }
        }

        /// <summary>
        /// Only attachment 0 is read. Its bytes go through a temporary file that is deleted right
        /// after reading, and are then decoded as MIME into the same decoder, which already holds
        /// the body part added above.
        /// </summary>
        static void BuildMimeFromSigned(int MessageIndex, GMS02MailItem EMapiItem, GCommon.GSaveEMapiAttach SaveEMapiAttach, ref GMimeDecoder MimeDecoder)
        {
            MimeDecoder.MailHeaders.From.Address = EMapiItem.SenderAddress;
            MimeDecoder.MailHeaders.From.Name = EMapiItem.SenderName;
            MimeDecoder.MailHeaders.Subject = EMapiItem.Subject;
            MimeDecoder.MailHeaders.Date = EMapiItem.DateReceived;
            MimeDecoder.MailHeaders.To.SetAdrSet(EMapiItem.ToAddress, EMapiItem.ToName, ',');
            MimeDecoder.MailHeaders.CC.SetAdrSet(EMapiItem.CCAddress, EMapiItem.CCName, ',');
            MimeDecoder.MailHeaders.MessageID = EMapiItem.MessageID;
            // Body
            GPart bodyPart = new GPart(GCommon.PartType.body);
            bodyPart.AddString(EMapiItem.Body);
            MimeDecoder.MailParts.Add(bodyPart);
            // Attaches
            if (EMapiItem.AttachCount > 0)
            {
                String Filename = GTempFiles.CreateTempFile();
                EMapiItem.SaveAttach(0, Filename);
                byte[] sData = GIOSupport.FileToBytes(Filename);
                File.Delete(Filename);
                MimeDecoder.DecodeMime(sData);
            }
        }
        #endregion
    }
}
