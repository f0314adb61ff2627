/*
 * Receives and deletes mail through a GSimpleMAPIApi session, exposing messages by position or by
 * message id. Connect logs on with the profile, password, window handle and unread-only flag, then
 * ReadAllMails walks the envelopes into a dictionary keyed by position, capped by MaxCount.
 * MailHeaders works from those cached envelopes. The indexers call Read to fetch the body and
 * attachments and build a GMimeDecoder, whose attachment parts call back into
 * SaveEMapiAttachDelegate to save a file on demand. MaxCount, UnreadedOnly, MailProfile and
 * ParentWndHandle are read only inside Connect, so they must be set before it.
 */
using System;
using Telvovio.General;

namespace Telvovio.Support.Mail
{
	/// <summary>
	/// MailReceiver class - klient pro prijem a mazani posty prostrednictvim pouziti Simple MAPI
	/// </summary>
	public class GSimpleMAPIReceiver : GAbstractReceiver, IGReceiver
	{
		#region ----------   Fields -----------
		/// <summary>
		/// Number of envelopes read by the last ReadAllMails. Delete does not lower it, and
		/// positions are never renumbered, so a deleted position stays inside this range but is
		/// missing from the dictionary.
		/// </summary>
		private int mnCount;
		/// <summary>
		/// Cap passed to ReadAllMails; zero (the default) or a negative value means read every
		/// message.
		/// </summary>
		private int mnMaxCount;
		/// <summary>
		/// Cache keyed by read position 0..Count-1. It stays null until the first envelope arrives,
		/// so with no messages it remains null.
		/// </summary>
		private System.Collections.Generic.Dictionary<int, GSMAPIMessage> moSMAPIMessages;
        private System.Boolean mbConnected;
        private GSimpleMAPIApi GMAPI;
        private System.Boolean mbUnreadedOnly = false;

        private string msMailProfile = String.Empty;
        private IntPtr mnParentWndHandle = IntPtr.Zero;
		#endregion
		#region ----------   Constructors ----------

		public GSimpleMAPIReceiver()
		{
		}

		/// <summary>
		/// Connect in this class reads only the profile and password from these settings, together
		/// with the window handle and unread flag; ServerName, ServerPort and User are copied but
		/// not used by the code shown here.
		/// </summary>
		public GSimpleMAPIReceiver(GReceiverParams prms)
		{
			this.ServerName = prms.ServerName;
			this.ServerPort = prms.ServerPort;
		    this.msMailProfile = prms.MailProfile;
			this.User = prms.User;
			this.Pass = prms.Pass;
        }

		#endregion
		#region ----------   Properties   ----------

        public System.Boolean Connected
        {
            get { return this.mbConnected; }
        }

        public System.String MailProfile
        {
            get { return this.msMailProfile; }
            set { this.msMailProfile = value; }
        }

        public System.Int32 Count
        {
            get { return this.mnCount; }
        }

        public System.Int32 MaxCount
        {
            set { this.mnMaxCount = value; }
        }

		public System.Boolean UsePOP3S { get { return false; } set {} }

		/// <summary>
		/// Each access calls Read again and builds a new decoder; the result is null when not
		/// connected or the position is out of range.
		/// </summary>
		public GMimeDecoder this[System.Int32 index]
		{
			get { return this.DownloadFullMessage(index, null); }
        }

        public System.Boolean UnreadedOnly 
        {
            set
            {
                this.mbUnreadedOnly = value;
            }
        }

        /// <summary>
        /// Resolves the id by a linear scan over the cached envelopes before downloading.
        /// </summary>
        public GMimeDecoder this[System.String messageid]
        {
            get { return this.DownloadFullMessage(-1, messageid); }
        }


        public System.IntPtr ParentWndHandle 
        {
            get { return this.mnParentWndHandle; }
            set { this.mnParentWndHandle = value; }
        }

        #endregion

		#region ----------   connected & service methods  ----------

		/// <summary>
		/// An open session is logged off first. Disconnect does not clear the cache, so if Logon
		/// then fails, Count and MailHeaders still reflect the previous read while mbConnected is
		/// false.
		/// </summary>
		public void Connect()
        {
            if (this.mbConnected)
            {
                this.Disconnect();
            }
            this.GMAPI = new GSimpleMAPIApi();
            if (this.GMAPI.Logon(this.mnParentWndHandle, this.msMailProfile, this.Pass, this.mbUnreadedOnly))
            {
                this.mbConnected = true;
                this.GMAPI.Reset();
                this.ReadAllMails(this.mnMaxCount);
            }            
        }

        public void Disconnect()
        {
            if (this.GMAPI != null && this.mbConnected)
            {
                this.GMAPI.Logoff();
            }
            this.GMAPI = null;
            this.mbConnected = false;
		}

