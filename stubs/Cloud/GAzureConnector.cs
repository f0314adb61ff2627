// Stand-in of the maker's library Telvovio.Support.CloudServiceConnector, the connector to the
// Microsoft 365 cloud. It keeps a tenant in a folder: the folder named by the environment variable
// TELVOVIO_CLOUD_DIR (default <temp>/telvovio-cloud) holds users.txt (lines "user;Display Name"),
// profiles/<profile>.txt (lines "OutlookAttachmentSize=<bytes>") and the mailboxes
// mailboxes/<user id>/inbox and mailboxes/<user id>/sentitems, one .eml file a message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MimeKit;

namespace Telvovio.Support.CloudServiceConnector
{
    public class AzureApplicationProfile
    {
        public AzureApplicationProfile(string profile)
        {
            Profile = profile;
        }

        public string Profile { get; }
    }

    public interface IGAzureConnector
    {
        IGAzureAAD AAD();
        IGAzureOutlook Outlook();
    }

    public interface IGAzureAAD
    {
        /// <summary>The user of the tenant; an unknown user throws.</summary>
        AzureUser GetUser(AzureGetUserRequest request);
    }

    public interface IGAzureOutlook
    {
        /// <summary>The size above which a mail is sent with its attachments apart.</summary>
        int OutlookAttachmentSize { get; }

        /// <summary>Files the message in the sender's sent items and delivers it to the recipients who are users of the tenant.</summary>
        void CreateMessage(AzureCreateMessageRequest request);

        /// <summary>The ids of the messages of the user's inbox, oldest first.</summary>
        IList<string> ListMessages(AzureGetUserRequest request);

        /// <summary>The MIME text of a message of the user's inbox.</summary>
        byte[] GetMessageMIME(AzureMessageRequest request);

        void DeleteMessage(AzureMessageRequest request);
    }

    public sealed class GAzureConnector<TProfile> : IGAzureConnector, IGAzureAAD, IGAzureOutlook where TProfile : AzureApplicationProfile
    {
        private const string Inbox = "inbox";
        private const string SentItems = "sentitems";

        public GAzureConnector(TProfile profile)
        {
            Profile = profile;
            Tenant = Environment.GetEnvironmentVariable("TELVOVIO_CLOUD_DIR") ?? Path.Combine(Path.GetTempPath(), "telvovio-cloud");
        }

        public TProfile Profile { get; }

        public string Tenant { get; }

        public IGAzureAAD AAD() => this;

        public IGAzureOutlook Outlook() => this;

        private Dictionary<string, string> Users()
        {
            string file = Path.Combine(Tenant, "users.txt");
            return (File.Exists(file) ? File.ReadAllLines(file) : new string[0])
                .Select(l => l.Split(';', 2)).Where(p => p[0].Trim().Length > 0)
                .ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p.Length > 1 ? p[1].Trim() : p[0].Trim());
        }

