/*
 * Reads mail from a POP3 server through a GPOP3Support session that Connect creates after checking
 * the server, user and password settings, and that Disconnect drops. Every message accessor first
 * checks Connected, then asks the session for the item at a zero-based index and turns it into a
 * GMimeDecoder, parsed GMailHeaders, raw bytes or a file on disk. Lookups by message ID parse the
 * headers of each message in turn, while UIDL lookups go to the session. CreatePOP3Receiver is the
 * factory; when typ is 20 it returns a GGraphApiReceiver instead.
 */
using Telvovio.General;
using System;
using System.Security;
using System.IO;
using System.Threading;

namespace Telvovio.Support.Mail
{
    public class GPOP3Receiver : GAbstractReceiver, IGReceiver, IDisposable, IGObject
    {
        private static readonly IGLogger LOG = GLogManager.CurrentClassLogger();

        private GPOP3Support moPOP3Support;

        private bool mbUnreadedOnly;

        /// <summary>
        /// Set by the factory. When it is 20, DoConnectInternal does not require a password.
        /// </summary>
        protected int Typ;

        /// <summary>
        /// Only written to the trace in CreateHeaders.
        /// </summary>
        private readonly bool NewCall;

        /// <summary>
        /// The message limit passed to GPOP3Support.Connect, -1 by default. It is set by
        /// Connect(int) or MaxCount and kept for later connects.
        /// </summary>
        private int mnMaxCount = -1;

        public string EmlSourceCodepage { get; set; } = string.Empty;

        [Obsolete("Ve verzi 490 bude odstraněno. Použijte statickou metodu CreatePOP3Receiver()")]
        public GPOP3Receiver()
        {
            NewCall = false;
        }

        internal GPOP3Receiver(bool newCall)
        {
            NewCall = newCall;
        }

        /// <summary>
        /// Copies only the server, port, profile and credentials; UsePOP3S, IxpOap and Typ keep
        /// their defaults.
        /// </summary>
        internal GPOP3Receiver(GReceiverParams recparams) : this(true)
        {
            ServerName = recparams.ServerName;
            ServerPort = recparams.ServerPort;
            MailProfile = recparams.MailProfile;
            User = recparams.User;
            Pass = recparams.Pass;
        }

        public GPOP3Receiver(bool newCall, string ixp_oap) : this(newCall)
        {
            IxpOap = ixp_oap;
        }

        /// <summary>
        /// Builds the decoder from the item's ContentData and tags it with the item's UIDL. Only
        /// after that, if releaseData is true, the item's content is cleared and DataLoaded is
        /// reset, so the session's item no longer holds the message bytes.
        /// </summary>
        private GMimeDecoder CreateDecoderFromMessage(int index, bool releaseData)
        {
            GPOP3Item messageItem = moPOP3Support.GetPop3Message(index, true);

            GMimeDecoder res = new GMimeDecoder(messageItem.ContentData);
            res.UIDL = messageItem.Uidl;

            if (releaseData)
            {
                messageItem.ContentData = null;
                messageItem.DataLoaded = false;
            }
            return res;
        }

        /// <summary>
        /// Konvertuje string headeru na GMailHeader
        /// </summary>
        private GMailHeaders CreateHeadersFromMessage(int index, bool noException = false)
        {
            // Passes false to GetPop3Message, so the headers come only from the item's
            // HeadersString.
            GPOP3Item messageItem = moPOP3Support.GetPop3Message(index, false);

            return CreateHeaders(messageItem, noException);
        }

        /// <summary>
        /// Konvertuje string headeru na GMailHeader
        /// </summary>
        private GMailHeaders CreateHeaders(GPOP3Item item, bool noException = false)
        {
            // Overload for callers that do not need the signed flag; isSigned is discarded.
            bool isSigned = false;

            return CreateHeaders(item, out isSigned, noException);
        }

        /// <summary>
        /// Konvertuje string headeru na GMailHeader
        /// </summary>
        public GMailHeaders CreateHeaders(GPOP3Item item, out Boolean isSigned, bool noException = false)
        {
            // The trimmed header text is parsed into a header list once. That list feeds two
            // steps: the GMailHeaders that are returned, and a GPartHeaders decode used only to
            // set isSigned. noException is passed on to both.
            DebugLn($"- method: CreateHeaders - START / {NewCall}");

            GHeadersList headerList = new GHeadersList();

            GPartHeaders partHeaders = new GPartHeaders();

            DebugLn("- method: HeadersListFromString");

            GCommon.HeadersListFromString(item.HeadersString.Trim(), ref headerList);

            GMailHeaders res = new GMailHeaders();

            DebugLn("- method: HeadersFromHeadersList - " + noException.ToString());

            GCommon.HeadersFromHeadersList(ref headerList, ref res, noException);

            DebugLn("- method: DecodeHeadersList - " + noException.ToString());

            GCommon.DecodeHeadersList(ref headerList, ref partHeaders, noException);

            // The message counts as signed for multipart/signed or application/pkcs7-mime content.
            isSigned = (partHeaders.ContentType == GCommon.ContentTypeEnum.multipart_signed)
                    || (partHeaders.ContentType == GCommon.ContentTypeEnum.application_pkcs7_mime);

            DebugLn("- method: CreateHeaders - STOP");
            return res;
        }

