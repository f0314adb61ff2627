/*
 * A plain IGMailInfo with settable properties, empty-string defaults and no logic, which SmtpTests
 * fills in for GMailSender.CreateClientSender and GSendSupport.CreateSender.
 */
using System.Net.Mail;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.Support.Mail.Tests
{
    /// <summary>The mail information that a caller hands to CreateClientSender.</summary>
    internal sealed class TestMailInfo : IGMailInfo
    {
        public Telvovio.General.GCommon.SendMailMethod Method { get; set; }
        public string Server { get; set; } = "";
        public int Port { get; set; }
        public string Profile { get; set; } = "";
        public string Client { get; set; } = "";
        public MailAddress From { get; set; }
        /// <summary>
        /// To, Cc and Bcc are get-only collections created with the object, so callers add
        /// addresses to them instead of replacing them.
        /// </summary>
        public MailAddressCollection To { get; } = new MailAddressCollection();
        public MailAddressCollection Cc { get; } = new MailAddressCollection();
        public MailAddressCollection Bcc { get; } = new MailAddressCollection();
        public string User { get; set; } = "";
        public string Password { get; set; } = "";
        public bool UseDialog { get; set; }
        public int MaxSize { get; set; }
    }
}
