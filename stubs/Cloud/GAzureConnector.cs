// Stand-in of the maker's library Telvovio.Support.CloudServiceConnector, the connector to the
// Microsoft 365 cloud.
using System;
using System.Collections.Generic;
using System.IO;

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
        AzureUser GetUser(AzureGetUserRequest request);
    }

    public interface IGAzureOutlook
    {
        int OutlookAttachmentSize { get; }
        void CreateMessage(AzureCreateMessageRequest request);
    }

    public sealed class GAzureConnector<TProfile> : IGAzureConnector where TProfile : AzureApplicationProfile
    {
        public GAzureConnector(TProfile profile)
        {
            Profile = profile;
        }

        public TProfile Profile { get; }

        public IGAzureAAD AAD() => throw new NotImplementedException("issue 6");

        public IGAzureOutlook Outlook() => throw new NotImplementedException("issue 6");
    }

    public sealed class AzureGetUserRequest
    {
        public string UserPrincipleName { get; set; }
    }

    public sealed class AzureUser
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
    }

    public sealed class AzureCreateMessageRequest
    {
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
