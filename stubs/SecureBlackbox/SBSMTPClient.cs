// Replacement of SecureBlackbox (third-party, not served): the members of its SMTP client that the
// mail library calls, doing SMTP over the framework's sockets and SslStream.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SBStringList;
using SBX509;

namespace SBStringList
{
    public sealed class TElStringList : IEnumerable
    {
        private readonly List<string> items = new List<string>();

        public int Count => items.Count;

        public void Add(string text) => items.Add(text);

        public string this[int index] => items[index];

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}

namespace SBX509
{
    public enum TSBCertificateValidity
    {
        cvOk,
        cvInvalid
    }

    /// <summary>A server certificate with the chain that the framework built for it.</summary>
    public sealed class TElX509Certificate
    {
        public TElX509Certificate(X509Certificate2 certificate, X509Chain chain)
        {
            Certificate = certificate;
            ChainStatus = chain?.ChainStatus.ToArray() ?? new X509ChainStatus[0];
        }

        public X509Certificate2 Certificate { get; }

        public X509ChainStatus[] ChainStatus { get; }

        public override string ToString() => Certificate.Subject;
    }

    public delegate void TSBCertificateValidateEvent(object Sender, TElX509Certificate X509Certificate, ref TSBCertificateValidity Validity, ref int Reason);
}

namespace SBCertValidator
{
    public sealed class TElX509CertificateValidatorLogger
    {
        public TElStringList Log { get; } = new TElStringList();
    }

    /// <summary>Validates a certificate by its chain and logs each problem of the chain.</summary>
    public sealed class TElX509CertificateValidator
    {
        public TElX509CertificateValidatorLogger Logger { get; set; }

        public void Validate(TElX509Certificate certificate, ref TSBCertificateValidity validity, ref int reason)
        {
            var problems = certificate.ChainStatus.Where(s => s.Status != X509ChainStatusFlags.NoError).ToList();
            foreach (X509ChainStatus problem in problems)
                Logger?.Log.Add(certificate.Certificate.Subject + ": " + problem.Status + " - " + problem.StatusInformation.Trim());
            validity = problems.Count == 0 ? TSBCertificateValidity.cvOk : TSBCertificateValidity.cvInvalid;
            reason = problems.Aggregate(0, (r, s) => r | (int)s.Status);
        }
    }
}

namespace SBHTTPSClient
{
    public sealed class TElHTTPSClient
    {
        public string RemoteHost { get; set; }
    }
}

namespace SBSSLCommon
{
    public enum TSBSSLMode
    {
        sbsmSSL,
        sbsmTLSExplicit
    }
}

namespace SBSocketClient
{
    public class EElSocketClientError : Exception
    {
        public EElSocketClientError(int errorCode, string message, Exception inner) : base(message, inner)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}

namespace SBSMTPClient
{
    public class EElSMTPError : Exception
    {
        public EElSMTPError(string message) : base(message)
        {
        }
    }

    public delegate void TSBTLSEstablishedEvent(object Sender);

    public sealed class TElSMTPClient : IDisposable
    {
        /// <summary>Set by GSecServiceCommon.SbbInitialiseForMail; clients are refused before it.</summary>
        internal static bool Initialised;

        private TcpClient tcp;
        private Stream stream;
        private readonly List<string> extensions = new List<string>();
        private readonly List<string> saslMechanisms = new List<string>();

        public TElSMTPClient()
        {
            if (!Initialised)
                throw new InvalidOperationException("SecureBlackbox is not initialised");
        }

        public string Username { get; set; }
        public string Password { get; set; }
        public string Address { get; set; }
        public int Port { get; set; }
        public bool UseSSL { get; set; }
        /// <summary>
        /// Versions is never read in this stub, so the TLS versions are left to the framework;
        /// SecureBlackbox limits the versions by it.
        /// </summary>
        public int Versions { get; set; }
        public bool AllowAuthentication { get; set; }
        public SBSSLCommon.TSBSSLMode SSLMode { get; set; }
        public string LastReply { get; private set; }
        public bool IsDisposed { get; private set; }

        public event TSBCertificateValidateEvent OnCertificateValidate;
        public event TSBTLSEstablishedEvent OnTLSEstablished;

        private bool IsTls => stream is SslStream;

        /// <summary>Connects (TLS from the first byte in SSL mode), reads the greeting and sends EHLO.</summary>
        public void Open()
        {
            try
            {
                tcp = new TcpClient();
                tcp.Connect(Address, Port);
                tcp.ReceiveTimeout = 30000;
            }
            catch (SocketException e)
            {
                throw new SBSocketClient.EElSocketClientError((int)e.SocketErrorCode, "Cannot connect to " + Address + ":" + Port + ": " + e.Message, e);
            }
            stream = tcp.GetStream();
            if (UseSSL && SSLMode == SBSSLCommon.TSBSSLMode.sbsmSSL)
                Handshake();
            Expect(ReadReply(), 220);
            Ehlo();
        }

        private void Handshake()
        {
            var ssl = new SslStream(stream, false, ValidateCertificate);
            ssl.AuthenticateAsClient(Address);
            stream = ssl;
            OnTLSEstablished?.Invoke(this);
        }

