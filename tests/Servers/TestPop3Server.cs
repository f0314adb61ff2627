/*
 * POP3 server over the shared Mailbox: a session must log in with USER and PASS or with AUTH
 * XOAUTH2, and then works on a copy of the mailbox taken at login, numbering messages from 1 in
 * that copy. DELE only marks a number within the session, and QUIT removes the marked messages
 * from Mailbox. ListWithoutCount, DropAt and FailingUidl change single replies so tests can drive
 * the client's error paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Telvovio.Support.Mail.Tests
{
    /// <summary>A POP3 server for the tests over one mailbox; deletions take effect at QUIT.</summary>
    internal sealed class TestPop3Server : LineServer
    {
        public sealed class Message
        {
            public string Uidl;
            public byte[] Data;
        }

        public List<Message> Mailbox { get; } = new List<Message>();

        public string User { get; set; } = "user";
        public string Password { get; set; } = "secret";
        public string Token { get; set; } = "token-1";

        /// <summary>LIST is answered with a bare "+OK" (no count).</summary>
        public bool ListWithoutCount { get; set; }

        /// <summary>The command after whose first reply line the server drops the connection.</summary>
        public string DropAt { get; set; }

        /// <summary>Message numbers whose UIDL command fails.</summary>
        public HashSet<int> FailingUidl { get; } = new HashSet<int>();

        /// <summary>
        /// Stored as Latin-1 bytes, so each character becomes one byte and the sizes LIST reports
        /// are byte counts.
        /// </summary>
        public void Add(string uidl, string mail) => Mailbox.Add(new Message { Uidl = uidl, Data = Encoding.Latin1.GetBytes(mail) });

        private static IEnumerable<string> Lines(byte[] data) => Encoding.Latin1.GetString(data).Split("\r\n");

        protected override void Serve(Session s)
        {
            s.Write("+OK POP3 test ready");
            string user = null;
            bool authorized = false;
            List<Message> box = null;
            var deleted = new HashSet<int>();
            string line;
            while ((line = s.ReadCommand()) != null)
            {
                string[] a = line.Split(' ');
                string verb = a[0].ToUpperInvariant();
                // The message number comes from the first argument; a missing or non-numeric
                // argument becomes 0, which never counts as valid.
                int n = a.Length > 1 && int.TryParse(a[1], out int v) ? v : 0;
                // Before login only the login verbs and QUIT get their normal replies.
                if (!authorized && verb != "USER" && verb != "PASS" && verb != "AUTH" && verb != "QUIT")
                {
                    s.Write("-ERR not authorized");
                    continue;
                }
                // valid needs a logged-in copy and a number inside it that is not marked deleted:
                // with 3 messages and number 2 deleted, only 1 and 3 pass.
                bool valid = box != null && n >= 1 && n <= box.Count && !deleted.Contains(n);
                switch (verb)
                {
                    case "USER":
                        user = a.Length > 1 ? a[1] : "";
                        s.Write("+OK");
                        break;
                    case "PASS":
                    case "AUTH":
                        if (verb == "AUTH")
                        {
                            s.Write("+ ");
                            // The next line is the client's Base64 answer; it must decode to the
                            // exact XOAUTH2 string for User and the current Token.
                            string token = Encoding.UTF8.GetString(Convert.FromBase64String(s.ReadCommand()));
                            authorized = token == "user=" + User + "\u0001auth=Bearer " + Token + "\u0001\u0001";
                        }
                        else
                            authorized = user == User && line.Substring(5) == Password;
                        if (!authorized)
                        {
                            s.Write("-ERR [AUTH] Authentication failed.");
                            break;
                        }
                        // The copy fixes the numbering for the session, so messages added later
                        // are seen only at the next login.
                        lock (Mailbox) box = Mailbox.ToList();
                        s.Write("+OK Logged in.");
                        break;
                    // When DropAt names LIST or RETR, the server writes only "+OK" and ends the
                    // session, leaving that reply incomplete.
                    case "LIST" when verb == DropAt:
                    case "RETR" when verb == DropAt:
                        s.Write("+OK");
                        return;
                    case "LIST":
                        // Deleted messages are left out while the others keep their numbers, so
                        // the listing may have gaps.
                        s.Write(ListWithoutCount ? "+OK" : "+OK " + (box.Count - deleted.Count) + " messages:");
                        for (int i = 1; i <= box.Count; i++)
                            if (!deleted.Contains(i)) s.Write(i + " " + box[i - 1].Data.Length);
                        s.Write(".");
                        break;
                    // Without a valid number, or for a number in FailingUidl, UIDL falls through
                    // to the error reply.
                    case "UIDL" when valid && !FailingUidl.Contains(n):
                        s.Write("+OK " + n + " " + box[n - 1].Uidl);
                        break;
                    case "TOP" when valid:
                    case "RETR" when valid:
                        s.Write("+OK message follows");
                        var lines = Lines(box[n - 1].Data).ToList();
                        // TOP ignores any line count and returns the headers up to the first empty
                        // line, plus that empty line.
                        if (verb == "TOP")
                            lines = lines.TakeWhile(l => l.Length > 0).Append("").ToList();
                        foreach (string l in lines)
                            s.Write(l.StartsWith(".") ? "." + l : l);
                        s.Write(".");
                        break;
                    case "DELE" when valid:
                        deleted.Add(n);
                        s.Write("+OK marked");
                        break;
                    case "QUIT":
                        lock (Mailbox)
                            foreach (int i in deleted)
                                Mailbox.Remove(box[i - 1]);
                        s.Write("+OK bye");
                        return;
                    default:
                        s.Write("-ERR no such message or command");
                        break;
                }
            }
        }
    }
}
