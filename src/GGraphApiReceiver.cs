/*
 * Reads a user's mailbox through a cloud connector. Connect first checks that the user exists and
 * then fetches the list of message ids, which is the whole connection state. Each indexer access
 * downloads the message's MIME and decodes it anew, setting UIDL to the id; nothing is cached.
 * Disconnect drops the id list, after which Count and the indexers throw.
 */
using System;
using System.Collections.Generic;
using Telvovio.General;
using Telvovio.Support.CloudServiceConnector;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Reads the user's mailbox through the Graph API of the cloud connector; it needs no password.
    /// The UIDL of a mail is its id in the mailbox.
    /// </summary>
    public class GGraphApiReceiver : GPOP3Receiver
    {
        private IGAzureConnector _AzConnector;
        private IList<string> moMessageIds;

        public GGraphApiReceiver(GString ixpOap) : base(true, (string)ixpOap)
        {
            Typ = 20;
        }

        /// <summary>
        /// The connector is created on first use from the profile in IxpOap and reused afterwards.
        /// </summary>
        private IGAzureConnector AzConnector => _AzConnector ?? (_AzConnector = new GAzureConnector<AzureApplicationProfile>(new AzureApplicationProfile((string)IxpOap)));

        private IList<string> MessageIds => moMessageIds ?? throw new Exception("No connection");

        private AzureMessageRequest Request(int index) => new AzureMessageRequest { UserPrincipleName = User, MessageId = MessageIds[index] };

        private int IndexOfMessageId(string messageid)
        {
            for (int i = 0; i < Count; i++)
            {
                // Deleted positions are skipped; every other position is downloaded in full to
                // compare trimmed, upper-cased message ids.
                if (MessageIds[i] != null && MailHeaders(i).MessageID.Trim().ToUpper() == messageid.Trim().ToUpper())
                    return i;
            }
            return -1;
        }

        public override void Connect()
        {
            AzConnector.AAD().GetUser(new AzureGetUserRequest { UserPrincipleName = User });
            moMessageIds = AzConnector.Outlook().ListMessages(new AzureGetUserRequest { UserPrincipleName = User });
        }

        public override void Connect(int MaxMailCount)
        {
            Connect();
            // Ids are dropped from the end until at most MaxMailCount remain; zero or less keeps
            // them all.
            while (MaxMailCount > 0 && moMessageIds.Count > MaxMailCount)
                moMessageIds.RemoveAt(moMessageIds.Count - 1);
        }

        public override void Disconnect()
        {
            moMessageIds = null;
        }

        public override bool Connected => moMessageIds != null;

        public override int Count => MessageIds.Count;

        public override GMimeDecoder this[int index] => new GMimeDecoder(AzConnector.Outlook().GetMessageMIME(Request(index))) { UIDL = MessageIds[index] };

        public override GMimeDecoder this[string messageid] => this[IndexOfMessageId(messageid)];

        public override GMailHeaders MailHeaders(int index) => this[index].MailHeaders;

        public override bool Delete(int index)
        {
            AzConnector.Outlook().DeleteMessage(Request(index));
            // The position keeps its number; the lookup by message id no longer fetches it.
            MessageIds[index] = null;
            return true;
        }

        public override bool Delete(string messageid)
        {
            int index = IndexOfMessageId(messageid);
            // An unknown message id returns false without any delete call.
            return index >= 0 && Delete(index);
        }
    }
}