        /// <summary>The framework's check gives the validity; the handler's answer decides.</summary>
        private bool ValidateCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            var validity = errors == SslPolicyErrors.None ? TSBCertificateValidity.cvOk : TSBCertificateValidity.cvInvalid;
            int reason = (int)errors;
            OnCertificateValidate?.Invoke(this, new TElX509Certificate(new X509Certificate2(certificate), chain), ref validity, ref reason);
            return validity == TSBCertificateValidity.cvOk;
        }

        private void Ehlo()
        {
            Command("EHLO " + System.Net.Dns.GetHostName(), 250);
            extensions.Clear();
            extensions.AddRange(LastReply.Split("\r\n").Skip(1).Where(l => l.Length > 4).Select(l => l.Substring(4).ToUpperInvariant()));
        }

        /// <summary>Upgrades a plain connection with STARTTLS; a TLS connection stays as it is.</summary>
        public void StartTLS()
        {
            if (IsTls)
                return;
            Command("STARTTLS", 220);
            Handshake();
            Ehlo();
        }

        public void set_SASLMechanism(string mechanism, bool enabled)
        {
            saslMechanisms.Remove(mechanism);
            if (enabled)
                saslMechanisms.Add(mechanism);
        }

        /// <summary>
        /// This stub ignores the priority, unlike SecureBlackbox, which orders the mechanisms by
        /// it.
        /// </summary>
        public void set_SASLMechanismPriorities(string mechanism, int priority)
        {
        }

        private static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Authenticates with the SASL mechanism that was set (XOAUTH2), or with AllowAuthentication
        /// with what the server offers (LOGIN, else PLAIN); without a user name there is nothing to do.
        /// </summary>
        public void Login()
        {
            if (string.IsNullOrEmpty(Username))
                return;
            string[] offered = extensions.Where(e => e.StartsWith("AUTH")).SelectMany(e => e.Substring(5).Split(' ')).ToArray();
            if (saslMechanisms.Contains("XOAUTH2"))
                Command("AUTH XOAUTH2 " + B64("user=" + Username + "\u0001auth=Bearer " + Password + "\u0001\u0001"), 235);
            else if (AllowAuthentication && offered.Contains("LOGIN"))
            {
                Command("AUTH LOGIN", 334);
                Command(B64(Username), 334);
                Command(B64(Password), 235);
            }
            else if (AllowAuthentication && offered.Contains("PLAIN"))
                Command("AUTH PLAIN " + B64("\0" + Username + "\0" + Password), 235);
        }

        /// <summary>Sends MAIL FROM, RCPT TO for each recipient and the data, dot-stuffed.</summary>
        public void Send(string from, TElStringList recipients, Stream data)
        {
            Command("MAIL FROM:<" + from + ">", 250);
            foreach (string recipient in recipients)
                Command("RCPT TO:<" + recipient + ">", 250, 251);
            Command("DATA", 354);
            string text = new StreamReader(data, Encoding.Latin1).ReadToEnd();
            if (!text.EndsWith("\r\n"))
                text += "\r\n";
            if (text.StartsWith("."))
                text = "." + text;
            Write(text.Replace("\r\n.", "\r\n..") + ".\r\n");
            Expect(ReadReply(), 250);
        }

        /// <summary>Sends QUIT and closes the connection.</summary>
        public void Close(bool silent)
        {
            try
            {
                if (stream != null)
                    Command("QUIT", 221);
            }
            catch when (silent)
            {
            }
            finally
            {
                stream?.Dispose();
                tcp?.Dispose();
                stream = null;
                tcp = null;
            }
        }

        public void Dispose()
        {
            Close(true);
            IsDisposed = true;
        }

        private void Write(string text)
        {
            byte[] data = Encoding.Latin1.GetBytes(text);
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }

        private void Command(string command, params int[] expected)
        {
            Write(command + "\r\n");
            Expect(ReadReply(), expected);
        }

        private void Expect(int code, params int[] expected)
        {
            if (!expected.Contains(code))
                throw new EElSMTPError("SMTP server replied: " + LastReply);
        }

        /// <summary>Reads a reply of one or more lines and keeps it in LastReply.</summary>
        private int ReadReply()
        {
            var lines = new List<string>();
            string line;
            do
            {
                var bytes = new List<byte>();
                int b;
                while ((b = stream.ReadByte()) >= 0 && b != '\n')
                    bytes.Add((byte)b);
                line = Encoding.Latin1.GetString(bytes.ToArray()).TrimEnd('\r');
                lines.Add(line);
                if (b < 0)
                    break;
            }
            while (line.Length > 3 && line[3] == '-');
            LastReply = string.Join("\r\n", lines);
            return line.Length >= 3 && int.TryParse(line.Substring(0, 3), out int code) ? code : -1;
        }
    }
}

namespace SBBaseClasses { internal static class NamespaceMarker { } }
namespace SBCmdSSLClient { internal static class NamespaceMarker { } }
namespace SBConstants { internal static class NamespaceMarker { } }
namespace SBSimpleSSL { internal static class NamespaceMarker { } }
namespace SBSSLClient { internal static class NamespaceMarker { } }
namespace SBUtils { internal static class NamespaceMarker { } }
