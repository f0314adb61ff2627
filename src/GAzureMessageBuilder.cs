/*
 * Converts parsed mail headers and MIME parts into Azure message and attachment objects.
 * CreateAzureMessage copies the subject, turns each To address into a recipient, and uses the
 * first text/html body part as the message body. GetAttachments maps each non-null part through
 * Part2AttachmentItem, which picks the attachment type, reads a Content-ID for inline parts and
 * adds raw MIME data to Item attachments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;

using Telvovio.General;
using Telvovio.Support.CloudServiceConnector;

namespace Telvovio.Support.Mail
{
    public sealed class GAzureMessageBuilder
    {
        private static readonly IGLogger Logger = GLogManager.CurrentClassLogger();

        public static AzureMessage CreateAzureMessage(GMailHeaders headers, List<GPart> partList)
        {
            Logger.Info($"{nameof(GAzureMessageBuilder)}.{nameof(CreateAzureMessage)}()");

            var message = new AzureMessage
            {
                Subject = headers?.Subject,
            };

            Logger.Info($"{nameof(GAzureMessageBuilder)}.PrepareMessageRecipients()");
            IList<AzureRecipient> recipientList = new List<AzureRecipient>();
            // Null headers or a null To field fall back to an empty collection, so ToRecipients
            // becomes an empty list, not null.
            foreach (var toMailAddress in headers?.To?.ToMailAddressCollection() ?? new MailAddressCollection())
            {
                recipientList.Add(new AzureRecipient
                {
                    EmailAddress = new AzureEmailAddress
                    {
                        Address = toMailAddress.Address,
                        Name = toMailAddress.DisplayName
                    }
                });
            }
            message.ToRecipients = recipientList;

            Logger.Info($"{nameof(GAzureMessageBuilder)}.PrepareMessageBody()");
            // Only a body part whose content string is exactly "text/html" matches; with no such
            // part, Content stays null while ContentType is still HTML.
            GPart bodyPart =
                partList
                .Where(p => p.PartType == GCommon.PartType.body && p.PartHeaders.ContentString == @"text/html")
                .FirstOrDefault();
            Logger.Trace(@"bodyPart=>{bodyPart}", bodyPart);
            message.Body = new AzureItemBody
            {
                ContentType = AzureBodyType.HTML,
                Content = bodyPart?.StringData,
            };

            return message;
        }

        public static IEnumerable<AzureAttachmentItem> GetAttachments(List<GPart> partList)
        {
            Logger.Trace($@"{nameof(GAzureMessageBuilder)}.{nameof(GetAttachments)}()");
            if (partList == null)
            {
                return Enumerable.Empty<AzureAttachmentItem>();
            }
            // Select is deferred, so parts are converted, and Part2AttachmentItem may throw, only
            // when the caller enumerates the result, again on each enumeration.
            return partList
                .Where(part => part is not null)
                .Select(part => Part2AttachmentItem(part));
        }

        private static AzureAttachmentItem Part2AttachmentItem(GPart part)
        {
            try
            {
                // Captures the text between the angle brackets after "Content-ID:" and one
                // whitespace character, e.g. "Content-ID: <img1@host>" gives "img1@host"; without
                // a match Groups[1].Value is an empty string, not null.
                string contentID =
                    part.IsInline && part.Headers != null ? Regex.Match(part.Headers, @"Content-ID:\s<(.*)?>")?.Groups[1]?.Value
                    : null;
                Logger.Trace(@"contentID=>{contentID}", contentID);

                var item = new AzureAttachmentItem
                {
                    ContentBytes = part.Data,
                    AttachmentType = part.IsInline ? AzureAttachmentType.File : GetAttachmentType(part.PartType),
                    ContentType = part.PartHeaders?.ContentString,
                    Name = part.PartName,
                    Size = part.PartDataLength,
                    IsInline = part.IsInline,
                    ContentId = contentID,
                };

                // Only Item attachments carry the MIME header and generated MIME content.
                if (item.AttachmentType is AzureAttachmentType.Item)
                {
                    item.AdditionalData = new Dictionary<string, object>
                    {
                        { "MIMEHeader", part.Headers },
                        { "MIMEContent", part.GenerateMimeContent() },
                    };
                }
                else
                {
                    Logger.Trace(@"item.AttachmentType is not AzureAttachmentType.Item, but {Type}", (item.AttachmentType is null ? @"NULL" : item.AttachmentType.GetType().FullName));
                }
                return item;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, @"GAzureMessageBuilder.Part2AttachmentItem() - cannot convert part to attachment item");
                // A bare throw keeps the original exception and its stack trace after logging.
                throw;
            }
        }

        private static AzureAttachmentType GetAttachmentType(GCommon.PartType partType)
        {
            // Only attach parts become File attachments; every other part type, body parts
            // included, becomes Item.
            if (partType == GCommon.PartType.attach)
            {
                return AzureAttachmentType.File;
            }
            else
            {
                return AzureAttachmentType.Item;
            }
        }
    }
}