        /// <summary>
        /// On the typ 20 path, only user, pass and ixpOap are used; serverName, serverPort and
        /// pop3S are ignored. Every other typ yields a plain receiver built with all the given
        /// settings.
        /// </summary>
        public static GPOP3Receiver CreatePOP3Receiver(string serverName, int serverPort, string user, string pass,
            bool pop3S, int typ, GString ixpOap = null)
        {
            if (typ == 20)
            {
                return new GGraphApiReceiver(ixpOap)
                {
                    User = user,
                    Pass = pass
                };
            }

            return new GPOP3Receiver(true)
            {
                ServerName = serverName,
                ServerPort = serverPort,
                User = user,
                Pass = pass,
                UsePOP3S = pop3S,
                IxpOap = ixpOap,
                Typ = typ
            };
        }

        /// <summary>
        /// Fetches and parses the headers of message 0, 1, 2 and so on until a Message-ID matches,
        /// trimmed and case-insensitive, so a late match costs one header fetch per earlier
        /// message. Returns -1 when no message matches.
        /// </summary>
        private int IndexOfItemByMessageId(string messageID)
        {
            int res = -1;
            for (int i = 0; i < moPOP3Support.MessagesCount; i++)
            {
                GMailHeaders hd = CreateHeadersFromMessage(i);
                if (hd.MessageID.Trim().ToUpper() == messageID.Trim().ToUpper())
                {
                    res = i;
                    break;
                }
            }
            return res;
        }

        private void DoConnectInternal()
        {
            // Any earlier session is closed and dropped first, so calling Connect again always
            // starts a fresh session.
            Disconnect();

            if (ServerName == null || ServerName.Trim().Length == 0)
            {
                throw new Exception("ServerName is not defined");
            }
            if (User == null || User.Trim().Length == 0)
            {
                throw new Exception("User is not defined");
            }

            // A password is required unless the receiver uses OAuth or Typ is 20.
            if (!IsOAuth)
            {
                if ((Pass == null || Pass.Trim().Length == 0) && Typ != 20)      //jedine v pripade, ze je nastaveno Graph
                {
                    throw new Exception("Password is not defined");
                }
            }

            // A new GPOP3Support is built on each connect from the current property values.
            moPOP3Support = new GPOP3Support(ServerName, ServerPort, MailProfile, User, Pass, UsePOP3S, IxpOap);

            moPOP3Support.Connect(mnMaxCount);
        }

        /// <summary>
        /// Připojí se k POP3 serveru
        /// </summary>
        [SecuritySafeCritical]
        public virtual void Connect()
        {
            DoConnectInternal();
        }

        /// <summary>
        /// Stores the limit before connecting; later calls to Connect() reuse it.
        /// </summary>
        public virtual void Connect(int MaxMailCount)
        {
            mnMaxCount = MaxMailCount;
            DoConnectInternal();
        }

        /// <summary>
        /// Rozpojí se od POP3 serveru
        /// </summary>
        public virtual void Disconnect()
        {
            // Calls Disconnect on the session only while it is connected, but always drops the
            // session, so Connected is false afterwards.
            if (moPOP3Support != null)
            {
                if (moPOP3Support.Connected)
                {
                    moPOP3Support.Disconnect();
                }
                moPOP3Support = null;
            }
        }

        /// <summary>
        /// Returns false without a connection; otherwise returns whatever the session reports.
        /// </summary>
        public virtual bool Delete(int index)
        {
            if (Connected)
            {
                return moPOP3Support.Delete(index);
            }
            return false;
        }

        /// <summary>
        /// Resolves the Message-ID to an index by the header scan in IndexOfItemByMessageId.
        /// </summary>
        public virtual bool Delete(string messageid)
        {
            if (Connected)
            {
                int idx = IndexOfItemByMessageId(messageid);

                return moPOP3Support.Delete(idx);
            }

            return false;
        }

        public virtual bool Connected
        {
            get
            {
                if (moPOP3Support == null)
                {
                    return false;
                }
                return moPOP3Support.Connected;
            }
        }

        public string MailProfile { get; set; }

        /// <summary>
        /// Throws instead of returning 0 when there is no connection.
        /// </summary>
        public virtual int Count
        {
            [SecuritySafeCritical]
            get
            {
                if (!Connected)
                {
                    throw new Exception("No connection");
                }

                return moPOP3Support.MessagesCount;
            }
        }

        public bool UsePOP3S { get; set; }

        /// <summary>
        /// Vrátí zprávu podle indexu
        /// </summary>
        public virtual GMimeDecoder this[int index]
        {
            get
            {
                if (!Connected)
                {
                    throw new Exception("No connection");
                }

                return CreateDecoderFromMessage(index, false);
            }
        }

