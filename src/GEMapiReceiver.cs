/*
 * Wraps the native library's extended MAPI entry points for sessions, sending, inbox reading and
 * enumeration, and adapts inbox reading to the program's receiver interface. A GMS02Session opens
 * the native connection and owns its integer handle. GMS02Sender and GMS02Receiver are built from
 * a session and reuse that same handle, so they must be finished before the session is
 * disconnected. GMS02ReceiveEnumerator walks a receiver's messages through its First and Next
 * calls. GEMapiReceiver holds one session, one receiver and the most recently fetched mail item.
 * It turns messages into GMimeDecoder objects through GEMapiToMime. Every nonzero native result
 * except the documented "no item" value passes through GMS02Base.Check and becomes an exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Telvovio.General;
using Telvovio.Localization;
using System.Text;
using Telvovio.Security.GWin32;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Class GMS02Session: Class that contains MAPI EXTENDED, session to MAPI server.
    /// </summary>    
    [SecuritySafeCritical]
    public sealed class GMS02Session : GMS02Base, IDisposable
    {
        /// <summary>
        /// Native entry point that opens a connection and returns its handle through outhandle; a
        /// nonzero return means failure.
        /// </summary>
        [DllImport("g32gms02.dll", EntryPoint = "gms_mex_Connect", CharSet = CharSet.Ansi)]
        static extern int gms_mex_Connect(out int outhandle, string aParam,
            string aProfileName, string aHost, string aUser, string aPassword,
            uint aUseDialog,
            IntPtr aWindowHandle);

        /// <summary>
        /// The native connect runs inside the base-constructor argument, so the handle is already
        /// stored before the constructor body runs. A failed connect throws, and no session object
        /// is created.
        /// </summary>
        public GMS02Session(string aParam,
            string aProfileName, string aHost, string aUser, string aPassword,
            uint aUseDialog,
            IntPtr aWindowHandle) : base(Connect(aParam,
            aProfileName, aHost, aUser, aPassword, aUseDialog, aWindowHandle))
        {
        }

        /// <summary>
        /// Returns the handle from the native connect. Any nonzero result becomes an exception with
        /// localized resource text 24200003, without asking the library for its error string.
        /// </summary>
        [SecuritySafeCritical]
        static int Connect(string aParam,
            string aProfileName, string aHost, string aUser, string aPassword,
            uint aUseDialog,
            IntPtr aWindowHandle)
        {
            int outhandle;
            if (gms_mex_Connect(out outhandle, aParam, aProfileName, aHost, aUser,
                aPassword, aUseDialog, aWindowHandle) != 0)
                throw new Exception(GResources.GetResourceText(24200003));
            return outhandle;
        }

        public void Dispose()
        {
            // Disposing is the same as Disconnect, so calling it after an explicit Disconnect does
            // nothing more.
            Disconnect();
        }

        [DllImport("g32gms02.dll", EntryPoint = "gms_mex_Disconnect", CharSet = CharSet.Ansi)]
        static extern int gms_mex_Disconnect(int handle);

        [SecuritySafeCritical]
        public void Disconnect()
        {
            // After HandleDone the handle is 0, so a second Disconnect, or a Dispose following
            // Disconnect, skips the native call.
            if (Handle != 0)
            {
                gms_mex_Disconnect(Handle);
                // Zeroes the shared handle. Senders and receivers built from this session keep
                // their own copy of the old value.
                HandleDone();
            }
        }

        [DllImport("g32gms02.dll", EntryPoint = "gms_mex_ShowAddressBook2", CharSet = CharSet.Ansi)]
        static extern int gms_mex_ShowAddressBook2(int handle, string aCaption, StringBuilder email_buf, StringBuilder etype_buf,
                   StringBuilder esmtp_buf, int buflens);

        /// <summary>
        /// Opens the native address book dialog and returns the three text results. Each buffer is
        /// capped at 2000 characters, and that same cap is passed to the native side.
        /// </summary>
        public bool ShowAdrBook(string aCaption, out string aemail_buf, out string aetype_buf, out string aesmtp_buf)
        {
            StringBuilder email_buf = new StringBuilder(2000);
            StringBuilder etype_buf = new StringBuilder(2000);
            StringBuilder esmtp_buf = new StringBuilder(2000);
            int result = gms_mex_ShowAddressBook2(Handle, aCaption, email_buf, etype_buf, esmtp_buf, 2000);
            // Results 0 and 1 are both accepted without an exception. Only other values are turned
            // into an error by Check.
            if ((result < 0) || (result > 1))
                Check(result);
            aemail_buf = email_buf.ToString();
            aetype_buf = etype_buf.ToString();
            aesmtp_buf = esmtp_buf.ToString();
            // True only for result 0. For result 1 the out strings are still filled from whatever
            // the buffers hold.
            return result == 0;
        }
    }
}

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Class GMS02Sender: Class that contains MAPI EXTENDED, sendig messages.
    /// </summary>    
    [SecuritySafeCritical]
    public sealed class GMS02Sender : GMS02Base
    {
        [DllImport("g32gms02.dll", EntryPoint = "gms_mex_SendInit", CharSet = CharSet.Ansi)]
        [SecuritySafeCritical]
        static extern int gms_mex_SendInit(int handle, uint aSettings, string aFrom_Adr,
            string aFrom_Name, string aTo_Addr, string aTo_Name, string aCc_Addr,
            string aCc_Name, string aBCc_Addr, string aBCc_Name, string aSubject,
            string aBody, string aClass);

        [DllImport("g32gms02.dll", EntryPoint = "gms_mex_AttachFile", CharSet = CharSet.Ansi)]
        static extern int gms_mex_AttachFile(int handle, string aFileName);

        [DllImport("g32gms02.dll", EntryPoint = "gms_mex_Send", CharSet = CharSet.Ansi)]
        static extern int gms_mex_Send(int handle);

        /// <summary>
        /// Copies the session's handle at construction, so a sender made before the session
        /// disconnects keeps using the old handle value.
        /// </summary>
        public GMS02Sender(GMS02Session session)
            : base(session.Handle)
        {
        }

        /// <summary>
        /// Runs three native steps in order: initialise the message, attach each file, then send.
        /// The first failing step throws through Check, so later attachments are not attempted and
        /// no send happens.
        /// </summary>
        [SecuritySafeCritical]
        public void SendMail(uint aSettings, string aFrom_Adr,
            string aFrom_Name, string aTo_Addr, string aTo_Name, string aCc_Addr,
            string aCc_Name, string aBCc_Addr, string aBCc_Name, string aSubject,
            string aBody, string aClass, string[] aFileNames)
        {
            Check(gms_mex_SendInit(Handle, aSettings, aFrom_Adr, aFrom_Name, aTo_Addr, aTo_Name, aCc_Addr,
                aCc_Name, aBCc_Addr, aBCc_Name, aSubject, aBody, aClass));

            // A null file array sends the message with no attachments. An empty array does the
            // same.
            if (aFileNames != null)
            {
                foreach (string fn in aFileNames)
                {
                    Check(gms_mex_AttachFile(Handle, fn));
                }
            }
            Check(gms_mex_Send(Handle));
        }
    }
}

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Class GMS02Receiver: Class that contains MAPI EXTENDED, receiving messages.
    /// </summary>    
    [SecuritySafeCritical]
    public sealed class GMS02Receiver : GMS02Base, IDisposable, System.Collections.IEnumerable
    {
        [DllImport("g32gms02.dll", EntryPoint = "gms_mex_PrepareReceive", CharSet = CharSet.Ansi)]
        static extern int gms_mex_PrepareReceive(int handle, uint aSettings);
        [DllImport("g32gms02.dll", EntryPoint = "gms_mex_DoneReceive", CharSet = CharSet.Ansi)]
        static extern int gms_mex_DoneReceive(int handle);
        [DllImport("g32gms02.dll", EntryPoint = "gms_mex_Receive_GetInboxCount", CharSet = CharSet.Ansi)]
        static extern int gms_mex_Receive_GetInboxCount(int handle, out int count);
        
        [DllImport("g32gms02.dll", EntryPoint = "gms_mex_Receive_IndexMessage", CharSet = CharSet.Ansi)]
        static extern int gms_mex_Receive_IndexMessage(int handle, int index, out int itemhandle);
        [DllImport("g32gms02.dll", EntryPoint = "gms_mex_Receive_FirstMessage", CharSet = CharSet.Ansi)]
        static extern int gms_mex_Receive_FirstMessage(int handle, out int itemhandle);
        [DllImport("g32gms02.dll", EntryPoint = "gms_mex_Receive_NextMessage", CharSet = CharSet.Ansi)]
        static extern int gms_mex_Receive_NextMessage(int handle, out int itemhandle);

        /// <summary>
        /// Prepares the native side for receiving on the session's handle. Dispose must later call
        /// the matching done step with that same handle.
        /// </summary>
        [SecuritySafeCritical]
        public GMS02Receiver(GMS02Session session, uint aSettings)
            : base(session.Handle)
        {
            Check(gms_mex_PrepareReceive(Handle, aSettings));
        }

        // Count
        public int Count
        {
            // Asks the native side for the inbox count on every read, unlike GEMapiReceiver.Count,
            // which caches this value at Connect.
            get
            {
                int count;
                Check(gms_mex_Receive_GetInboxCount(Handle, out count));
                return count;
            }
        }

        // Items
        public GMS02MailItem this[int index]
        {
            get
            {
                int itemhandle;
                int result = gms_mex_Receive_IndexMessage(Handle, index, out itemhandle);
                // Native result 1 is returned as null instead of an exception. Any other nonzero
                // result throws through Check.
                if (result == 1) return null;
                Check(result);
                return new GMS02MailItem(itemhandle);
            }
        }
        [SecuritySafeCritical]
        public GMS02MailItem First()
        {
            int itemhandle;
            // Restarts the native message cursor at the first message; result 1 yields null.
            int result = gms_mex_Receive_FirstMessage(Handle, out itemhandle);
            if (result == 1) return null;
            Check(result);
            return new GMS02MailItem(itemhandle);
        }
        [SecuritySafeCritical]
        public GMS02MailItem Next()
        {
            int itemhandle;
            // Advances the native cursor set by First; result 1 yields null, which the enumerator
            // treats as the end.
            int result = gms_mex_Receive_NextMessage(Handle, out itemhandle);
            if (result == 1) return null;
            Check(result);
            return new GMS02MailItem(itemhandle);
        }

        [SecuritySafeCritical]
        public void Dispose()
        {
            // Ends receiving on the native side. A nonzero result throws, so disposing can fail.
            Check(gms_mex_DoneReceive(Handle));
        }
        public System.Collections.IEnumerator GetEnumerator()
        {
            // Each call creates a new enumerator, and its constructor immediately calls First.
            // Starting a foreach therefore resets the shared native cursor.
            return new GMS02ReceiveEnumerator(this);
        }
    }
}

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Class GMS02ReceiveEnumerator: Enumerates messages of a MAPI EXTENDED receiver.
    /// </summary>    
    public sealed class GMS02ReceiveEnumerator : System.Collections.IEnumerator
    {
        /// <summary>
        /// The receiver whose native cursor this enumerator drives. Two enumerators on one receiver
        /// share that cursor.
        /// </summary>
        GMS02Receiver m_receiver;
        GMS02MailItem m_item;
        /// <summary>
        /// True until the first MoveNext. The first call then reports the item fetched by Reset
        /// instead of advancing.
        /// </summary>
        bool m_first;

        internal GMS02ReceiveEnumerator(GMS02Receiver receiver)
        {
            m_receiver = receiver;
            Reset();
        }
        public void Reset()
        {
            // Fetches the first message eagerly, so Current is already set before any MoveNext.
            m_item = m_receiver.First();
            m_first = true;
        }

        public object Current
        {
            get
            {
                return m_item;
            }
        }
        public bool MoveNext()
        {
            // On every call after the first, the previous item is disposed before the next is
            // fetched. A reference taken from Current is only usable until the following MoveNext.
            if (m_first == false)
            {
                if (m_item != null) m_item.Dispose();
                m_item = m_receiver.Next();
            }
            else m_first = false;
            return m_item != null;
        }
    }
}

namespace Telvovio.Support.Mail {
    /// <summary>
    /// Receiver implementation over extended MAPI. Connect opens a session and receiver and caches
    /// the message count. The index-based methods fetch messages by position through
    /// GetMapiMessage, which keeps only one native mail item alive at a time.
    /// </summary>
    public class GEMapiReceiver : IGReceiver, IDisposable, IGObject {
        private static readonly IGLogger LOG = GLogManager.CurrentClassLogger();

        private int mnServerPort;
        /// <summary>
        /// Message count captured once in Connect. It is not refreshed after Delete, and the public
        /// setter can overwrite it.
        /// </summary>
        private int mnCount;
        private int mnMaxCount;
        private bool mbUnreadedOnly;
        /// <summary>
        /// Non-null exactly while connected. Connected, MailHeaders and both Delete overloads test
        /// it.
        /// </summary>
        private GMS02Session moSession = null;
        private GMS02Receiver moReceiver = null;
        /// <summary>
        /// The single currently held native item. GetMapiMessage disposes it before fetching
        /// another, and Disconnect disposes it.
        /// </summary>
        private GMS02MailItem moMailItem = null;

        private string msServerName = String.Empty;
        private string msMailProfile = String.Empty;
        private string msUser = String.Empty;
        private string msPass = String.Empty;

        public GEMapiReceiver() { }

        public GEMapiReceiver(GReceiverParams recparams) {
            msServerName = recparams.ServerName;
            mnServerPort = recparams.ServerPort;
            msMailProfile = recparams.MailProfile;
            msUser = recparams.User;
            msPass = recparams.Pass;
        }

        #region PRIVATES
        /// <summary>
        /// Callback handed to MIME parts so an attachment is saved only when asked for. It
        /// re-fetches the message by position, which replaces moMailItem, then checks
        /// AttachPosition against that item's AttachCount. For example, position 2 on a message
        /// with 2 attachments throws 24200035.
        /// </summary>
        private void SaveEMapiAttachDelegate(int MessagePosition, int AttachPosition, string name) {
            LogWrite("EMAPI - SaveEMapiAttachDelegate");
            try {
                moMailItem = GetMapiMessage(MessagePosition);
                if ((AttachPosition < 0) | (AttachPosition >= moMailItem.AttachCount))
                    throw new GException(24200035, 24200035);
                moMailItem.SaveAttach(AttachPosition, name);
            } catch (System.Exception ex) {
                LogWrite("      - EXCEPTION [ " + ex.Message + "]");
                LogWrite("                  [ " + ex.StackTrace + "]");
                throw;
            }
        }

        /// <summary>
        /// Fetches the message at index, converts it through GEMapiToMime.BuildMime and copies the
        /// item's native flags into MAPIFlags. Attachment parts keep a delegate back to this
        /// receiver, so they can only be saved while the receiver is still connected.
        /// </summary>
        private GMimeDecoder GetMessage(int index) {
            LogWrite("EMAPI - GetMessage(int index)");
            GMimeDecoder MimeDecoder = null;
            try {
                moMailItem = GetMapiMessage(index);
                MimeDecoder = new GMimeDecoder();
                GEMapiToMime.BuildMime(index, moMailItem, new GCommon.GSaveEMapiAttach(SaveEMapiAttachDelegate), ref MimeDecoder);
                MimeDecoder.MAPIFlags = (int)(moMailItem.Flags);
            } catch (Exception ex) {
                LogWrite("      - EXCEPTION [ " + ex.Message + "]");
                LogWrite("                  [ " + ex.StackTrace + "]");
                throw;
            }
            return MimeDecoder;
        }

        /// <summary>
        /// Lookup by message id is not supported here: it always returns null.
        /// </summary>
        private GMimeDecoder GetMessage(string mailid) {
            LogWrite("EMAPI - GetMessage(string mailid) - UNSUPPORTED !!!!!!");
            return null;
        }

        private void LogWrite(string message) {
            LOG.Debug((GLogString)message);
        }

        /// <summary>
        /// Gives access by position. It throws 24200033 when not connected, and 24200034 when index
        /// is outside 0..Count-1 using the cached Count. The previously held item is disposed
        /// first, so an item returned by an earlier call must not be used after this call.
        /// </summary>
        public GMS02MailItem GetMapiMessage(int index) {
            if (moSession == null)
                throw new GException(24200033, 24200033);
            if ((index < 0) | (index >= Count))
                throw new GException(24200034, 24200034);
            LogWrite("EMAPI - GetMapiMessage(int index)");
            try {
                if (moMailItem != null) {
                    moMailItem.Dispose();
                    moMailItem = null;
                }

                // The native index lookup returns null for an empty slot instead of throwing.
                moMailItem = moReceiver[index];
                // The inbox may hold fewer messages than Count after a delete.
                if (moMailItem == null)
                    throw new GException(24200034, 24200034);
            } catch (Exception ex) {
                LogWrite("      - EXCEPTION [ " + ex.Message + "]");
                LogWrite("                  [ " + ex.StackTrace + "]");
                throw ex;
            }
            return moMailItem;
        }

        #endregion

        #region PUBLICS
        /// <summary>
        /// Does nothing when a session already exists. Otherwise it opens a session from the stored
        /// profile, server, user and password, with no dialog and no parent window, then starts
        /// receiving with settings 0 and caches the inbox count.
        /// </summary>
        public void Connect() {
            LogWrite("EMAPI - Connect()");
            try {
                if (moSession == null) {
                    LogWrite("      - Create session");
                    LogWrite("            MailProfile : " + msMailProfile);
                    LogWrite("            ServerName  : " + msServerName);
                    LogWrite("            User        : " + msUser);
                    // Only the password length, or a null marker, is written to the log.
                    LogWrite("            Pass        : " + (msPass == null ? "<NULL>" : msPass.Length.ToString()));
                    moSession = new GMS02Session("", msMailProfile, msServerName, msUser, msPass, 0, IntPtr.Zero);
                    LogWrite("      - Create GMS02Receiver");
                    moReceiver = new GMS02Receiver(moSession, 0);
                    mnCount = moReceiver.Count;
                }
            } catch (Exception ex) {
                LogWrite("      - EXCEPTION [ " + ex.Message + "]");
                LogWrite("                  [ " + ex.StackTrace + "]");
                // A session whose receiving failed is closed, so a later Connect starts anew.
                Disconnect();
                throw ex;
            }
        }

        /// <summary>
        /// Releases in dependency order: the mail item, then the receiver (which ends receiving on
        /// the shared handle), then the session. If the receiver's done step throws, the session is
        /// not disconnected and stays referenced.
        /// </summary>
        public void Disconnect() {
            LogWrite("EMAPI - Disconnect()");
            try {
                if (moMailItem != null) {
                    moMailItem.Dispose();
                    moMailItem = null;
                }

                if (moReceiver != null) {
                    moReceiver.Dispose();
                    moReceiver = null;
                }

                if (moSession != null) {
                    // Session.Disconnect zeroes the handle, so the following Dispose makes no
                    // second native call.
                    moSession.Disconnect();
                    moSession.Dispose();
                    moSession = null;
                }
            } catch (Exception ex) {
                LogWrite("      - EXCEPTION [ " + ex.Message + "]");
                LogWrite("                  [ " + ex.StackTrace + "]");
                throw ex;
            }
        }

        /// <summary>
        /// Returns false without touching anything when not connected. Otherwise it deletes by
        /// position; bad indexes throw from GetMapiMessage. The deleted item stays held in
        /// moMailItem until the next fetch or Disconnect.
        /// </summary>
        public bool Delete(int index) {
            LogWrite("EMAPI - Delete(int index)");
            try {
                if (moSession != null) {
                    GMS02MailItem Message = GetMapiMessage(index);
                    Message.Delete();
                    return true;
                }
                return false;
            } catch (Exception ex) {
                LogWrite("      - EXCEPTION [ " + ex.Message + "]");
                LogWrite("                  [ " + ex.StackTrace + "]");
                throw ex;
            }
        }

        /// <summary>
        /// Walks every inbox message through the receiver's enumerator and deletes the first whose
        /// trimmed MessageID equals the trimmed argument. For example, " &lt;a@b&gt; " matches
        /// "&lt;a@b&gt;". It returns false when not connected or when nothing matches.
        /// </summary>
        public bool Delete(string messageid) {
            LogWrite("EMAPI - Delete(string messageid)");
            bool Deleted = false;
            try {
                if (moSession != null) {
                    // Enumerating restarts the native cursor through First. Each item is disposed
                    // by the enumerator when it moves on, so only the matched item is disposed
                    // here.
                    foreach (GMS02MailItem item in moReceiver) {
                        if (item.MessageID.Trim() == messageid.Trim()) {
                            item.Delete();
                            item.Dispose();
                            Deleted = true;
                            break;
                        }
                    }
                }
            } catch (Exception ex) {
                LogWrite("      - EXCEPTION [ " + ex.Message + "]");
                LogWrite("                  [ " + ex.StackTrace + "]");
                throw ex;
            }
            return Deleted;
        }

        /// <summary>
        /// Unlike Delete, a missing session throws 24200036 instead of returning a value. The
        /// message is fetched through GetMapiMessage, so the same index range rules apply.
        /// </summary>
        public GMailHeaders MailHeaders(int index) {
            LogWrite("EMAPI - Delete(string messageid)");
            GMailHeaders MailHeaders = null;
            try {
                if (moSession != null) {
                    GMS02MailItem Message = GetMapiMessage(index);
                    MailHeaders = new GMailHeaders();
                    GEMapiToMime.ReadEMapiHeaders(Message, ref MailHeaders);
                } else
                    throw new GException(24200036, 24200036);
            } catch (Exception ex) {
                LogWrite("      - EXCEPTION [ " + ex.Message + "]");
                LogWrite("                  [ " + ex.StackTrace + "]");
                throw ex;
            }
            return MailHeaders;
        }

        #endregion

        #region PROPERTIES
        public string ServerName {
            get { return msServerName; }
            set { msServerName = value; }
        }

        public int ServerPort {
            get { return mnServerPort; }
            set { mnServerPort = value; }
        }

        public string MailProfile {
            get { return msMailProfile; }
            // The value is normalized through PrepareProfile before it is stored; the getter
            // returns the normalized form.
            set { msMailProfile = GMailSupportClass.PrepareProfile(value); }
        }

        public string User {
            get { return msUser; }
            set { msUser = value; }
        }

        public string Pass {
            get { return msPass; }
            set { msPass = value; }
        }

        /// <summary>
        /// Returns the count cached at Connect. Loops bounded by it can reach positions that no
        /// longer exist after deletes.
        /// </summary>
        public int Count {
            get { return mnCount; }
            set { mnCount = value; }
        }

        public int MaxCount {
            set { mnMaxCount = value; }
        }

        /// <summary>
        /// This receiver never uses POP3S: reads give false and writes are ignored.
        /// </summary>
        public bool UsePOP3S {
            get { return false; }
            set { }
        }

        /// <summary>
        /// True from a successful Connect until Disconnect; a failed Connect leaves it false.
        /// </summary>
        public bool Connected {
            get { return (moSession != null); }
        }

        #endregion

        #region INDEXER
        public GMimeDecoder this[int index] {
            get { return GetMessage(index); }
        }

        /// <summary>
        /// Always yields null, because lookup by id goes to the unsupported GetMessage overload.
        /// </summary>
        public GMimeDecoder this[string messageid] {
            get { return GetMessage(messageid); }
        }

        public bool UnreadedOnly {
            set { mbUnreadedOnly = value; }
        }

        /// <summary>
        /// Always empty; assigned values are discarded.
        /// </summary>
        public string EmlSourceCodepage {
            get { return ""; }
            set { ; }
        }

        public void Dispose() {
            Disconnect();
        }

        #endregion
    }
}

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Class GMS02Base: Base class for MAPI EXTENDED classes.
    /// </summary>
    [SecuritySafeCritical]
    public abstract class GMS02Base
    {
        /// <summary>
        /// Stores the native handle. Sessions get it from the native connect, while senders and
        /// receivers copy it from a session.
        /// </summary>
        protected GMS02Base(int handle)
        {
            m_handle = handle;
        }

        private int m_handle;

        public int Handle
        {
            get { return m_handle; }
        }
        /// <summary>
        /// Marks the handle as released. Check and other calls after this pass 0 to the native
        /// side.
        /// </summary>
        protected void HandleDone()
        {
            m_handle = 0;
        }

        [DllImport("g32gms02.dll", EntryPoint = "gms_mex_GetErrorString", CharSet = CharSet.Ansi)]
        [SecuritySafeCritical]
        static extern int gms_mex_GetErrorString(int handle, StringBuilder outbuffer, int maxlen);

        /// <summary>
        /// Turns a native result into control flow. Zero returns; anything else reads up to 1024
        /// characters of error text for this handle and throws with the code and text formatted
        /// into resource 24200002.
        /// </summary>
        [SecuritySafeCritical]
        protected void Check(int result)
        {
            if (result == 0) return;
            StringBuilder sb = new StringBuilder(1024);
            // The error text is looked up for this object's handle, so it reflects the last
            // failure on that handle.
            gms_mex_GetErrorString(Handle, sb, sb.Capacity);
            string em = sb.ToString();
            throw new Exception(String.Format(GResources.GetResourceText(24200002), result, em));
        }
    }
}
