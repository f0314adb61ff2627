/*
 * Sends an already built MIME mail through Microsoft Graph, using an Azure connector and acting as
 * the mailbox named by User. Connect looks that user up. SendMimeMail(builder) fills in recipients
 * when none are set, stores the builder's closing boundary in ContentTypeBoundary, renders the
 * content and passes the text on. The string overload sends the mail in one request when its
 * encoded form is below the connector's Outlook size limit. Otherwise it decodes the mail and
 * rebuilds a body from the source headers plus the wrapped item parts, then sends that body with
 * the attachment list. Success is journaled; a failure is journaled and rethrown.
 */
using Telvovio.General;
using Telvovio.Support.CloudServiceConnector;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Class <see cref="GGraphApiSender"/> is able to send internet mail through GraphAPI.
    /// </summary>
    internal sealed class GGraphApiSender : GAbstractSender, IGSender, IGSenderConfig, IDisposable
    {
        /// <summary>
        /// Backing field for the connector; it stays null until the property is first read.
        /// </summary>
        private IGAzureConnector _AzConnector;
        private IGAzureConnector AzConnector
        {
            get
            {
                // Built on first access from the IxsOap profile value and reused by every later
                // call on this instance, so Connect and both send paths share one connector;
                // IxsOap must already be set, which the constructor does.
                return _AzConnector ?? (_AzConnector = new GAzureConnector<AzureApplicationProfile>(new AzureApplicationProfile((string)IxsOap)));
            }
        }

        #region Implementation of GAbstractMailComponent
        internal GGraphApiSender(GMailSenderConfig cfg, IGSessionInfo sessionInfo) : base(sessionInfo)
        {
            // IxsOap builds the Azure application profile, and User is the principal name that
            // every Graph request acts as.
            IxsOap = cfg.IxsOap;
            User = cfg.User;
        }

        #endregion

        #region MessageMime.IGSender methods
        /// <summary>
        /// Connect to the destination mail o365 server.
        /// </summary>
        public void Connect()
        {
            // Resolving the user through Azure AD checks that the profile can reach the mailbox;
            // the result is only logged.
            var user = AzConnector.AAD().GetUser(new AzureGetUserRequest { UserPrincipleName = User });
            Logger.Debug($"Connected as azure-user: {user.Id} - {user.DisplayName}");
        }
        /// <summary>
        /// Disconnect from destion server.
        /// </summary>
        public void Disconnect()
        {
            Logger.Debug("Operation has been done.");
        }
        /// <summary>
        /// Send mail message using GraphAPI.
        /// </summary>
        public void SendMimeMail(GMimeBuilder builder)
        {
            try
            {
                Logger.Debug("SendMimeMail.GraphAPI 1.1");
                // A null ToAddress and an empty one both lead to FillEmptyRecipients; a non-empty
                // array leaves the builder's recipients unchanged.
                if (ToAddress == null)
                {
                    FillEmptyRecipients(builder);
                }
                else
                {
                    if (ToAddress.Length == 0)
                    {
                        FillEmptyRecipients(builder);
                    }
                }
                Logger.Debug("SendMimeMail.GraphAPI 1.2 ContentTypeBoundary={ContentTypeBoundary}", ContentTypeBoundary);
                // Must be stored before the string overload runs, because that overload takes its
                // separator from ContentTypeBoundary and reads the Content-Type header only when
                // this is null.
                ContentTypeBoundary = builder.AllPartsHeaders.BoundaryEnd(true, true);
                Logger.Debug("SendMimeMail.GraphAPI 1.3 ContentTypeBoundary={ContentTypeBoundary}", ContentTypeBoundary);
                string mailData = builder.GenerateContent(true);
                Logger.Debug("SendMimeMail.GraphAPI 1.4 mailData={mailData}", mailData == null ? "NULL" : mailData.Length.ToString());
                SendMimeMail(mailData);

                Logger.Debug("SendMimeMail.GraphAPI 1.5");
                JournalOk();
                Logger.Debug("SendMimeMail.GraphAPI 1.6");
            }
            catch (Exception ex)
            {
                Logger.Debug("SendMimeMail.GraphAPI 1.7");
                JournalError(ex);
                // Rethrowing after journaling keeps the original stack, so callers still see the
                // failure.
                throw;
            }
        }

        /// <summary>
        /// Set only by the builder overload; when the string overload is called directly it is
        /// null, and the separator is then looked up in the Content-Type header.
        /// </summary>
        private string ContentTypeBoundary { get; set; }
        /// <summary>
        /// Send the fully ready MIME mail message.
        /// </summary>
        /// <param name="MailData"></param>
        public void SendMimeMail(string MailData)
        {
            Logger.Trace("SendMimeMail 2.1 - ContentTypeBoundary={ContentTypeBoundary}", ContentTypeBoundary);
            int OutlookAttachmentSize;
            {
                // The stream holds Base64 text, so its length is about four thirds of the mail:
                // 3,000 ASCII characters give 4,000 bytes, and that figure is what is compared
                // with the limit.
                using (var stream = String2Stream(MailData))
                {
                    Logger.Trace("SendMimeMail 2.2");
                    stream.Position = 0;
                    OutlookAttachmentSize = this.AzConnector.Outlook().OutlookAttachmentSize;
                    // Only a size strictly below the limit is sent directly; an equal or larger
                    // size goes through the split path below.
                    if (stream.Length < OutlookAttachmentSize)
                    {
                        SendMimeMail(stream);
                        // The logged value is the size limit, not the length of the mail.
                        Logger.Info("SendMimeMail 2.3 DIRECT SENT! (<{MessageSize} bytes)", OutlookAttachmentSize);
                        return; // Mail not cut into smaller pieces, send directly.
                    }
                }
            }

            // Decode mail to MailParts
            GMimeDecoder decoder = new GMimeDecoder(MailData);
            Logger.Trace("SendMimeMail 2.3");
            // Nested parts travel inside the content of their container.
            var mPartsList = decoder?.MailParts?.Cast<GPart>().Where(p => p.ParentPart < 0).ToList();
            Logger.Trace("SendMimeMail 2.4");
            // Get all attachments 
            var attachments = GAzureMessageBuilder.GetAttachments(mPartsList).ToArray();
            Logger.Trace("SendMimeMail 2.5 - GetAttachments");
            // The rebuilt body starts from the decoded source headers, and the wrapped parts are
            // appended after them.
            var mimeContent = new StringBuilder(decoder.SourceHeaders); // MimeHeader
            Logger.Trace("SendMimeMail 2.6");
            string mimeSeparator = string.Empty;
            if (ContentTypeBoundary != null)
            {
                mimeSeparator = ContentTypeBoundary.Trim();
                Logger.Trace("SendMimeMail 2.71 {Boundary}", mimeSeparator);
            }
            else
            {
                mimeSeparator = decoder.HeadersSet.Get("Content-Type");
                // Without a stored boundary, only a Content-Type carrying the fixed marker is
                // accepted, and the separator is rebuilt as fixed text; any other header ends the
                // send with GDataInvalidException.
                if (mimeSeparator.Contains("Telvovio-MIME-Boundary"))
                {
                    mimeSeparator = "\r\n----=Telvovio-MIME-Boundary\r\n";
                }
                else
                {
                    throw new GDataInvalidException(24200057, GResources.GetResourceText(24201039));
                }
                Logger.Trace("SendMimeMail 2.72 {Boundary}", mimeSeparator);
            }
            // A trailing "--" marks a closing boundary; cutting it gives a separator usable
            // between parts, so "--b--" becomes "--b".
            if (mimeSeparator.Right(2) == "--")
            {
                mimeSeparator = mimeSeparator.Substring(0, mimeSeparator.Length - 2);
                Logger.Trace("SendMimeMail 2.8");
            }

            #region Wrap attachment into mail
            int i = 0;
            // Only the parts that carry a MIME header (the Items) are wrapped; the files go as attachments.
            foreach (var attachment in attachments.Where(p => p.AttachmentType == AzureAttachmentType.Item))
            {
                Logger.Trace("SendMimeMail 2.9.{N}", i);
                // Taken together, the appended pieces read LF, CRLF, separator, CRLF, header, LF,
                // LF, content for each Item.
                mimeContent.Append($"\n\r\n{mimeSeparator}\r"); // There'll be attachment
                mimeContent.Append($"\n{attachment.AdditionalData["MIMEHeader"]}");
                mimeContent.Append($"\n\n{attachment.AdditionalData["MIMEContent"]}");
                i++;
            }

            #endregion Wrap attachment into mail

            // Every attachment, Items included, goes with the request, and the rebuilt text is
            // Base64 encoded by String2Stream just as on the direct path.
            SendMimeMail(mimeContent.ToString(), attachments);
            Logger.Info("SendMimeMail 2.4 PART SENT ! (>{MessageSize} bytes)", OutlookAttachmentSize);
        }

        private void SendMimeMail(MemoryStream mimeContent)
        {
            Logger.Trace("GraphAPI [SendMimeMail(MemoryStream mimeContent");
            // The direct request carries only the MIME stream and the user, with no separate
            // attachment list.
            AzConnector.Outlook().CreateMessage(new AzureCreateMessageRequest { MIMEContent = mimeContent, UserPrincipleName = User });
            Logger.Info("Mail has been sent.");
        }

        private void SendMimeMail(string mimeContent, IEnumerable<AzureAttachmentItem> attachments)
        {
            Logger.Trace("GraphAPI [SendMimeMail(string mimeContent, IEnumerable<AzureAttachmentItem> attachments)]");
            AzConnector.Outlook().CreateMessage(new AzureCreateMessageRequest { Attachments = attachments, MIMEContent = String2Stream(mimeContent), UserPrincipleName = User });
            Logger.Info("Mail has been sent.");
        }

        /// <summary>
        /// Returns a stream positioned at 0 that belongs to the caller: the direct path disposes
        /// it, and the split path hands it to the request.
        /// </summary>
        private MemoryStream String2Stream(string mailData)
        {
            if(mailData == null)
            {
                throw new ArgumentNullException(nameof(mailData), $"{nameof(mailData)} is null");
            }
            Logger.Info($"String2Stream <- {mailData.Length}char(s)");
            // Encoding.ASCII replaces every non-ASCII character with '?', so the content must
            // already be 7-bit; the stream then carries Base64 text, not raw MIME.
            string mailContent = Convert.ToBase64String(Encoding.ASCII.GetBytes(mailData));
            MemoryStream stream = new MemoryStream();
            // The writer is flushed but never disposed, because disposing it would close the
            // stream that is returned.
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(mailContent);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }
        #endregion

        #region IDisposable
        private static readonly IGLogger Logger = GLogManager.CurrentClassLogger();
        #endregion
        public void Dispose()
        {
            // Dispose only calls Disconnect, which only logs; the connector is not released here.
            Disconnect();
        }
    }
}