        /// <summary>
        /// Vrátí zprávu podle messageid
        /// </summary>
        public virtual GMimeDecoder this[string messageid]
        {
            get
            {
                if (!Connected)
                {
                    throw new Exception("No connection");
                }

                // Resolved through the Message-ID header scan.
                int idx = IndexOfItemByMessageId(messageid);

                return CreateDecoderFromMessage(idx, false);
            }
        }

        /// <summary>
        /// Vrátí zprávu podle indexu
        /// </summary>
        public GMimeDecoder GetMailMessage(int index, bool releaseData)
        {
            if (!Connected)
            {
                throw new Exception("No connection");
            }

            return CreateDecoderFromMessage(index, releaseData);
        }

        /// <summary>
        /// Returns the item's raw message bytes as ContentData holds them.
        /// </summary>
        public byte[] GetMessageContent(int index)
        {
            if (!Connected)
            {
                throw new Exception("No connection");
            }

            return moPOP3Support.GetPop3Message(index, true).ContentData;
        }

        public byte[] GetMessageContent(string messageid)
        {
            if (!Connected)
            {
                throw new Exception("No connection");
            }

            int idx = IndexOfItemByMessageId(messageid);

            return GetMessageContent(idx);
        }

        /// <summary>
        /// Vrátí Hlavičky pod určitým indexem
        /// Zprávy jsou indexovány od nuly
        /// </summary>
        public virtual GMailHeaders GetMailHeaders(int index, bool noException = false)
        {
            if (!Connected)
            {
                throw new Exception("No connection");
            }

            return CreateHeadersFromMessage(index, noException);
        }

        public virtual GMailHeaders MailHeaders(int index)
        {
            return GetMailHeaders(index);
        }

        /// <summary>
        /// Returns an empty string when the session returns no item for the index.
        /// </summary>
        public string GetUidl(int index)
        {
            if (!Connected)
            {
                throw new Exception("No connection");
            }

            GPOP3Item item = moPOP3Support.GetPop3Message(index, false);
            if (item != null)
            {
                return item.Uidl;
            }

            return "";
        }

        /// <summary>
        /// Returns false without deleting when the UIDL resolves to a negative index.
        /// </summary>
        public virtual bool DeleteByUidl(string sUidl)
        {
            int idx = IndexByUidl(sUidl);
            if (idx >= 0)
            {
                return Delete(idx);
            }
            return false;
        }

        public virtual int IndexByUidl(string uidl)
        {
            return moPOP3Support.MessageIndexByUidl(uidl);
        }

        /// <summary>
        /// Z POP3 serveru přečte zprávu pod indexem <paramref name="index"/> a uloží ji bez modifikace do souboru <paramref name="filename"/>.
        /// </summary>
        public bool SavePOP3Message(int index, string filename, bool noException = false)
        {
            string uidl = "";
            GMailHeaders mailheaders = null;
            bool signed = false;

            return SavePOP3Message(index, filename, out uidl, out mailheaders, out signed, noException);
        }

        /// <summary>
        /// Z POP3 serveru přečte zprávu pod indexem <paramref name="index"/> a uloží ji bez modifikace do souboru <paramref name="filename"/>.
        /// </summary>
        [SecuritySafeCritical]
        public virtual bool SavePOP3Message(int index, string filename, out String uidl, out GMailHeaders headers, out Boolean signed, bool noException = false)
        {
            DebugLn("- method: SavePOP3Message START");

            if (!Connected)
            {
                throw new Exception("No connection");
            }

            DebugLn("- method: moPOP3Support.GetPop3Message");
            GPOP3Item item = moPOP3Support.GetPop3Message(index, true);

            DebugLn("- method: CreateHeaders");

            headers = CreateHeaders(item, out signed, noException);

            uidl = item.Uidl;
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }

            DebugLn("- method: BytesToFile");
            GIOSupport.BytesToFile(item.ContentData, filename);

            DebugLn("- method: SavePOP3Message STOP");
            return File.Exists(filename);
        }

        public bool UnreadedOnly
        {
            set
            {
                mbUnreadedOnly = value;
            }
        }

        public int MaxCount
        {
            set
            {
                mnMaxCount = value;
            }
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Writes a trace line with the class name, time and thread, for example
        /// "[Telvovio.Support.Mail.GPOP3Receiver][14:03:07-52][ Thread ID: 7] text". The
        /// milliseconds are not zero-padded.
        /// </summary>
        public void DebugLn(string soutput)
        {
            DateTime t = DateTime.Now;
            string txt = "[Telvovio.Support.Mail.GPOP3Receiver][" + t.ToString("HH:mm:ss") + "-" + t.Millisecond.ToString() +
                "][ Thread ID: " + Thread.CurrentThread.ManagedThreadId.ToString() + "] " + soutput.Trim();
            LOG.Trace(txt);
        }
    }
}
