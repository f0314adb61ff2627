/*
 * Wraps the Simple MAPI functions of MAPI32.DLL behind a session object. Logon opens the session
 * handle that every later call uses. Next walks the mailbox with a seed id kept between calls,
 * Reset restarts that walk, and Read, Delete and SaveAttachByPos act on an id the walk returned.
 * For sending, SetSender, AddRecip and Attach collect pending data; Send copies it into native
 * memory, passes it to MAPISendMail, then frees and clears it. Records that MAPI returns are
 * copied into managed classes, and the MAPI buffer is freed right away.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// The envelope of a message of the mailbox: recipients of one kind are joined with ';', their
    /// names in the same order.
    /// </summary>
    public struct MailEnvelop
    {
        /// <summary>
        /// The id that Next returned, for use with Read, Delete and SaveAttachByPos.
        /// </summary>
        public string id;
        public DateTime date;
        public string from;
        public string fromaddress;
        public string subject;
        /// <summary>
        /// Addresses have any leading "SMTP:" removed.
        /// </summary>
        public string to_adr;
        public string to_name;
        public string cc_adr;
        public string cc_name;
    }

    public struct MailAttach
    {
        public string name;
    }

    /// <summary>The message record of Simple MAPI; flags are its flFlags (1 = unread).</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public sealed class MapiMessage
    {
        /// <summary>
        /// The field order and types mirror the native record; reordering them breaks marshalling.
        /// </summary>
        public uint reserved;
        public string subject;
        public string noteText;
        public string messageType;
        public string dateReceived;
        public string conversationID;
        public int flags;
        public IntPtr originator;
        public uint recipCount;
        public IntPtr recips;
        public uint fileCount;
        public IntPtr files;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal sealed class MapiRecipDesc
    {
        public uint reserved;
        public uint recipClass;
        public string name;
        public string address;
        public uint eIDSize;
        public IntPtr entryID;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal sealed class MapiFileDesc
    {
        public uint reserved;
        public uint flags;
        public uint position;
        public string pathName;
        public string fileName;
        public IntPtr fileType;
    }

    /// <summary>A message of the mailbox read through Simple MAPI.</summary>
    public sealed class GSMAPIMessage
    {
        public GSMAPIMessage(MailEnvelop envelope)
        {
            MailEnvelope = envelope;
        }

        public MailEnvelop MailEnvelope { get; }
        public string Body { get; set; }
        public MailAttach[] Attaches { get; set; }
        public bool Readed { get; set; }
    }

    /// <summary>
    /// Simple MAPI of the system's MAPI library: one session, a walk over the mailbox, reading,
    /// deleting and sending messages.
    /// </summary>
    public sealed class GSimpleMAPIApi
    {
        private const string Library = "MAPI32.DLL";
        private const uint SUCCESS_SUCCESS = 0;
        private const uint MAPI_E_NO_MESSAGES = 16;
        private const uint MAPI_LOGON_UI = 0x1;
        private const uint MAPI_NEW_SESSION = 0x2;
        private const uint MAPI_DIALOG = 0x8;
        private const uint MAPI_UNREAD_ONLY = 0x20;
        private const uint MAPI_ENVELOPE_ONLY = 0x40;
        private const uint MAPI_PEEK = 0x80;
        private const uint MAPI_GUARANTEE_FIFO = 0x100;
        private const uint MAPI_SUPPRESS_ATTACH = 0x800;
        private const uint MAPI_LONG_MSGID = 0x4000;
        private const uint MAPI_ORIG = 0, MAPI_TO = 1, MAPI_CC = 2, MAPI_BCC = 3;

        [DllImport(Library, CharSet = CharSet.Ansi)]
        private static extern uint MAPILogon(IntPtr ui, string profile, string password, uint flags, uint reserved, out IntPtr session);
        [DllImport(Library)]
        private static extern uint MAPILogoff(IntPtr session, IntPtr ui, uint flags, uint reserved);
        [DllImport(Library, CharSet = CharSet.Ansi)]
        private static extern uint MAPISendMail(IntPtr session, IntPtr ui, MapiMessage message, uint flags, uint reserved);
        [DllImport(Library, CharSet = CharSet.Ansi)]
        private static extern uint MAPIFindNext(IntPtr session, IntPtr ui, string messageType, string seedMessageID, uint flags, uint reserved, StringBuilder messageID);
        [DllImport(Library, CharSet = CharSet.Ansi)]
        private static extern uint MAPIReadMail(IntPtr session, IntPtr ui, string messageID, uint flags, uint reserved, out IntPtr message);
        [DllImport(Library, CharSet = CharSet.Ansi)]
        private static extern uint MAPIDeleteMail(IntPtr session, IntPtr ui, string messageID, uint flags, uint reserved);
        [DllImport(Library)]
        private static extern uint MAPIFreeBuffer(IntPtr buffer);

        public enum AdrTypeEnum
        {
            MapiTO,
            MapiCC,
            MapiBCC
        }

        /// <summary>
        /// Zero while no session is open; Logoff resets it to zero.
        /// </summary>
        private IntPtr session;
        private bool unreadOnly;
        /// <summary>
        /// The id of the last message Next returned; null makes MAPIFindNext start at the first
        /// message.
        /// </summary>
        private string seed;
        /// <summary>
        /// The originator, recipients and attachments are pending send data, cleared after each
        /// Send whether it succeeds or not.
        /// </summary>
        private MapiRecipDesc originator;
        private readonly List<MapiRecipDesc> recipients = new List<MapiRecipDesc>();
        private readonly List<string> attachments = new List<string>();

        /// <summary>Opens a session on the profile; unreadOnly makes Next walk the unread mails only.</summary>
        public bool Logon(IntPtr parentWnd, string profile, string password, bool unreadOnly)
        {
            this.unreadOnly = unreadOnly;
            // Without a profile, MAPI_LOGON_UI lets MAPI ask for one; MAPI_NEW_SESSION avoids
            // sharing an existing session.
            uint flags = MAPI_NEW_SESSION | (string.IsNullOrEmpty(profile) ? MAPI_LOGON_UI : 0);
            return MAPILogon(parentWnd, profile, password, flags, 0, out session) == SUCCESS_SUCCESS;
        }

        public void Logoff()
        {
            // A second call does nothing, because the handle was zeroed after the first one.
            if (session != IntPtr.Zero)
                MAPILogoff(session, IntPtr.Zero, 0, 0);
            session = IntPtr.Zero;
        }

        /// <summary>The next walk starts at the first message of the mailbox.</summary>
        public void Reset()
        {
            seed = null;
        }

        /// <summary>
        /// Reads count consecutive records starting at first, each Marshal.SizeOf&lt;T&gt; bytes
        /// apart; a count of zero gives an empty array without touching the pointer.
        /// </summary>
        private static T[] Records<T>(IntPtr first, uint count) =>
            Enumerable.Range(0, (int)count).Select(i => Marshal.PtrToStructure<T>(first + i * Marshal.SizeOf<T>())).ToArray();

        /// <summary>
        /// Strips a leading SMTP: in any case, so "SMTP:box" gives "box"; null gives an empty
        /// string.
        /// </summary>
        private static string Address(string address) =>
            address != null && address.StartsWith("SMTP:", StringComparison.OrdinalIgnoreCase) ? address.Substring(5) : address ?? "";

        private MapiMessage ReadMail(string id, uint flags, out MapiRecipDesc from, out MapiRecipDesc[] recips, out MapiFileDesc[] files)
        {
            // On failure the error code goes into the exception text, and the throw comes before
            // the try, so nothing is freed.
            uint result = MAPIReadMail(session, IntPtr.Zero, id, flags, 0, out IntPtr buffer);
            if (result != SUCCESS_SUCCESS)
                throw new Exception("MAPIReadMail failed [" + result + "]");
            try
            {
                // PtrToStructure copies the strings into managed ones, so the records stay valid
                // after MAPIFreeBuffer runs in the finally.
                MapiMessage message = Marshal.PtrToStructure<MapiMessage>(buffer);
                // A message without an originator gets an empty record whose name and address are
                // null.
                from = message.originator == IntPtr.Zero ? new MapiRecipDesc() : Marshal.PtrToStructure<MapiRecipDesc>(message.originator);
                recips = Records<MapiRecipDesc>(message.recips, message.recipCount);
                files = Records<MapiFileDesc>(message.files, message.fileCount);
                return message;
            }
            finally
            {
                MAPIFreeBuffer(buffer);
            }
        }

        /// <summary>Moves to the next message of the mailbox and fills its envelope; false at the end.</summary>
        public bool Next(ref MailEnvelop envelope)
        {
            var id = new StringBuilder(512);
            // Long ids need the 512-character buffer. FIFO orders the walk by receipt time, and
            // the unreadOnly flag from Logon limits it to unread mails.
            uint flags = MAPI_LONG_MSGID | MAPI_GUARANTEE_FIFO | (unreadOnly ? MAPI_UNREAD_ONLY : 0);
            uint result = MAPIFindNext(session, IntPtr.Zero, null, seed, flags, 0, id);
            // MAPI_E_NO_MESSAGES ends the walk normally; any other failure throws.
            if (result == MAPI_E_NO_MESSAGES)
                return false;
            if (result != SUCCESS_SUCCESS)
                throw new Exception("MAPIFindNext failed [" + result + "]");
            // The seed advances only on success, so the next call continues after this message.
            seed = id.ToString();

            // MAPI_PEEK keeps the message unread, and MAPI_ENVELOPE_ONLY skips the body and the
            // attachments.
            MapiMessage message = ReadMail(seed, MAPI_PEEK | MAPI_ENVELOPE_ONLY, out MapiRecipDesc from, out MapiRecipDesc[] recips, out _);
            envelope.id = seed;
            // A dateReceived in any form other than yyyy/MM/dd HH:mm leaves DateTime.MinValue.
            envelope.date = DateTime.TryParseExact(message.dateReceived, "yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) ? date : DateTime.MinValue;
            envelope.from = from.name ?? "";
            envelope.fromaddress = Address(from.address);
            envelope.subject = message.subject ?? "";
            // The address and name lists use the same filter, so the i-th name belongs to the i-th
            // address; Bcc recipients are not reported.
            envelope.to_adr = string.Join(";", recips.Where(r => r.recipClass == MAPI_TO).Select(r => Address(r.address)));
            envelope.to_name = string.Join(";", recips.Where(r => r.recipClass == MAPI_TO).Select(r => r.name ?? ""));
            envelope.cc_adr = string.Join(";", recips.Where(r => r.recipClass == MAPI_CC).Select(r => Address(r.address)));
            envelope.cc_name = string.Join(";", recips.Where(r => r.recipClass == MAPI_CC).Select(r => r.name ?? ""));
            return true;
        }

        /// <summary>
        /// Reads the body, the attachment names and the flags of the message and marks it read; with
        /// markOnly it is only marked read.
        /// </summary>
        public string Read(string id, bool markOnly, out MailAttach[] attaches, out MapiMessage message)
        {
            // Without MAPI_PEEK the read marks the message read; MAPI_SUPPRESS_ATTACH keeps
            // attachments from being written to files, while their descriptors still carry the
            // names.
            message = ReadMail(id, MAPI_SUPPRESS_ATTACH | (markOnly ? MAPI_ENVELOPE_ONLY : 0), out _, out _, out MapiFileDesc[] files);
            // With markOnly, both the attachment list and the returned body are empty.
            attaches = markOnly ? new MailAttach[0] : files.Select(f => new MailAttach { name = f.fileName }).ToArray();
            return markOnly ? string.Empty : message.noteText ?? string.Empty;
        }

        public bool Delete(string id)
        {
            return MAPIDeleteMail(session, IntPtr.Zero, id, 0, 0) == SUCCESS_SUCCESS;
        }

        /// <summary>Writes the attachment at the position to the file.</summary>
        public void SaveAttachByPos(string id, int position, string fileName)
        {
            // The message is read without MAPI_SUPPRESS_ATTACH, so MAPI writes every attachment to
            // a temporary file named in pathName; MAPI_PEEK keeps the message unread.
            ReadMail(id, MAPI_PEEK, out _, out _, out MapiFileDesc[] files);
            try
            {
                File.Copy(files[position].pathName, fileName, true);
            }
            finally
            {
                // All temporary files are removed even when the position is out of range or the
                // copy fails.
                foreach (MapiFileDesc file in files.Where(f => f.pathName != null))
                    File.Delete(file.pathName);
            }
        }

        public void SetSender(string address, string name)
        {
            originator = new MapiRecipDesc { recipClass = MAPI_ORIG, name = name, address = address };
        }

        public void AddRecip(string name, string address, AdrTypeEnum type)
        {
            // Any type other than MapiTO and MapiCC is sent as Bcc.
            recipients.Add(new MapiRecipDesc { recipClass = type == AdrTypeEnum.MapiTO ? MAPI_TO : type == AdrTypeEnum.MapiCC ? MAPI_CC : MAPI_BCC, name = name, address = address });
        }

        public void Attach(string fileName)
        {
            attachments.Add(fileName);
        }

        private static IntPtr ToNative<T>(IList<T> records)
        {
            int size = Marshal.SizeOf<T>();
            // At least one byte is allocated, so an empty list still yields a pointer that
            // FreeNative can release.
            IntPtr first = Marshal.AllocHGlobal(Math.Max(1, size * records.Count));
            for (int i = 0; i < records.Count; i++)
                Marshal.StructureToPtr(records[i], first + i * size, false);
            return first;
        }

        private static void FreeNative<T>(IntPtr first, int count)
        {
            // DestroyStructure frees the strings marshalled for each record before the block
            // itself is freed.
            for (int i = 0; i < count; i++)
                Marshal.DestroyStructure<T>(first + i * Marshal.SizeOf<T>());
            Marshal.FreeHGlobal(first);
        }

        /// <summary>Sends a message from the sender to the recipients with the attachments added since the last Send.</summary>
        public void Send(string subject, string body, bool showDialog)
        {
            // A position of all ones tells Simple MAPI not to place the attachment in the body
            // text; the file name given is the last part of the path.
            var files = attachments.Select(f => new MapiFileDesc { position = uint.MaxValue, pathName = f, fileName = Path.GetFileName(f) }).ToList();
            var from = new List<MapiRecipDesc>();
            // Without SetSender the originator pointer stays zero.
            if (originator != null)
                from.Add(originator);
            var message = new MapiMessage
            {
                subject = subject,
                noteText = body,
                originator = from.Count > 0 ? ToNative(from) : IntPtr.Zero,
                recipCount = (uint)recipients.Count,
                recips = ToNative(recipients),
                fileCount = (uint)files.Count,
                files = ToNative(files),
            };
            try
            {
                // MAPI_DIALOG asks MAPI to show its send dialog.
                uint result = MAPISendMail(session, IntPtr.Zero, message, showDialog ? MAPI_DIALOG : 0, 0);
                if (result != SUCCESS_SUCCESS)
                    throw new Exception("MAPISendMail failed [" + result + "]");
            }
            finally
            {
                if (message.originator != IntPtr.Zero)
                    FreeNative<MapiRecipDesc>(message.originator, 1);
                // The counts are read before the lists are cleared below, so every marshalled
                // record is destroyed.
                FreeNative<MapiRecipDesc>(message.recips, recipients.Count);
                FreeNative<MapiFileDesc>(message.files, files.Count);
                // Pending data is cleared even when sending throws, so the next Send starts empty.
                recipients.Clear();
                attachments.Clear();
                originator = null;
            }
        }
    }
}