        /// <summary>
        /// The cache entry is removed only after the store reports success. Count is not reduced,
        /// so later MailHeaders, indexer or Delete calls on that position throw from GetMsgByPos.
        /// </summary>
        public System.Boolean Delete(System.Int32 index)
		{
			System.Boolean bRetVal = false;
            if (this.mbConnected && index >= 0 && index < this.mnCount)
            {
                bRetVal = this.Delete(this.GetMsgByPos(index).MailEnvelope.id);
                if (bRetVal)
                {
					this.moSMAPIMessages.Remove(index);
				}
            }
			return bRetVal;
		}

        /// <summary>
        /// Goes straight to the API without touching the cache; it needs GMAPI, which exists only
        /// after Connect.
        /// </summary>
        public System.Boolean Delete(System.String messageid)
        {
            return this.GMAPI.Delete(messageid);
        }

        /// <summary>
        /// Built from the cached envelope without a store round trip and without checking
        /// mbConnected.
        /// </summary>
        public GMailHeaders MailHeaders(System.Int32 index)
        {
            if (index >= 0 && index < this.mnCount)
            {
                return this.BuildHeaders(this.GetMsgByPos(index).MailEnvelope);
            }
            return null;
        }

        public void MarkAsReaded(System.Int32 index)
        {
            this.DoMarkReaded(index, null);
        }

        public void MarkAsReaded(System.String messageId)
        {
            this.DoMarkReaded(-1, messageId);
        }

        #endregion
        #region ----------   private : read   ----------

        /// <summary>
        /// Calls Next until it returns false or the count reaches Maxcount. Each key is the
        /// dictionary's Count, which equals mnCount during the loop. Example: with five messages
        /// and Maxcount 2, positions 0 and 1 are read; with Maxcount 0, all five are read.
        /// </summary>
        private void ReadAllMails(Int32 Maxcount)
        {
            this.mnCount = 0;
            this.moSMAPIMessages = null;			
            this.GMAPI.Reset();
            do
            {
                MailEnvelop mailsmapi = new MailEnvelop();
                if (!this.GMAPI.Next(ref mailsmapi))
                {
                    break;
                }
                if (this.moSMAPIMessages == null)
                {
                    this.moSMAPIMessages = new System.Collections.Generic.Dictionary<int, GSMAPIMessage>();
                }
                this.moSMAPIMessages.Add(this.moSMAPIMessages.Count, new GSMAPIMessage(mailsmapi));
                this.mnCount = this.mnCount + 1;
            }
            while (Maxcount <= 0 || this.mnCount < Maxcount); // if MaxCnt = 0 Nacti vse, jinde NacteMaxCnt hlavicek 
        }

        /// <summary>
        /// The nested initializer sets Address and Name on the existing From object. To and CC come
        /// from parallel ';'-separated address and name strings through SetAdrSet, so a count
        /// mismatch leaves that list empty.
        /// </summary>
        private GMailHeaders BuildHeaders(MailEnvelop mailenv)
        {
			GMailHeaders Headers = new GMailHeaders()
			{ 
				From = {Address = mailenv.fromaddress, Name = mailenv.from},
				Subject = mailenv.subject,
				Date = mailenv.date
			};
			Headers.To.SetAdrSet(mailenv.to_adr, mailenv.to_name, ';');
			Headers.CC.SetAdrSet(mailenv.cc_adr, mailenv.cc_name, ';');
            Headers.MessageID = mailenv.id;
            return Headers;
        }

        /// <summary>
        /// Passes false as Read's second argument, whereas DoMarkReaded passes true. The body,
        /// attachments and Readed flag are stored on the cached message, which is written back
        /// under the same key.
        /// </summary>
        private GMimeDecoder DownloadFullMessage(Int32 index, String messageId)
        {
            GMimeDecoder Decoder = null;
			Int32 Index = this.GetMessageId(index, messageId);
			if (Index >= 0)
            {
				GSMAPIMessage SMAPIMessage = this.GetMsgByPos(Index);
                MapiMessage MapiMsg;
				MailAttach[] attachs;
				String body = this.GMAPI.Read(SMAPIMessage.MailEnvelope.id, false, out attachs, out MapiMsg);
                SMAPIMessage.Body = body; 
                SMAPIMessage.Attaches = attachs;
                SMAPIMessage.Readed = true;
				this.moSMAPIMessages[Index] = SMAPIMessage;
                Decoder = this.BuildDecoder(SMAPIMessage.MailEnvelope, body, attachs, MapiMsg, Index);
			}
            return Decoder;
        }

