using System;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Flagy pro Outlook
    /// A set of these values indicates the state of the message. Multiple values can be signaled simultaneously.
    /// </summary>
    /// <see cref="https://msdn.microsoft.com/en-us/library/office/cc765937.aspx"/>
    [Flags()]
    public enum GMS02MessageFlags : int
    {
        /// <summary>
        /// Each value is a distinct power of two, so several flags can be combined with bitwise OR.
        /// For example, READ | HASATTACH = 1 | 16 = 17. Test a single flag with &amp; or HasFlag.
        /// </summary>
        MSGFLAG_READ = 1,
        /// <summary>
        /// Message has not been modified since it was created or saved.
        /// </summary>
        MSGFLAG_UNMODIFIED = 2,
        /// <summary>
        /// Message is marked for sending.
        /// </summary>
        MSGFLAG_SUBMIT = 4,
        /// <summary>
        /// Message has not been sent (still in Drafts folder).
        /// </summary>
        MSGFLAG_UNSENT = 8,
        MSGFLAG_HASATTACH = 16,
        MSGFLAG_FROMME = 32,
        MSGFLAG_ASSOCIATED = 64,
        MSGFLAG_RESEND = 128,
        MSGFLAG_RN_PENDING = 256,
        MSGFLAG_NRN_PENDING = 512
    }
}
