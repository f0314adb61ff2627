/*
 * SMTP server that tracks one session through EHLO or HELO, optional STARTTLS, AUTH, MAIL, RCPT
 * and DATA, and stores each accepted message in Mails with the sender, the accepted recipients and
 * the data after dot-unstuffing. MAIL clears the recipient list, RCPT adds to it, and DATA stores
 * what was collected since. RefusedNames, RefusedRecipients, Extensions, MultiLineGreeting and
 * StartTlsCertificate let tests shape single replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Telvovio.Support.Mail.Tests
{
    /// <summary>An SMTP server for the tests: checks what it is sent and keeps the mails it accepts.</summary>
    internal sealed class TestSmtpServer : LineServer
    {
        public sealed record Mail(string From, List<string> Recipients, string Data);

        public List<Mail> Mails { get; } = new List<Mail>();

        /// <summary>The extensions offered after EHLO.</summary>
        public List<string> Extensions { get; } = new List<string> { "AUTH LOGIN PLAIN XOAUTH2", "8BITMIME" };

        /// <summary>Greeting names (EHLO/HELO argument) that are answered with 501.</summary>
        public HashSet<string> RefusedNames { get; } = new HashSet<string>();

        /// <summary>
        /// Addresses, without angle brackets, whose RCPT is answered with 550 and kept out of the
        /// envelope.
        /// </summary>
        public HashSet<string> RefusedRecipients { get; } = new HashSet<string>();

        public string User { get; set; } = "user";
        public string Password { get; set; } = "secret";
        public string Token { get; set; } = "token-1";
        public System.Security.Cryptography.X509Certificates.X509Certificate2 StartTlsCertificate { get; set; }
        public bool MultiLineGreeting { get; set; }

        private bool Authenticate(string user, string password) => user == User && password == Password;

        private static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        private static string UnB64(string text) => Encoding.UTF8.GetString(Convert.FromBase64String(text));

        protected override void Serve(Session s)
        {
            // A multi-line greeting puts "220-" on every line but the last, as SMTP continuation
            // requires.
            if (MultiLineGreeting)
                s.Write("220-localhost welcome");
            s.Write("220 localhost ESMTP test");
            string from = null;
            var recipients = new List<string>();
            string line;
            while ((line = s.ReadCommand()) != null)
            {
                string verb = line.Split(' ')[0].ToUpperInvariant();
                // The argument is everything after the verb, trimmed: "MAIL FROM:<a@x>" gives
                // "FROM:<a@x>".
                string arg = line.Length > verb.Length ? line.Substring(verb.Length).Trim() : "";
                switch (verb)
                {
                    case "EHLO":
                    case "HELO":
                        if (RefusedNames.Contains(arg))
                            s.Write("501 bad name");
                        else if (verb == "HELO")
                            s.Write("250 localhost");
                        else
                        {
                            // The EHLO reply lists the host, the extensions and, before TLS only,
                            // STARTTLS; every line but the last starts "250-", so with the
                            // defaults and a certificate the four lines end with "250 STARTTLS".
                            var lines = new[] { "localhost" }.Concat(Extensions).Concat(StartTlsCertificate != null && !s.IsTls ? new[] { "STARTTLS" } : new string[0]).ToList();
                            for (int i = 0; i < lines.Count; i++)
                                s.Write((i < lines.Count - 1 ? "250-" : "250 ") + lines[i]);
                        }
                        break;
                    case "STARTTLS":
                        s.Write("220 ready");
                        // The reply goes out in plain text first and the handshake follows on the
                        // same stream; the next EHLO then leaves out STARTTLS because IsTls is
                        // true.
                        s.StartTls(StartTlsCertificate);
                        break;
                    case "AUTH":
                        string[] a = arg.Split(' ');
                        bool ok;
                        // LOGIN prompts for user and password in two Base64 lines, both read
                        // through ReadCommand so both appear in Commands.
                        if (a[0] == "LOGIN")
                        {
                            s.Write("334 " + B64("Username:"));
                            string user = UnB64(s.ReadCommand());
                            s.Write("334 " + B64("Password:"));
                            ok = Authenticate(user, UnB64(s.ReadCommand()));
                        }
                        else if (a[0] == "PLAIN")
                        {
                            if (a.Length < 2) s.Write("334 ");
                            // PLAIN takes the credentials inline or after an empty 334 prompt; the
                            // decoded string is authorization identity, user and password
                            // separated by NUL, so p[1] and p[2] are user and password.
                            string[] p = UnB64(a.Length > 1 ? a[1] : s.ReadCommand()).Split('\0');
                            ok = Authenticate(p[1], p[2]);
                        }
                        else if (a[0] == "XOAUTH2")
                        {
                            if (a.Length < 2) s.Write("334 ");
                            // XOAUTH2 must match the whole string for User and the current Token,
                            // which a test can change between sends.
                            ok = UnB64(a.Length > 1 ? a[1] : s.ReadCommand()) == "user=" + User + "\u0001auth=Bearer " + Token + "\u0001\u0001";
                        }
                        else
                            ok = false;
                        s.Write(ok ? "235 accepted" : "535 authentication failed");
                        break;
                    case "MAIL":
                        // Keeps everything after the first colon, trimmed, so the brackets stay
                        // and any parameters after the address would stay part of it.
                        from = arg.Substring(arg.IndexOf(':') + 1).Trim();
                        recipients.Clear();
                        s.Write("250 ok");
                        break;
                    case "RCPT":
                        string to = arg.Substring(arg.IndexOf(':') + 1).Trim();
                        // Compared against RefusedRecipients with the angle brackets removed.
                        if (RefusedRecipients.Contains(to.Trim('<', '>')))
                            s.Write("550 no such user");
                        else
                        {
                            recipients.Add(to);
                            s.Write("250 ok");
                        }
                        break;
                    case "DATA":
                        s.Write("354 go ahead");
                        var data = new List<string>();
                        // Lines are read with ReadLine, so message data stays out of Commands; a
                        // leading dot is removed (dot-unstuffing) and each line gets its CRLF
                        // back.
                        while ((line = s.ReadLine()) != ".")
                            data.Add(line.StartsWith(".") ? line.Substring(1) : line);
                        // The recipient list is copied because the next MAIL on the same session
                        // clears it.
                        lock (Mails) Mails.Add(new Mail(from, recipients.ToList(), string.Concat(data.Select(l => l + "\r\n"))));
                        s.Write("250 queued as 42");
                        break;
                    case "QUIT":
                        s.Write("221 bye");
                        return;
                    default:
                        s.Write("502 unknown command");
                        break;
                }
            }
        }
    }
}