        /// <summary>
        /// Calls Read with true and discards the body and attachments; the cached message is not
        /// updated.
        /// </summary>
        private void DoMarkReaded(Int32 index, String messageId)
        {
            Int32 Index = this.GetMessageId(index, messageId);
			if (Index >= 0)
            {
				GSMAPIMessage SMAPIMessage = this.GetMsgByPos(Index);
				MailAttach[] attachs;
                MapiMessage MapiMsg;
				this.GMAPI.Read(SMAPIMessage.MailEnvelope.id, true, out attachs, out MapiMsg);
            }
        }

		/// <summary>
		/// Returns a cache position or -1. A blank id uses the bounds-checked index; otherwise the
		/// first position whose envelope id equals messageId wins, and deleted positions are
		/// skipped through ContainsKey. Example: with Count 3, index 3 gives -1. Not being
		/// connected always gives -1.
		/// </summary>
		private Int32 GetMessageId(Int32 index, String messageId)
		{
			Int32 Index = -1;
			if (this.mbConnected)
			{
				if (String.IsNullOrWhiteSpace(messageId))
				{
					if (index >= 0 && index < this.mnCount)
					{
						Index = index;
					}
				}
				else
				{
					for (Int32 i = 0; i < this.mnCount; i++)
					{
						if (this.moSMAPIMessages.ContainsKey(i) && this.GetMsgByPos(i).MailEnvelope.id == messageId)
						{
							Index = i;
							break;
						}
					}
				}
			}
			return Index;
		}

		/// <summary>
		/// Repeats the header mapping of BuildHeaders and adds the body as one body part. Each
		/// attachment then becomes a part that records MessageIndex and its zero-based position i.
		/// Saving goes through the delegate, which uses those two numbers to find the attachment
		/// again.
		/// </summary>
		private GMimeDecoder BuildDecoder(MailEnvelop mailenv, String body, MailAttach[] attaches, MapiMessage MapiMsg, Int32 MessageIndex)
        {
            GPart part;
            GMimeDecoder Decoder = new GMimeDecoder		();
            Decoder.MailHeaders.From.Address = mailenv.fromaddress;
            Decoder.MailHeaders.From.Name = mailenv.from;
            Decoder.MailHeaders.Subject = mailenv.subject;
            Decoder.MailHeaders.Date = mailenv.date;
            Decoder.MailHeaders.To.SetAdrSet(mailenv.to_adr, mailenv.to_name, ';');
            Decoder.MailHeaders.CC.SetAdrSet(mailenv.cc_adr, mailenv.cc_name, ';');
            Decoder.MailHeaders.MessageID = mailenv.id;
            GPart Body = new GPart(GCommon.PartType.body);
            Body.AddString(body);
            Decoder.MailParts.Add(Body);
            if (attaches != null && attaches.Length != 0)
            {
                System.Int32 i = 0;
                foreach (MailAttach ele in attaches)
                {
                    part = new GPart(GCommon.PartType.attach, ele.name);
                    part.DefineEMapiAttach(ele.name, MessageIndex, i, new GCommon.GSaveEMapiAttach(this.SaveEMapiAttachDelegate));
                    Decoder.MailParts.Add(part);
                    i++;
                }
            }
            Decoder.MAPIFlags = MapiMsg.flags;
            return Decoder;
        }

        /// <summary>
        /// Works only while connected and while the message is still cached. The attachment
        /// position is checked against the attachments stored by DownloadFullMessage, and if it is
        /// out of range nothing happens.
        /// </summary>
        private void SaveEMapiAttachDelegate(System.Int32 MessagePosition, System.Int32 AttachPosition, System.String name)
        {
            if (this.mbConnected)
            {
				GSMAPIMessage mess = this.GetMsgByPos(MessagePosition);
                if (mess.Attaches != null && mess.Attaches.Length != 0 && AttachPosition >= 0 && AttachPosition < mess.Attaches.Length)
                {
                    this.GMAPI.SaveAttachByPos(mess.MailEnvelope.id, AttachPosition, name);
                }
            }
        }

        /// <summary>
        /// Throws instead of returning null when the position is negative or absent, for example
        /// after Delete.
        /// </summary>
        private GSMAPIMessage GetMsgByPos(Int32 position)
		{
            GSMAPIMessage mail = null;
            if (position >= 0 && this.moSMAPIMessages.ContainsKey(position))
            {
                mail = this.moSMAPIMessages[position];
            }
            if (mail == null)
            {
                throw new Exception("Message [" + position.ToString() + "] not found");
			}
			return mail;
		}
		#endregion
		
		#region ----------   IDispose interface implemenatation   ----------

		public void Dispose()
		{
			this.Disconnect();
		}

		#endregion

        /// <summary>
        /// Always returns ""; the setter ignores its value.
        /// </summary>
        public String EmlSourceCodepage
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

    }
}