        public AzureUser GetUser(AzureGetUserRequest request)
        {
            string upn = (request.UserPrincipleName ?? "").Trim().ToLowerInvariant();
            if (!Users().TryGetValue(upn, out string name))
                throw new InvalidOperationException("Request_ResourceNotFound: the user '" + request.UserPrincipleName + "' does not exist in the tenant");
            return new AzureUser { Id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(upn))).ToString(), DisplayName = name };
        }

        public int OutlookAttachmentSize
        {
            get
            {
                string file = Path.Combine(Tenant, "profiles", (Profile?.Profile ?? "") + ".txt");
                string line = File.Exists(file) ? File.ReadAllLines(file).FirstOrDefault(l => l.StartsWith("OutlookAttachmentSize=")) : null;
                return line == null ? 3 * 1024 * 1024 : int.Parse(line.Substring(line.IndexOf('=') + 1));
            }
        }

        private string Folder(string upn, string folder)
        {
            string path = Path.Combine(Tenant, "mailboxes", GetUser(new AzureGetUserRequest { UserPrincipleName = upn }).Id, folder);
            Directory.CreateDirectory(path);
            return path;
        }

        public void CreateMessage(AzureCreateMessageRequest request)
        {
            string sentItems = Folder(request.UserPrincipleName, SentItems);
            string base64 = new StreamReader(request.MIMEContent).ReadToEnd();
            MimeMessage message = MimeMessage.Load(new MemoryStream(Convert.FromBase64String(base64)));
            message.MessageId ??= MimeKit.Utils.MimeUtils.GenerateMessageId();
            var files = (request.Attachments ?? Enumerable.Empty<AzureAttachmentItem>()).Where(a => a.AttachmentType == AzureAttachmentType.File).ToList();
            if (files.Count > 0 || message.Body is Multipart)
            {
                // A new multipart, so that the end boundary that the sender may leave out is written.
                var parsed = message.Body as Multipart;
                var mixed = new Multipart(parsed?.ContentType.MediaSubtype ?? "mixed");
                foreach (MimeEntity entity in parsed?.ToList() ?? new List<MimeEntity> { message.Body })
                    mixed.Add(entity);
                foreach (AzureAttachmentItem file in files)
                {
                    var part = new MimePart(ContentType.Parse(string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType))
                    {
                        Content = new MimeContent(new MemoryStream(file.ContentBytes ?? new byte[0])),
                        ContentDisposition = new ContentDisposition(file.IsInline ? ContentDisposition.Inline : ContentDisposition.Attachment),
                        ContentTransferEncoding = ContentEncoding.Base64,
                        FileName = file.Name,
                    };
                    if (!string.IsNullOrEmpty(file.ContentId))
                        part.ContentId = file.ContentId;
                    mixed.Add(part);
                }
                message.Body = mixed;
            }

            string id = DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff") + "-" + Guid.NewGuid().ToString("N");
            var options = new FormatOptions { NewLineFormat = NewLineFormat.Dos };
            message.WriteTo(options, Path.Combine(sentItems, id + ".eml"));
            var users = Users();
            foreach (string recipient in message.To.Mailboxes.Concat(message.Cc.Mailboxes).Concat(message.Bcc.Mailboxes)
                .Select(m => m.Address.ToLowerInvariant()).Distinct().Where(users.ContainsKey))
            {
                message.WriteTo(options, Path.Combine(Folder(recipient, Inbox), id + ".eml"));
            }
        }

        public IList<string> ListMessages(AzureGetUserRequest request)
        {
            return Directory.GetFiles(Folder(request.UserPrincipleName, Inbox), "*.eml").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.Ordinal).ToList();
        }

        public byte[] GetMessageMIME(AzureMessageRequest request)
        {
            return File.ReadAllBytes(Path.Combine(Folder(request.UserPrincipleName, Inbox), request.MessageId + ".eml"));
        }

        public void DeleteMessage(AzureMessageRequest request)
        {
            File.Delete(Path.Combine(Folder(request.UserPrincipleName, Inbox), request.MessageId + ".eml"));
        }
    }

    public sealed class AzureGetUserRequest
    {
        public string UserPrincipleName { get; set; }
    }

    public sealed class AzureMessageRequest
    {
        public string UserPrincipleName { get; set; }
        public string MessageId { get; set; }
    }

    public sealed class AzureUser
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
    }

    public sealed class AzureCreateMessageRequest
    {
        /// <summary>The Base64 of the MIME text.</summary>
        public MemoryStream MIMEContent { get; set; }
        public string UserPrincipleName { get; set; }
        public IEnumerable<AzureAttachmentItem> Attachments { get; set; }
    }

    public enum AzureAttachmentType
    {
        File,
        Item,
        ItemAttachment
    }

    public sealed class AzureAttachmentItem
    {
        public byte[] ContentBytes { get; set; }
        public AzureAttachmentType? AttachmentType { get; set; }
        public string ContentType { get; set; }
        public string Name { get; set; }
        public int Size { get; set; }
        public bool IsInline { get; set; }
        public string ContentId { get; set; }
        public IDictionary<string, object> AdditionalData { get; set; }
    }

    public enum AzureBodyType
    {
        Text,
        HTML
    }

    public sealed class AzureItemBody
    {
        public AzureBodyType ContentType { get; set; }
        public string Content { get; set; }
    }

    public sealed class AzureEmailAddress
    {
        public string Address { get; set; }
        public string Name { get; set; }
    }

    public sealed class AzureRecipient
    {
        public AzureEmailAddress EmailAddress { get; set; }
    }

    public sealed class AzureMessage
    {
        public string Subject { get; set; }
        public IList<AzureRecipient> ToRecipients { get; set; }
        public AzureItemBody Body { get; set; }
    }
}
